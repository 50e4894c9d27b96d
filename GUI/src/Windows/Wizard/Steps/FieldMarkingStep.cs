/*
 * Lets the user mark the field outline on one frame of the source and stores the points in the
 * shared options. On entry, LoadFrameAsync fetches a frame (a snapshot in single mode, the
 * prepared panorama in stitch mode), decodes it off the UI thread and shows it on the canvas; a
 * version counter discards loads overtaken by newer ones. Points flow both ways: SyncPoints copies
 * the options to the canvas under the _syncing flag, and OnPointsChanged writes user edits back
 * and marks the setting dirty. Auto mark asks Core for a polygon on the same frame, and a preset's
 * marking is flagged for checking, or cleared when it was made for the other mode.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Core.Runtime;
using Core.Runtime.Builders;
using Core.Utils.Logging;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;
using SkiaSharp;

namespace GUI.Windows.Wizard.Steps;

/// <summary>
/// Wizard step 3 ("Field marking"): ten points around the playing field on one frame of the
/// source, in that frame's pixels (the form Core's ResolveFieldPolygon takes and returns).
/// </summary>
public sealed class FieldMarkingStep : WizardStep
{
    /// <summary>
    /// Dirty-settings key recorded whenever the stored points change through the canvas.
    /// </summary>
    private const string FieldPolygonKey = "field-polygon";

    private readonly IWizardHost _host;
    private readonly AcFieldCanvas _canvas = new();
    private readonly Border _statusChip;
    private readonly TextBlock _status;
    private readonly TextBlock _count;
    private readonly TextBlock _progress;
    private readonly TextBlock _presetNote;
    private readonly AcButton _autoMark;
    /// <summary>
    /// Key of the frame on the canvas; it is empty while a load runs or after one failed, so the
    /// next entry loads again.
    /// </summary>
    private string _frameKey = string.Empty;
    /// <summary>
    /// Path of the decoded frame, handed to Core by auto mark.
    /// </summary>
    private string? _framePath;
    /// <summary>
    /// Raised by each load; a load whose number is no longer current drops its result.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// While set, OnPointsChanged only refreshes the readouts and does not write back or mark the
    /// setting dirty.
    /// </summary>
    private bool _syncing;

    public override string Title => Strings.FieldTitle;

    /// <summary>
    /// Complete only when exactly MaxPoints points are stored; a null list counts as zero.
    /// </summary>
    public override bool? IsComplete => (GlobalVariableHolder.Options.FieldPolygonPoints?.Count ?? 0) == AcFieldCanvas.MaxPoints;

    public FieldMarkingStep(IWizardHost host)
    {
        _host = host;
        var intro = AcText.Make(Strings.FieldIntro, Typography.Body);
        intro.TextWrapping = TextWrapping.Wrap;
        intro.MaxWidth = 760;
        intro.HorizontalAlignment = HorizontalAlignment.Left;

        _autoMark = new AcButton(Strings.FieldAutoMark, AutoMark, "green", "sm", Icons.Star);
        _count = AcText.MakeTabular(string.Empty, new TextStyleToken(12.5, FontWeight.SemiBold, Palette.Text2Brush));
        _count.VerticalAlignment = VerticalAlignment.Center;
        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        toolbar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                _autoMark,
                new AcButton(Strings.FieldUndo, _canvas.UndoLastPoint, "dark", "sm", Icons.Undo),
                new AcButton(Strings.FieldResetPoints, _canvas.ClearPoints, "dark", "sm"),
                new AcButton(Strings.FieldHowTo, ShowGuide, "ghost", "sm", Icons.QuestionCircle),
            },
        });
        toolbar.Children.Add(_count.Col(2));

        _presetNote = AcText.Make(string.Empty, new TextStyleToken(12.5, FontWeight.Normal, Palette.AmberBrush));
        _presetNote.TextWrapping = TextWrapping.Wrap;
        _presetNote.IsVisible = false;

        _status = AcText.Make(string.Empty, new TextStyleToken(13, FontWeight.Normal, Palette.TextInputBrush));
        _statusChip = new Border
        {
            Background = Palette.BgHeaderBrush,
            CornerRadius = Metrics.RadiusControl,
            Padding = new Thickness(16, 10),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
            Child = _status,
        };
        var stage = new Border
        {
            Background = Palette.BgDeepBrush,
            CornerRadius = Metrics.RadiusPreview,
            ClipToBounds = true,
            MinHeight = 360,
            Child = new Panel { Children = { _canvas, _statusChip } },
        };

        _progress = AcText.Make(string.Empty, new TextStyleToken(12.5, FontWeight.SemiBold, Palette.Text2Brush));
        var hint = AcText.Make(Strings.FieldCanvasHint, new TextStyleToken(11.5, FontWeight.Normal, Palette.Text3Brush));
        hint.TextWrapping = TextWrapping.Wrap;

        Content = new StackPanel
        {
            Spacing = 14,
            Children = { AcText.Make(Strings.FieldHeading, Typography.SectionHeading), intro, toolbar, _presetNote, stage, _progress, hint },
        };

        _canvas.PointsChanged += OnPointsChanged;
        UpdateReadouts();
    }

    public override void OnEntered()
    {
        // Painting resumes here and is suppressed again by OnSuspending.
        _canvas.PaintSuppressed = false;
        SyncPresetNote();
        // Not awaited; the load reports its outcome through the status chip.
        _ = LoadFrameAsync();
    }

    public override void OnSuspending() => _canvas.PaintSuppressed = true;

    public override void OnOptionsReplaced()
    {
        // Replaced options can carry other points and a different preset state, so both are
        // refreshed.
        SyncPoints();
        SyncPresetNote();
    }

    public override void OnInputSourceChanged() => _ = LoadFrameAsync();

    public override Task<bool> OnLeavingForwardAsync()
    {
        // Leaving forward counts as having checked a preset's marking.
        GlobalVariableHolder.SeededPolygonMode = null;
        _presetNote.IsVisible = false;
        return Task.FromResult(true);
    }

    /// <summary>
    /// Single mode asks the shared snapshot provider for a frame; stitch mode uses the stitched
    /// panorama the source step prepared.
    /// </summary>
    private async Task LoadFrameAsync()
    {
        var options = GlobalVariableHolder.Options;
        // Combines the snapshot key with the panorama path, so a change in either forces a reload.
        var key = SnapshotProvider.KeyFor(options) + "|" + options.VideoSnapshotPath;
        // The same frame already shown only needs its points resynced.
        if (key == _frameKey && _canvas.Bitmap is not null)
        {
            SyncPoints();
            return;
        }
        int version = ++_loadVersion;
        // The previous source's frame is hidden (and loaded again if wanted back) until this one's is shown.
        _canvas.IsVisible = false;
        _frameKey = string.Empty;
        ShowStatus(Strings.FieldLoadingFrame);
        string path;
        try
        {
            // Stitch mode without a panorama path yields an empty path and ends at the no-frame
            // message.
            path = options.Mode == ProcessingMode.Stitch ? options.VideoSnapshotPath ?? string.Empty : await SnapshotProvider.GetAsync(options);
        }
        catch (Exception e)
        {
            Logger.Log($"Field frame could not be prepared: {e.Message}", logToErrorStream: true);
            // The failure is reported only if no newer load has started.
            if (version == _loadVersion) ShowStatus(Strings.FieldFramePrepareFailed);
            return;
        }
        // A newer load started meanwhile and owns the canvas.
        if (version != _loadVersion) return;
        if (path.Length == 0 || !File.Exists(path))
        {
            ShowStatus(Strings.FieldNoFrame);
            return;
        }
        // Decoded on a pool thread; a null result means the file could not be read as an image.
        var bitmap = await Task.Run(() => SKBitmap.Decode(path));
        if (version != _loadVersion)
        {
            // A frame decoded for an overtaken load is disposed, since nothing will use it.
            bitmap?.Dispose();
            return;
        }
        if (bitmap is null)
        {
            ShowStatus(Strings.FieldFrameOpenFailed);
            return;
        }
        // The key is recorded only after a successful decode, so a failed load retries on the next
        // entry.
        _frameKey = key;
        _framePath = path;
        _canvas.SetBitmap(bitmap);
        _canvas.IsVisible = true;
        ShowStatus(null);
        SyncPoints();
    }

    /// <summary>Options to canvas; the canvas events this raises are not user edits.</summary>
    private void SyncPoints()
    {
        // Without a frame there is nothing to draw on; the points are synced once the frame
        // arrives.
        if (_canvas.Bitmap is null) return;
        var points = GlobalVariableHolder.Options.FieldPolygonPoints ?? [];
        _syncing = true;
        _canvas.SetPoints(points.Select(p => new SKPoint((float)p.X, (float)p.Y)));
        _syncing = false;
        UpdateReadouts();
    }

    private void OnPointsChanged()
    {
        if (!_syncing && _canvas.Bitmap is not null)
        {
            // Replaces the stored array with every canvas point converted to doubles.
            GlobalVariableHolder.Options.FieldPolygonPoints = _canvas.Points.Select(p => ((double)p.X, (double)p.Y)).ToArray();
            PipelineSettings.MarkDirty(GlobalVariableHolder.DirtySettingsKeys, FieldPolygonKey);
        }
        UpdateReadouts();
    }

    private void UpdateReadouts()
    {
        int placed = _canvas.Points.Count;
        _count.Text = Strings.FieldPointCount(placed);
        // Zero points show an amber warning, all MaxPoints show green and any count in between
        // shows the count message.
        _progress.Text = placed == AcFieldCanvas.MaxPoints ? Strings.FieldAllSet
            : placed == 0 ? Strings.FieldUnmarkedWarning
            : Strings.FieldMarkAllPoints(placed);
        _progress.Foreground = placed == AcFieldCanvas.MaxPoints ? Palette.GreenBrush : placed == 0 ? Palette.AmberBrush : Palette.Text2Brush;
    }

    /// <summary>
    /// A preset's marking is shown for checking; one made for the other rig cannot fit this
    /// footage and is cleared.
    /// </summary>
    private void SyncPresetNote()
    {
        // Compares the mode the preset was made for with the current mode.
        var seeded = GlobalVariableHolder.SeededPolygonMode;
        _presetNote.IsVisible = seeded is not null;
        if (seeded is null) return;
        if (seeded != GlobalVariableHolder.Options.Mode)
        {
            _presetNote.Text = Strings.FieldPresetWrongRig;
            // The wrong-rig marking is dropped from the options and the canvas is resynced to
            // empty.
            GlobalVariableHolder.Options.FieldPolygonPoints = [];
            SyncPoints();
        }
        else
        {
            _presetNote.Text = Strings.FieldPresetCheck;
        }
    }

    /// <summary>
    /// Triggered by the button as async void; every failure inside ends in a toast rather than an
    /// exception.
    /// </summary>
    private async void AutoMark()
    {
        // Needs a shown frame and the path it was decoded from.
        if (!_canvas.IsVisible || _canvas.Bitmap is not { } bitmap || _framePath is not { } framePath) return;
        var options = GlobalVariableHolder.Options;
        _autoMark.IsEnabled = false;
        ShowStatus(Strings.FieldLookingForField);
        (double X, double Y)[]? polygon = null;
        try
        {
            // Core runs on a pool thread with the frame's pixel size and no cancellation; the
            // button stays disabled meanwhile.
            polygon = await Task.Run(() => PipelineBuilderCommon.ResolveFieldPolygon(options.Mode, null, framePath,
                options.KeypointDetectorModelPath, null, (bitmap.Width, bitmap.Height), CancellationToken.None)?.ToArray());
        }
        catch (Exception e)
        {
            Logger.Log($"Auto mark failed: {e.Message}", logToErrorStream: true);
        }
        ShowStatus(null);
        _autoMark.IsEnabled = true;
        // The result is dropped when Core fails, returns fewer than three points, or the canvas
        // shows a different bitmap by the time it returns.
        if (polygon is not { Length: >= 3 } || _canvas.Bitmap != bitmap)
        {
            _host.ShowToast(Strings.FieldAutoMarkFailed, Palette.Amber);
            return;
        }
        // Not under _syncing, so the resulting change event stores the points in the options and
        // marks the setting dirty, as a manual edit would.
        _canvas.SetPoints(polygon.Select(p => new SKPoint((float)p.X, (float)p.Y)));
        _host.ShowToast(Strings.FieldAutoMarkDone);
    }

    private void ShowGuide()
    {
        var content = new StackPanel { Spacing = 8 };
        var intro = AcText.Make(Strings.FieldGuideIntro, Typography.Body);
        intro.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(intro);
        var captions = Strings.FieldGuideCaptions;
        for (int i = 0; i < captions.Count; i++)
        {
            // Captions are numbered from 1.
            var line = AcText.Make($"{i + 1}. {captions[i]}", new TextStyleToken(12.5, FontWeight.Normal, Palette.TextInputBrush));
            line.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(line);
        }
        content.Children.Add(AcText.Make(Strings.FieldStartPrompt, new TextStyleToken(12.5, FontWeight.SemiBold, Palette.GreenBrush)));
        _host.ShowModal(content, Strings.FieldGuideTitle, 520);
    }

    /// <summary>
    /// Null hides the chip; any text shows it over the canvas.
    /// </summary>
    private void ShowStatus(string? message)
    {
        _statusChip.IsVisible = message is not null;
        _status.Text = message ?? string.Empty;
    }
}
