/*
 * Runs the command-line front end: it parses the arguments, prints version and update notices for
 * non-worker runs, then handles help, update, Windows ML download, licence activation or a
 * processing run. Stop signals are trapped. During a run the first one cancels the shared token
 * source and a second lets the process terminate; before a run a signal exits at once, and after
 * it signals are swallowed. In worker mode stdout carries only "@acgui "-prefixed JSON events,
 * logs go to stderr, and stdin lines can pause, resume or stop the runner. Cleanup marks the run
 * finished, releases the signal registrations and flushes the logger.
 */
using System.Runtime.InteropServices;
using Core.Cli;
using Core.ML;
using Core.Runtime;
using Core.Utils;
using Core.Utils.Logging;
using Core.Utils.Media;
using Core.Utils.Update;

internal class Program
{
    /// <summary>
    /// Blocks on the async body so its int becomes the process exit code.
    /// </summary>
    private static int Main(string[] args) => RunAsync(args).GetAwaiter().GetResult();

    private static async Task<int> RunAsync(string[] args)
    {
        var appVersion = EnvironmentResolver.AppVersion;
        Logger.Version = appVersion;
        // Worker mode is decided from the raw first argument before parsing, so logging setup and
        // error events can use it even when parsing throws.
        var isWorker = args.Length != 0 && string.Equals(args[0].Trim(), "worker", StringComparison.OrdinalIgnoreCase);

        // Log to stderr in worker mode so stdout stays the clean JSON IPC channel.
        Logger.Initialize(new LoggerInitOptions(
            UpdateTimestamp: true,
            LogToStdout: !isWorker,
            LogToStderr: true));

        // Returned only after the catch block runs, because every normal branch returns from
        // inside the try.
        var exitCode = ExitCode.Success;
        var runCancellation = new CancellationTokenSource();
        // These locals are shared with the signal handler, which may run on another thread, hence
        // the Volatile and Interlocked access.
        var stopSignalRegistrations = new List<PosixSignalRegistration>();
        var runFinished = false;
        var runActive = false;
        var stopHandlerBlocked = false;
        var runStopCount = 0;

        // Uses runFinished and runActive to choose between swallowing the signal, exiting at once,
        // cancelling gracefully or letting the default termination proceed.
        void OnStopSignal(PosixSignalContext context)
        {
            // Once cleanup has started, late signals are suppressed so they cannot kill the
            // process while the logger flushes.
            if (Volatile.Read(ref runFinished))
            {
                context.Cancel = true;
                return;
            }

            // Before the processing run starts, for example during update checks or activation,
            // there is nothing to wind down, so the log is flushed and the process exits with the
            // canceled code.
            if (!Volatile.Read(ref runActive))
            {
                Logger.Log($"[cli] stop requested ({context.Signal}); exiting.");
                Logger.ShutdownAsync().GetAwaiter().GetResult();
                Environment.Exit(ExitCode.Canceled);
                return;
            }

            var count = Interlocked.Increment(ref runStopCount);
            // First signal during a run: suppress the default termination and cancel the token so
            // the runner can stop and return a status.
            if (count == 1)
            {
                Logger.Log($"[cli] stop requested ({context.Signal}); canceling processing...");

                context.Cancel = true;
                // The source is disposed during cleanup, so a signal racing with shutdown can find
                // it already disposed.
                try
                {
                    runCancellation.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }

                // Windows console close may be terminal shortly after the handler returns.
                // Keep processing running and let the parent process observe the exit code.
                if (OperatingSystem.IsWindows() && context.Signal is PosixSignal.SIGTERM or PosixSignal.SIGHUP)
                {
                    // Tells the cleanup code not to dispose the registrations while this handler
                    // thread stays parked.
                    Volatile.Write(ref stopHandlerBlocked, true);
                    // This handler thread blocks for good, and the main flow continues until the
                    // run returns its exit code.
                    Thread.Sleep(Timeout.Infinite);
                }
                return;
            }

            // Any later signal leaves Cancel false, so the default action ends the process;
            // pressing Ctrl+C twice kills it.
            Logger.Log($"[cli] stop requested again ({context.Signal}); terminating immediately.");
            context.Cancel = false;
        }

        // All four signals share one handler and counter, so SIGINT followed by SIGTERM counts as
        // a second request.
        foreach (var signal in new[]
        {
            PosixSignal.SIGINT,
            PosixSignal.SIGTERM,
            PosixSignal.SIGHUP,
            PosixSignal.SIGQUIT
        })
        {
            stopSignalRegistrations.Add(PosixSignalRegistration.Create(signal, OnStopSignal));
        }

        try
        {
            CliInvocation invocation;
            try
            {
                invocation = FlagsCliRequestParser.Parse(args);
            }
            catch (CliUsageException ex)
            {
                // An empty message is not printed, and the blank line separates it from the help
                // hint.
                if (!string.IsNullOrWhiteSpace(ex.Message))
                {
                    Logger.Log($"[cli] {ex.Message}");
                    Logger.Log(string.Empty);
                }

                Logger.Log("[cli] Run 'help' to see available commands and flags.");
                if (isWorker)
                {
                    // Falls back to the exception type name so the JSON error event always carries
                    // text.
                    WorkerEmit(new { type = "error", message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message });
                }
                return ExitCode.UsageError;
            }

            // Uses the parsed worker flag here, so the banner and update notices appear only for
            // interactive runs.
            if (!invocation.IsWorker)
            {
                Logger.Log($"Autocam Core v{appVersion}\n");
                var lastFailure = AutoUpdater.TakeLastUpdateFailure();
                if (lastFailure != null)
                {
                    Logger.Log($"Last update failed: {lastFailure}\n");
                }

                // The update command runs its own full check, so the availability notice is
                // skipped for it.
                if (invocation.Command != CliCommandKind.Update)
                {
                    var availability = await AutoUpdater.CheckForUpdateAvailabilityAsync(appVersion);
                    if (availability.IsUpdateAvailable && !string.IsNullOrWhiteSpace(availability.LatestVersion))
                    {
                        Logger.Log($"Newer version is available: v{availability.LatestVersion}\nRun 'update' to install.\n");
                    }
                }
            }

            if (invocation.Command == CliCommandKind.Help)
            {
                // Logs nothing when the effective flags are null.
                PrintInvocation(invocation.EffectiveFlags);
                Logger.Log(FlagsCliRequestParser.BuildUsageText(invocation.IncludeHiddenHelp));
                return ExitCode.Success;
            }

            if (invocation.Command == CliCommandKind.Update)
            {
                PrintInvocation(invocation.EffectiveFlags);
                var completed = await AutoUpdater.CheckForUpdatesAsync(
                    appVersion,
                    new ConsoleUpdater(),
                    relaunch: false,
                    log: s => Logger.Log(s));
                return completed ? ExitCode.Success : ExitCode.Failed;
            }

            if (invocation.Command == CliCommandKind.WinMlDownload)
            {
                PrintInvocation(invocation.EffectiveFlags);
                // The runtime is initialized before the providers are ensured; success is judged
                // by EnsureReadyFailed, so a run that installs nothing new still succeeds.
                CoreRunner.InitializeRuntime();
                var newlyInstalled = await WindowsMlRuntime.EnsureReadyAsync(s => Logger.Log(s));
                Logger.Log($"[cli] Windows ML execution providers newly installed: {(newlyInstalled.Count > 0 ? string.Join(", ", newlyInstalled) : "none")}");
                return WindowsMlRuntime.EnsureReadyFailed ? ExitCode.Failed : ExitCode.Success;
            }

            if (invocation.Command == CliCommandKind.Activate)
            {
                var activationToken = invocation.ActivationToken;
                if (string.IsNullOrWhiteSpace(activationToken))
                {
                    Logger.Log("[cli] Invalid CLI invocation: missing activation token.");
                    return 2;
                }
                // Registered with the redactor before activation runs and logs anything.
                LogRedactor.Register(activationToken);

                // runActive is still false here, so a stop signal exits rather than cancelling
                // this token.
                var (ok, message) = await Once.UserBase.LicenceFlow.ActivateAsync(
                    CoreRunner.UserBaseManager, activationToken, runCancellation.Token);
                if (!ok)
                {
                    Logger.Log($"[cli] License activation failed: {message}");
                    return 1;
                }
                Logger.Log("[cli] License activated.");
                return 0;
            }

            // Every command not handled above needs a processing request; without one it is a
            // usage error.
            if (invocation.Request == null)
            {
                Logger.Log("[cli] Invalid CLI invocation: missing processing request.");
                return ExitCode.UsageError;
            }
            // The stream-key candidate from the output path is registered before the flags are
            // printed and the run starts logging.
            LogRedactor.Register(MediaTools.StreamKeyCandidate(invocation.Request.Options.OutputPath));
            PrintInvocation(invocation.EffectiveFlags);

            var runner = new CoreRunner();
            if (invocation.IsWorker)
            {
                // Started before the run so a stdin "stop" cancels the same token source as the
                // signal handler.
                StartWorkerControlChannel(runner, runCancellation);
            }
            // From this point a stop signal cancels the run instead of exiting the process.
            Volatile.Write(ref runActive, true);
            var status = await runner.RunAsync(
                invocation.Request,
                new ProcessingCallbacks
                {
                    OnLog = message => Logger.Log(message),
                    OnProgress = progress =>
                    {
                        // A missing total or ETA prints as N/A; hh:mm:ss shows only the hours
                        // component, so 90 seconds prints 00:01:30 and 25 hours prints 01:00:00.
                        var total = progress.TotalFrames?.ToString() ?? "N/A";
                        var elapsed = progress.Elapsed.ToString(@"hh\:mm\:ss");
                        var eta = progress.Eta?.ToString(@"hh\:mm\:ss") ?? "N/A";
                        Logger.Log($"status={progress.Status} processed={progress.DecodedFrames} dropped={progress.DroppedFrames} total={total} elapsed={elapsed} msPerFrame={progress.MillisecondsPerFrame:F2} eta={eta}");
                        if (invocation.IsWorker)
                        {
                            // The worker event keeps raw numbers and serializes a missing total or
                            // ETA as null.
                            WorkerEmit(new
                            {
                                type = "progress",
                                status = progress.Status.ToString(),
                                processed = progress.DecodedFrames,
                                dropped = progress.DroppedFrames,
                                total = progress.TotalFrames,
                                msPerFrame = progress.MillisecondsPerFrame,
                                elapsedMs = progress.Elapsed.TotalMilliseconds,
                                etaMs = progress.Eta?.TotalMilliseconds,
                                sourceFps = progress.SourceFps
                            });
                        }
                    },
                    OnError = ex =>
                    {
                        // A media open failure logs only its message; any other exception logs its
                        // full text including the stack trace.
                        Logger.Log(ex is MediaOpenException
                            ? $"[cli] Error: {ex.Message}"
                            : $"[cli] {ex}");
                        if (invocation.IsWorker)
                        {
                            WorkerEmit(new { type = "error", message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message, detail = ex.ToString() });
                        }
                    }
                },
                runCancellation.Token);

            if (invocation.IsWorker)
            {
                // The final status event precedes the log line, and the exit code is derived from
                // the same status.
                WorkerEmit(new { type = "status", status = status.ToString() });
            }
            Logger.Log($"[cli] status: {status}");
            return ExitCode.FromStatus(status);
        }
        catch (Exception ex)
        {
            // Uses isWorker from the raw arguments because the parsed invocation may not exist
            // when the exception was thrown.
            Logger.Log($"[cli] {ex}");
            if (isWorker)
            {
                WorkerEmit(new { type = "error", message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message, detail = ex.ToString() });
            }
            exitCode = ExitCode.Failed;
        }
        finally
        {
            // Set first so signals that arrive during cleanup are swallowed.
            Volatile.Write(ref runFinished, true);
            // A handler parked inside a registration leaves them undisposed.
            if (!Volatile.Read(ref stopHandlerBlocked))
            {
                foreach (var registration in stopSignalRegistrations)
                {
                    registration.Dispose();
                }
            }

            // The handler and the stdin reader both guard against calling Cancel after this
            // disposal.
            runCancellation.Dispose();
            await Logger.ShutdownAsync();
        }

        return exitCode;
    }

    // Emits a JSON object prefixed with "@acgui " on stdout (worker mode only).
    private static void WorkerEmit(object payload) =>
        Console.WriteLine("@acgui " + System.Text.Json.JsonSerializer.Serialize(payload));

    // Background reader for stdin control messages ("pause", "resume", "stop").
    private static void StartWorkerControlChannel(CoreRunner runner, CancellationTokenSource runCancellation)
    {
        // The task is discarded and never awaited, so a reader still blocked on stdin does not
        // delay the return.
        _ = Task.Run(() =>
        {
            var stopRequested = false;
            try
            {
                string? line;
                while (!stopRequested && (line = Console.ReadLine()) != null)
                {
                    // Commands are trimmed and case-insensitive, so " PAUSE " pauses; unrecognized
                    // lines are ignored.
                    switch (line.Trim().ToLowerInvariant())
                    {
                        case "pause":
                            runner.Pause();
                            break;
                        case "resume":
                            runner.Resume();
                            break;
                        case "stop":
                            stopRequested = true;
                            break;
                    }
                }
                // Reached after a "stop" line or stdin EOF, so a parent closing stdin also cancels
                // the run.
                stopRequested = true; // graceful shutdown on stdin EOF
            }
            catch (Exception ex)
            {
                // A read failure only logs: stopRequested is still false here, so the run is not
                // cancelled.
                Logger.Log("[worker] control reader failed: " + ex.Message);
            }

            if (stopRequested)
            {
                // The run may already have finished and disposed the source.
                try { runCancellation.Cancel(); } catch (ObjectDisposedException) { }
            }
        });
    }

    private static void PrintInvocation(IReadOnlyList<string>? effectiveFlags)
    {
        if (effectiveFlags == null)
        {
            return;
        }

        Logger.Log($"[cli] passed args: {FormatArgumentList(effectiveFlags)}");
    }

    internal static string FormatArgumentList(IReadOnlyList<string> entries)
    {
        return entries.Count == 0 ? "<none>" : string.Join(", ", entries);
    }

}
