/*
 * Binds a trace session to one thread id, so stage code records scopes and complete events on its
 * own trace row without passing the id around. Each method forwards to the session with the stored
 * id.
 */
using System.Collections.Generic;

namespace Core.Utils.Logging;

public readonly struct ChromeTraceLane
{
    private readonly ChromeTraceSession? _session;
    private readonly int _tid;

    internal ChromeTraceLane(ChromeTraceSession? session, int tid)
    {
        _session = session;
        _tid = tid;
    }

    /// <summary>
    /// A default lane has no session, so IsEnabled is false and every method returns at once. Calls
    /// with a blank name are dropped the same way.
    /// </summary>
    public bool IsEnabled => _session is not null;

    public TraceScope BeginScope(string name, long? frameId = null)
    {
        if (_session is null || string.IsNullOrWhiteSpace(name))
        {
            return default;
        }

        return _session.BeginScope(_tid, name, frameId);
    }

    public void AddCompleteEvent(string name, long frameId, long startTimestamp, long endTimestamp)
    {
        if (_session is null || string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        _session.AddCompleteEvent(_tid, name, startTimestamp, endTimestamp, frameId);
    }

    public void AddCompleteEvent(string name, long startTimestamp, long endTimestamp, Dictionary<string, object?>? args)
    {
        if (_session is null || string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        _session.AddCompleteEvent(_tid, name, startTimestamp, endTimestamp, frameId: null, args);
    }
}
