using System;
namespace Google.Hpe.Utils;

/// <summary>
/// State checks that fail with the caller's message.
/// </summary>
public static class Check
{
    /// <summary>
    /// Throws InvalidOperationException with <paramref name="message"/> when the condition is false.
    /// </summary>
    public static void True(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
