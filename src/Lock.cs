using System;
using System.Threading;
namespace Google.Hpe.Utils;

/// <summary>
/// Holds an object's monitor for the scope of a using declaration:
/// <c>using var @lock = Lock.On(mutex);</c>
/// </summary>
public readonly struct Lock : IDisposable
{
    private readonly object _target;

    private Lock(object target)
    {
        _target = target;
    }

    /// <summary>
    /// Enters the monitor of <paramref name="target"/>; disposing the result leaves it.
    /// </summary>
    public static Lock On(object target)
    {
        Monitor.Enter(target);
        return new Lock(target);
    }

    public void Dispose()
    {
        Monitor.Exit(_target);
    }
}
