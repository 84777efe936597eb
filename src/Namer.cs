using System;
using System.IO;
namespace Google.Hpe.Utils;

/// <summary>
/// Readable names for delegates, for log lines about work that was queued elsewhere.
/// </summary>
public static class Namer
{
    /// <summary>
    /// Names the delegate after where it was handed over and the method it runs, for example
    /// "DataStoreImpl.SaveCredentialsAsync:42 (SaveCredentialsInternal)".
    /// </summary>
    public static string Name(Delegate action, string filePath, string memberName, int lineNumber)
    {
        return $"{Path.GetFileNameWithoutExtension(filePath)}.{memberName}:{lineNumber} ({action.Method.Name})";
    }
}
