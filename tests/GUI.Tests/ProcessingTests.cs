/*
 * Runs the output step, the processing view, the job queue, the licence chip and the update flow
 * inside the shared headless session. The static constructor sets up the worker layout, links the
 * CLI built in the checkout as AutocamCLI.real, and writes a short clip, a long clip and a logo
 * into one temp folder with ffmpeg. Run describes a job, makes it current, starts the view and
 * waits up to two minutes for the status the view passes to its finished callback, with
 * DOTNET_ENVIRONMENT set to development only during that wait. The queue test needs no UI and runs
 * outside the session.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Core.Runtime;
using GUI.Controls;
using GUI.Localization;
using GUI.Updater;
using GUI.Windows.Wizard;
using GUI.Windows.Wizard.Steps;
using Nornevia;

using static GUI.Tests.Headless;

namespace GUI.Tests;

/// <summary>
/// Step 5, the processing view running the real worker (the CLI), the queue, the licence chip and the update flow
/// against stubs/update-server, driven through the GUI's own classes in the headless session.
/// </summary>
[Collection("Headless")]
public class ProcessingTests(Headless ui)
{
    /// <summary>
    /// This folder is shared by every test here, and the static constructor fills it before any
    /// test runs.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("gui-processing").FullName;

    static ProcessingTests()
    {
        // WorkerRunnerTests puts the app in a release layout whose worker (AutocamCLI beside the app) is its fake;
        // the fake hands jobs with an input to AutocamCLI.real, the CLI the solution built in place
        // (Cli/bin/Debug/<this build's folder name>, as EnvironmentResolver finds it in development).
        RuntimeHelpers.RunClassConstructor(typeof(WorkerRunnerTests).TypeHandle);
        var real = EnvironmentResolver.AutocamCliPath + ".real";
        // The link is made only once; a later run finds it already in place.
        if (!Path.Exists(real))
            File.CreateSymbolicLink(real, Path.Combine(Headless.Root, "Cli", "bin", "Debug",
                Path.GetFileName(Path.GetDirectoryName(typeof(ProcessingTests).Assembly.Location))!, "AutocamCLI"));
        // The 4 s clip lets a run finish quickly, the 30 s clip runs long enough to pause and
        // stop, and logo.png is one red 32x32 frame.
        Ffmpeg("-f lavfi -i testsrc2=size=320x180:rate=25 -t 4 -pix_fmt yuv420p", "short.mp4");
        Ffmpeg("-f lavfi -i testsrc2=size=320x180:rate=25 -t 30 -pix_fmt yuv420p", "long.mp4");
        Ffmpeg("-f lavfi -i color=c=red:size=32x32 -frames:v 1", "logo.png");
    }

    /// <summary>
    /// Puts args and then the output path into one command line, with -y so any earlier file is
    /// overwritten, and waits for ffmpeg to exit.
    /// </summary>
    private static string Ffmpeg(string args, string name)
    {
        var path = Path.Combine(Folder, name);
        using var p = Process.Start(FFmpegUtils.FFmpegPath, $"-loglevel error -y {args} {path}")!;
        p.WaitForExit();
        return path;
    }

    /// <summary>
    /// Records the last modal shown and the request handed to SubmitJob; every other wizard hook
    /// does nothing.
    /// </summary>
    private sealed class Host : IWizardHost
    {
        public Control? Modal;
        public ProcessingStartRequest? Submitted;
        public void ShowToast(string message, Color? accent = null, bool longLived = false) { }
        public void GoToStep(int step) { }
        public void RequestSourceFlash() { }
        public void ApplyPresetProgress(IReadOnlyCollection<int> doneSteps) { }
        public void ShowModal(Control content, string? title = null, double? width = null, bool dismissible = true) => Modal = content;
        public void CloseModal() => Modal = null;
        public bool IsProcessing => false;
        public bool IsEditingJob => false;
        public void SubmitJob(ProcessingStartRequest request) => Submitted = request;
        public void ResetSettings() { }
        public void NotifyOptionsReplaced() { }
        public void NotifyInputSourceChanged() { }
    }

    /// <summary>
    /// Raises one KeyDown per key, in the given order, as if a user typed them.
    /// </summary>
    private static void Press(Control target, params Key[] keys)
    {
        foreach (var key in keys) target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });
    }

    /// <summary>
    /// Every view callback here does nothing except finished.SetResult, which completes the task
    /// with the final run status, and stop, which the caller supplies.
    /// </summary>
    private static ProcessingView View(ProcessingQueue queue, TaskCompletionSource<ProcessingRunStatus> finished, Action stop) =>
        new(queue, () => { }, () => { }, _ => { }, _ => { }, finished.SetResult, stop, _ => { });

    /// <summary>Runs a job in the view with the worker in development (the CLI the solution built in place).</summary>
    private static async Task<ProcessingRunStatus> Run(ProcessingView view, ProcessingQueue queue, PipelineOptions options,
        TaskCompletionSource<ProcessingRunStatus> finished, Func<Task>? during = null)
    {
        // Development makes the worker use the CLI built in place. Finally sets production
        // afterwards, whatever the value was before, even if the run fails.
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "development");
        try
        {
            // Describe takes a copy of the options with an empty dirty-key set, and SetCurrent
            // makes that copy the running job before Start.
            var job = queue.Describe(options, new HashSet<string>(), 25, null, null);
            queue.SetCurrent(job);
            view.Start(new ProcessingStartRequest { Options = job.Options }, job.SourceFps);
            if (during is not null) await during();
            // Two minutes bound the run; WaitAsync throws TimeoutException if the view never
            // reports a status.
            return await finished.Task.WaitAsync(TimeSpan.FromMinutes(2));
        }
        finally { Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "production"); }
    }

    // File output, resolution, bitrate, a detected encoder, logo and mute set on step 5; Start (past the field
    // gate) hands the job over, the processing view runs it in the worker to Succeeded and shows the done panel.
    [Fact]
    public Task OutputStepStartsAJobTheWorkerRunsToSucceeded() => ui.Run(async () =>
    {
        // Resets the shared request to basic defaults with no dirty keys, so settings left by
        // other tests do not reach the step.
        GlobalVariableHolder.ProcessingRequest.Options = PipelineOptions.CreateBasic();
        GlobalVariableHolder.DirtySettingsKeys.Clear();
        GlobalVariableHolder.Options.Input = [Path.Combine(Folder, "short.mp4")];
        var host = new Host();
        var step = new OutputStep(host);
        var window = new Window { Content = step };
        window.Show();
        step.OnEntered();
        // Waits for encoder detection to finish and then pauses 200 ms before the step's controls
        // are read.
        var detected = await FFmpegUtils.DetectedEncodersAsync;
        await Task.Delay(200);
        var output = Path.Combine(Folder, "out.mkv");
        // The first file row is the output path and the second is the logo path.
        var rows = step.GetLogicalDescendants().OfType<AcFileRow>().ToList();
        (rows[0].Path, rows[1].Path) = (output, Path.Combine(Folder, "logo.png"));
        var selects = step.GetLogicalDescendants().OfType<AcSelect>().ToList();
        // Both selects are driven by keys alone: Enter opens, one arrow key moves, Enter confirms.
        // The assertion below expects 1280x720 and the first detected encoder from these moves.
        Press(selects[0], Key.Enter, Key.Up, Key.Enter);
        Press(selects[1], Key.Enter, Key.Down, Key.Enter);
        // A manual bitrate of 3 is expected as 3,000,000 in VideoBitrate, so the row counts in
        // millions of bits per second.
        Find<AcBitrateRow>(step).SetManual(3);
        // Space flips the first toggle found, which the assertion below expects to turn audio off.
        Press(Find<AcToggle>(step), Key.Space);
        Click(step, Strings.OutputStart);
        // Start opens the field gate modal first, and only Proceed there hands the job to the
        // host's SubmitJob.
        Click(host.Modal!, Strings.OutputFieldGateProceed);
        var o = host.Submitted!.Options;
        Assert.Equal((output, 1280, 720, 3_000_000, false, Path.Combine(Folder, "logo.png")),
            (o.OutputPath, o.OutputWidth, o.OutputHeight, o.VideoBitrate, o.EnableAudio, o.IconPath));
        Assert.Equal(FFmpegUtils.AllVideoEncoders[detected.Keys.First()], o.VideoCodecName);

        var queue = new ProcessingQueue();
        var finished = new TaskCompletionSource<ProcessingRunStatus>();
        // The view replaces the step in the same shown window, so it runs while attached to a
        // window.
        var view = View(queue, finished, () => { });
        window.Content = view;
        Assert.Equal(ProcessingRunStatus.Succeeded, await Run(view, queue, o, finished));
        // The clip is 4 s at 25 fps, which is 100 frames, so a full run shows 100 / 100 and a
        // fraction of exactly 1.
        Assert.Equal(1, view.ProgressFraction);
        Assert.True(Shows(view, "100 / 100") && Shows(view, Strings.ProcessingDoneSucceeded));
        Find<AcButton>(view, b => b.Text == Strings.ProcessingOpenVideo);
        // ffprobe prints one csv line per stream. A single video,1280,720 line proves the output
        // has the chosen size and no audio stream.
        using var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=codec_type,width,height -of csv=p=0 {output}") { RedirectStandardOutput = true })!;
        Assert.Equal("video,1280,720", (await probe.StandardOutput.ReadToEndAsync()).Trim());
        window.Close();
    });

    // Pause holds the frame count, Resume moves it on, Stop (after the host asked) cancels: Canceled panel.
    [Fact]
    public Task PauseHoldsResumeContinuesAndStopCancels() => ui.Run(async () =>
    {
        var options = PipelineOptions.CreateBasic();
        options.Input = [Path.Combine(Folder, "long.mp4")];
        (options.OutputPath, options.OutputWidth, options.OutputHeight) = (Path.Combine(Folder, "stopped.mkv"), 1280, 720);
        var queue = new ProcessingQueue();
        var finished = new TaskCompletionSource<ProcessingRunStatus>();
        // Declared before the view is built so that the stop callback can call Stop on the view it
        // belongs to.
        ProcessingView view = null!;
        bool asked = false;
        view = View(queue, finished, () => { asked = true; view.Stop(); });
        var window = new Window { Content = view };
        window.Show();
        var status = await Run(view, queue, options, finished, async () =>
        {
            // Pauses only once progress has moved, so a held count shows the pause took effect.
            await Until(() => view.ProgressFraction > 0);
            Click(view, Strings.ProcessingPause);
            // The 2.5 s wait lets progress settle before it is sampled, and the sample must then
            // stay the same across another 1.2 s.
            await Task.Delay(2500);
            var held = view.ProgressFraction;
            await Task.Delay(1200);
            Assert.Equal(held, view.ProgressFraction);
            Click(view, Strings.ProcessingResume);
            await Until(() => view.ProgressFraction > held);
            // Stop goes through the stop callback, which sets asked and calls view.Stop, so the
            // run ends as Canceled.
            Click(view, Strings.ProcessingStop);
        });
        Assert.True(asked);
        Assert.Equal(ProcessingRunStatus.Canceled, status);
        Assert.True(Shows(view, Strings.ProcessingDoneCanceled));
        window.Close();
    });

    // A queued job is a snapshot: editing the wizard's options afterwards leaves it as it was; reorder, edit
    // (replace) and remove act on the job by id.
    [Fact]
    public void QueueKeepsASnapshotAndReordersEditsAndRemoves()
    {
        var queue = new ProcessingQueue();
        var o = PipelineOptions.CreateBasic();
        o.Input = ["/clips/a.mp4"];
        o.EncodeOptions = new() { ["preset"] = "fast" };
        var dirty = new HashSet<string> { "sport" };
        // The job name is the file name of the only input, a.mp4 from /clips/a.mp4, and
        // CreateBasic's sport is Soccer.
        var a = queue.Describe(o, dirty, 25, 4, null);
        o.Input = ["/clips/b.mp4"];
        o.Sport = Sport.Handball;
        o.EncodeOptions["preset"] = "slow";
        dirty.Add("output");
        // The later changes to the input, the sport, the preset entry and the dirty set must not
        // show in job a.
        Assert.Equal(("a.mp4", "/clips/a.mp4", Sport.Soccer, "fast", false),
            (a.Name, a.Options.Input.Single(), a.Options.Sport, a.Options.EncodeOptions["preset"], a.DirtyKeys.Contains("output")));

        var b = queue.Describe(o, dirty, 25, 4, null);
        queue.Add(a);
        queue.Add(b);
        // Moving b by -1 lifts it one place, ahead of a.
        queue.Move(b.Id, -1);
        Assert.Equal([b.Id, a.Id], queue.Pending.Select(j => j.Id));
        var edited = queue.Describe(o, dirty, 25, 4, null);
        // Replace returns true because a's id is queued, and the edited job takes a's place.
        Assert.True(queue.Replace(a.Id, edited));
        queue.Remove(b.Id);
        // With b removed, only the edited job is left; TryDequeue returns it and the queue is
        // empty.
        Assert.True(queue.TryDequeue(out var next) && next == edited && queue.Count == 0);
    }

    // The chip shows the unlicensed state with the 10-minute note; activating a key fails with the stand-in's refusal.
    [Fact]
    public Task LicenceChipShowsTheLimitAndActivationIsRefused() => ui.Run(async () =>
    {
        // The chip reports messages through this callback, and TrySetResult ignores any message
        // after the first.
        var told = new TaskCompletionSource<string>();
        var chip = new LicenceChip(message => told.TrySetResult(message));
        Assert.True(Shows(chip, Strings.LicenceStateNone) && Shows(chip, Strings.LicenceLimitLine(10)));
        // The key goes into the chip's first text field.
        Find<AcTextField>(chip).Text = "AAAA-BBBB-CCCC-DDDD";
        Click(chip, Strings.LicenceActivate);
        var message = await told.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The failure text built with an empty detail is a prefix of the full message, which also
        // carries the word refused.
        Assert.StartsWith(Strings.LicenceActivationFailed(""), message);
        Assert.Contains("refused", message);
    });

    // Against stubs/update-server the update flow finds the newer version and asks; Later leaves the update chip.
    [Fact]
    public Task UpdateFlowFindsTheNewerVersion() => ui.Run(async () =>
    {
        // A folder holding an empty file named AutocamGUI is handed to the update server as the
        // app folder.
        var app = Directory.CreateDirectory(Path.Combine(Folder, "app")).FullName;
        File.WriteAllText(Path.Combine(app, "AutocamGUI"), "");
        // The server is given version 9.9.9 and prints its base URL as the first line of its
        // output.
        using var server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(Headless.Root, "stubs", "update-server", "serve.py"), "9.9.9", app])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            // Points the update check at this server for this test only; finally sets the closed
            // port back.
            Environment.SetEnvironmentVariable("UPDATE_SIGNAL_BASE_URL", await server.StandardOutput.ReadLineAsync());
            var window = new WizardWindow();
            window.Show();
            // The prompt task is awaited only after Later is clicked, because the panel has to be
            // answered before the task ends.
            var prompt = new UpdateFlow(window, demoMode: false).PromptAsync();
            await Until(() => window.GetLogicalDescendants().OfType<AcUpdatePanel>().Any());
            var panel = Find<AcUpdatePanel>(window);
            Assert.Contains(panel.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.Contains("9.9.9") == true);
            Click(panel, Strings.UpdateLater);
            await prompt.WaitAsync(TimeSpan.FromSeconds(30));
            // After Later, the window's update-available button stays visible.
            Assert.True(Find<AcButton>(window, b => b.Text == Strings.UpdateAvailable).IsVisible);
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("UPDATE_SIGNAL_BASE_URL", Headless.ClosedPort);
            // Kill ends the server whether or not the assertions passed.
            server.Kill();
        }
    });
}
