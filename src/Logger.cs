using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
namespace Google.Play.Games.Logging;

/// <summary>
/// Writes one line per call to standard error, with the level and the name of the type that made
/// the logger.
/// </summary>
public sealed class Logger
{
    private readonly string _typeName;

    private Logger(string typeName)
    {
        _typeName = typeName;
    }

    /// <summary>
    /// Makes a logger named after the type whose code calls this, usually from a static field
    /// initializer.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Logger ForEnclosingType()
    {
        return new Logger(new StackFrame(1).GetMethod().DeclaringType.Name);
    }

    public void Info(string message)
    {
        Write("INFO", message);
    }

    public void Error(string message)
    {
        Write("ERROR", message);
    }

    private void Write(string level, string message)
    {
        Console.Error.WriteLine($"{level} {_typeName}: {message}");
    }
}
