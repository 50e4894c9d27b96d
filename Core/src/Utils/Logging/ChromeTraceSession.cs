/*
 * Collects timed events in memory and writes them once, on Dispose, as a JSON file in the Chrome
 * trace event format. The constructor records the process-name metadata and a Stopwatch origin.
 * RegisterStageLane adds thread-name metadata and hands out a lane for that thread id. Lanes and
 * scopes call back into AddCompleteEvent, which converts Stopwatch timestamps into microseconds
 * relative to that origin. One lock guards the event list and the disposed flag, so events can
 * arrive from several threads. After Dispose, later complete events are ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Core.Runtime;

namespace Core.Utils.Logging;

public sealed class ChromeTraceSession : IDisposable
{
    /// <summary>
    /// Outputs starting with any of these schemes, or containing "://" at all, are treated as
    /// non-file targets, so the trace goes to the persistent path instead.
    /// </summary>
    private static readonly string[] StreamingOutputPrefixes =
    [
        "srt://", "udp://", "tcp://", "http://", "https://", "rtmp://", "rtmps://",
    ];

    private readonly string _outputPath;
    private readonly int _pid;
    /// <summary>
    /// Origin for every "ts" value, so timestamps in the file start near zero at session creation.
    /// </summary>
    private readonly long _startTimestamp;
    private readonly Action<string>? _log;
    private readonly List<ChromeTraceEvent> _events = [];
    private readonly object _gate = new();
    private bool _disposed;

    public ChromeTraceSession(string outputPath, string processName, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Trace output path must not be empty.", nameof(outputPath));
        }

        if (string.IsNullOrWhiteSpace(processName))
        {
            throw new ArgumentException("Process name must not be empty.", nameof(processName));
        }

        _outputPath = outputPath;
        _pid = Environment.ProcessId;
        _startTimestamp = Stopwatch.GetTimestamp();
        _log = log;
        AddMetadataEvent("process_name", 0, processName);
    }

    public string OutputPath => _outputPath;

    /// <summary>
    /// Returns null when tracing is off, so callers need no session at all in that case.
    /// </summary>
    public static ChromeTraceSession? CreateFromRequest(ProcessingStartRequest request, Action<string>? log = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        var options = request.Options;
        ArgumentNullException.ThrowIfNull(options);
        if (!options.EnableChromeTrace)
        {
            return null;
        }

        return new ChromeTraceSession(ResolveOutputPath(options.OutputPath), $"Autocam {request.Mode}", log);
    }

    public ChromeTraceLane RegisterStageLane(string stageName, int tid)
    {
        if (string.IsNullOrWhiteSpace(stageName))
        {
            throw new ArgumentException("Stage name must not be empty.", nameof(stageName));
        }

        AddMetadataEvent("thread_name", tid, stageName);
        return new ChromeTraceLane(this, tid);
    }

    /// <summary>
    /// The start time is taken here; the matching end is taken when the returned scope is disposed.
    /// After disposal, a default scope is returned whose Dispose does nothing.
    /// </summary>
    internal TraceScope BeginScope(int tid, string name, long? frameId = null)
    {
        if (_disposed)
        {
            return default;
        }

        return new TraceScope(this, tid, name, Stopwatch.GetTimestamp(), frameId);
    }

    internal void AddCompleteEvent(
        int tid,
        string name,
        long startTimestamp,
        long endTimestamp,
        long? frameId,
        Dictionary<string, object?>? args = null)
    {
        if (_disposed)
        {
            return;
        }

        // A negative duration, for example when the end timestamp is earlier than the start, is
        // clamped to zero.
        var startMicroseconds = ToMicroseconds(startTimestamp);
        var durationMicroseconds = Math.Max(0, ToMicroseconds(endTimestamp) - startMicroseconds);
        // The caller's dictionary is copied, so later changes to it do not alter the recorded
        // event. A frame id is written under "frameId" and overwrites any caller value with that
        // key.
        var eventArgs = args is null ? null : new Dictionary<string, object?>(args);
        if (frameId.HasValue)
        {
            eventArgs ??= [];
            eventArgs["frameId"] = frameId.Value;
        }

        // The flag is checked again under the lock because Dispose may have taken its snapshot
        // since the first check. Without this, an event could be added to a list that is never
        // written.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Phase "X" is a complete event: a start "ts" plus a "dur", both in microseconds.
            _events.Add(
                new ChromeTraceEvent
                {
                    Name = name,
                    Phase = "X",
                    ProcessId = _pid,
                    ThreadId = tid,
                    TimestampMicroseconds = startMicroseconds,
                    DurationMicroseconds = durationMicroseconds,
                    Args = eventArgs,
                });
        }
    }

    public void Dispose()
    {
        // The list is copied under the lock, and file I/O happens outside it, so threads adding
        // events are not held up by the write. Write failures are only logged, never thrown.
        List<ChromeTraceEvent> events;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            events = [.. _events];
        }

        try
        {
            var directory = Path.GetDirectoryName(_outputPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var document = new ChromeTraceFile { TraceEvents = events };
            // WhenWritingNull omits "dur" and "args" when they are null. Metadata events have no
            // duration, so they carry no "dur" field.
            var json = JsonSerializer.Serialize(
                document,
                new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                });
            File.WriteAllText(_outputPath, json);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"[trace] failed to write Chrome trace '{_outputPath}': {ex.Message}");
        }
    }

    private void AddMetadataEvent(string name, int tid, string value)
    {
        lock (_gate)
        {
            // Phase "M" metadata names a process (tid 0 here) or a thread. Its timestamp is fixed
            // at 0.
            _events.Add(
                new ChromeTraceEvent
                {
                    Name = name,
                    Phase = "M",
                    ProcessId = _pid,
                    ThreadId = tid,
                    TimestampMicroseconds = 0,
                    Args = new Dictionary<string, object?> { ["name"] = value },
                });
        }
    }

    /// <summary>
    /// The whole seconds and the remainder are scaled separately, so ticks are not multiplied by a
    /// million in one step. Example with Frequency 10,000,000 and 25,000,003 elapsed ticks: whole
    /// 2, remainder 5,000,003, giving 2,000,000 + 500,000 = 2,500,000 µs. Real overflow still
    /// throws OverflowException because of checked.
    /// </summary>
    private long ToMicroseconds(long timestamp)
    {
        var elapsedTicks = timestamp - _startTimestamp;
        var whole = elapsedTicks / Stopwatch.Frequency;
        var remainder = elapsedTicks % Stopwatch.Frequency;
        return checked(whole * 1_000_000 + remainder * 1_000_000 / Stopwatch.Frequency);
    }

    /// <summary>
    /// A local file output keeps its folder and base name. For example, "out/match.mp4" becomes
    /// "out/match.trace.json", and a bare "match.mp4" goes to the current directory. A stream URL
    /// or an empty path falls back to a fixed file under EnvironmentResolver.AutocamPersistentPath.
    /// </summary>
    private static string ResolveOutputPath(string? outputPath)
    {
        if (!string.IsNullOrWhiteSpace(outputPath) && IsLocalFileOutputPath(outputPath))
        {
            var directory = Path.GetDirectoryName(outputPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = Directory.GetCurrentDirectory();
            }

            var outputName = Path.GetFileNameWithoutExtension(outputPath);
            if (string.IsNullOrWhiteSpace(outputName))
            {
                outputName = "autocam";
            }

            return Path.Combine(directory, outputName + ".trace.json");
        }

        return Path.Combine(EnvironmentResolver.AutocamPersistentPath, "autocam_trace.json");
    }

    private static bool IsLocalFileOutputPath(string outputPath)
    {
        foreach (var prefix in StreamingOutputPrefixes)
        {
            if (outputPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return !outputPath.Contains("://", StringComparison.Ordinal);
    }

    private sealed class ChromeTraceFile
    {
        [JsonPropertyName("traceEvents")]
        public required List<ChromeTraceEvent> TraceEvents { get; init; }
    }

    private sealed class ChromeTraceEvent
    {
        [JsonPropertyName("name")]
        public required string Name { get; init; }

        [JsonPropertyName("ph")]
        public required string Phase { get; init; }

        [JsonPropertyName("pid")]
        public required int ProcessId { get; init; }

        [JsonPropertyName("tid")]
        public required int ThreadId { get; init; }

        [JsonPropertyName("ts")]
        public required long TimestampMicroseconds { get; init; }

        [JsonPropertyName("dur")]
        public long? DurationMicroseconds { get; init; }

        [JsonPropertyName("args")]
        public Dictionary<string, object?>? Args { get; init; }
    }
}
