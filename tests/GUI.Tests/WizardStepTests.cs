/*
 * Each test builds one wizard step or picker with a recording Host, acts through key presses and
 * button clicks, and checks the shared global options and what the host recorded. The static
 * constructor writes the clip that several tests use as input. Fresh resets the shared request to
 * basic defaults and clears the dirty keys and the seeded polygon mode, so tests that use the
 * global options start from the same state. The preset test also saves, lists and deletes store
 * entries, writes an exported file, and saves and restores the session.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Core.Runtime;
using GUI.Common;
using GUI.Controls;
using GUI.Localization;
using GUI.Windows.Wizard;
using GUI.Windows.Wizard.Steps;
using Nornevia;

using static GUI.Tests.Headless;

namespace GUI.Tests;

/// <summary>
/// Wizard steps 1-4, presets, the language picker and a bad input, driven through their own
/// controls in the headless session, on a 4 s clip made with ffmpeg and the stand-in keypoint model.
/// </summary>
[Collection("Headless")]
public class WizardStepTests(Headless ui)
{
    private static readonly string Root = Headless.Root;
    /// <summary>
    /// The temp folder is shared by the clip, the exported preset and the missing model path.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("gui-steps").FullName;
    private static readonly string Clip = Path.Combine(Folder, "clip.mp4");

    static WizardStepTests()
    {
        using var ffmpeg = Process.Start(FFmpegUtils.FFmpegPath,
            ["-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=320x180:rate=25", "-t", "4", "-pix_fmt", "yuv420p", Clip])!;
        ffmpeg.WaitForExit();
    }

    /// <summary>
    /// Records the toasts, the open modal, the last step asked for and whether reset was requested;
    /// the other hooks do nothing.
    /// </summary>
    private sealed class Host : IWizardHost
    {
        public readonly List<string> Toasts = [];
        public Control? Modal;
        public int Step;
        public bool Reset;
        public void ShowToast(string message, Color? accent = null, bool longLived = false) => Toasts.Add(message);
        public void GoToStep(int step) => Step = step;
        public void RequestSourceFlash() { }
        public void ApplyPresetProgress(IReadOnlyCollection<int> doneSteps) { }
        public void ShowModal(Control content, string? title = null, double? width = null, bool dismissible = true) => Modal = content;
        public void CloseModal() => Modal = null;
        public bool IsProcessing => false;
        public bool IsEditingJob => false;
        public void SubmitJob(ProcessingStartRequest request) { }
        public void ResetSettings() => Reset = true;
        public void NotifyOptionsReplaced() { }
        public void NotifyInputSourceChanged() { }
    }

    /// <summary>
    /// Called at the start of tests that read or change the global options.
    /// </summary>
    private static void Fresh()
    {
        GlobalVariableHolder.ProcessingRequest.Options = PipelineOptions.CreateBasic();
        GlobalVariableHolder.DirtySettingsKeys.Clear();
        GlobalVariableHolder.SeededPolygonMode = null;
    }

    /// <summary>
    /// Raises the same key the given number of times, so 60 presses of Right move a slider 60
    /// steps.
    /// </summary>
    private static void Press(Control target, Key key, int times = 1)
    {
        for (int i = 0; i < times; i++) target.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key });
    }

    /// <summary>
    /// Encodes the image's current bitmap as PNG bytes so that two renders can be compared by
    /// content; the cast needs the source to be a Bitmap.
    /// </summary>
    private static byte[] Png(Image view)
    {
        using var stream = new MemoryStream();
        ((Bitmap)view.Source!).Save(stream);
        return stream.ToArray();
    }

    [Fact]
    public Task SetupChoosesRigAndSportAndResetAsksFirst() => ui.Run(() =>
    {
        Fresh();
        var host = new Host();
        var step = new SetupStep(host);
        // Enter on the stitch rig card selects it at once, and the single rig card then switches
        // the mode back to Basic.
        Press(Find<AcSelectionCard>(step, c => Shows(c, Strings.SetupRigStitch)), Key.Enter);
        Assert.Equal(ProcessingMode.Stitch, GlobalVariableHolder.Options.Mode);
        Press(Find<AcSelectionCard>(step, c => Shows(c, Strings.SetupRigSingle)), Key.Enter);
        Press(Find<AcSelectionCard>(step, c => Shows(c, Strings.SportName(Sport.Handball))), Key.Enter);
        Assert.Equal((ProcessingMode.Basic, Sport.Handball), (GlobalVariableHolder.Options.Mode, GlobalVariableHolder.Options.Sport));
        // Choosing a sport adds sport to the dirty keys.
        Assert.Contains("sport", GlobalVariableHolder.DirtySettingsKeys);

        // The reset click only opens a confirm modal, and only the confirm button calls the host's
        // ResetSettings.
        Click(step, Strings.SetupReset);
        Assert.False(host.Reset);
        Click(host.Modal!, Strings.SetupResetConfirm);
        Assert.True(host.Reset);
        return Task.CompletedTask;
    });

    [Fact]
    public Task PresetIsSavedLoadedInSetupExportedAndRestoredOnNextStart() => ui.Run(() =>
    {
        Fresh();
        var o = GlobalVariableHolder.Options;
        // The process id keeps this name apart from presets made by other runs.
        var name = $"test preset {Environment.ProcessId}";
        o.MinZoomFactor = o.MaxZoomFactor = 2.5;
        // Ten points at x = 0, 30, ..., 270 and y = 100 to 109; after loading, only their count is
        // checked.
        o.FieldPolygonPoints = Enumerable.Range(0, 10).Select(i => (i * 30.0, 100.0 + i)).ToArray();
        // The dirty keys go to PresetStore.Save together with the options; these three mark the
        // zoom and polygon changes.
        PipelineSettings.MarkDirty(GlobalVariableHolder.DirtySettingsKeys, "min-zoom", "max-zoom", "field-polygon");
        var host = new Host();
        // Opens the save prompt with the name filled in. Its callback saves through PresetStore
        // with the keep flag that the prompt passes.
        void Save() => PresetSavePrompt.Show(host, name, [], (n, keep) => PresetStore.Save(n, o, GlobalVariableHolder.DirtySettingsKeys, keep), _ => { });
        Save();
        Click(host.Modal!, Strings.PresetSaveConfirm);
        Assert.True(PresetStore.Exists(name));
        // Saving under a taken name asks first; the red button replaces it.
        Save();
        Click(host.Modal!, Strings.PresetSaveConfirm);
        Assert.True(Shows(host.Modal!, Strings.PresetOverwriteQuestion(name)));
        Click(host.Modal!, Strings.PresetOverwriteConfirm);
        Assert.Null(host.Modal);
        var exported = Path.Combine(Folder, "exported.json");
        // Write puts the same options in a file outside the store, which PresetLoad.Apply reads
        // later.
        PresetStore.Write(exported, o, GlobalVariableHolder.DirtySettingsKeys, []);

        Fresh();
        Click(new SetupStep(host), Strings.SetupLoadPreset);
        // Preset rows are focusable Borders, and Enter on the row that shows the name loads that
        // preset.
        Press(Find<Border>(host.Modal!, b => b.Focusable && Shows(b, name)), Key.Enter);
        Assert.Equal(2.5, GlobalVariableHolder.Options.MaxZoomFactor);
        Assert.Equal(10, GlobalVariableHolder.Options.FieldPolygonPoints.Count);
        // The field step is to show "check the preset's marking"; the source step comes next.
        Assert.Equal(ProcessingMode.Basic, GlobalVariableHolder.SeededPolygonMode);
        Assert.Equal(2, host.Step);
        // Deletes by the path that List reports, so the store is left as it was before the test.
        PresetStore.Delete(PresetStore.List().First(e => e.Name == name).Path);

        Fresh();
        // Apply reads the exported file into the global options; MinZoomFactor coming back as 2.5
        // shows that the export kept it.
        PresetLoad.Apply(exported);
        Assert.Equal(2.5, GlobalVariableHolder.Options.MinZoomFactor);
        // Saving the session, resetting with Fresh and then restoring stands for quitting and
        // starting the app again.
        PresetStore.SaveSession(GlobalVariableHolder.Options, GlobalVariableHolder.DirtySettingsKeys);
        Fresh();
        PresetLoad.RestoreSession();
        Assert.Equal(2.5, GlobalVariableHolder.Options.MinZoomFactor);
        return Task.CompletedTask;
    });

    [Fact]
    public Task OneClipIsProbedForChipsAndTrimPlayerAndAnUnreadableUrlGivesItsMessage() => ui.Run(async () =>
    {
        var file = new FilteredSourceSelectionState("Input", Strings.SourceInput, null);
        file.SetSources([Clip]);
        // Awaiting preparation makes sure probing is done before LastMediaInfo is read.
        await file.AwaitPendingPreparationAsync();
        // The duration is rounded to whole seconds before it is compared with the clip's 4 s.
        Assert.Equal((320, 180, 4.0), (file.LastMediaInfo!.Value.Width, file.LastMediaInfo.Value.Height, Math.Round(file.LastMediaInfo.Value.DurationSeconds)));
        Assert.Equal(Clip, file.PlaybackInput.Source);

        var stream = new FilteredSourceSelectionState("Stream", Strings.SourceInput, null);
        // Port 9 on loopback is the closed port, so probing this stream fails.
        stream.SetSources(["rtsp://127.0.0.1:9/none"]);
        await stream.AwaitPendingPreparationAsync();
        // A source that fails its probe is not active, and the probe error names its URL.
        Assert.Empty(stream.ActiveSources);
        Assert.Contains("rtsp://127.0.0.1:9/none", stream.LastProbeError);
        // Taken on to field marking anyway, it shows that no frame could be read.
        Fresh();
        GlobalVariableHolder.Options.Input = ["rtsp://127.0.0.1:9/none"];
        var step = new FieldMarkingStep(new Host());
        step.OnEntered();
        await Until(() => Shows(step, Strings.FieldNoFrame));
    });

    [Fact]
    public Task FieldMarkingShowsTheFrameAndAutoMarkPlacesTenPoints() => ui.Run(async () =>
    {
        Fresh();
        var o = GlobalVariableHolder.Options;
        o.Input = [Clip];
        // Auto mark runs this keypoint model on the frame being shown.
        o.KeypointDetectorModelPath = Path.Combine(Root, "assets", "models", "keypoint_detector.onnx");
        var host = new Host();
        var step = new FieldMarkingStep(host);
        step.OnEntered();
        var canvas = Find<AcFieldCanvas>(step, _ => true);
        // Waits until the canvas is visible and holds a frame before auto mark is clicked.
        await Until(() => canvas.IsVisible && canvas.Bitmap is not null);
        Click(step, Strings.FieldAutoMark);
        // The first toast reports the result of the auto mark.
        await Until(() => host.Toasts.Count == 1);
        Assert.Equal(Strings.FieldAutoMarkDone, host.Toasts[0]);
        Assert.True(step.IsComplete);
        Click(step, Strings.FieldUndo);
        // Auto mark places ten points, so one undo leaves nine.
        Assert.Equal(9, o.FieldPolygonPoints.Count);
        Click(step, Strings.FieldResetPoints);
        Assert.Empty(o.FieldPolygonPoints);

        // A model path that does not exist makes the next auto mark fail with its own toast.
        o.KeypointDetectorModelPath = Path.Combine(Folder, "missing.onnx");
        Click(step, Strings.FieldAutoMark);
        await Until(() => host.Toasts.Count == 2);
        Assert.Equal(Strings.FieldAutoMarkFailed, host.Toasts[1]);
    });

    [Fact]
    public Task FramingControlsChangeTheCameraViewsAndDefaultsComeBack() => ui.Run(async () =>
    {
        Fresh();
        var o = GlobalVariableHolder.Options;
        o.Input = [Clip];
        o.Sport = Sport.Other; // two zooms: the highest-zoom view looks off centre, where pitch shows
        o.FieldPolygonPoints = Enumerable.Range(0, 10).Select(i => (i * 30.0, 100.0 + i)).ToArray();
        var host = new Host();
        var step = new FramingStep(host);
        step.OnEntered();
        // The step's images are its camera views, and the test waits until the second one has a
        // picture.
        var views = step.GetLogicalDescendants().OfType<Image>().ToArray();
        await Until(() => views[1].Source is not null);
        // Sliders: lowest, highest, fixed zoom, then field of view, pitch and roll.
        var sliders = step.GetLogicalDescendants().OfType<AcSlider>().ToArray();
        // Each pair is a slider and the view it must change: the lowest zoom and field of view
        // change the first view, pitch changes the second, and roll changes the first.
        foreach (var (slider, view) in new[] { (sliders[0], views[0]), (sliders[3], views[0]), (sliders[4], views[1]), (sliders[5], views[0]) })
        {
            var before = Png(view);
            // Sixty steps to the right must change the rendered PNG bytes.
            Press(slider, Key.Right, 60);
            Assert.NotEqual(before, Png(view));
        }
        // Moving the pitch slider stores an explicit pitch value.
        Assert.NotNull(o.CameraPitchDegrees);

        // Selecting the fixed preset sets a fixed view target; restoring defaults clears it
        // together with zoom, pitch and roll.
        Press(Find<AcSelectionCard>(step, c => Shows(c, Strings.FramingPresetFixed)), Key.Enter);
        Assert.NotNull(o.FixedViewTarget);
        Click(step, Strings.FramingRestoreDefaults);
        Assert.True(o.FixedViewTarget is null && o.MinZoomFactor is null && o.CameraPitchDegrees is null && o.CameraRollDegrees is null);
        // The last toast confirms the restore.
        Assert.Equal(Strings.FramingDefaultsRestored, host.Toasts[^1]);
    });

    [Fact]
    public Task LanguagePickerListsTheShippedLocalesAndSavesTheChoice() => ui.Run(() =>
    {
        // Before the overlay file is written, the only locale found is en-GB.
        Assert.Equal(new[] { "en-GB" }, Catalogue.AvailableLocales());
        // A de-DE file in the app's locale folder adds a second locale to the picker.
        var overlay = Path.Combine(AppContext.BaseDirectory, "Localization", "locales", "de-DE.json");
        Directory.CreateDirectory(Path.GetDirectoryName(overlay)!);
        File.WriteAllText(overlay, """{ "Setup.Title": "Einrichtung" }""");
        try
        {
            var host = new Host();
            // A click on the picker opens a modal with one button per locale, in the order
            // asserted.
            new LanguagePicker(host).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(new[] { Catalogue.DisplayName("en-GB"), Catalogue.DisplayName("de-DE") },
                host.Modal!.GetLogicalDescendants().OfType<AcButton>().Select(b => b.Text));
            Click(host.Modal!, Catalogue.DisplayName("de-DE"));
            // Picking a locale stores it through LocalePrefs; finally deletes the overlay file and
            // clears the saved choice.
            Assert.Equal("de-DE", LocalePrefs.Load());
        }
        finally
        {
            File.Delete(overlay);
            LocalePrefs.Save(null);
        }
        return Task.CompletedTask;
    });
}
