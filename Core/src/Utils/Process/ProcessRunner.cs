/*
 * Runs external programs, either fire-and-forget or awaited until they exit. The public awaited
 * overloads build a ProcessStartInfo and pass it to the private RunAsync. That method forces a
 * direct start with both output streams redirected, and hands each stdout and stderr line to the
 * matching callback as it arrives. When the token is cancelled, the wait does not throw: the child
 * is killed, optionally with its whole tree, and its exit code is returned, or -1 if it has not
 * exited after 5 seconds.
 */
using System.Diagnostics;
using System.Text;

namespace Core.Utils.Process;

/// <summary>
/// Starts child processes: detached ones that outlive this process, and awaited ones whose
/// stdout and stderr lines are handed on. A cancel kills the child and returns its exit code.
/// </summary>
public static class ProcessRunner
{
    /// <summary>
    /// Only the local Process handle is disposed; the child itself keeps running.
    /// </summary>
    public static void StartDetached(string fileName, IReadOnlyList<string> args) =>
        System.Diagnostics.Process.Start(new ProcessStartInfo(fileName, args) { UseShellExecute = false })?.Dispose();

    /// <summary>
    /// The arguments go as one command line, and cancelling always kills the whole process tree.
    /// </summary>
    public static Task<int> RunAsync(string fileName, string arguments, Action<string>? log = null, Action<string>? logError = null, CancellationToken ct = default) =>
        RunAsync(new ProcessStartInfo(fileName, arguments), log, logError, true, ct);

    public static Task<int> RunAsync(string fileName, IReadOnlyList<string> args, string workingDirectory = "", IReadOnlyDictionary<string, string>? environment = null,
        Action<string>? log = null, Action<string>? logError = null, bool killTreeOnCancel = true, CancellationToken ct = default, Encoding? outputEncoding = null)
    {
        // A null outputEncoding leaves the default encoding for both streams.
        var psi = new ProcessStartInfo(fileName, args) { WorkingDirectory = workingDirectory, StandardOutputEncoding = outputEncoding, StandardErrorEncoding = outputEncoding };
        // Each entry adds or replaces a variable in the environment the child inherits.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) psi.Environment[key] = value;
        return RunAsync(psi, log, logError, killTreeOnCancel, ct);
    }

    private static async Task<int> RunAsync(ProcessStartInfo psi, Action<string>? log, Action<string>? logError, bool killTree, CancellationToken ct)
    {
        // Redirection needs UseShellExecute off, so it is forced here for every overload.
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        using var process = new System.Diagnostics.Process { StartInfo = psi };
        // A null Data marks the end of the stream and is not passed on.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) log?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) logError?.Invoke(e.Data); };
        process.Start();
        // Both streams are read asynchronously from here on, so a full pipe cannot block the child
        // while this method waits.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The caller checks its token afterwards, so the cancel only ends the child.
            try { process.Kill(killTree); } catch (InvalidOperationException) { }
            // ExitCode would throw if the child were still running, so -1 is returned after 5
            // seconds.
            if (!process.WaitForExit(5000)) return -1;
        }
        return process.ExitCode;
    }
}
