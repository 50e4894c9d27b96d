/*
 * Picks the pipeline's input sources and, in stitching mode, prepares the stitch maps before the
 * wizard moves on. Widget text and file selections live in fields and per-source selection states,
 * so BuildPanels can rebuild the mode-specific widgets from them whenever the processing mode
 * changes or new options are loaded. Nothing is written to GlobalVariableHolder.Options until
 * OnLeavingForwardAsync validates the active kind and writes inputs, trims and the probed rate,
 * size and length together. CompleteSourceCommit then notifies the host, but only when the
 * committed sources really changed. RunPrepareStitchingAsync runs the external stitcher into
 * temporary files and adopts the maps, snapshot and side offsets only on success. Any later
 * source, kind or calibration change discards them through ResetPreparedArtifacts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Core.Runtime;
using Core.Utils.Logging;
using Core.Utils.Media;
using Core.Utils.Process;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Windows.Wizard.Steps;

/// <summary>
///     Input source step: a segmented control selects file, stream or camera
///     sources. Single mode shows one source; stitching shows left and right
///     sides, the calibration picker and the "Prepare stitching" command.
/// </summary>
public sealed class SourceStep : WizardStep
{
    /// <summary>
    /// The member order matters: OnSegmentSelected casts the segment index straight to this enum
    /// and OnOptionsReplaced casts it back. File, Stream and Camera must therefore stay at 0, 1 and
    /// 2, matching the order of the segment items built in the constructor.
    /// </summary>
    private enum SourceKind
    {
        File,
        Stream,
        Camera
    }

    /// <summary>
    /// Snapshot of the committed sources, compared by value. The host is told about a source change
    /// only when the mode or an input path differs from the last commit.
    /// </summary>
    private sealed class SourceIdentity
    {
        private readonly ProcessingMode _mode;
        private readonly string[] _input;
        private readonly string[] _leftInput;
        private readonly string[] _rightInput;

        /// <summary>
        /// Private, so every instance comes from Capture, which fills only the arrays that matter
        /// for the mode.
        /// </summary>
        private SourceIdentity(ProcessingMode mode, string[] input, string[] leftInput, string[] rightInput)
        {
            _mode = mode;
            _input = input;
            _leftInput = leftInput;
            _rightInput = rightInput;
        }

        /// <summary>
        /// The lists are copied with ToArray, so later edits to the options lists cannot change an
        /// identity that was already captured.
        /// </summary>
        public static SourceIdentity Capture(PipelineOptions options)
        {
            // Outside stitching only Input counts. The side arrays are stored empty, so leftover
            // side paths from an earlier stitch setup never make two single-mode identities
            // differ.
            if (options.Mode != ProcessingMode.Stitch)
                return new SourceIdentity(options.Mode, options.Input.ToArray(), Array.Empty<string>(),
                    Array.Empty<string>());

            // In stitching mode the single Input list is ignored and only the two side lists are
            // captured.
            return new SourceIdentity(options.Mode, Array.Empty<string>(), options.LeftInput.ToArray(),
                options.RightInput.ToArray());
        }

        /// <summary>
        /// The comparison is ordinal and order-sensitive, so a reordering or a case-only change
        /// counts as a new source. For example, ["a.mp4","b.mp4"] and ["b.mp4","a.mp4"] are not the
        /// same.
        /// </summary>
        public bool SameAs(SourceIdentity other)
        {
            return _mode == other._mode
                   && _input.SequenceEqual(other._input, StringComparer.Ordinal)
                   && _leftInput.SequenceEqual(other._leftInput, StringComparer.Ordinal)
                   && _rightInput.SequenceEqual(other._rightInput, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Host used for toasts, the calibration picker and the source-changed notification.
    /// </summary>
    private readonly IWizardHost _host;
    private readonly TextBlock _subtitle;
    /// <summary>
    /// Its selected index drives _kind. SetStitchBusy disables it while a preparation runs, so the
    /// kind cannot change mid-run.
    /// </summary>
    private readonly AcSegmented _segmented;
    /// <summary>
    /// Holds the file, stream and camera panels together; ApplyKindVisibility only toggles which
    /// one shows, so the hidden panels keep their state.
    /// </summary>
    private readonly Panel _panelHost = new();
    /// <summary>
    /// Holds the calibration block, which BuildPanels clears on every rebuild and refills only in
    /// stitching mode.
    /// </summary>
    private readonly Panel _calibHost = new();
    /// <summary>
    /// Holds the stitch extras (trim, prepare command, progress and result chip), cleared and
    /// refilled on the same terms as the calibration host.
    /// </summary>
    private readonly Panel _extrasHost = new();

    /// <summary>
    /// Selection state of the single-mode file row. Its toasts go through Notify, and StateChanged
    /// pushes changes back to the row.
    /// </summary>
    private readonly FilteredSourceSelectionState _fileState;
    /// <summary>
    /// Left-side file selection in stitching mode; changes to it discard prepared artifacts.
    /// </summary>
    private readonly FilteredSourceSelectionState _leftState;
    /// <summary>
    /// Right-side file selection in stitching mode, handled like the left side.
    /// </summary>
    private readonly FilteredSourceSelectionState _rightState;
    /// <summary>
    /// Stream states have no notifier. Their StateChanged is wired by MakeUrlSection each time the
    /// URL section is built.
    /// </summary>
    private readonly FilteredSourceSelectionState _streamState;
    /// <summary>
    /// Left stream state; RunPrepareStitchingAsync reads its probed media for the remote
    /// preparation record.
    /// </summary>
    private readonly FilteredSourceSelectionState _leftStreamState;
    /// <summary>
    /// Right stream state, read the same way as the left one.
    /// </summary>
    private readonly FilteredSourceSelectionState _rightStreamState;
    /// <summary>
    /// Created once in the constructor and reused across rebuilds; only its stitch mode flag
    /// changes.
    /// </summary>
    private readonly SourceCameraPanel _cameraPanel;

    /// <summary>
    /// Active source kind. It changes only through the segmented control or OnOptionsReplaced.
    /// </summary>
    private SourceKind _kind;
    /// <summary>
    /// Mode the current widgets were built for. OnEntered compares it with the options to decide
    /// whether a rebuild is needed.
    /// </summary>
    private ProcessingMode _builtMode;
    /// <summary>
    /// Last sources handed to the host; CompleteSourceCommit compares each new commit against it.
    /// </summary>
    private SourceIdentity _committedSource;
    /// <summary>
    /// True only while BuildPanels runs, so URL field callbacks fired by freshly created widgets do
    /// not discard prepared artifacts.
    /// </summary>
    private bool _rebuilding;

    // Widgets of the currently built panels.
    private Control? _filePanel;
    /// <summary>
    /// Stitch-mode trim section. It is null in single mode, where the trim sits inside _filePanel
    /// instead.
    /// </summary>
    private Control? _stitchTrim;
    private Control? _streamPanel;
    private Control? _cameraHost;
    /// <summary>
    /// The row widgets are null whenever the current mode does not build them, so every use goes
    /// through a null check.
    /// </summary>
    private AcMultiFileRow? _fileRow;
    private AcMultiFileRow? _leftFileRow;
    private AcMultiFileRow? _rightFileRow;
    /// <summary>
    /// Likewise, URL fields exist only for the mode that builds them.
    /// </summary>
    private AcTextField? _streamUrl;
    private AcTextField? _leftUrl;
    private AcTextField? _rightUrl;
    /// <summary>
    /// Typed URLs are kept here rather than only in the widgets, so a rebuild can restore them and
    /// validation can read them.
    /// </summary>
    private string _streamUrlText = string.Empty;
    private string _leftUrlText = string.Empty;
    private string _rightUrlText = string.Empty;

    // Clip-trim widgets (file and stitch file sides) with the embedded trim
    // player above the fields.
    private AcTrimPlayer? _trimPlayer;
    /// <summary>
    /// Source the trim player was last opened on. SyncTrimPlayer reopens only when the probed
    /// source differs, so clearing this forces a reopen.
    /// </summary>
    private string? _trimPlayerSource;
    /// <summary>
    /// Set while a player commit is written into the trim fields, so the field callbacks do not
    /// push the same value back into the player.
    /// </summary>
    private bool _trimSyncing;
    /// <summary>
    /// Current trim fields; each BuildTrimSection call replaces them, so only the most recently
    /// built section is referenced.
    /// </summary>
    private AcTextField? _trimStart;
    private AcTextField? _trimEnd;
    /// <summary>
    /// Shows the clip length once both trim fields parse and end is after start.
    /// </summary>
    private TextBlock? _trimHint;
    /// <summary>
    /// Raw field text. It is parsed only for validation, the hint and player sync, so malformed
    /// input is kept until then.
    /// </summary>
    private string _trimStartText = string.Empty;
    private string _trimEndText = string.Empty;
    /// <summary>
    /// Whether SeedTrimFromOptions has run since the last options replacement. OnEntered seeds only
    /// once, so user edits survive leaving and re-entering the step.
    /// </summary>
    private bool _seededTrim;

    // Duration cutoff for stream and camera sources.
    private readonly Control _durationRow;
    /// <summary>
    /// Built by BuildDurationRow in the constructor and never rebuilt.
    /// </summary>
    private AcTextField? _durationField;
    /// <summary>
    /// Raw cutoff text for stream and camera sources; empty means no cutoff.
    /// </summary>
    private string _durationText = string.Empty;

    // Stitching only.
    private readonly CalibSlot _calibLeft = new();
    /// <summary>
    /// The right slot is consulted only when _splitCalib is true; otherwise the left slot serves
    /// both sides.
    /// </summary>
    private readonly CalibSlot _calibRight = new();
    /// <summary>
    /// Split calibration flag, reset to false when options are replaced.
    /// </summary>
    private bool _splitCalib;
    private AcToggle? _splitCalibToggle;
    private Control? _rightCalibBlock;
    /// <summary>
    /// Disabled by SetStitchBusy while a preparation runs, so a second run cannot start from the
    /// button.
    /// </summary>
    private AcButton? _prepareButton;
    private AcButton? _prepareStopButton;
    /// <summary>
    /// Non-null only while RunPrepareStitchingAsync runs; StopPreparing cancels through it.
    /// </summary>
    private CancellationTokenSource? _prepareCancellation;
    private TextBlock? _stitchHint;
    private Control? _progressRow;
    private AcProgressBar? _prepareBar;
    private TextBlock? _prepareStatus;
    private Border? _okChip;
    private TextBlock? _okText;
    private IconControl? _okIcon;
    private TextBlock? _failReason;

    /// <summary>
    /// Adopted preparation outputs. An empty maps path means not prepared, and
    /// OnLeavingForwardAsync then runs the preparation before advancing.
    /// </summary>
    private string _snapshotPath = string.Empty;
    private string _stitchMapsPath = string.Empty;
    /// <summary>
    /// Per-side start offsets in seconds, read from the stitcher's arguments file and added to the
    /// shared trim when options are written.
    /// </summary>
    private double? _offsetLeft;
    private double? _offsetRight;
    /// <summary>
    /// Re-entry guard for RunPrepareStitchingAsync. It also makes ResetPreparedArtifacts a no-op,
    /// so a running preparation is not undone halfway.
    /// </summary>
    private bool _preparing;

    // Right-side calibration: its own slot only when the calibration is split.
    private CalibSlot EffectiveRight => _splitCalib ? _calibRight : _calibLeft;

    public override string Title => Strings.SourceTitle;

    /// <summary>
    /// Reads the committed options, not the widgets, so it reflects what the last forward move or
    /// the loaded options wrote. In stitching mode both side lists must be non-empty.
    /// </summary>
    public override bool? IsComplete =>
        GlobalVariableHolder.Options.Mode == ProcessingMode.Stitch
            ? GlobalVariableHolder.Options.LeftInput.Count > 0 &&
              GlobalVariableHolder.Options.RightInput.Count > 0
            : GlobalVariableHolder.Options.Input.Count > 0;

    public SourceStep(IWizardHost host)
    {
        _host = host;
        // Captured before any widget exists, so the first forward move notifies the host only if
        // the loaded sources were actually changed.
        _committedSource = SourceIdentity.Capture(GlobalVariableHolder.Options);
        _fileState = new FilteredSourceSelectionState(
            "Input", Strings.SourceInput, Notify);
        _leftState = new FilteredSourceSelectionState(
            "Left input", Strings.SourceLeftInput, Notify);
        _rightState = new FilteredSourceSelectionState(
            "Right input", Strings.SourceRightInput, Notify);
        // The row fields are still null here. The lambdas read them at call time, and SyncRow
        // skips a null row until BuildPanels creates it.
        _fileState.StateChanged = () => SyncRow(_fileRow, _fileState);
        _leftState.StateChanged = () => SyncRow(_leftFileRow, _leftState);
        _rightState.StateChanged = () => SyncRow(_rightFileRow, _rightState);
        _streamState = new FilteredSourceSelectionState(
            "Stream", Strings.SourceInput, null);
        _leftStreamState = new FilteredSourceSelectionState(
            "Left stream", Strings.SourceLeftInput, null);
        _rightStreamState = new FilteredSourceSelectionState(
            "Right stream", Strings.SourceRightInput, null);
        _cameraPanel = new SourceCameraPanel(host, OnCameraSelectionChanged);

        _subtitle = new TextBlock
        {
            FontSize = 13,
            Foreground = Palette.Text2Brush,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0)
        };

        // Starts on index 0, the file kind, which matches the default value of _kind.
        _segmented = new AcSegmented(new[]
        {
            new AcSegmentItem(Strings.SourceSegmentFile, Icons.Folder),
            new AcSegmentItem(Strings.SourceSegmentStream, Icons.Link),
            new AcSegmentItem(Strings.SourceSegmentCamera, Icons.Camera)
        }, 0, OnSegmentSelected, Strings.SourceSegmentLabel)
        {
            Margin = new Thickness(0, 18, 0, 20)
        };

        // Built once and kept outside _panelHost, so the duration field and its text survive
        // rebuilds.
        _durationRow = BuildDurationRow();

        Content = new StackPanel
        {
            Children =
            {
                AcText.Make(Strings.SourceHeading, Typography.SectionHeading),
                _subtitle,
                _segmented,
                _panelHost,
                _calibHost,
                _durationRow,
                _extrasHost
            }
        };

        // Mode-dependent panels are built last, after every host panel has been placed in Content.
        BuildPanels();
    }

    public override void OnEntered()
    {
        // The mode can change on another step while this one is away. The old widgets then belong
        // to the wrong layout, and their prepared artifacts to the wrong inputs.
        if (GlobalVariableHolder.Options.Mode != _builtMode)
        {
            // Prepared stitch artifacts belong to the previous mode's inputs.
            ResetPreparedArtifacts();
            BuildPanels();
        }

        // Seeds only on the first entry after construction or an options replacement, so fields
        // the user already edited are not overwritten.
        if (!_seededTrim) SeedTrimFromOptions();

        // Reopens the player when OnLeaving closed it and a probed file is still selected.
        SyncTrimPlayer();

        // Discovery runs only while the camera kind is active; OnLeaving and a switch away stop
        // it.
        if (_kind == SourceKind.Camera)
            _cameraPanel.StartDiscovery();

        if (_pendingFlash != FlashSide.None)
        {
            // The request is cleared before posting, so a flash fires at most once per
            // RequestFlash.
            var sides = _pendingFlash;
            _pendingFlash = FlashSide.None;
            // Posted at background priority, so it runs after the dispatcher's pending
            // higher-priority work, such as the layout of freshly rebuilt panels.
            Dispatcher.UIThread.Post(() => FlashInputs(sides), DispatcherPriority.Background);
        }
    }

    // Inputs to flash the next time the step is entered.
    private FlashSide _pendingFlash;

    /// <summary>
    /// Only records the sides; nothing flashes until the next OnEntered.
    /// </summary>
    public void RequestFlash(FlashSide sides) => _pendingFlash = sides;

    private void FlashInputs(FlashSide sides)
    {
        // Single mode ignores the sides argument. In camera kind there is nothing to flash.
        if (_builtMode != ProcessingMode.Stitch)
        {
            // Single mode: flash the source of the active kind.
            if (_kind == SourceKind.File)
                _fileRow?.Flash();
            else if (_kind == SourceKind.Stream)
                _streamUrl?.Flash();
            // Returns early so the stitch widgets, which are null in single mode, are never
            // touched.
            return;
        }

        // Each side flashes both its file row and its URL field. The one on the hidden panel
        // flashes unseen, which avoids checking the kind here.
        if (sides.HasFlag(FlashSide.Right))
        {
            _rightFileRow?.Flash();
            _rightUrl?.Flash();
        }

        if (sides.HasFlag(FlashSide.Left))
        {
            _leftFileRow?.Flash();
            _leftUrl?.Flash();
        }
    }

    public override void OnLeaving()
    {
        // Discovery is stopped on every exit path, including suspension.
        _cameraPanel.StopDiscovery();
        // Cleared before closing, so the next SyncTrimPlayer treats even the same file as new and
        // reopens it.
        _trimPlayerSource = null;
        _trimPlayer?.CloseAsync();
    }

    /// <summary>
    /// Suspending is handled exactly like leaving.
    /// </summary>
    public override void OnSuspending() => OnLeaving();

    public override void OnOptionsReplaced()
    {
        // Rebuilds the step from freshly loaded options: calibration choices are cleared, the kind
        // is inferred from the inputs, and the selection states are refilled.
        var options = GlobalVariableHolder.Options;
        _committedSource = SourceIdentity.Capture(options);
        // Forces the trim fields to be reseeded from the new options below rather than keeping the
        // previous project's text.
        _seededTrim = false;
        _calibLeft.Id = null;
        _calibLeft.Path = string.Empty;
        _calibRight.Id = null;
        _calibRight.Path = string.Empty;
        _splitCalib = false;
        // Artifacts from loaded options are kept only in stitching mode with the maps file on
        // disk. For example, a loaded stitch project whose maps file was deleted comes back
        // unprepared.
        _snapshotPath = options.VideoSnapshotPath ?? string.Empty;
        _stitchMapsPath = options.StitchMapsPath;
        if (options.Mode != ProcessingMode.Stitch || !File.Exists(_stitchMapsPath))
        {
            // Stitch artifacts only count in stitching mode with the maps on disk.
            _stitchMapsPath = string.Empty;
            _snapshotPath = string.Empty;
        }

        if (options.Mode == ProcessingMode.Stitch)
        {
            // A live URL on either side puts the whole step in stream kind. Only the first entry
            // of each side goes into its URL field.
            var live = (options.LeftInput.Concat(options.RightInput)).Any(MediaTools.IsLiveStream);
            _kind = live ? SourceKind.Stream : SourceKind.File;
            _leftUrlText = live ? options.LeftInput.FirstOrDefault() ?? string.Empty : string.Empty;
            _rightUrlText = live ? options.RightInput.FirstOrDefault() ?? string.Empty : string.Empty;
            if (live)
            {
                // Live sides have no files, so the file states are emptied rather than given URLs
                // to probe.
                _leftState.Clear();
                _rightState.Clear();
            }
            else
            {
                _leftState.SetSources(options.LeftInput);
                _rightState.SetSources(options.RightInput);
            }

            // The other mode's state is cleared, so switching modes later starts from empty
            // single-mode inputs.
            _fileState.Clear();
            _streamUrlText = string.Empty;
        }
        else
        {
            // Single mode mirrors the stitch case: a live first input selects stream kind and
            // fills the stream URL field.
            var live = options.Input.Any(MediaTools.IsLiveStream);
            _kind = live ? SourceKind.Stream : SourceKind.File;
            _streamUrlText = live ? options.Input.FirstOrDefault() ?? string.Empty : string.Empty;
            if (live)
                _fileState.Clear();
            else
                _fileState.SetSources(options.Input);

            // Side inputs and URLs from the previous project are dropped.
            _leftState.Clear();
            _rightState.Clear();
            _leftUrlText = string.Empty;
            _rightUrlText = string.Empty;
        }

        // Rebuilds first so the new widgets pick up the URL texts set above, then selects the
        // segment and seeds the trims into those new widgets.
        BuildPanels();
        // The enum-to-index cast depends on the SourceKind order matching the segment items.
        _segmented.SelectedIndex = (int)_kind;
        SeedTrimFromOptions();

        // Loaded options can carry prepared stitch artifacts — show them.
        if (_builtMode == ProcessingMode.Stitch && _stitchMapsPath.Length > 0)
            ShowPreparedResult();
    }

    public override async Task<bool> OnLeavingForwardAsync()
    {
        // Returning false keeps the wizard on this step. Every such path has already shown a toast
        // and, where an input can be pointed at, flashed it.
        var options = GlobalVariableHolder.Options;

        if (options.Mode == ProcessingMode.Stitch)
        {
            // Side resolution waits for running probes. A non-empty error blocks the move and
            // flashes the sides named in the result.
            var (left, right, error, flash) = await ResolveStitchSidesAsync();
            if (error.Length > 0)
            {
                _host.ShowToast(error, Palette.Red);
                FlashInputs(flash);
                return false;
            }

            // Resolve the trim/duration BEFORE any in-step prepare: an invalid
            // trim discovered first must not pay a whole prepare to fail after.
            double? trimStart = null;
            double? trimEnd = null;
            // File sides are trimmed against the shorter side length. Stream and camera sides only
            // take a duration cutoff, which becomes the end time.
            if (_kind == SourceKind.File)
            {
                if (!ResolveTrim(StitchTrimLimit(), out trimStart, out trimEnd)) return false;
            }
            else if (!ResolveDuration(out trimEnd)) // the stream's single extra
            {
                return false;
            }

            // An empty maps path means nothing is prepared yet for the current sources and
            // calibrations, because every relevant change empties it.
            if (_stitchMapsPath.Length == 0)
            {
                // Not prepared yet: a missing calibration opens the picker,
                // otherwise the preparation runs now.
                if (_calibLeft.Path.Length == 0 || EffectiveRight.Path.Length == 0)
                {
                    _host.ShowToast(Strings.SourceChooseCalibrationFirst, Palette.Red);
                    // With split calibration off, EffectiveRight is the left slot, so a missing
                    // path always means the left slot is empty and the left card is chosen.
                    var missing = _calibLeft.Path.Length == 0 ? _calibLeft : _calibRight;
                    if (missing.Card != null)
                    {
                        missing.Card.BringIntoView();
                        Carve.FlashBorder(missing.Card, Palette.ClearBrush);
                    }

                    // The picker result is handled asynchronously. The forward move still fails
                    // now, and the user advances again after choosing.
                    CalibrationPicker.Show(_host, missing.Id, model =>
                        _ = OnCalibrationPickedAsync(missing, model!));
                    return false;
                }

                // The preparation runs inline. On failure or stop, RunPrepareStitchingAsync has
                // already reported why, so this just stays on the step.
                _host.ShowToast(Strings.SourcePreparingFirst);
                if (!await RunPrepareStitchingAsync())
                    return false;
            }

            // Options are written only after every check and the preparation have passed, so a
            // failed move leaves the committed options untouched.
            options.LeftInput = left.ToArray();
            options.RightInput = right.ToArray();
            options.StitchMapsPath = _stitchMapsPath;
            options.VideoSnapshotPath = _snapshotPath;
            // Live sides get no start times and their end is the raw cutoff, since stream
            // timestamps are synchronised instead.
            var live = left.Any(IsLiveSide) || right.Any(IsLiveSide);
            // Example for file sides with offsets of 2.7 s (left) and 0.3 s (right), trim start 10
            // and trim end 50: starts become 12.7 and 10.3, and ends become 52.7 and 50.3.
            options.LeftVideoStartTime = live ? null : ComposeTrim(_offsetLeft, trimStart);
            options.RightVideoStartTime = live ? null : ComposeTrim(_offsetRight, trimStart);
            options.LeftVideoEndTime = trimEnd is { } le ? live ? le : (_offsetLeft ?? 0) + le : null;
            options.RightVideoEndTime = trimEnd is { } re ? live ? re : (_offsetRight ?? 0) + re : null;
            // Timestamp sync is enabled exactly when at least one side is live.
            options.EnableStitchTimestampSync = live;
            // Stitch paths, trims and sync change together — restage them all.
            PipelineSettings.MarkDirty(GlobalVariableHolder.DirtySettingsKeys, "stitch-maps", "video-snapshot",
                "start-left", "start-right", "end-left", "end-right", "enable-timestamp-sync");
            // Auto-apply source → result rate immediately, so the summary and
            // every later view show what the render will actually produce.
            GlobalVariableHolder.SourceFps = _kind == SourceKind.File
                                             && ProbedFps(_leftState.LastMediaInfo) is { } leftFps
                                             && ProbedFps(_rightState.LastMediaInfo) is { } rightFps
                ? Math.Min(leftFps, rightFps)
                : null;
            // Stitch resolution/length are only known for file sides.
            (GlobalVariableHolder.SourceWidth, GlobalVariableHolder.SourceHeight) =
                _kind == SourceKind.File ? ProbedSize(_leftState.LastMediaInfo) : (null, null);
            // Reported length is the shorter side after offsets, matching the trim limit; stream
            // and camera sides have no known length.
            GlobalVariableHolder.SourceDurationSeconds = _kind == SourceKind.File ? StitchTrimLimit() : null;
            // Stitch commits share the single-mode ending: the host is notified only on a real
            // source change.
            return CompleteSourceCommit(options);
        }

        switch (_kind)
        {
            case SourceKind.File:
                // The background probe may still be running for the last drop —
                // the step stays interactive meanwhile, but the preparation
                // result is the authority: finish it before validating.
                if (_fileState.IsProbeRunning)
                {
                    _host.ShowToast(Strings.SourceCheckingVideos);
                    await _fileState.AwaitPendingPreparationAsync();
                }

                // A probe error blocks advancing even when some sources were accepted.
                if (!string.IsNullOrEmpty(_fileState.LastProbeError))
                {
                    _host.ShowToast(_fileState.LastProbeError, Palette.Red);
                    _fileRow?.Flash();
                    return false;
                }

                if (_fileState.ActiveSources.Count == 0)
                {
                    _host.ShowToast(Strings.SourceSelectFileFirst, Palette.Red);
                    _fileRow?.Flash();
                    return false;
                }

                // Duration is null for live or unprobed media. ResolveTrim then skips its
                // upper-bound check and accepts any end time.
                var info = _fileState.LastMediaInfo;
                var duration = info is { IsLive: false, DurationSeconds: > 0 }
                    ? info.Value.DurationSeconds
                    : (double?)null;
                if (!ResolveTrim(duration, out var start, out var end))
                    return false;

                // Only the active sources are committed; files excluded by the probe stay visible
                // in the row note but never reach the pipeline.
                options.Input = _fileState.ActiveSources.ToArray();
                options.VideoSnapshotPath = null;
                // Prime is called after Input is set and the snapshot path cleared, so it receives
                // the new source.
                SnapshotProvider.Prime(options);
                options.VideoStartTime = start;
                options.VideoEndTime = end;
                // Only the single-mode start and end keys are marked; the stitch keys are left
                // alone.
                PipelineSettings.MarkDirty(GlobalVariableHolder.DirtySettingsKeys, "start", "end");
                // Auto-apply source → result rate immediately (as Stitch does),
                // so the summary never disagrees with the render.
                GlobalVariableHolder.SourceFps = ProbedFps(_fileState.LastMediaInfo);
                (GlobalVariableHolder.SourceWidth, GlobalVariableHolder.SourceHeight) =
                    ProbedSize(_fileState.LastMediaInfo);
                GlobalVariableHolder.SourceDurationSeconds = duration;
                return CompleteSourceCommit(options);

            case SourceKind.Stream:
                // The trimmed URL is committed, while the field keeps the user's raw text.
                var url = _streamUrlText.Trim();
                if (url.Length == 0)
                {
                    _host.ShowToast(Strings.SourceEnterUrlFirst, Palette.Red);
                    _streamUrl?.Flash();
                    return false;
                }

                // Besides live-stream URLs, only http and https are accepted; anything else gets
                // its own toast, separate from an empty field.
                if (!IsValidStreamUrl(url))
                {
                    _host.ShowToast(Strings.SourceEnterValidUrl, Palette.Red);
                    _streamUrl?.Flash();
                    return false;
                }

                // The stream field is URL-only; the duration field below is the
                // stream's single extra.
                if (!ResolveDuration(out var streamDuration))
                    return false;

                // A stream has no start trim; the optional duration becomes the end time.
                options.Input = new[] { url };
                options.VideoSnapshotPath = null;
                SnapshotProvider.Prime(options);
                options.VideoStartTime = null;
                options.VideoEndTime = streamDuration;
                PipelineSettings.MarkDirty(GlobalVariableHolder.DirtySettingsKeys, "start", "end");
                // Nothing was probed on this path, so every derived source value is cleared rather
                // than left from an earlier commit.
                GlobalVariableHolder.SourceFps = null;
                GlobalVariableHolder.SourceWidth = null;
                GlobalVariableHolder.SourceHeight = null;
                GlobalVariableHolder.SourceDurationSeconds = null;
                return CompleteSourceCommit(options);

            default: // Camera
                // Waits for the camera panel's pending work, as the file kind does for its probe.
                if (_cameraPanel.HasPendingPreparation)
                {
                    _host.ShowToast(Strings.SourceCheckingVideos);
                    await _cameraPanel.AwaitPendingPreparationAsync();
                }

                var cameraError = _cameraPanel.CheckForError();
                if (cameraError.Length > 0)
                {
                    _host.ShowToast(cameraError, Palette.Red);
                    return false;
                }

                // The live stream's single extra — a cutoff.
                if (!ResolveDuration(out var liveDuration))
                    return false;

                // A live camera URL takes precedence over any imported sources.
                if (_cameraPanel.LiveStreamUrl.Length > 0)
                    options.Input = new[] { _cameraPanel.LiveStreamUrl };
                else
                    options.Input = _cameraPanel.ActiveImportedSources.ToArray();
                options.VideoSnapshotPath = null;
                SnapshotProvider.Prime(options);
                options.VideoStartTime = null;
                options.VideoEndTime = liveDuration;
                PipelineSettings.MarkDirty(GlobalVariableHolder.DirtySettingsKeys, "start", "end");
                // As for streams, no probed rate, size or length is carried over.
                GlobalVariableHolder.SourceFps = null;
                GlobalVariableHolder.SourceWidth = null;
                GlobalVariableHolder.SourceHeight = null;
                GlobalVariableHolder.SourceDurationSeconds = null;
                return CompleteSourceCommit(options);
        }
    }

    private bool CompleteSourceCommit(PipelineOptions options)
    {
        // Always returns true. The only side effects are remembering the new identity and
        // notifying the host when it differs from the last commit.
        var current = SourceIdentity.Capture(options);
        if (_committedSource.SameAs(current)) return true;

        _committedSource = current;
        _host.NotifyInputSourceChanged();
        return true;
    }

    /// <summary>Probed media fps as an auto-apply source rate, or null when
    /// unknown.</summary>
    private static double? ProbedFps(MediaInfo? media) =>
        media is { Fps: > 0 and var fps } && double.IsFinite(fps) ? fps : null;

    /// <summary>Probed frame size as resolution specs, or (null, null) when
    /// unknown.</summary>
    private static (int? Width, int? Height) ProbedSize(MediaInfo? media) =>
        media is { Width: > 0 and var width, Height: > 0 and var height } ? (width, height) : (null, null);

    /// <summary>
    /// Every toast from the file selection states is shown in amber.
    /// </summary>
    private void Notify(string message, Color color) => _host.ShowToast(message, Palette.Amber);

    // A camera selection change in stitching mode invalidates the prepared artifacts.
    private void OnCameraSelectionChanged()
    {
        // In single mode nothing is prepared, so there is nothing to discard.
        if (_builtMode != ProcessingMode.Stitch) return;
        ResetPreparedArtifacts();
    }

    private void OnSegmentSelected(int index)
    {
        // Relies on the segment order matching the enum; reselecting the current segment does
        // nothing.
        var kind = (SourceKind)index;
        if (kind == _kind) return;

        _kind = kind;
        // A kind switch in stitching mode discards the prepared artifacts.
        if (_builtMode == ProcessingMode.Stitch)
            ResetPreparedArtifacts();
        if (_kind == SourceKind.Camera)
            _cameraPanel.StartDiscovery();
        else
            _cameraPanel.StopDiscovery();
        // Panels are not rebuilt on a kind switch. Only visibility changes, so each kind keeps
        // what the user entered.
        ApplyKindVisibility();
    }

    /// <summary>Rebuilds every panel for the current processing mode. The
    /// three source panels are built together and shown/hidden by kind; the
    /// camera panel is reused across rebuilds.</summary>
    private void BuildPanels()
    {
        // Raised for the whole rebuild, so URL field callbacks fired while widgets are recreated
        // skip discarding artifacts.
        _rebuilding = true;
        var stitching = GlobalVariableHolder.Options.Mode == ProcessingMode.Stitch;
        // Recorded before the widgets are built, so callbacks fired during the build already see
        // the new mode.
        _builtMode = GlobalVariableHolder.Options.Mode;
        _subtitle.Text = stitching ? Strings.SourceSubtitleStitch : Strings.SourceSubtitleSingle;

        // The previous panels are dropped. Their text lives in fields and their selections in the
        // states, both of which outlive the widgets.
        _panelHost.Children.Clear();
        _cameraPanel.SetStitchMode(stitching);
        if (stitching)
        {
            // New rows are synced immediately so they show whatever the selection states already
            // hold.
            _leftFileRow = MakeFileRow(_leftState);
            _rightFileRow = MakeFileRow(_rightState);
            SyncRow(_leftFileRow, _leftState);
            SyncRow(_rightFileRow, _rightState);
            _filePanel = SideColumns(
                MakeColumn(Strings.SourceLeftCamera, _leftFileRow),
                MakeColumn(Strings.SourceRightCamera, _rightFileRow));

            // URL sections restore the saved text, and edits flow back into the text fields
            // through the store delegates.
            var leftStream = MakeUrlSection(_leftUrlText, text => _leftUrlText = text, _leftStreamState, out _leftUrl);
            var rightStream = MakeUrlSection(_rightUrlText, text => _rightUrlText = text, _rightStreamState, out _rightUrl);
            _streamPanel = SideColumns(
                MakeColumn(Strings.SourceLeftStream, leftStream),
                MakeColumn(Strings.SourceRightStream, rightStream));

            // Single-mode widgets are nulled so nothing touches detached controls.
            _fileRow = null;
            _streamUrl = null;
        }
        else
        {
            // Single mode puts the trim, with its embedded player, inside the file panel, so the
            // trim shows and hides with that panel.
            _fileRow = MakeFileRow(_fileState);
            SyncRow(_fileRow, _fileState);
            _filePanel = new Border
            {
                Width = 840,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new StackPanel
                {
                    Spacing = 12,
                    Children = { _fileRow, BuildTrimSection(withPlayer: true) }
                }
            };

            // The single stream URL gets its own section and selection state, like each stitch
            // side does.
            _streamPanel = new Border
            {
                Width = 640,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = MakeUrlSection(_streamUrlText, text => _streamUrlText = text, _streamState, out _streamUrl)
            };

            // Stitch-side widgets are nulled so FlashInputs and SetStitchBusy skip them in single
            // mode.
            _leftFileRow = null;
            _rightFileRow = null;
            _leftUrl = null;
            _rightUrl = null;
        }

        // The camera panel is the same instance on every rebuild and is re-added to the freshly
        // cleared host.
        _cameraHost = _cameraPanel;
        _panelHost.Children.Add(_filePanel);
        _panelHost.Children.Add(_streamPanel);
        _panelHost.Children.Add(_cameraHost);

        _calibHost.Children.Clear();
        _extrasHost.Children.Clear();
        // Cleared before the optional rebuild, so single mode keeps no stale references to
        // detached stitch widgets.
        _stitchHint = null;
        _stitchTrim = null;
        if (stitching)
        {
            // The calibration block is built from the current slots, so earlier choices reappear.
            _calibHost.Children.Add(BuildCalibrationBlock());
            // Building the stitch extras also builds a player-less trim section, which replaces
            // and closes any single-mode trim player.
            _extrasHost.Children.Add(BuildStitchExtras());
        }

        // Visibility is applied only once every panel exists.
        ApplyKindVisibility();
        _rebuilding = false;
    }

    private bool ResolveTrim(double? limit, out double? start, out double? end)
    {
        // Empty fields leave their bound unset. The first failing check shows a toast, flashes its
        // field and returns false.
        start = null;
        end = null;
        if (_trimStartText.Trim().Length > 0)
        {
            if (!ParseDuration(_trimStartText, out var value))
            {
                _host.ShowToast(Strings.SourceTrimInvalid, Palette.Red);
                _trimStart?.Flash();
                return false;
            }

            start = value;
        }

        if (_trimEndText.Trim().Length > 0)
        {
            if (!ParseDuration(_trimEndText, out var value))
            {
                _host.ShowToast(Strings.SourceTrimInvalid, Palette.Red);
                _trimEnd?.Flash();
                return false;
            }

            end = value;
        }

        // An equal start and end is also rejected. For example, "00:01:00" and "60" both parse to
        // 60 s and fail here.
        if (start is { } s && end is { } e && s >= e)
        {
            _host.ShowToast(Strings.SourceTrimStartAfterEnd, Palette.Red);
            _trimEnd?.Flash();
            _trimStart?.Flash();
            return false;
        }

        // An end beyond the clip length blocks the forward move.
        if (end is { } trimEnd && limit is { } max && trimEnd > max)
        {
            // Example: with a limit of 117.3 s, an end of "00:02:00" (120 s) is refused and the
            // toast names the limit as "00:01:57".
            _host.ShowToast(Strings.SourceTrimEndBeyondDuration(FormatDuration(max)), Palette.Red);
            _trimEnd?.Flash();
            return false;
        }

        return true;
    }

    /// <summary>The stitch clip length — the shorter of the two sides' clip
    /// lengths after their start offsets, null unless both sides are probed
    /// with non-live durations.</summary>
    private double? StitchTrimLimit()
    {
        // Both sides must be probed with positive, non-live durations. Example: left 120 s with
        // offset 2.7 gives 117.3, right 118 s with offset 0.3 gives 117.7, so the limit is 117.3.
        if (_leftState.LastMediaInfo is { IsLive: false, DurationSeconds: > 0 } left &&
            _rightState.LastMediaInfo is { IsLive: false, DurationSeconds: > 0 } right)
            return Math.Min(left.DurationSeconds - (_offsetLeft ?? 0), right.DurationSeconds - (_offsetRight ?? 0));

        return null;
    }

    /// <summary>Side offset plus the shared trim start. Null when neither is
    /// set.</summary>
    private static double? ComposeTrim(double? offset, double? trim)
        => offset is not null || trim is not null
            ? (offset ?? 0) + (trim ?? 0)
            : null;

    /// <summary>Resolves the duration field: empty is valid (unbounded),
    /// malformed/non-positive blocks the advance.</summary>
    private bool ResolveDuration(out double? duration)
    {
        // Empty or whitespace-only text means no cutoff. Zero is rejected, so "00:00:00" blocks
        // while "90" gives 90 s.
        duration = null;
        if (_durationText.Trim().Length == 0) return true;

        if (!ParseDuration(_durationText, out var value) || value <= 0)
        {
            _host.ShowToast(Strings.SourceDurationInvalid, Palette.Red);
            _durationField?.Flash();
            return false;
        }

        duration = value;
        return true;
    }

    /// <summary>The stream and camera kinds' single extra: a duration cutoff
    /// under the source.</summary>
    private Control BuildDurationRow()
    {
        // At construction _durationText is still empty; SeedTrimFromOptions writes the loaded
        // cutoff into the field later.
        _durationField = new AcTextField(Strings.SourceDurationLabel, Strings.SourceTrimPlaceholder,
            text => _durationText = text)
        {
            Text = _durationText
        };

        var hint = new TextBlock
        {
            Text = Strings.SourceDurationHint, FontSize = 12.5, Foreground = Palette.Text3Brush
        };

        // Starts hidden because the default kind is File; ApplyKindVisibility shows it for stream
        // and camera.
        return new StackPanel
        {
            Spacing = 10,
            Width = 640,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0),
            IsVisible = false,
            Children = { _durationField, hint }
        };
    }

    private Control BuildTrimSection(bool withPlayer)
    {
        // Rebuilds close the previous player.
        _trimPlayer?.CloseAsync();
        // The player of the previous build is closed and dropped, so only the newest section's
        // player stays referenced.
        _trimPlayerSource = null;
        _trimPlayer = null;
        if (withPlayer)
        {
            // Only single mode asks for a player. Handle commits write back into the text fields.
            _trimPlayer = new AcTrimPlayer();
            _trimPlayer.TrimStartCommitted += value => OnPlayerTrimCommitted(value, true);
            _trimPlayer.TrimEndCommitted += value => OnPlayerTrimCommitted(value, false);
        }

        // Field edits update the clip-length hint and push the new bounds to the player; each new
        // field is filled from the stored text.
        _trimStart = new AcTextField(Strings.SourceTrimStart, Strings.SourceTrimPlaceholder, text =>
        {
            _trimStartText = text;
            UpdateTrimHint();
            SyncTrimFieldsToPlayer();
        }) { Text = _trimStartText };

        _trimEnd = new AcTextField(Strings.SourceTrimEnd, Strings.SourceTrimPlaceholder, text =>
        {
            _trimEndText = text;
            UpdateTrimHint();
            SyncTrimFieldsToPlayer();
        }) { Text = _trimEndText };

        // Two equal columns with a 16 px gap for the start and end fields.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        Grid.SetColumn(_trimStart, 0);
        Grid.SetColumn(_trimEnd, 2);
        row.Children.Add(_trimStart);
        row.Children.Add(_trimEnd);

        _trimHint = new TextBlock { FontSize = 12.5, Foreground = Palette.Text3Brush, IsVisible = false };
        var block = new StackPanel { Spacing = 10, Width = 840, HorizontalAlignment = HorizontalAlignment.Left, Children = { row, _trimHint } };
        // The player goes above the fields, as the first child of the block.
        if (_trimPlayer != null)
            block.Children.Insert(0, _trimPlayer);
        var label = AcText.Make(Strings.SourceTrimLabel, Typography.FieldLabel);
        label.Margin = new Thickness(2, 0, 0, 8);
        // The hint is computed right away, so a rebuilt section shows the length for already valid
        // text.
        UpdateTrimHint();
        return new StackPanel { Margin = new Thickness(0, 6, 0, 0), Children = { label, block } };
    }

    // Keeps the embedded trim player on the probed single-mode file with a
    // known clip length; closes it when no such file remains.
    private void SyncTrimPlayer()
    {
        var player = _trimPlayer;
        if (player is null) return;

        MediaTools.PreparedInput? input = null;
        MediaInfo media = default;
        // The player is used only in Basic mode, file kind, with a playback input and a probed
        // non-live clip of positive length; otherwise the input stays null and the player is
        // closed.
        if (_builtMode == ProcessingMode.Basic && _kind == SourceKind.File
                                                && _fileState.PlaybackInput is { } playback
                                                && _fileState.LastMediaInfo is { IsLive: false, DurationSeconds: > 0 } info)
        {
            input = playback;
            media = info;
        }

        // Also true when both are null, so repeated SyncRow calls with an unchanged selection
        // neither reopen nor re-close the player.
        if (input?.Source == _trimPlayerSource) return;

        _trimPlayerSource = input?.Source;
        if (input is null)
        {
            player.CloseAsync();
            return;
        }

        // The open runs without being awaited, so the UI thread is not blocked while the media
        // loads.
        _ = OpenTrimPlayerAsync(player, input, media);
    }

    // Opens the player on the probed media, then applies the current trim.
    private async Task OpenTrimPlayerAsync(AcTrimPlayer player, MediaTools.PreparedInput input, MediaInfo media)
    {
        // Trim bounds are applied only after the open completes, so they act on the loaded media.
        await player.OpenAsync(input, media.Width, media.Height, media.DurationSeconds);
        SyncTrimFieldsToPlayer();
    }

    // Fields → player; an empty field is unbounded.
    private void SyncTrimFieldsToPlayer()
    {
        // Skipped while a player commit is being copied into the fields, which would otherwise
        // echo the value back.
        if (_trimPlayer is null || _trimSyncing) return;

        double? start = null;
        double? end = null;
        if (_trimStartText.Trim().Length > 0)
        {
            // An unparseable field leaves the player's trim unchanged until the text becomes valid
            // again.
            if (!ParseDuration(_trimStartText, out var s)) return;
            start = s;
        }

        if (_trimEndText.Trim().Length > 0)
        {
            if (!ParseDuration(_trimEndText, out var e)) return;
            end = e;
        }

        _trimPlayer.SetTrim(start, end);
    }

    // Player handle commit → fields.
    private void OnPlayerTrimCommitted(double value, bool isStart)
    {
        _trimSyncing = true;
        // FormatTrim drops fractions, so a handle at 12.8 s shows as "00:00:12".
        var text = FormatTrim(value);
        if (isStart)
        {
            _trimStartText = text;
            if (_trimStart is not null) _trimStart.Text = text;
        }
        else
        {
            _trimEndText = text;
            if (_trimEnd is not null) _trimEnd.Text = text;
        }

        _trimSyncing = false;
        // The hint is refreshed here because the syncing flag only blocks the push back to the
        // player, not the hint.
        UpdateTrimHint();
    }

    private void UpdateTrimHint()
    {
        if (_trimHint is null) return;

        // Empty fields fail ParseDuration, so the hint shows only when both fields hold valid
        // times. Example: start 10 and end 70 shows "00:01:00".
        double length = 0;
        if (ParseDuration(_trimStartText, out var start) && ParseDuration(_trimEndText, out var end))
            length = end - start;

        _trimHint.Text = length > 0 ? Strings.SourceTrimClipLength(FormatDuration(length)) : string.Empty;
        _trimHint.IsVisible = length > 0;
    }

    // Seeds the trim and duration fields (and stitch side offsets) from the options.
    private void SeedTrimFromOptions()
    {
        var options = GlobalVariableHolder.Options;
        // Set first so OnEntered does not seed again until the options are replaced.
        _seededTrim = true;
        double? start;
        double? end;
        if (options.Mode == ProcessingMode.Stitch)
        {
            var live = (from v in new[] { options.LeftInput, options.RightInput }
                from u in v
                select u).Any(MediaTools.IsLiveStream);
            // Example: start times of 12.7 and 10.3 give origin floor(10.3) = 10, so the field
            // shows 10 and the offsets become 2.7 and 0.3. Live sides leave the origin null.
            double? origin = !live && options.LeftVideoStartTime is not null && options.RightVideoStartTime is not null
                ? Math.Floor(Math.Min(options.LeftVideoStartTime.Value, options.RightVideoStartTime.Value))
                : null;
            start = origin;
            // With a null origin the lifted subtraction yields null, so live sides carry no
            // offsets.
            _offsetLeft = options.LeftVideoStartTime - origin;
            _offsetRight = options.RightVideoStartTime - origin;
            // Reverses the forward-move composition: a right end of 50.3 with offset 0.3 seeds the
            // trim end as 50.
            end = options.RightVideoEndTime - (_offsetRight ?? 0);
        }
        else
        {
            start = options.VideoStartTime;
            end = options.VideoEndTime;
        }

        // A start of zero or null leaves the field empty rather than showing "00:00:00".
        var startText = start is > 0 ? FormatTrim(start.Value) : string.Empty;
        var endText = end is { } endSeconds ? FormatTrim(endSeconds) : string.Empty;
        // stream/camera: no start — the end lands in the duration field
        (_trimStartText, _trimEndText, _durationText) = _kind switch
        {
            SourceKind.File => (startText, endText, string.Empty),
            _ => (string.Empty, string.Empty, endText)
        };
        // The new text is pushed into whichever widgets currently exist; absent widgets pick it up
        // when built.
        if (_trimStart is not null) _trimStart.Text = _trimStartText;
        if (_trimEnd is not null) _trimEnd.Text = _trimEndText;
        if (_durationField is not null) _durationField.Text = _durationText;
        UpdateTrimHint();
        SyncTrimFieldsToPlayer();
    }

    /// <summary>Applies <see cref="_kind"/> to the built panels: only the
    /// active kind's panel shows (every panel keeps its state).</summary>
    private void ApplyKindVisibility()
    {
        // Only the panel of the active kind shows; the others keep their widgets and state.
        if (_filePanel is not null) _filePanel.IsVisible = _kind == SourceKind.File;
        if (_streamPanel is not null) _streamPanel.IsVisible = _kind == SourceKind.Stream;
        if (_cameraHost is not null) _cameraHost.IsVisible = _kind == SourceKind.Camera;
        // The stitch trim follows the file kind, since offsets and trims apply only to file sides.
        if (_stitchTrim is not null) _stitchTrim.IsVisible = _kind == SourceKind.File;
        // The duration cutoff appears for stream and camera only.
        _durationRow.IsVisible = _kind != SourceKind.File;
    }

    // — File panel rows ————————————————————————————————————————————————————

    private AcMultiFileRow MakeFileRow(FilteredSourceSelectionState state)
    {
        // Declared before it is assigned so the lambdas below can refer to the row they belong to.
        AcMultiFileRow? row = null;
        row = new AcMultiFileRow(
            Icons.Folder,
            Strings.SourceNoVideosSelected,
            async () =>
            {
                // Multi-selection is allowed and the dialog is filtered to the supported video
                // formats.
                var selected = await GlobalVariableHolder.DialogService.SelectFilesFromLocalFilesystem(
                    Strings.SourceSelectVideosDialog, DialogService.SUPPORTED_VIDEO_INPUT_FORMATS, true);
                // A cancelled dialog returns no paths and leaves the selection unchanged.
                if (selected.Length == 0) return;
                ApplySources(row, state, selected);
            },
            null,
            paths =>
            {
                // Drops wait until the running probe has finished.
                if (state.IsProbeRunning)
                {
                    // Drops are refused, not queued, while the state is still probing.
                    _host.ShowToast(Strings.SourceCheckingVideos);
                    return;
                }

                // Each rejected file gets its own amber toast; the accepted ones are applied
                // together.
                var (accepted, rejected) = DialogService.SplitByPattern(paths, DialogService.SUPPORTED_VIDEO_INPUT_FORMATS);
                foreach (var rejectedFile in rejected)
                    _host.ShowToast(Strings.DropRejected(Path.GetFileName(rejectedFile)), Palette.Amber);

                if (accepted.Count > 0)
                    ApplySources(row, state, accepted);
            });

        row.FileRemoved += removed =>
        {
            // Removes by value, so every entry equal to the removed path is dropped.
            var remaining = row.Files.Where(f => f != removed).ToArray();
            // Only the stitch sides hold prepared artifacts that depend on the files.
            if (!ReferenceEquals(state, _fileState))
                ResetPreparedArtifacts();
            // Removing the last file clears the state instead of setting an empty source list.
            if (remaining.Length == 0)
                state.Clear();
            else
                state.SetSources(remaining);

            SyncRow(row, state);
            _host.ShowToast(Strings.SourceFileRemoved);
        };

        return row;
    }

    /// <summary>Row-selection paths (add, drop) change the sources; on the
    /// stitch sides this invalidates any prepared artifacts.</summary>
    private void ApplySources(AcMultiFileRow row, FilteredSourceSelectionState state, IReadOnlyList<string> files)
    {
        // Artifacts are discarded before the sources change, so nothing prepared for the old files
        // survives.
        if (!ReferenceEquals(state, _fileState))
            ResetPreparedArtifacts();
        state.SetSources(files);
        SyncRow(row, state);
    }

    private void SyncRow(AcMultiFileRow? row, FilteredSourceSelectionState state)
    {
        // Null while the mode does not build this row; the state change is then shown after the
        // next rebuild.
        if (row is null) return;
        // While probing, or without active sources, the row shows the original
        // selection; advancing is blocked separately via LastProbeError/ActiveSources.
        var rowFiles = !state.IsProbeRunning && state.ActiveSources.Count > 0
            ? state.ActiveSources
            : state.OriginalSources;
        // While a probe runs, or when nothing passed it, the original selection is shown, so the
        // user never sees an empty row during checking.
        row.SetFiles(rowFiles);
        row.SetMetadata(BuildChips(state.LastMediaInfo));
        row.SetNote(BuildExcludedNote(state.LastMediaInfo));
        // The single-file row drives the embedded trim player.
        if (ReferenceEquals(state, _fileState)) SyncTrimPlayer();
    }

    /// <summary>Per-row probe metadata as chips — media chip (resolution ·
    /// fps), clip length, then the detected codec. Null when nothing was
    /// probed.</summary>
    private static IReadOnlyList<string>? BuildChips(MediaInfo? info)
    {
        if (info is not { } media) return null;

        // Example: 1920 by 1080 at 29.97 fps yields a media chip with "29.97", formatted with the
        // invariant culture so the decimal mark never changes.
        var chips = new List<string> { Strings.SourceMediaChip(media.Width, media.Height, media.Fps.ToString("F2", CultureInfo.InvariantCulture)) };
        if (!media.IsLive)
        {
            // FormatDuration returns empty for zero or unknown lengths, so no length chip is added
            // then.
            var durationText = FormatDuration(media.DurationSeconds);
            if (durationText.Length > 0) chips.Add(durationText);
        }

        // The codec chip comes last and is omitted when CodecLabel maps the value to empty.
        var codec = CodecLabel(media.VideoCodec);
        if (codec.Length > 0) chips.Add(codec);
        return chips;
    }

    // Friendly codec names for the row chips; anything unknown is uppercased.
    private static string CodecLabel(string codec) => codec.ToLowerInvariant() switch
    {
        "" or "n/a" => string.Empty,
        "hevc" => "HEVC",
        "h264" => "H.264",
        "av1" => "AV1",
        "vp9" => "VP9",
        "vp8" => "VP8",
        "mpeg4" => "MPEG-4",
        "mpeg2video" => "MPEG-2",
        "mjpeg" => "MJPEG",
        "prores" => "ProRes",
        var other => other.ToUpperInvariant()
    };

    // — Stream panel ———————————————————————————————————————————————————————
    // Each stream field has its own selection state; the URL is checked once
    // typing pauses.
    private Control MakeUrlSection(
        string initialText,
        Action<string> store,
        FilteredSourceSelectionState state,
        out AcTextField field)
    {
        // Stays hidden until SyncStreamChips has at least one chip to show.
        var chips = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            IsVisible = false
        };

        // Debounce restarted per keypress; the check runs after 700 ms idle.
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        // Latest text captured for the deferred check, starting with the restored text.
        string pending = initialText;

        // Valid URLs become the state's only source and anything else clears it; the chips follow
        // from the state change.
        void CheckNow()
        {
            debounce.Stop();
            var text = pending.Trim();
            if (IsValidStreamUrl(text))
                state.SetSources(new[] { text });
            else
                state.Clear();
            SyncStreamChips(chips, state);
        }

        // The tick only calls CheckNow, which stops the timer, so each pause triggers one check.
        debounce.Tick += (_, _) => CheckNow();
        // SyncStreamChips is the single state→visuals path (StateChanged fires
        // from SetSources/Clear/result/failure; the debounce only triggers).
        state.StateChanged = () => SyncStreamChips(chips, state);

        // Every edit is stored in its backing field first, then restarts the debounce with the new
        // text.
        field = MakeUrlField(initialText, text =>
        {
            store(text);
            pending = text;
            debounce.Stop();
            debounce.Start();
        });

        // Runs after the field is built, so a restored URL gets its chips without waiting for the
        // debounce. It also stops any timer that setting the initial text started.
        CheckNow(); // the initial value is checked immediately
        return new StackPanel { Children = { field, chips } };
    }

    /// <summary>
    /// Rebuilds the chips from scratch on every state change.
    /// </summary>
    private static void SyncStreamChips(WrapPanel chips, FilteredSourceSelectionState state)
    {
        chips.Children.Clear();
        // Precedence: no source hides the chips, then a probe error, then probed metadata, and
        // otherwise a single "checking" chip while the probe is pending.
        IReadOnlyList<string>? items =
            state.OriginalSources.Count == 0 ? null :
            state.LastProbeError is { Length: > 0 } error ? new[] { error } :
            state.LastMediaInfo is not null ? BuildChips(state.LastMediaInfo) :
            new[] { Strings.SourceStreamChecking }; // metadata not probed yet
        if (items is not null)
            foreach (var chip in items)
                chips.Children.Add(AcLabels.MetaChip(chip));

        // Empty lists, including a null BuildChips result, hide the panel.
        chips.IsVisible = chips.Children.Count > 0;
    }

    /// <summary>Note for the row: which files were excluded from the
    /// selection and why. Null when none were.</summary>
    private static string? BuildExcludedNote(MediaInfo? info)
    {
        // Null when nothing was probed or nothing was excluded, so the row shows no note.
        if (info is not { ExcludedSources: { Count: > 0 } excluded } media) return null;

        List<string> lines = [Strings.SourceExcludedHeader(excluded.Count)];
        foreach (var source in excluded)
        {
            var name = Path.GetFileName(source.Source);
            // Lower-resolution exclusions name both sizes; every other reason is reported as a
            // failed open.
            lines.Add(source.Reason == SourceExclusionReason.LowerResolution
                ? Strings.SourceExcludedLowerRes(name, source.Width, source.Height, media.Width, media.Height)
                : Strings.SourceExcludedOpenFailed(name));
        }

        // One excluded file per line under the header.
        return string.Join(Environment.NewLine, lines);
    }

    // — Stitch extras ——————————————————————————————————————————————————————

    /// <summary>hh:mm:ss with total hours; empty for non-positive or
    /// non-finite values.</summary>
    private static string FormatDuration(double seconds)
    {
        // Non-finite and non-positive values give an empty string, which callers treat as "no
        // length".
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0)
            return string.Empty;

        var span = TimeSpan.FromSeconds(seconds);
        // Hours are total hours and are not wrapped at a day: 3723.5 s gives "01:02:03", and 90000
        // s gives "25:00:00". Fractions are dropped.
        return $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }

    /// <summary>Trim fields always show the clock format.</summary>
    private static string FormatTrim(double seconds) =>
        seconds <= 0 ? "00:00:00" : FormatDuration(seconds);

    /// <summary>Accepts MM:SS, HH:MM:SS or plain seconds, optional fraction.</summary>
    private static bool ParseDuration(string text, out double seconds)
    {
        // Empty text fails, because its single empty part does not parse as a number.
        seconds = 0;
        var parts = text.Trim().Split(':');
        // More than three parts, such as "1:2:3:4", are rejected.
        if (parts.Length is 0 or > 3) return false;

        var total = 0.0;
        for (var i = 0; i < parts.Length; i++)
        {
            if (i == parts.Length - 1)
            {
                // Only the last part may be fractional. Negatives fail, and float styles also
                // accept exponent forms.
                if (!double.TryParse(parts[i], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var v) || v < 0)
                    return false;
                total += v;
            }
            else
            {
                // Leading parts must be non-negative integers. Values above 59 are not rejected,
                // so "90:00" parses to 5400 s.
                if (!int.TryParse(parts[i], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var v) || v < 0)
                    return false;
                // The multiplier depends on the distance from the end: in "1:02:03.5" the parts
                // give 3600 + 120 + 3.5 = 3723.5 s.
                total += v * (parts.Length - 1 - i == 2 ? 3600 : 60);
            }
        }

        // Guards against an overflowed total, such as a huge last part, reaching the callers.
        if (!double.IsFinite(total)) return false;
        seconds = total;
        return true;
    }

    // — Field builders —————————————————————————————————————————————————————

    private AcTextField MakeUrlField(string initialText, Action<string> store)
    {
        // Declared first so the paste action can reach the field it belongs to.
        AcTextField? field = null;
        field = new AcTextField(
            Strings.SourceStreamUrlLabel,
            Strings.SourceStreamUrlPlaceholder,
            text =>
            {
                // The text is stored before the reset check, so the backing field always holds the
                // latest input.
                store(text);
                // Guarded by _rebuilding: BuildPanels recreates the widgets
                // and Text fires on construction.
                if (!_rebuilding && _builtMode == ProcessingMode.Stitch)
                    ResetPreparedArtifacts();
            });
        // Pasting trims the clipboard text and routes it through Text, so it triggers the same
        // store and artifact reset as typing.
        field.AddTrailingAction(Strings.SourcePaste, async () =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            // Without a top-level or a clipboard, paste does nothing.
            if (clipboard is null) return;
            var text = await clipboard.TryGetTextAsync();
            // Blank clipboard text leaves the field unchanged.
            if (string.IsNullOrWhiteSpace(text)) return;
            field!.Text = text.Trim();
            _host.ShowToast(Strings.SourceUrlPasted);
        });
        // Set after the callback is attached, so the restored text also reaches the store
        // delegate.
        field.Text = initialText;
        return field;
    }

    /// <summary>A live-stream URL or an <c>http[s]://</c> URL; anything else
    /// is rejected as malformed.</summary>
    private static bool IsValidStreamUrl(string url) =>
        MediaTools.IsLiveStream(url) ||
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a stitch side is a live stream (sync forced on, no
    /// trims).</summary>
    private static bool IsLiveSide(string source) => MediaTools.IsLiveStream(source.Trim());

    private static Control MakeColumn(string title, Control content)
    {
        // Every side column gets the same camera badge; only the title text differs.
        var badge = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(9),
            Background = Palette.CarveBrush,
            Child = new IconControl(Icons.Camera, 15, 1.8)
            {
                Foreground = Palette.GreenBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // The title style is shared by the file, stream and calibration side columns built here.
        var titleText = AcText.Make(title, new TextStyleToken(12, FontWeight.SemiBold, Palette.TextBrush, 0.6, true));
        titleText.VerticalAlignment = VerticalAlignment.Center;
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                badge,
                titleText
            }
        };
        return new StackPanel { Spacing = 12, Children = { header, content } };
    }

    private static Grid SideColumns(Control left, Control right)
    {
        // Two equal columns with a 44 px gutter, used for side-by-side inputs and calibration
        // cards.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,44,*") };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    // — Calibration (stitching) ————————————————————————————————————————————
    // Placeholder cards that open the in-app calibration picker; a slot stays
    // on its placeholder until a calibration is chosen.

    private Control BuildCalibrationBlock()
    {
        // Both cards are always built. The right one is hidden unless split calibration is on, so
        // toggling only changes visibility.
        var left = BuildCalibrationCard(_calibLeft);
        _rightCalibBlock = BuildCalibrationCard(_calibRight);
        _rightCalibBlock.IsVisible = _splitCalib;

        // The toggle starts from the current flag, so a rebuild keeps the split state.
        _splitCalibToggle = new AcToggle(_splitCalib, OnSplitCalibToggled);
        var splitLabel = AcText.Make(Strings.SourceCalibrationSplitToggle, new TextStyleToken(12.5, FontWeight.SemiBold, Palette.TextBrush));
        splitLabel.VerticalAlignment = VerticalAlignment.Center;
        var splitRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { _splitCalibToggle, splitLabel }
        };

        var cardSide = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Children = { SideColumns(left, _rightCalibBlock), splitRow }
        };

        // Applies the left or shared label wording for the current split state.
        UpdateCalibrationLabels();
        return cardSide;
    }

    // Stitch trim, prepare button + hint, progress line and result chip.
    private Control BuildStitchExtras()
    {
        // The stitch trim has no player; SyncTrimPlayer only drives a player in Basic mode.
        _stitchTrim = BuildTrimSection(withPlayer: false);
        // The button's result is ignored; success and failure are shown through the result chip
        // and toasts.
        _prepareButton = new AcButton(Strings.SourcePrepareStitching,
            () => RunPrepareStitchingAsync(),
            "green", null, Icons.RigStitch);

        _stitchHint = new TextBlock
        {
            Text = Strings.SourcePrepareHint,
            FontSize = 12.5,
            Foreground = Palette.Text2Brush,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };

        var prepareRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Margin = new Thickness(0, 20, 0, 0),
            Children = { _prepareButton, _stitchHint }
        };

        // Progress line: indeterminate bar, status text and a stop button,
        // shown while a preparation runs.
        _prepareBar = new AcProgressBar(180) { VerticalAlignment = VerticalAlignment.Center };
        // Trimmed with an ellipsis so long stitcher status lines do not widen the row.
        _prepareStatus = new TextBlock
        {
            FontSize = 12.5,
            Foreground = Palette.Text2Brush,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        // Hidden until ShowProgress; the end of every preparation hides it again.
        _progressRow = new StackPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            IsVisible = false,
            Spacing = 10,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 12,
                    Children = { _prepareBar, _prepareStatus }
                },
                (_prepareStopButton = new AcButton(
                    Strings.SourceStopPreparing, () => StopPreparing(),
                    "ghost", "sm",
                    Icons.Stop) { HorizontalAlignment = HorizontalAlignment.Left })
            }
        };

        // The same chip serves success and failure; SetResultChipTone switches its colours and
        // icon.
        _okText = AcText.Make(string.Empty,
            new TextStyleToken(11.5, FontWeight.SemiBold, Palette.GreenBrush));
        _okText.VerticalAlignment = VerticalAlignment.Center;
        _okIcon = new IconControl(Icons.Check, 12, 3)
        {
            Foreground = Palette.GreenBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        _okChip = new Border
        {
            Background = Palette.GreenA12Brush,
            CornerRadius = Metrics.RadiusChip,
            Padding = new Thickness(12, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 12, 0, 0),
            IsVisible = false,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { _okIcon, _okText }
            }
        };

        // Red detail line under the chip, shown only after a failed preparation.
        _failReason = AcText.Make(string.Empty,
            new TextStyleToken(12.5, FontWeight.Normal, Palette.RedBrush));
        _failReason.TextWrapping = TextWrapping.Wrap;
        _failReason.Margin = new Thickness(0, 8, 0, 0);
        _failReason.IsVisible = false;

        return new StackPanel
        {
            Children =
            {
                _stitchTrim,
                prepareRow,
                _progressRow,
                _okChip,
                _failReason
            }
        };
    }

    /// <summary>One calibration slot: the chosen id and path plus the card
    /// widgets that show it.</summary>
    private sealed class CalibSlot
    {
        /// <summary>
        /// A null Id means not chosen. UpdateCalibrationCard then shows the placeholder even if
        /// Path holds text.
        /// </summary>
        public string? Id;
        public Border? Card;
        public TextBlock? Title;
        public TextBlock? Resolution;
        public TextBlock? Label;
        /// <summary>
        /// Path passed to the stitcher; empty means this side cannot be prepared yet.
        /// </summary>
        public string Path = string.Empty;
    }

    private Control BuildCalibrationCard(CalibSlot slot)
    {
        slot.Title = AcText.Make(string.Empty,
            new TextStyleToken(13, FontWeight.SemiBold, Palette.TextBrush));
        slot.Resolution = AcText.Make(string.Empty,
            new TextStyleToken(11.5, FontWeight.Normal, Palette.Text3Brush));

        var titles = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { slot.Title, slot.Resolution }
        };
        // Camera tile on the left, titles in the stretching middle column, chevron on the right.
        var tile = new IconControl(Icons.Camera, 16, 2)
        {
            Foreground = Palette.GreenBrush, VerticalAlignment = VerticalAlignment.Center
        };
        var chevron = new IconControl(Icons.ChevronDown, 14, 2)
        {
            Foreground = Palette.Text3Brush, VerticalAlignment = VerticalAlignment.Center
        };
        var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        Grid.SetColumn(tile, 0);
        Grid.SetColumn(titles, 1);
        Grid.SetColumn(chevron, 2);
        inner.Children.Add(tile);
        inner.Children.Add(titles);
        inner.Children.Add(chevron);

        var card = new Border
        {
            Background = Palette.CarveBrush,
            BorderBrush = Palette.ClearBrush,
            BorderThickness = Metrics.Hairline,
            CornerRadius = Metrics.RadiusRow,
            Padding = new Thickness(15, 12),
            Cursor = new Cursor(StandardCursorType.Hand),
            Transitions = new Transitions { Anim.Brush(Border.BorderBrushProperty, Motion.Micro) },
            Child = inner
        };
        // Hover only changes the border; the brush transition animates the change.
        card.PointerEntered += (_, _) => card.BorderBrush = Palette.GreenDarkBrush;
        card.PointerExited += (_, _) => card.BorderBrush = Palette.ClearBrush;
        card.PointerPressed += (_, e) =>
        {
            // Marked handled so the press does not also reach parent controls.
            e.Handled = true;
            // SetStitchBusy disables the cards during a preparation, so the picker cannot change a
            // calibration mid-run.
            if (card.IsEnabled)
                CalibrationPicker.Show(_host, slot.Id, model =>
                    _ = OnCalibrationPickedAsync(slot, model!));
        };
        // The slot keeps its card for flashing, scrolling and busy toggling.
        slot.Card = card;

        // Fills the titles from the slot's current choice, so a rebuilt card shows the earlier
        // selection.
        UpdateCalibrationCard(slot);

        var block = AcText.Make(Strings.SourceCalibrationLabel, Typography.FieldLabel);
        block.Margin = new Thickness(2, 0, 0, 8);
        // Kept on the slot so UpdateCalibrationLabels can retitle it when split calibration
        // toggles.
        slot.Label = block;

        return new StackPanel { Children = { block, card } };
    }

    private void OnSplitCalibToggled(bool on)
    {
        // Any split change invalidates prepared maps, because the calibration passed to the
        // stitcher may change.
        ResetPreparedArtifacts();
        _splitCalib = on;
        // The first time split is enabled, the right slot starts as a copy of the left one. Later
        // toggles keep its own choice.
        if (on && _calibRight.Id is null)
        {
            _calibRight.Id = _calibLeft.Id;
            _calibRight.Path = _calibLeft.Path;
        }

        if (_rightCalibBlock is not null) _rightCalibBlock.IsVisible = on;
        UpdateCalibrationLabels();
        // Turning split off keeps the right slot's values, but EffectiveRight ignores them while
        // it is off.
        UpdateCalibrationCard(_calibRight);
    }

    private void UpdateCalibrationLabels()
    {
        if (_calibLeft.Label is not null)
            _calibLeft.Label.Text = (_splitCalib ? Strings.SourceCalibrationLeftLabel : Strings.SourceCalibrationLabel).ToUpper(CultureInfo.CurrentCulture);
        if (_calibRight.Label is not null)
            _calibRight.Label.Text = Strings.SourceCalibrationRightLabel.ToUpper(CultureInfo.CurrentCulture);
    }

    // Picker result for one slot: a listed calibration, or "custom", which
    // asks for a calibration file.
    private async Task OnCalibrationPickedAsync(CalibSlot slot, CalibrationModel model)
    {
        // Artifacts are discarded first, even when the custom file dialog is cancelled and the
        // slot stays as it was.
        ResetPreparedArtifacts();
        var path = StitchCalibration.ResolvePath(model);
        // The custom entry takes its path from a file dialog instead of the resolved model path.
        if (model.Id == "custom")
        {
            var selected = await GlobalVariableHolder.DialogService.SelectFilesFromLocalFilesystem(
                Strings.SourceSelectCalibrationDialog, new[] { "*.json", "*.JSON", "*.npz", "*.NPZ" }, false);
            // Cancelling the dialog leaves the slot's previous Id and Path untouched.
            if (selected.Length == 0) return;
            path = selected[0];
        }

        slot.Id = model.Id;
        slot.Path = path;
        UpdateCalibrationCard(slot);
    }

    private void UpdateCalibrationCard(CalibSlot slot)
    {
        if (slot.Title is null || slot.Resolution is null) return;

        // An unknown or null Id falls back to the "not chosen" placeholder text.
        var model = StitchCalibration.TryGetById(slot.Id);
        if (model is null)
        {
            slot.Title.Text = Strings.CalibNotChosen;
            slot.Resolution.Text = Strings.SourceCalibrationPlaceholder;
            return;
        }

        // Custom calibrations are titled by file name, listed ones by their label.
        slot.Title.Text = model.Id == "custom" ? Path.GetFileName(slot.Path) : model.Label;
        // The resolution line is read from the chosen calibration file.
        slot.Resolution.Text = Strings.SourceCalibrationResolution(
            StitchCalibration.GetCalibrationResolutionValue(slot.Path));
    }

    // — Stitch preparation commands ————————————————————————————————————————

    /// <summary>Switching source type/mode/file invalidates prepared artifacts.
    /// Guarded by <c>_preparing</c>: a running preparation finishes and
    /// overwrites them itself.</summary>
    private void ResetPreparedArtifacts()
    {
        // During a run this is skipped, because the run's own outcome decides what gets adopted.
        if (_preparing) return; // the prepare sequence finishes and overwrites

        _snapshotPath = string.Empty;
        _stitchMapsPath = string.Empty;
        // Offsets belong to the prepared maps and are cleared with them.
        _offsetLeft = null;
        _offsetRight = null;
        // Hides every result widget, so the step no longer shows a stale success or failure.
        if (_progressRow is not null) _progressRow.IsVisible = false;
        if (_okChip is not null) _okChip.IsVisible = false;
        if (_failReason is not null) _failReason.IsVisible = false;
    }

    private async Task<(IReadOnlyList<string> left, IReadOnlyList<string> right, string error, FlashSide flash)>
        ResolveStitchSidesAsync()
    {
        // An empty error string means both sides were returned. Otherwise the lists are empty and
        // the flash names the sides to point at.
        switch (_kind)
        {
            case SourceKind.File:
                // The panel stays interactive while a background probe runs,
                // but the probe result is authoritative — wait for it instead
                // of preparing stale, unvalidated file paths.
                if (_leftState.IsProbeRunning || _rightState.IsProbeRunning)
                    _host.ShowToast(Strings.SourceCheckingVideos);
                // Awaited even when neither probe is running, so both results are final before
                // they are checked.
                await Task.WhenAll(
                    _leftState.AwaitPendingPreparationAsync(),
                    _rightState.AwaitPendingPreparationAsync());
                // Left errors are reported before right ones, and probe errors before missing
                // selections.
                if (!string.IsNullOrEmpty(_leftState.LastProbeError))
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        Strings.SourceLeftInputError(_leftState.LastProbeError), FlashSide.Left);
                if (!string.IsNullOrEmpty(_rightState.LastProbeError))
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        Strings.SourceRightInputError(_rightState.LastProbeError), FlashSide.Right);
                // Missing flags exactly the empty sides; with both empty it flashes both.
                if (_leftState.ActiveSources.Count == 0 || _rightState.ActiveSources.Count == 0)
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        Strings.SourceSelectBothFiles,
                        Missing(_leftState.ActiveSources.Count == 0, _rightState.ActiveSources.Count == 0));
                // The same file on both sides is rejected after path normalisation.
                if (SharesSource(_leftState.ActiveSources, _rightState.ActiveSources))
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        Strings.SourceSameFileBothSides, FlashSide.Left | FlashSide.Right);

                // Each side must match the resolution of its calibration.
                var leftResolutionError = ResolutionMismatch(_leftState, _calibLeft);
                // A side is checked only when it was probed and its calibration names a readable
                // resolution; otherwise it passes.
                if (leftResolutionError is not null)
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        leftResolutionError, FlashSide.Left);

                // The right side is checked against EffectiveRight, so without split calibration
                // both sides must match the one shared calibration.
                var rightResolutionError = ResolutionMismatch(_rightState, EffectiveRight);
                if (rightResolutionError is not null)
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        rightResolutionError, FlashSide.Right);

                // The state lists are returned as they are; the caller copies them with ToArray
                // before committing.
                return (_leftState.ActiveSources, _rightState.ActiveSources, string.Empty, FlashSide.None);

            case SourceKind.Stream:
                // Trimmed text is what gets checked and committed; the fields keep the raw input.
                var leftLive = _leftUrlText.Trim();
                var rightLive = _rightUrlText.Trim();
                if (leftLive.Length == 0 || rightLive.Length == 0)
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        Strings.SourceEnterBothUrls,
                        Missing(leftLive.Length == 0, rightLive.Length == 0));
                // Flashes only the sides whose URL failed validation.
                if (!IsValidStreamUrl(leftLive) || !IsValidStreamUrl(rightLive))
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        Strings.SourceEnterValidUrls,
                        Missing(!IsValidStreamUrl(leftLive), !IsValidStreamUrl(rightLive)));
                // Single-entry lists reuse the same normalised comparison as file sides.
                if (SharesSource(new[] { leftLive }, new[] { rightLive }))
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        Strings.SourceSameStreamBothSides, FlashSide.Left | FlashSide.Right);
                return (new[] { leftLive }, new[] { rightLive }, string.Empty, FlashSide.None);

            default: // Camera — the cameras' live URLs as pipeline inputs.
                // Camera sides come from the camera panel's live URLs.
                var leftUrl = _cameraPanel.LeftLiveUrl;
                var rightUrl = _cameraPanel.RightLiveUrl;
                // There is no per-side input widget to flash for cameras, so the flash is None.
                if (leftUrl.Length == 0 || rightUrl.Length == 0)
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        Strings.SourceAssignCameraSides, FlashSide.None);
                if (SharesSource(new[] { leftUrl }, new[] { rightUrl }))
                    return (System.Array.Empty<string>(), System.Array.Empty<string>(),
                        // Same single-source message as Stream mode.
                        Strings.SourceSameStreamBothSides, FlashSide.None);
                return (new[] { leftUrl }, new[] { rightUrl }, string.Empty, FlashSide.None);
        }
    }

    /// <summary>
    /// Example: Missing(true, false) gives Left, and Missing(true, true) gives Left | Right.
    /// </summary>
    private static FlashSide Missing(bool left, bool right) =>
        (left ? FlashSide.Left : FlashSide.None) | (right ? FlashSide.Right : FlashSide.None);

    /// <summary>
    /// Formats as "1920x1080" for the remote record; null when the width or height is unknown.
    /// </summary>
    private static string? Resolution(MediaInfo? info) =>
        info is { Width: > 0, Height: > 0 } m ? $"{m.Width}x{m.Height}" : null;

    /// <summary>Side duration for the preparation record, rounded to 0.1 s;
    /// null unless a positive duration was probed.</summary>
    private static double? Duration(MediaInfo? info)
        => info is { DurationSeconds: > 0 } m ? Math.Round(m.DurationSeconds, 1) : null;

    /// <summary>
    /// True when any right entry matches any left entry after normalisation.
    /// </summary>
    private static bool SharesSource(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        // Linux paths are case-sensitive.
        var comparer = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        var leftSet = new HashSet<string>(
            left.Select(NormalizeSource),
            comparer);
        return right
            .Select(NormalizeSource)
            .Any(leftSet.Contains);
    }

    private static string NormalizeSource(string source)
    {
        var value = source.Trim();
        // URLs are only trimmed; anything else is expanded to a full path, so relative and
        // absolute spellings of one file match.
        if (value.Contains("://", StringComparison.Ordinal)) return value;

        try
        {
            return Path.GetFullPath(value);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or IOException)
        {
            // A path the system cannot expand falls back to the trimmed text instead of failing
            // the comparison.
            return value;
        }
    }

    private static string? ResolutionMismatch(FilteredSourceSelectionState state, CalibSlot slot)
    {
        // Unprobed sources or unknown sizes are not blocked here.
        if (state.LastMediaInfo is not { Width: > 0, Height: > 0 } info) return null;

        var sourceRes = $"{info.Width}x{info.Height}";
        var calibRes = StitchCalibration.GetCalibrationResolutionValue(slot.Path);
        var parts = calibRes.Split('x');
        // A calibration resolution that is not of the form "<int>x<int>" is skipped rather than
        // blocking.
        if (parts.Length != 2 || !int.TryParse(parts[0], out _) || !int.TryParse(parts[1], out _)) return null;

        // An exact string match is required. For example, a "1920x1080" source against a
        // "3840x2160" calibration is refused with both sizes shown.
        return calibRes == sourceRes ? null : Strings.SourceStitchResolutionMismatch(sourceRes, calibRes);
    }

    /// <summary>Drives the stitcher with --events, reports live progress from its stdout, and
    /// adopts artifacts only on success, so a cancelled run leaves no
    /// half-built maps/snapshot behind.</summary>
    private async Task<bool> RunPrepareStitchingAsync()
    {
        // A second call while one runs returns false at once and leaves the running preparation
        // alone.
        if (_preparing) return false;
        _preparing = true;
        SetStitchBusy(true);
        ShowProgress(Strings.SourceCheckingVideos);

        // Assigned on each failure path: -150 for a clean exit without an arguments file, -160 for
        // an exception, and otherwise the stitcher's own exit code.
        var code = -100;
        var lastErr = string.Empty;
        var lastStdErr = string.Empty;
        var leftSource = string.Empty;
        var rightSource = string.Empty;
        var stopwatch = Stopwatch.StartNew();
        // Parses the stitcher's event lines into status text, match counts and error details used
        // for display and the remote record.
        var tracker = new StitchProgressTracker();
        var started = false;
        var succeeded = false;
        var stopped = false;
        // Created before side resolution, so Stop also works while probes are still being awaited.
        var cancellation = new CancellationTokenSource();
        _prepareCancellation = cancellation;
        try
        {
            // The same validation as the forward move runs again, because the button can start a
            // preparation directly.
            var (left, right, error, flash) = await ResolveStitchSidesAsync();
            // A missing calibration is checked only after the sides pass, so source errors are
            // reported first.
            if (error.Length == 0 && (_calibLeft.Path.Length == 0 || EffectiveRight.Path.Length == 0))
            {
                error = Strings.SourceChooseCalibrationFirst;
                var missingSlot = _calibLeft.Path.Length == 0 ? _calibLeft : _calibRight;
                if (missingSlot.Card != null)
                {
                    missingSlot.Card.BringIntoView();
                    Carve.FlashBorder(missingSlot.Card, Palette.ClearBrush);
                }
            }

            // Validation failures return from inside the try. The finally block still resets the
            // busy state, but no failure chip is shown.
            if (error.Length > 0)
            {
                _host.ShowToast(error, Palette.Red);
                FlashInputs(flash);
                return false;
            }

            // A stop during the awaits above is reported like a stop during
            // the stitcher run.
            if (cancellation.IsCancellationRequested)
            {
                // Stopped runs skip the failure chip and toast. Only this stop toast appears.
                stopped = true;
                _host.ShowToast(Strings.SourceStitchStopped);
                return false;
            }

            // Only the first entry of each side is passed to the stitcher.
            leftSource = left[0];
            rightSource = right[0];

            // Random temp paths keep concurrent preparations isolated, and the
            // stitch runs entirely in temp — artifacts are adopted only on a
            // successful finish, so Stop / failure never disturbs committed
            // ones.
            var runId = $"{Guid.NewGuid():N}";
            // All three outputs share one random run id in the temp directory, so runs never write
            // to each other's files.
            var tempJsonPath = Path.Combine(EnvironmentResolver.TempPath, "stitch_args_" + runId + ".json");
            var tempImgPath = Path.Combine(EnvironmentResolver.TempPath, "stitch_snapshot_" + runId + ".jpg");
            var tempMapsPath = Path.Combine(EnvironmentResolver.TempPath, "stitch_maps_" + runId + ".npz");

            // One --calib when both sides share a calibration, --calibs otherwise.
            List<string> args =
            [
                left[0],
                right[0],
                "--json_output", tempJsonPath,
                "--image_output", tempImgPath,
                "--maps_output", tempMapsPath,
                "--ffmpeg", EnvironmentResolver.FFmpegPath,
                "--cyren", EnvironmentResolver.LibCyrenPath,
                "--events"
            ];
            // Inserted at index 2, right after the two source paths. Example: with a shared
            // calibration the list starts with left, right, "--calib", path.
            args.InsertRange(2, _calibLeft.Path == EffectiveRight.Path
                ? new[] { "--calib", _calibLeft.Path }
                : new[] { "--calibs", _calibLeft.Path, EffectiveRight.Path });

            // Live sides get explicit zero offsets.
            if (IsLiveSide(left[0]) || IsLiveSide(right[0]))
                args.AddRange(["--offset_left", "0", "--offset_right", "0"]);

            // The full command line goes to the local log for diagnosis.
            Logger.Log(string.Join(" ", args), true);
            ShowProgress(Strings.SourcePreparing);
            // From here on the finally block writes the outcome log and the remote record.
            started = true;
            // The stitcher runs in the current directory with unbuffered Python output, so its
            // event lines arrive while it works. The token lets Stop end the process.
            code = await ProcessRunner.RunAsync(EnvironmentResolver.StitcherPath, args,
                Directory.GetCurrentDirectory(),
                new Dictionary<string, string> { ["PYTHONUNBUFFERED"] = "1" }, m =>
                {
                    Logger.Log("[stitch][INFO] " + m, true);
                    // Only lines the tracker recognises update the status; every line is logged
                    // either way.
                    if (!tracker.TryConsumeStdOut(m, out var detail)) return;
                    // Status updates are marshalled to the UI thread. The _preparing check drops
                    // updates that arrive after the run has ended.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_prepareStatus is not null && _preparing) _prepareStatus.Text = detail;
                    });
                }, m =>
                {
                    Logger.Log("[stitch][ERROR] " + m, true);
                    // The last stderr line is kept twice: lastErr may later be replaced by a
                    // friendlier message, while lastStdErr keeps the raw line for the remote
                    // record.
                    lastErr = m;
                    lastStdErr = m;
                }, true, cancellation.Token, Encoding.UTF8);

            // Checked before the exit code, so a stopped run discards its partial temp files
            // whatever code the process returned.
            if (cancellation.IsCancellationRequested)
            {
                stopped = true;
                TryDeleteFiles(tempJsonPath, tempImgPath, tempMapsPath);
                _host.ShowToast(Strings.SourceStitchStopped);
                return false;
            }

            // Success needs both a zero exit and the arguments file; a clean exit without the file
            // is treated as a failure.
            if (code == 0 && File.Exists(tempJsonPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(tempJsonPath));
                // Offsets are read only when present and numeric. A missing key leaves the offset
                // as it was before the run.
                if (doc.RootElement.TryGetProperty("start-left", out var sl)
                    && sl.ValueKind == JsonValueKind.Number && sl.TryGetDouble(out var slVal))
                    _offsetLeft = slVal;
                if (doc.RootElement.TryGetProperty("start-right", out var sr)
                    && sr.ValueKind == JsonValueKind.Number && sr.TryGetDouble(out var srVal))
                    _offsetRight = srVal;

                // Adopt: the stitcher exited cleanly, so the temp artifacts
                // are complete — committed paths stay untouched until here.
                _snapshotPath = tempImgPath;
                _stitchMapsPath = tempMapsPath;
                succeeded = true;
            }
            else if (code == 0)
            {
                // Clean exit but no arguments file.
                code = -150;
                // This path reports the minimum-requirements message, as the error path does when
                // the stitcher printed nothing.
                lastErr = Strings.SourceStitchRequirements;
                TryDeleteFiles(tempJsonPath, tempImgPath, tempMapsPath);
            }
            else
            {
                // Prefer the stitcher's localized error; without any error
                // output, report the minimum-requirements failure.
                var localized = tracker.LocalizedError();
                // Priority for the shown reason: the tracker's localized error, then the last
                // stderr line, then the requirements message.
                if (localized != null)
                    lastErr = localized;
                else if (string.IsNullOrWhiteSpace(lastErr))
                    lastErr = Strings.SourceStitchRequirements;
                TryDeleteFiles(tempJsonPath, tempImgPath, tempMapsPath);
            }
        }
        catch (Exception e)
        {
            // Exceptions become the shown reason; the code -160 also makes the remote record use
            // this text.
            code = -160;
            lastErr = e.ToString();
        }
        finally
        {
            // Runs that ended in validation never reached the stitcher, so they are not logged as
            // attempts.
            if (started)
            {
                var errorCodePart = tracker.ErrorCode is { } remoteError ? $", stitch error: {remoteError}" : string.Empty;
                var message = $"Exit code: {code}" + errorCodePart;
                if (succeeded)
                    Logger.Log("Stitching preparation successful.", true);
                else if (stopped)
                    Logger.Log("Stitching preparation stopped by the user. " + message, true);
                else
                    Logger.Log("Stitching preparation failed. " + message + ". Last Error: " + lastErr, true);
                // Camera sides have no probed media, so their resolution and duration fields stay
                // null.
                var (leftMedia, rightMedia) = _kind switch
                {
                    SourceKind.File => (_leftState.LastMediaInfo, _rightState.LastMediaInfo),
                    SourceKind.Stream => (_leftStreamState.LastMediaInfo, _rightStreamState.LastMediaInfo),
                    _ => (null, null)
                };
                // The remote error prefers the tracker's message, then the exception text for
                // -160, then the raw stderr line.
                var error = succeeded
                    ? null
                    : tracker.ErrorMessage ?? (code == -160 ? lastErr : lastStdErr is { Length: > 0 } stderrLine ? stderrLine : null);
                // One structured remote event per stitcher run with status, timing, exit and error
                // details, sources, probed sizes and calibrations.
                Logger.LogToRemote("Autocam.GUI.StitchingPreparation", Logger.Fields(
                    ("status", succeeded ? "ok" : stopped ? "stopped" : "failed"),
                    ("duration", Math.Round(stopwatch.Elapsed.TotalSeconds, 1)),
                    ("exit", code),
                    ("error_code", succeeded ? null : tracker.ErrorCode),
                    ("error", error),
                    ("matches", tracker.BestMatches),
                    ("left", leftSource),
                    ("right", rightSource),
                    ("left_res", Resolution(leftMedia)), ("left_duration", Duration(leftMedia)),
                    ("right_res", Resolution(rightMedia)), ("right_duration", Duration(rightMedia)),
                    ("live", IsLiveSide(leftSource) || IsLiveSide(rightSource)),
                    ("calib", _calibLeft.Path),
                    // Emitted only when both sides really differ.
                    ("calib_right", _calibLeft.Path == EffectiveRight.Path ? null : EffectiveRight.Path)), true);
            }

            // Cleared before disposing, so a late StopPreparing finds no source and does nothing.
            _prepareCancellation = null;
            cancellation.Dispose();
            // Cleared before the result is shown, so later resets and status updates apply again.
            _preparing = false;
            SetStitchBusy(false);
            if (_progressRow is not null) _progressRow.IsVisible = false;
        }

        // Reached only after the stitcher ran without a stop, because the validation and stop
        // paths return inside the try.
        if (succeeded)
        {
            ShowPreparedResult();
            _host.ShowToast(Strings.SourceStitchReady);
            return true;
        }
        // Both the chip and the toast carry the same reason.
        ShowFailedResult(lastErr);
        _host.ShowToast(Strings.SourceStitchFailed(lastErr), Palette.Red);
        return false;
    }

    private void ShowProgress(string message)
    {
        // Does nothing in single mode, where the progress widgets are not built.
        if (_progressRow is null || _prepareBar is null || _prepareStatus is null) return;
        if (_okChip is not null) _okChip.IsVisible = false;
        if (_failReason is not null) _failReason.IsVisible = false;
        // Re-enables Stop, which StopPreparing disables after a click.
        if (_prepareStopButton is not null) _prepareStopButton.IsEnabled = true;
        _prepareStatus.Text = message;
        _progressRow.IsVisible = true;
        _prepareBar.IsIndeterminate = true;
    }

    private static void TryDeleteFiles(params string[] paths)
    {
        // Deleting a file that does not exist is not an error for File.Delete, so cleanup after
        // partial runs needs no existence checks.
        foreach (var path in paths)
            try
            {
                File.Delete(path);
            }
            catch (Exception deleteException)
            {
                // Artifact cleanup must never throw — but a left-behind temp
                // file is worth a trace.
                Logger.Log("Could not delete temp file '" + path + "': " + deleteException.Message, true);
            }
    }

    private void StopPreparing()
    {
        // The button is disabled at once so repeated clicks do not pile up. The run notices the
        // cancellation at its next check.
        if (_prepareStopButton is not null) _prepareStopButton.IsEnabled = false;
        // Null outside a run, so a stop with nothing running does nothing.
        _prepareCancellation?.Cancel();
    }

    private void ShowPreparedResult()
    {
        // Does nothing unless the stitch extras are built.
        if (_okChip is null || _okText is null) return;

        SetResultChipTone(Palette.GreenA12Brush, Palette.GreenBrush, Icons.Check);

        // Clears any earlier failure text, so success and failure never show together.
        if (_failReason is not null) _failReason.IsVisible = false;
        try
        {
            // Reading the header via SKCodec avoids decoding the whole
            // snapshot just for its dimensions.
            using var codec = SkiaSharp.SKCodec.Create(_snapshotPath);
            // SKCodec.Create returns null for an unreadable file, which shows the plain success
            // text without dimensions.
            _okText.Text = codec is not null
                ? Strings.SourceStitchOk(codec.Info.Width, codec.Info.Height)
                : Strings.SourceStitchOkPlain;
        }
        catch (Exception snapshotException)
        {
            Logger.Log("Failed to read stitch snapshot size: " + snapshotException.Message, true);
            // Failing to read the snapshot size never hides the success chip.
            _okText.Text = Strings.SourceStitchOkPlain;
        }

        _okChip.IsVisible = true;
    }

    private void ShowFailedResult(string reason)
    {
        // Needs all three result widgets, which exist only after the stitch extras are built.
        if (_okChip is null || _okText is null || _failReason is null) return;

        SetResultChipTone(Palette.RedA12Brush, Palette.RedBrush, Icons.X);
        _okText.Text = Strings.SourceStitchFailedChip;
        _okChip.IsVisible = true;
        _failReason.Text = reason;
        _failReason.IsVisible = true;
    }

    // Result chip tone + icon, set together so the chip never shows a
    // mixed state.
    private void SetResultChipTone(IBrush background, IBrush foreground, StreamGeometry icon)
    {
        // All colours and the icon are set together or not at all.
        if (_okChip is null || _okText is null || _okIcon is null) return;
        _okChip.Background = background;
        _okText.Foreground = foreground;
        _okIcon.Foreground = foreground;
        _okIcon.Data = icon;
    }

    private void SetStitchBusy(bool busy)
    {
        if (_prepareButton is not null) _prepareButton.IsEnabled = !busy;
        // Calibration cards are disabled and dimmed, so the picker cannot change a calibration
        // during a run.
        foreach (var card in new[] { _calibLeft.Card, _calibRight.Card })
            if (card != null)
            {
                card.IsEnabled = !busy;
                card.Opacity = busy ? 0.45 : 1;
            }
        if (_splitCalibToggle is not null) _splitCalibToggle.IsEnabled = !busy;

        // Stitch-side inputs only; the single-mode widgets are not built then.
        _leftFileRow?.SetBusy(busy);
        _rightFileRow?.SetBusy(busy);
        if (_leftUrl is not null) _leftUrl.IsEnabled = !busy;
        if (_rightUrl is not null) _rightUrl.IsEnabled = !busy;

        // Locking the segmented control keeps the kind fixed until the run ends.
        _segmented.IsEnabled = !busy;
    }
}
