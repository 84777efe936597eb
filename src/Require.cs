using System;
using System.Runtime.CompilerServices;
namespace Google.Hpe.Utils;

/// <summary>
/// Argument checks that hand the checked value back, so they can sit inside an expression.
/// </summary>
public static class Require
{
    /// <summary>
    /// Returns <paramref name="value"/>, or throws ArgumentNullException naming the expression
    /// when it is null.
    /// </summary>
    public static T NotNull<T>(T value, [CallerArgumentExpression(nameof(value))] string expression = null)
        where T : class
    {
        return value ?? throw new ArgumentNullException(expression);
    }
}
