using System.Text.Json;
using Core.Runtime;

namespace Core.Utils.Logging;

/// <summary>
/// UpdateTimestamp prefixes console lines with the time; a null LogFilePath means
/// logs/&lt;session&gt;.log in the persistent data folder.
/// </summary>
public sealed record LoggerInitOptions(bool UpdateTimestamp, bool LogToStdout, bool LogToStderr, string? LogFilePath = null);

/// <summary>
/// Process-wide log. Every line is scrubbed by LogRedactor, goes to the console as the options say
/// and is appended to the session log file. Thread-safe, never throws, and silent after shutdown.
/// </summary>
public static class Logger
{
    private static readonly object Gate = new();
    // Before Initialize lines go to stderr only, so a worker's stdout stays clean.
    private static LoggerInitOptions _options = new(false, false, true);
    private static StreamWriter? _file;
    private static bool _initialized, _shutDown;

    public static string Version { get; set; } = "0.0.0";

    // A worker inherits its GUI's session through AUTOCAM_SESSION, so both write one session log.
    public static string AppSession { get; private set; } =
        Environment.GetEnvironmentVariable("AUTOCAM_SESSION") is { Length: > 0 } session ? session : $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..8]}";

    public static void Initialize(LoggerInitOptions options)
    {
        lock (Gate)
        {
            if (_initialized || _shutDown) return;
            _initialized = true;
            _options = options;
            try
            {
                var path = options.LogFilePath ?? Path.Combine(EnvironmentResolver.AutocamPersistentPath, "logs", AppSession + ".log");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                _file.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} session {AppSession}, version {Version}, pid {Environment.ProcessId}");
            }
            catch { _file = null; }
        }
    }

    // A normal line goes to stdout, or to stderr when stdout is off; an error line goes to stderr.
    public static void Log(string message, bool logToErrorStream = false) => Write(message, logToErrorStream, toConsole: true);

    // Telemetry events stay local: the event is written to the log file only.
    public static void LogToRemote(string eventName, string fields, bool error = false) =>
        Write($"[event] {eventName} {fields}", error, toConsole: false);

    // A JSON object of the fields; null values are left out.
    public static string Fields(params (string Key, object? Value)[] fields)
    {
        var map = new Dictionary<string, object>();
        foreach (var (key, value) in fields)
            if (value is not null) map[key] = value;
        try { return JsonSerializer.Serialize(map); } catch { return "{}"; }
    }

    public static async Task FlushAsync(TimeSpan timeout)
    {
        try { await Task.Run(() => { lock (Gate) _file?.Flush(); Console.Out.Flush(); }).WaitAsync(timeout).ConfigureAwait(false); }
        catch { }
    }

    // Safe to call more than once and to wait on synchronously (e.g. from a signal handler).
    public static async Task ShutdownAsync()
    {
        await FlushAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        lock (Gate)
        {
            _shutDown = true;
            try { _file?.Dispose(); } catch { }
            _file = null;
        }
    }

    private static void Write(string message, bool error, bool toConsole)
    {
        try
        {
            var line = LogRedactor.Scrub(message ?? "");
            lock (Gate)
            {
                if (_shutDown) return;
                var now = DateTime.Now;
                var console = !toConsole ? null : !error && _options.LogToStdout ? Console.Out : _options.LogToStderr ? Console.Error : null;
                console?.WriteLine(_options.UpdateTimestamp ? $"[{now:HH:mm:ss.fff}] {line}" : line);
                _file?.WriteLine($"{now:yyyy-MM-dd HH:mm:ss.fff} {(error ? "E" : "I")} {line}");
            }
        }
        catch { }
    }
}
