/*
 * Drives the wizard's camera source panel and its source step in the headless session, against a
 * local Python camera script and the stitcher. The static constructor puts the app root in place,
 * links the native libraries, the stitcher and the calibration data when outside development, and
 * points native loading and ffmpeg at the checkout. The camera test runs discovery, sign-in,
 * recording import and live-stream choice across fresh hosts and panels, then restarts the camera
 * with another password. The stitch test writes two clips with ffmpeg, sets stitch mode in the
 * shared global options and puts them back in finally. Find and Until poll the logical tree until
 * a match appears.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Core.Runtime;
using Core.Runtime.Builders;
using GUI.Common;
using GUI.Controls;
using GUI.Localization;
using GUI.Windows.Wizard;
using GUI.Windows.Wizard.Steps;
using Nornevia;

using static GUI.Tests.Headless;

namespace GUI.Tests;

/// <summary>
/// The camera source against the stand-in camera (stubs/camera on 127.0.0.54; ports 80 and 554 need root) and
/// stitch preparation against the stand-in stitcher, driven through the wizard's own step and panel.
/// </summary>
[Collection("Headless")]
public class CameraAndStitchTests(Headless ui)
{
    /// <summary>
    /// This is the address the camera script binds to, the discovery target, and the key under
    /// which the credential store keeps the login.
    /// </summary>
    private const string Ip = "127.0.0.54";

    /// <summary>
    /// The checkout root is two folders above the folder of this source file, as recorded by the
    /// compiler.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(SourceFolder(), "..", ".."));

    static CameraAndStitchTests()
    {
        // WorkerRunnerTests makes its folder the app base directory (a release layout) first; the native libraries,
        // the stitcher and the calibration data are linked there from the checkout.
        RuntimeHelpers.RunClassConstructor(typeof(WorkerRunnerTests).TypeHandle);
        // Each pair is a link name under the app root and its target in the checkout. A link is
        // made only outside development and only where nothing of that name exists, so later runs
        // keep the earlier links.
        foreach (var (name, target) in new[] { ("mio", "dev_runtime/mio"), ("stitcher", "dev_runtime/stitcher"), ("calibration", "tools/stitching/calibration") })
            if (!EnvironmentResolver.IsDevelopmentEnvironment && !Path.Exists(Path.Combine(EnvironmentResolver.RootPath, name)))
                Directory.CreateSymbolicLink(Path.Combine(EnvironmentResolver.RootPath, name), Path.Combine(Root, target));
        var mio = Path.Combine(Root, "dev_runtime", "mio");
        NativeLibraryLoader.ConfigurePath(mio);
        FFmpegUtils.Configure(Path.Combine(mio, "ffmpeg"));
    }

    private static string SourceFolder([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;

    // Discover, sign in with "remember", then on the next start: signed in by itself, recordings searched, SD
    // recording toggled, two recordings imported, the live stream chosen; a changed camera password marks the
    // saved credentials stale.
    [Fact]
    public Task CameraPanelSignsInRemembersImportsAndGoesStale() => ui.Run(async () =>
    {
        // Discovery reads its targets from this variable, so the panel probes only the camera
        // script's address.
        Environment.SetEnvironmentVariable("ONVIF_DISCOVERY_TARGETS", Ip + ":3702");
        // Clears credentials left by an earlier run, so the first panel starts signed out.
        CameraCredentialStore.Delete(Ip);
        var camera = StartCamera("pw-one");
        try
        {
            var host = new Host();
            var panel = Discover(host);
            Click(await Find<AcButton>(panel, b => b.Text == Strings.CameraSignIn));
            // In the sign-in modal, the first text field takes the user name and the second takes
            // the password.
            var fields = host.Modal!.GetLogicalDescendants().OfType<AcTextField>().ToList();
            (fields[0].Text, fields[1].Text) = ("admin", "pw-one");
            Click(await Find<AcButton>(host.Modal!, b => b.Text == Strings.CameraConnect));
            await Until(() => host.Modal is null);
            // After Connect, the credentials are saved and are not yet marked stale.
            Assert.False(CameraCredentialStore.Find(Ip)!.Stale);
            panel.StopDiscovery();

            // A new host and panel stand for the next start. Because credentials are saved, the
            // panel signs in by itself and offers Recordings without a sign-in.
            panel = Discover(host = new Host());
            Click(await Find<AcButton>(panel, b => b.Text == Strings.CameraRecordings));
            var modal = host.Modal!;
            Click(await Find<AcButton>(modal, b => b.Text == Strings.CameraSearchVideos));
            // The SD button first reads Stop recording, so recording is on at this point; the
            // click must turn its label to Start recording.
            var sd = await Find<AcButton>(modal, b => b.Text == Strings.CameraStopRecording);
            Click(sd);
            await Until(() => sd.Text == Strings.CameraStartRecording);
            // The search results are the children of the modal's only scroll viewer, and the test
            // waits until there are two rows.
            var results = (StackPanel)modal.GetLogicalDescendants().OfType<ScrollViewer>().Single().Content!;
            await Until(() => results.Children.Count == 2);
            // A left-button pointer press on each row selects it, so both recordings are chosen
            // for import.
            foreach (var row in results.Children.ToList())
                row.RaiseEvent(new PointerPressedEventArgs(row, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), row, default, 0,
                    new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
            Click(await Find<AcButton>(modal, b => b.Text == Strings.CameraImportAsSource));
            await Until(() => host.Modal is null);
            await panel.AwaitPendingPreparationAsync();
            // An empty error string and two active imported sources show that both recordings were
            // prepared.
            Assert.Equal(("", 2), (panel.CheckForError(), panel.ActiveImportedSources.Count));
            Click(await Find<AcButton>(panel, b => b.Text == Strings.CameraUseLiveStream));
            // The live stream URL carries the saved user name and password and uses port 554.
            await Until(() => panel.LiveStreamUrl.StartsWith($"rtsp://admin:pw-one@{Ip}:554/"));
            panel.StopDiscovery();

            // Kill(true) ends the whole process tree, and the wait makes sure the old camera has
            // exited before one with the second password starts.
            camera.Kill(true);
            camera.WaitForExit();
            camera = StartCamera("pw-two");
            panel = Discover(new Host());
            // The panel polls until the saved entry turns stale, and then Sign in must be offered
            // again.
            await Until(() => CameraCredentialStore.Find(Ip)!.Stale);
            await Find<AcButton>(panel, b => b.Text == Strings.CameraSignIn);
            panel.StopDiscovery();
        }
        finally
        {
            // This runs even when an assertion fails, so no camera process and no saved
            // credentials outlive the test.
            camera.Kill(true);
            CameraCredentialStore.Delete(Ip);
        }
    });

    // Two 640x360 files: "Next" asks for a calibration (the picker lists the shipped one), then runs the stitcher,
    // whose events StitchProgressTracker reads, and commits maps that the stitch run reads.
    [Fact]
    public Task SourceStepPreparesStitchingWithThePickedCalibration() => ui.Run(async () =>
    {
        var dir = Directory.CreateTempSubdirectory("gui-stitch").FullName;
        var sides = new[] { "left.mp4", "right.mp4" }.Select(name => Path.Combine(dir, name)).ToArray();
        foreach (var side in sides)
            await Process.Start(EnvironmentResolver.FFmpegPath, ["-v", "error", "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=25:duration=1", side])!.WaitForExitAsync();
        // Options is the shared global option set that the step reads; the mode and both inputs
        // set here are put back in finally.
        var options = GlobalVariableHolder.Options;
        GlobalVariableHolder.ProcessingRequest.Mode = ProcessingMode.Stitch;
        (options.LeftInput, options.RightInput) = ([sides[0]], [sides[1]]);
        try
        {
            var host = new Host();
            var step = new SourceStep(host);
            step.OnOptionsReplaced();
            // The first forward move returns false because no calibration is chosen yet, and the
            // step opens the picker modal instead of leaving.
            Assert.False(await step.OnLeavingForwardAsync());
            // The picker is a StackPanel whose fourth child is the scroll viewer that holds the
            // list, and its first Border row is the one picked.
            var list = (StackPanel)((ScrollViewer)((StackPanel)host.Modal!).Children[3]).Content!;
            var row = list.Children.OfType<Border>().First();
            // Enter on a row picks that calibration and closes the modal.
            row.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            Assert.Null(host.Modal);

            // The second forward move runs the stitcher and returns true, and the ready toast is
            // shown.
            Assert.True(await step.OnLeavingForwardAsync());
            Assert.Contains(Strings.SourceStitchReady, host.Toasts);
            var (maps, width, height) = PipelineBuilderCommon.ReadStitchMaps(options.StitchMapsPath!);
            // Side by side the output is 1280 wide (two 640 sides) and 360 high, and the maps hold
            // five values per output pixel: 5 * 1280 * 360 = 2,304,000.
            Assert.Equal((1280, 360, 5 * 1280 * 360), (width, height, maps.Length));
            // The left clip's start time is expected to stay at zero.
            Assert.Equal(0, options.LeftVideoStartTime);
        }
        finally
        {
            GlobalVariableHolder.ProcessingRequest.Mode = ProcessingMode.Basic;
            (options.LeftInput, options.RightInput) = ([], []);
            Directory.Delete(dir, true);
        }
    });

    /// <summary>
    /// Starts discovery on a new panel; each caller stops it before building the next panel.
    /// </summary>
    private static SourceCameraPanel Discover(Host host)
    {
        var panel = new SourceCameraPanel(host, () => { });
        panel.StartDiscovery();
        return panel;
    }

    /// <summary>
    /// Starts the camera script with the given password and blocks until it prints a line beginning
    /// with camera ready. ReadLine returns null when the output ends, which also ends the wait.
    /// </summary>
    private static Process StartCamera(string password)
    {
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(Root, "stubs/camera/camera.py"), "--address", Ip, "--password", password })
            start.ArgumentList.Add(arg);
        var camera = Process.Start(start)!;
        while (camera.StandardOutput.ReadLine() is { } line && !line.StartsWith("camera ready")) { }
        return camera;
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Polls through Until, which asserts after about 30 seconds. The match is stored in found
    /// inside the condition, so the caller gets the same control that satisfied it.
    /// </summary>
    private static async Task<T> Find<T>(Control root, Func<T, bool> match)
    {
        T? found = default;
        await Until(() => (found = root.GetLogicalDescendants().OfType<T>().FirstOrDefault(match)) is not null);
        return found!;
    }

    /// <summary>A wizard host that keeps the toasts and the open modal.</summary>
    private sealed class Host : IWizardHost
    {
        /// <summary>
        /// Holds every toast message in the order shown, for checks such as the stitch-ready toast.
        /// </summary>
        public List<string> Toasts { get; } = [];
        /// <summary>
        /// Only the latest modal is kept, and CloseModal sets it to null, which the tests read as
        /// the modal having closed.
        /// </summary>
        public Control? Modal { get; private set; }
        public bool IsProcessing => false;
        public bool IsEditingJob => false;
        public void ShowToast(string message, Color? accent = null, bool longLived = false) => Toasts.Add(message);
        public void ShowModal(Control content, string? title = null, double? width = null, bool dismissible = true) => Modal = content;
        public void CloseModal() => Modal = null;
        /// <summary>
        /// The navigation and job hooks do nothing, because these tests watch only the toasts and
        /// the modal.
        /// </summary>
        public void GoToStep(int step) { }
        public void RequestSourceFlash() { }
        public void ApplyPresetProgress(IReadOnlyCollection<int> doneSteps) { }
        public void SubmitJob(ProcessingStartRequest request) { }
        public void ResetSettings() { }
        public void NotifyOptionsReplaced() { }
        public void NotifyInputSourceChanged() { }
    }
}
