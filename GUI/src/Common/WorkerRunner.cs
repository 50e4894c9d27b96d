/*
 * Runs a processing job in a separate autocam CLI process and turns what that process prints into
 * callbacks and a final ProcessingRunStatus. RunAsync writes the request options to a temporary
 * job config, runs the worker through RunProcessAsync, and deletes the config whatever the
 * outcome. Standard-output lines that start with the event prefix are parsed as JSON progress,
 * status or error events, and every other line goes to OnLog. Pause, Resume and stop are written
 * as text lines to the worker's standard input through _process, which is set only while a worker
 * is running. The exit code, together with whether a stop was requested and whether an error event
 * arrived, decides the returned status.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Core.Runtime;
using Core.Utils.Logging;

namespace GUI.Common;

/// <summary>
/// Launches the processing engine as a child process (<c>autocam worker</c>) and relays its
/// status events. A crash of the worker cannot take the GUI down with it.
/// </summary>
public sealed class WorkerRunner
{
    /// <summary>
    /// The match is ordinal and includes the trailing space, and the rest of the line after the
    /// prefix is parsed as JSON.
    /// </summary>
    private const string EventPrefix = "@acgui ";

    /// <summary>
    /// SendControl may read this from a different thread than the one running RunAsync. Marking it
    /// volatile makes that thread see the process being set and cleared.
    /// </summary>
    private volatile Process? _process;

    /// <summary>How long a stopping worker may stay silent before it is killed.</summary>
    private static readonly TimeSpan StopGracePeriod = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Pause does nothing when no worker is running, and a command that cannot be delivered is only
    /// logged.
    /// </summary>
    public void Pause()
    {
        SendControl("pause");
    }

    public void Resume()
    {
        SendControl("resume");
    }

    public async Task<ProcessingRunStatus> RunAsync(
        ProcessingStartRequest request,
        ProcessingCallbacks callbacks,
        CancellationToken cancellationToken)
    {
        var cliPath = EnvironmentResolver.AutocamCliPath;
        // A missing executable is reported through OnError as Failed before any config file is
        // created, so the cleanup below is not needed.
        if (!File.Exists(cliPath))
        {
            callbacks.OnError?.Invoke(new FileNotFoundException(
                $"Autocam worker executable not found at '{cliPath}'. In development, run: dotnet build src/CLI/CLI.csproj",
                cliPath));
            return ProcessingRunStatus.Failed;
        }

        // A fresh GUID gives every run its own config file, so separate runs never overwrite each
        // other's job.
        var configPath = Path.Combine(EnvironmentResolver.TempPath, $"job_{Guid.NewGuid():N}.json");
        try
        {
            // Same format the CLI's --config accepts, so a worker run behaves exactly like a CLI run.
            PipelineSettings.SaveRunConfig(configPath, request.Options);
            if (!OperatingSystem.IsWindows())
            {
                // The config sits in the shared temp directory, so on Unix it is limited to owner
                // read and write. This step is skipped on Windows, where SetUnixFileMode is not
                // supported.
                File.SetUnixFileMode(configPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            return await RunProcessAsync(cliPath, configPath, callbacks, cancellationToken);
        }
        catch (Exception exception)
        {
            callbacks.OnError?.Invoke(exception);
            return ProcessingRunStatus.Failed;
        }
        finally
        {
            // The config is deleted whether the run succeeded, failed or threw, and a failed
            // delete is only logged so it never changes the returned status.
            _process = null;
            try
            {
                File.Delete(configPath);
            }
            catch (Exception exception)
            {
                Logger.Log($"[worker] could not delete job config: {exception.Message}", logToErrorStream: true);
            }
        }
    }

    private async Task<ProcessingRunStatus> RunProcessAsync(
        string cliPath,
        string configPath,
        ProcessingCallbacks callbacks,
        CancellationToken cancellationToken)
    {
        // Standard input is redirected so control commands can be sent, and both output streams
        // are redirected so they can be read as events and log lines.
        var startInfo = new ProcessStartInfo
        {
            FileName = cliPath,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = EnvironmentResolver.TempPath
        };

        // The worker logs under the GUI's session.
        startInfo.Environment["AUTOCAM_SESSION"] = Logger.AppSession;

        startInfo.ArgumentList.Add("worker");
        startInfo.ArgumentList.Add("--config");
        startInfo.ArgumentList.Add(configPath);

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        try
        {
            // The output handlers capture these locals and run on other threads. lastOutputTicks
            // is therefore written and read with Volatile, because the stop loop reads it while
            // the handlers update it.
            var stopRequested = false;
            ProcessingRunStatus? reportedStatus = null;
            var errorReported = false;
            // Updated on every output line; the stop grace period counts from it.
            var lastOutputTicks = Environment.TickCount64;
            // Keeps only the last three non-event lines and is locked because the output handler
            // and the exit report both touch it.
            var lastLog = new System.Collections.Generic.Queue<string>();
            var lastStdErr = string.Empty;
            var runStopwatch = Stopwatch.StartNew();

            // Events carry the "@acgui " prefix; everything else is log output.
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is null)
                {
                    return;
                }

                Volatile.Write(ref lastOutputTicks, Environment.TickCount64);

                if (e.Data.StartsWith(EventPrefix, StringComparison.Ordinal))
                {
                    var status = HandleEvent(e.Data[EventPrefix.Length..], callbacks, ref errorReported);
                    // Progress and error events return null, so the most recent status event is
                    // kept rather than erased.
                    reportedStatus = status ?? reportedStatus;
                }
                else
                {
                    lock (lastLog)
                    {
                        lastLog.Enqueue(e.Data);
                        if (lastLog.Count > 3)
                        {
                            lastLog.Dequeue();
                        }
                    }

                    callbacks.OnLog?.Invoke(e.Data);
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null)
                {
                    return;
                }

                Volatile.Write(ref lastOutputTicks, Environment.TickCount64);
                // Only the most recent standard-error line is kept for the exit report.
                lastStdErr = e.Data;
                callbacks.OnLog?.Invoke(e.Data);
            };

            // If the GUI process exits while the worker runs, the worker is killed rather than left behind.
            EventHandler exitHandler = (_, _) => KillQuietly(process);
            // Unsubscribed in the finally below, so handlers from earlier runs do not pile up on
            // the app domain.
            AppDomain.CurrentDomain.ProcessExit += exitHandler;

            try
            {
                process.Start();
                // _process is set only after Start, so SendControl never writes to a process that
                // has not started. The asynchronous reads must also begin after Start.
                _process = process;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                try
                {
                    await process.WaitForExitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation does not kill the worker at once: it sends "stop" and gives the
                    // worker time to wind down.
                    stopRequested = true;
                    SendControl("stop");
                    // A worker that stays silent for the whole grace period is killed, so a stop that
                    // hangs cannot leave the job stopping forever.
                    while (true)
                    {
                        // This is the remaining grace time in milliseconds. For example, if the
                        // last output came 12 s ago, 30000 - 12000 gives an 18000 ms wait. If a
                        // line arrives during that wait, the next pass measures again from the new
                        // timestamp.
                        var silence = StopGracePeriod.TotalMilliseconds - (Environment.TickCount64 - Volatile.Read(ref lastOutputTicks));
                        if (silence <= 0)
                        {
                            Logger.Log("[worker] no output within the stop grace period; killing the worker.", logToErrorStream: true);
                            KillQuietly(process);
                            // Waiting without a token after the kill ensures that ExitCode can be
                            // read below.
                            await process.WaitForExitAsync(CancellationToken.None);
                            break;
                        }

                        using var grace = new CancellationTokenSource(TimeSpan.FromMilliseconds(silence));
                        try
                        {
                            await process.WaitForExitAsync(grace.Token);
                            break;
                        }
                        catch (OperationCanceledException)
                        {
                            // Output may have arrived while waiting; measure the silence afresh.
                        }
                    }
                }

                var code = process.ExitCode;

                // A run that ends without a status event reports its exit code and last output lines.
                if (!reportedStatus.HasValue && !stopRequested)
                {
                    string lastLine;
                    lock (lastLog)
                    {
                        lastLine = string.Join(" | ", lastLog);
                    }

                    Logger.LogToRemote(
                        "Autocam.GUI.WorkerException",
                        Logger.Fields(
                            ("exit", code),
                            ("exit_hex", $"0x{code:X8}"),
                            ("duration", Math.Round(runStopwatch.Elapsed.TotalSeconds, 1)),
                            ("stderr", lastStdErr.Length > 0 ? lastStdErr : null),
                            ("log", lastLine.Length > 0 ? lastLine : null)),
                        error: true);
                }

                // Any code outside 0 to 5 after a requested stop, such as one from a killed
                // worker, counts as Canceled. Otherwise it is reported as an unexpected exit.
                return code switch
                {
                    0 => ProcessingRunStatus.Succeeded,
                    1 => ProcessingRunStatus.Failed,
                    // 2: the worker rejected the job; a reported error event keeps its payload.
                    2 => errorReported ? ProcessingRunStatus.Failed : FailUsage(callbacks),
                    3 => ProcessingRunStatus.Canceled,
                    4 => ProcessingRunStatus.Refused,
                    5 => ProcessingRunStatus.Limited,
                    _ => stopRequested ? ProcessingRunStatus.Canceled : FailUnexpected(code, callbacks)
                };
            }
            finally
            {
                AppDomain.CurrentDomain.ProcessExit -= exitHandler;
                _process = null;
            }
        }
        finally
        {
            process?.Dispose();
        }
    }

    private static ProcessingRunStatus FailUsage(ProcessingCallbacks callbacks)
    {
        callbacks.OnError?.Invoke(new InvalidOperationException(
            "The processing worker rejected the job configuration; see the run log for details."));
        return ProcessingRunStatus.Failed;
    }

    private static ProcessingRunStatus FailUnexpected(int code, ProcessingCallbacks callbacks)
    {
        callbacks.OnError?.Invoke(new InvalidOperationException(
            $"The processing worker exited unexpectedly (code {code})."));
        return ProcessingRunStatus.Failed;
    }

    /// <summary>
    /// Only a status event returns a value. Progress and error events go to callbacks, and unknown
    /// types are ignored. A malformed line, a missing required property or an unknown status name
    /// is logged and the line is skipped, so one bad event never ends the run.
    /// </summary>
    private static ProcessingRunStatus? HandleEvent(
        string json,
        ProcessingCallbacks callbacks,
        ref bool errorReported)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "progress":
                    var update = new ProcessingProgressUpdate(
                        Enum.Parse<ProcessingRunStatus>(root.GetProperty("status").GetString()!),
                        root.GetProperty("processed").GetInt64(),
                        root.GetProperty("dropped").GetInt64(),
                        root.TryGetProperty("total", out var total) && total.ValueKind == JsonValueKind.Number
                            ? total.GetInt64()
                            : null,
                        root.GetProperty("msPerFrame").GetDouble(),
                        TimeSpan.FromMilliseconds(root.GetProperty("elapsedMs").GetDouble()),
                        root.TryGetProperty("etaMs", out var eta) && eta.ValueKind == JsonValueKind.Number
                            ? TimeSpan.FromMilliseconds(eta.GetDouble())
                            : null,
                        root.TryGetProperty("sourceFps", out var fps) && fps.ValueKind == JsonValueKind.Number
                            ? fps.GetDouble()
                            : null);
                    callbacks.OnProgress?.Invoke(update);
                    break;

                case "status":
                    return Enum.Parse<ProcessingRunStatus>(root.GetProperty("status").GetString()!);

                case "error":
                    var message = root.GetProperty("message").GetString() ?? "Processing failed.";
                    // The detail falls back to the message when it is missing or null.
                    var detail = root.TryGetProperty("detail", out var d)
                        ? d.GetString() ?? message
                        : message;
                    callbacks.OnError?.Invoke(new WorkerRunException(message, detail));
                    // Setting this flag stops exit code 2 from adding the generic rejection error
                    // on top of this one.
                    errorReported = true;
                    break;
            }
        }
        catch (Exception exception)
        {
            Logger.Log($"[worker] unreadable event: {exception.Message}", logToErrorStream: true);
        }

        return null;
    }

    private void SendControl(string command)
    {
        // Taking a local copy means a concurrent clear of _process cannot null it between the
        // check and the write.
        var process = _process;
        if (process is null)
        {
            return;
        }

        try
        {
            // A write that fails, for example because the worker has already exited, is logged and
            // otherwise ignored.
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }
        catch (Exception exception)
        {
            Logger.Log($"[worker] control '{command}' not delivered: {exception.Message}", logToErrorStream: true);
        }
    }

    private static void KillQuietly(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Killing the whole tree also ends any processes the worker started itself.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // Already gone.
        }
        catch (Win32Exception)
        {
            // Access denied on Windows; the process is on its way out anyway.
        }
    }

    /// <summary>A worker failure whose text form is the technical detail.</summary>
    private sealed class WorkerRunException(string message, string detail) : Exception(message)
    {
        /// <summary>
        /// Message still holds the short text passed to the base constructor.
        /// </summary>
        public override string ToString() => detail;
    }
}
