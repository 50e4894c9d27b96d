using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.Themes.Simple;
using Avalonia.Styling;
using GUI.Windows;
using GUI.Windows.Wizard;
using GUI.Updater;
using Core.ML;
using Core.Utils;
using Core.Utils.Logging;
using Core.Utils.Update;
using Core.Runtime;
using GUI.Localization;

namespace GUI;

/// <summary>
/// Entry type for the desktop app. Startup runs in Main, then AppMain drives a headless dispatcher
/// loop that ends only when the `stop` token is cancelled.
/// </summary>
internal class Program
{
    // Shared stop signal: lets the headless Avalonia main loop end cleanly
    // when the gallery (or main wizard) window closes. See AppMain.
    private static readonly CancellationTokenSource stop = new();

    [STAThread]
    private static void Main(string[] args)
    {
        // The version must be set before Initialize so the records written from here on carry it.
        Logger.Version = EnvironmentResolver.AppVersion;
        Logger.Initialize(new LoggerInitOptions(false, true, true, null));
        CoreRunner.InitializeRuntime();
        // Both sweeps are fire-and-forget, so startup never waits on disk cleanup.
        _ = TempSweeper.SweepStaleAsync();
        _ = AutoUpdater.CleanupLeftoversAsync(); // sweep an older run's staged update dirs

        // Idempotent, non-blocking, safe to call every startup. Logging routed
        // through the Logger channel (not console), so nothing writes to the
        // terminal yet: this runs before BuildAvaloniaApp's LogToTrace line.
        _ = WindowsMlRuntime.EnsureReadyAsync(log: s => Logger.Log(s))
            .ContinueWith(t =>
            {
                // This continuation runs on a pool thread. NotifyUser is still null until the
                // wizard assigns it, so a result that arrives early produces no toast.
                if (t.Result.Count > 0)
                    GlobalVariableHolder.NotifyUser?.Invoke(
                        Localization.Strings.GpuAcceleratorsInstalled(string.Join(", ", t.Result)),
                        Theme.Palette.Green);
                // Runs whether or not any accelerators were installed.
                HardwareReport.LogIfDue();
            }, TaskScheduler.Default);
        // Make the process working directory match the app's base directory.
        // The macOS launch wrapper execs the binary from Contents/MacOS, so the
        // process CWD is "/" and nothing relative resolves -- the saved config
        // is never found and the wizard reopens empty instead of resuming.
        var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // Skipped when the location is empty, leaving the working directory unchanged.
        if (!string.IsNullOrEmpty(baseDir))
        {
            Directory.SetCurrentDirectory(baseDir);
        }

        // Start hands control to AppMain with the same args. Everything after the
        // working-directory change resolves relative paths from the base directory.
        BuildAvaloniaApp().Start(AppMain, args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .UseSkia()
            .With(new SkiaOptions { MaxGpuResourceSizeBytes = 256 * 1024 * 1024 })
            .WithInterFont()
            .With(new AvaloniaNativePlatformOptions
            {
                OverlayPopups = true,
            })
            .LogToTrace();

    /// <summary>
    /// The AppDomain hook is attached before Initialize so that a failure during initialization is
    /// still reported as fatal.
    /// </summary>
    private static void AppMain(Avalonia.Application app, string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) ReportUnhandledException(ex, "appdomain", fatal: true);
        };
        app.Initialize();
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Marking the exception handled keeps the UI loop alive after a per-tick exception,
            // which is why it is reported as non-fatal.
            e.Handled = true;
            ReportUnhandledException(e.Exception, "dispatcher", fatal: false);
        };

        try
        {
            // Window-lifecycle shutdown: closing the wizard or gallery sets
            // `stop`, the headless main loop ends, and this method returns.
            StartApplication(args);
            // Blocks until `stop` is cancelled. Exceptions that escape the loop are treated as
            // fatal.
            Dispatcher.UIThread.MainLoop(stop.Token);
        }
        catch (Exception ex)
        {
            ReportUnhandledException(ex, "mainloop", fatal: true);
        }
        finally
        {
            // Drain queued records and close the crash-diagnostics logfile.
            Logger.ShutdownAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Builds either the gallery or the wizard. Order matters here: the session is restored before
    /// the wizard exists, and the toast channel is wired before Show.
    /// </summary>
    private static void StartApplication(String[] args)
    {
        // Resolve the effective UI language once, at startup, before any window
        // or toast is built.
        Catalogue.Init(LocalePrefs.Load());

        // Quick path: open the gallery directly without launching the wizard.
        // Closing the gallery ends the main loop.
        if (args.Contains("--gallery"))
        {
            var gallery = new Windows.Gallery.GalleryWindow();
            gallery.Show();
            // Without this handler, closing the gallery would leave the main loop running with no
            // window.
            gallery.Closed += (_, _) => stop.Cancel();
            return;
        }

        // Load saved credentials BEFORE building the wizard so the form opens
        // prefilled. Wrapped so a corrupt/missing payload falls back to
        // defaults rather than crashing the UI.
        try
        {
            // Loading is skipped when no payload file exists. Any load failure is swallowed, so
            // the form opens with defaults.
            if (CoreRunner.UserBaseManager.CheckIfPayloadFileExists())
                CoreRunner.UserBaseManager.LoadFromFile();
        }
        catch { }
        // `ignored` holds keys that are not persisted, and they are surfaced only after Show.
        var (progress, ignored) = PresetLoad.RestoreSession();
        WizardWindow wizard = new();
        if (progress.Count > 0) wizard.ApplyPresetProgress(progress);

        // Initialise the file picker service with this window as the parent.
        GlobalVariableHolder.DialogService.Init(wizard);

        // Bottom toast channel for the whole UI. Posts to the dispatcher since
        // callers may run off-thread.
        GlobalVariableHolder.NotifyUser = (message, accent) =>
            Dispatcher.UIThread.Post(() => wizard.ShowToast(message, accent));

        // Self-update flow (background check → offer → install + relaunch).
        var updates = new UpdateFlow(wizard, demoMode: args.Contains("--update-demo"));
        // A manual request and the automatic check on Opened both use the same UpdateFlow
        // instance.
        wizard.UpdateRequested = () => _ = updates.PromptAsync();

        // Check for a newer build once the window is up, off the startup path.
        wizard.Opened += async (_, _) => await updates.PromptAsync();

        // Sticky toasts are queued after Show so they attach to a visible window.
        wizard.Show();

        // Setup progress the run was launched without (per-run secrets are
        // never persisted), surfaced once the window is up -- so a resumed
        // session makes these re-entries visible, not silent.
        if (ignored.Count > 0)
            wizard.ShowToast(Strings.SetupSessionKeysIgnored(string.Join(", ", ignored)), Theme.Palette.Amber, longLived: true);
        // Taking the failure consumes it, so the toast appears on one launch only.
        if (AutoUpdater.TakeLastUpdateFailure() is { } updateError)
            wizard.ShowToast(Strings.UpdateFailedLastRun(updateError), Theme.Palette.Amber, longLived: true);
        // A path under /Volumes/ means the app is running directly from a mounted disk image.
        if (OperatingSystem.IsMacOS() && AppContext.BaseDirectory.StartsWith("/Volumes/", StringComparison.Ordinal))
            wizard.ShowToast(Strings.SetupRunningFromDiskImage, Theme.Palette.Amber, longLived: true);

        // The final true argument is passed here and on the close event, but not in the crash
        // report.
        Logger.LogToRemote("Autocam.GUI.Open",
            Logger.Fields(("machine", $"{EnvironmentResolver.OS}_{EnvironmentResolver.Arch}"),
                          ("id", MachineId.Get()),
                          ("os", RuntimeInformation.OSDescription)), true);
        wizard.Closed += (_, _) =>
        {
            // Duration is wall-clock seconds since process start, rounded to one decimal place.
            // For example, 83.46 s is sent as 83.5.
            Logger.LogToRemote("Autocam.GUI.Close",
                Logger.Fields(("duration", Math.Round((DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds, 1))), true);
            stop.Cancel();
        };
        // No shutdown is requested here, so window close only ends the
        // headless loop and returns into the normal exit path.
    }

    /// <summary>
    /// Central unhandled-exception handler: logs to the debug log, best-effort
    /// telemetry, a user toast, and a bounded flush so the lines reach the
    /// debug log before a fatal exit.
    /// Handlers: AppDomain backstop, Dispatcher.UnhandledException (per-tick, marked
    /// handled), and the fatal shutdown path.
    /// </summary>
    internal static void ReportUnhandledException(Exception ex, string source, bool fatal)
    {
        // Logged locally first, so the record survives even if telemetry or the toast fails.
        Logger.Log(ex.ToString());
        Logger.LogToRemote("Autocam.GUI.UnhandledException",
            Logger.Fields(("source", source), ("fatal", fatal), ("type", ex.GetType().Name), ("error", ex.ToString())));
        // The toast can fail when the UI is broken, so the exception is swallowed to keep
        // reporting from throwing.
        try { GlobalVariableHolder.NotifyUser?.Invoke(Strings.UnexpectedError(ex.Message), global::Avalonia.Media.Colors.Red); } catch { }
        // The flush is bounded to 5 seconds so a fatal exit cannot hang on a stalled sink.
        if (fatal) Logger.FlushAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
    }
}
