/*
 * A value returned by a session's BeginScope holds the start timestamp. Disposing it, typically
 * through a using block, records one complete event that ends at the moment of disposal.
 */
using System;
using System.Diagnostics;

namespace Core.Utils.Logging;

public readonly struct TraceScope : IDisposable
{
    private readonly ChromeTraceSession? _session;
    private readonly int _tid;
    private readonly string? _name;
    private readonly long _startTimestamp;
    private readonly long? _frameId;

    internal TraceScope(ChromeTraceSession? session, int tid, string? name, long startTimestamp, long? frameId)
    {
        _session = session;
        _tid = tid;
        _name = name;
        _startTimestamp = startTimestamp;
        _frameId = frameId;
    }

    /// <summary>
    /// Default scopes (no session) and unnamed scopes record nothing, so disposing them is
    /// harmless.
    /// </summary>
    public void Dispose()
    {
        if (_session is null || string.IsNullOrWhiteSpace(_name))
        {
            return;
        }

        _session.AddCompleteEvent(
            _tid,
            _name,
            _startTimestamp,
            Stopwatch.GetTimestamp(),
            _frameId);
    }
}
