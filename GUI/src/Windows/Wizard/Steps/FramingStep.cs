using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Core.Runtime;
using Core.Runtime.Builders;
using Core.Utils.Logging;
using Core.Utils.Media;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;
using SkiaSharp;

namespace GUI.Windows.Wizard.Steps;

/// <summary>
/// Wizard step 4 ("Framing"): the zoom range of the virtual camera over the source frame, or one
/// fixed crop, plus the camera's field of view and orientation.
/// </summary>
public sealed class FramingStep : WizardStep
{
    /// <summary>
    /// Sync counts the field as marked only with at least this many polygon points. With fewer, the
    /// step shows the unmarked intro and note, and the zoom sliders stay disabled unless a fixed
    /// view is set.
    /// </summary>
    private const int FieldPoints = 10;
    /// <summary>
    /// The Tactical preset stores this value on both sides. Sync recognises the Tactical card only
    /// when both stored factors equal it exactly.
    /// </summary>
    private const double TacticalZoom = 1.0;

    private readonly IWizardHost _host;
    private readonly AcZoomPreview _preview = new();
    private readonly TextBlock _intro;
    private readonly TextBlock _unmarkedNote;
    private readonly TextBlock _rendered;
    // What the camera renders at the lowest and highest zoom, through Core's preview renderer.
    private readonly Image _lowView = ViewImage(), _highView = ViewImage();
    private SKBitmap? _frame;
    private readonly TextBlock _defaults;
    private readonly AcSelectionCard _broadcast, _tactical, _custom, _fixed;
    /// <summary>
    /// Zoom sliders run from 1 to 6 in steps of 0.1. SetZoom rounds to one decimal so stored values
    /// match that step.
    /// </summary>
    private readonly AcSlider _low = new(1, 6, 1, 0.1), _high = new(1, 6, 2, 0.1), _single = new(1, 6, 1, 0.1);
    private readonly AcSlider _fov = new(40, 220, 180, 0.5), _pitch = new(-45, 45, 0, 0.1), _roll = new(-20, 20, 0, 0.1);
    private readonly Control _lowRow, _highRow, _singleRow;
    private readonly Border _fovAuto, _pitchAuto, _rollAuto;
    private readonly AcToggle _tilt;
    /// <summary>
    /// Key of the frame currently shown. An empty key never matches a computed key, so the next
    /// entry reloads the frame.
    /// </summary>
    private string _imageKey = string.Empty;
    /// <summary>
    /// Each load takes a new number. A load that finishes after a newer one has started drops its
    /// result.
    /// </summary>
    private int _loadVersion;

    public override string Title => Strings.FramingTitle;

    public FramingStep(IWizardHost host)
    {
        _host = host;
        _intro = Wrapped(string.Empty, Typography.Body);
        _unmarkedNote = Wrapped(Strings.FramingUnmarkedNote, new TextStyleToken(12.5, FontWeight.Normal, Palette.AmberBrush));

        // Broadcast stores null for both zooms and for the fixed view, so the sport and input
        // defaults apply. Sync recognises it by both factors being null.
        _broadcast = Card(Icons.FramingBroadcast, Strings.FramingPresetBroadcast, Strings.FramingPresetBroadcastBody, () => ApplyPreset(null, null, null));
        _tactical = Card(Icons.FramingTactical, Strings.FramingPresetTactical, Strings.FramingPresetTacticalBody, () => ApplyPreset(TacticalZoom, TacticalZoom, null));
        _custom = Card(Icons.FramingCustom, Strings.FramingPresetCustom, Strings.FramingPresetCustomBody, () =>
        {
            var (low, high) = Zooms();
            // A constant-zoom sport has one zoom, so Custom stores the low value on both sides.
            ApplyPreset(low, SportTraits.HasVariableZoom(GlobalVariableHolder.Options.Sport) ? high : low, null);
        });
        _fixed = Card(Icons.FramingFixed, Strings.FramingPresetFixed, Strings.FramingPresetFixedBody, () =>
        {
            var low = Zooms().Low;
            // Fixed takes the preview's current low anchor as the fixed view target and stores the
            // low zoom on both sides.
            ApplyPreset(low, low, (_preview.LowAnchor.X, _preview.LowAnchor.Y));
        });
        var cards = new Grid { ColumnSpacing = 14 };
        foreach (var card in new[] { _broadcast, _tactical, _custom, _fixed })
        {
            cards.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Each card goes into the star column just added, so the four cards share the width
            // equally in this order.
            cards.Children.Add(card.Col(cards.ColumnDefinitions.Count - 1));
        }

        _preview.HorizontalAlignment = HorizontalAlignment.Left;
        _preview.MaxWidth = 760;
        _preview.LowZoomDragged += (_, zoom) => SetZoom(zoom, null);
        _preview.HighZoomDragged += (_, zoom) => SetZoom(null, zoom);
        _preview.LowAnchorDragged += (_, anchor) =>
        {
            // The anchor is only stored while a fixed view is set. Otherwise it stays in the
            // preview, and Sync only redraws the views.
            if (GlobalVariableHolder.Options.FixedViewTarget is not null)
            {
                GlobalVariableHolder.Options.FixedViewTarget = (anchor.X, anchor.Y);
                MarkDirty("fixed-view");
            }
            Sync();
        };
        // The high anchor is never stored. Dragging it only re-renders the high view.
        _preview.HighAnchorDragged += (_, _) => Sync();
        _rendered = Wrapped(string.Empty, new TextStyleToken(12, FontWeight.SemiBold, Palette.Text2Brush));

        _low.ValueChanged += (_, v) => SetZoom(v, null);
        _high.ValueChanged += (_, v) => SetZoom(null, v);
        _single.ValueChanged += (_, v) => SetZoom(v, v);
        _lowRow = AcSlider.CreateRow(Strings.FramingLowest, _low, Strings.FramingFactor);
        _highRow = AcSlider.CreateRow(Strings.FramingHighest, _high, Strings.FramingFactor);
        _singleRow = AcSlider.CreateRow(Strings.FramingFixedZoom, _single, Strings.FramingFactor);

        _defaults = Wrapped(string.Empty, new TextStyleToken(12, FontWeight.Normal, Palette.Text3Brush));
        _defaults.VerticalAlignment = VerticalAlignment.Center;
        var restore = new AcButton(Strings.FramingRestoreDefaults, RestoreDefaults, "ghost", "sm");
        var defaultsRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { _defaults, restore.Col(1) } };

        // Each camera slider and its AUTO chip share one dirty key. The slider sets the option and
        // the chip sets it back to null.
        _fov.ValueChanged += (_, v) => SetCamera(() => GlobalVariableHolder.Options.CameraTextureHorizontalFovDegrees = v, "camera-hfov");
        _pitch.ValueChanged += (_, v) => SetCamera(() => GlobalVariableHolder.Options.CameraPitchDegrees = v, "camera-pitch");
        _roll.ValueChanged += (_, v) => SetCamera(() => GlobalVariableHolder.Options.CameraRollDegrees = v, "camera-roll");
        _fovAuto = AutoChip(() => GlobalVariableHolder.Options.CameraTextureHorizontalFovDegrees = null, "camera-hfov");
        _pitchAuto = AutoChip(() => GlobalVariableHolder.Options.CameraPitchDegrees = null, "camera-pitch");
        _rollAuto = AutoChip(() => GlobalVariableHolder.Options.CameraRollDegrees = null, "camera-roll");

        _tilt = new AcToggle(true, on =>
        {
            GlobalVariableHolder.Options.EnableAutoCameraAlignment = on;
            MarkDirty("disable-camera-rotation");
        }) { VerticalAlignment = VerticalAlignment.Center };
        var tiltText = new StackPanel
        {
            Spacing = 2,
            Children = { AcText.Make(Strings.FramingTilt, new TextStyleToken(13, FontWeight.SemiBold, Palette.TextBrush)), Wrapped(Strings.FramingTiltBody, new TextStyleToken(12, FontWeight.Normal, Palette.Text3Brush)) },
        };
        var tiltRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14, Children = { _tilt, tiltText.Col(1) } };

        Content = new StackPanel
        {
            Spacing = 14,
            MaxWidth = 900,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                AcText.Make(Strings.FramingHeading, Typography.SectionHeading),
                _intro,
                _unmarkedNote,
                AcLabels.Section(Strings.FramingPresets),
                cards,
                _preview,
                Wrapped(Strings.FramingDragHint, new TextStyleToken(11.5, FontWeight.Normal, Palette.Text3Brush)),
                _rendered,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { _lowView, _highView } },
                _lowRow,
                _highRow,
                _singleRow,
                defaultsRow,
                AcLabels.Section(Strings.FramingCameraSection),
                WithAuto(AcSlider.CreateRow(Strings.FramingFov, _fov, Strings.FramingFovValue), _fovAuto),
                WithAuto(AcSlider.CreateRow(Strings.FramingPitch, _pitch, Strings.FramingFovValue), _pitchAuto),
                WithAuto(AcSlider.CreateRow(Strings.FramingRoll, _roll, Strings.FramingFovValue), _rollAuto),
                tiltRow,
            },
        };
        // Runs last, once every control it writes exists.
        Sync();
    }

    public override void OnEntered()
    {
        Sync();
        // Discarded task. LoadImageAsync guards itself with the version number and logs its own
        // failures.
        _ = LoadImageAsync();
    }

    public override void OnOptionsReplaced() => Sync();

    /// <summary>
    /// Clearing the key makes the next entry reload the frame for the new source.
    /// </summary>
    public override void OnInputSourceChanged() => _imageKey = string.Empty;

    /// <summary>The frame the crops are drawn over: the same snapshot as field marking.</summary>
    private async Task LoadImageAsync()
    {
        var options = GlobalVariableHolder.Options;
        // The key joins the provider's key and the snapshot path. An unchanged key means the shown
        // frame is already current.
        var key = SnapshotProvider.KeyFor(options) + "|" + options.VideoSnapshotPath;
        if (key == _imageKey) return;
        // The version is taken before any await, so a later call always holds a higher number.
        int version = ++_loadVersion;
        try
        {
            // A stitch run reads its snapshot path directly. A missing path becomes empty and
            // fails the File.Exists check below.
            var path = options.Mode == ProcessingMode.Stitch ? options.VideoSnapshotPath ?? string.Empty : await SnapshotProvider.GetAsync(options);
            if (version != _loadVersion || !File.Exists(path)) return;
            // Two decodes of the same file: an Avalonia bitmap for the preview, and an SKBitmap
            // for CameraPreviewRenderer.
            var image = await Task.Run(() => new Bitmap(path));
            // Copied to Bgra8888 so its pixels match the BGRA format RenderView hands to the
            // output bitmap.
            var frame = await Task.Run(() => SKBitmap.Decode(path)?.Copy(SKColorType.Bgra8888));
            // Checked again after both awaits, because a newer load may have started while
            // decoding.
            if (version != _loadVersion) return;
            // The key is stored only after a successful load. A failed or superseded load
            // therefore retries on the next entry.
            _imageKey = key;
            _preview.SetImage(image);
            // The previous frame is disposed before the new one takes its place.
            _frame?.Dispose();
            _frame = frame;
            Sync();
        }
        catch (Exception e)
        {
            Logger.Log($"Framing frame could not be loaded: {e.Message}", logToErrorStream: true);
        }
    }

    /// <summary>Options to controls; sets from code raise no callbacks.</summary>
    private void Sync()
    {
        var o = GlobalVariableHolder.Options;
        bool variable = SportTraits.HasVariableZoom(o.Sport);
        bool isFixed = o.FixedViewTarget is not null;
        // A null polygon counts as zero points.
        bool marked = (o.FieldPolygonPoints?.Count ?? 0) >= FieldPoints;
        var (low, high) = Zooms();
        var (defaultLow, defaultHigh) = DefaultZoom();

        // A fixed view takes precedence over the unmarked and variable-zoom texts.
        _intro.Text = isFixed ? Strings.FramingIntroFixed
            : !marked ? Strings.FramingIntroUnmarked
            : variable ? Strings.FramingIntroVariable : Strings.FramingIntroConstant;
        _unmarkedNote.IsVisible = !marked && !isFixed;
        _broadcast.IsSelected = !isFixed && o.MinZoomFactor is null && o.MaxZoomFactor is null;
        // With null factors the comparisons are false, so a null pair never selects Tactical.
        _tactical.IsSelected = !isFixed && o.MinZoomFactor == TacticalZoom && o.MaxZoomFactor == TacticalZoom;
        _fixed.IsSelected = isFixed;
        // Custom is the fallback whenever no fixed view is set and neither Broadcast nor Tactical
        // matches.
        _custom.IsSelected = !isFixed && !_broadcast.IsSelected && !_tactical.IsSelected;

        _preview.LowZoom = low;
        _preview.HighZoom = high;
        // The high handle exists only for a variable-zoom sport without a fixed view.
        _preview.ShowHighZoom = variable && !isFixed;
        // The stored target moves the low anchor only for a fixed view. Otherwise the preview
        // keeps the position dragged there.
        if (o.FixedViewTarget is { } target) _preview.LowAnchor = new Point(target.X, target.Y);
        // The same resolved FOV feeds the preview overlay and the rendered views.
        var (hfov, vfov) = PipelineBuilderCommon.ResolveCameraFov(o, o.Mode, Resolution());
        _preview.HorizontalFovDegrees = hfov;
        _preview.VerticalFovDegrees = vfov;
        _rendered.Text = variable && !isFixed
            ? Strings.FramingRenderedLow(low) + "  -  " + Strings.FramingRenderedHigh(high)
            : Strings.FramingRenderedSingle(low);

        _low.Value = low;
        _high.Value = high;
        // The single slider shows the low value, because every one-zoom case stores low on both
        // sides.
        _single.Value = low;
        _lowRow.IsVisible = _highRow.IsVisible = variable && !isFixed;
        _singleRow.IsVisible = !variable || isFixed;
        // Zoom sliders need a marked field unless a fixed view is set.
        _lowRow.IsEnabled = _highRow.IsEnabled = _singleRow.IsEnabled = marked || isFixed;
        _defaults.Text = variable
            ? Strings.FramingDefaultsRange(Strings.SportName(o.Sport), defaultLow, defaultHigh)
            : Strings.FramingDefaultsSingle(Strings.SportName(o.Sport), defaultLow);

        // The polygon is copied to an array, or null when no points are stored.
        var polygon = o.FieldPolygonPoints is { } points ? [.. points] : (ValueTuple<double, double>[]?)null;
        var (pitch, roll) = PipelineBuilderCommon.ResolveCameraOrientation(o, polygon, Resolution());
        RenderView(_lowView, _preview.LowAnchor, low, hfov, vfov, pitch, roll);
        _highView.IsVisible = variable && !isFixed;
        if (_highView.IsVisible) RenderView(_highView, _preview.HighAnchor, high, hfov, vfov, pitch, roll);
        // The sliders show the resolved values even while the options are null (automatic).
        _fov.Value = hfov;
        _pitch.Value = pitch;
        _roll.Value = roll;
        SyncAuto(_fovAuto, o.CameraTextureHorizontalFovDegrees is null);
        SyncAuto(_pitchAuto, o.CameraPitchDegrees is null);
        SyncAuto(_rollAuto, o.CameraRollDegrees is null);
        _tilt.IsChecked = o.EnableAutoCameraAlignment;
    }

    /// <summary>The zooms shown: the chosen ones, else the sport and input defaults.</summary>
    private (double Low, double High) Zooms()
    {
        var o = GlobalVariableHolder.Options;
        var (defaultLow, defaultHigh) = DefaultZoom();
        // A null, zero or negative stored factor falls back to the default.
        double low = o.MinZoomFactor is > 0 ? o.MinZoomFactor.Value : defaultLow;
        // The default high is raised to at least low. With a chosen low of 4 and a default high of
        // 2, the high shown is 4.
        return (low, o.MaxZoomFactor is > 0 ? o.MaxZoomFactor.Value : Math.Max(low, defaultHigh));
    }

    private (double Low, double High) DefaultZoom()
    {
        var o = GlobalVariableHolder.Options;
        return PipelineBuilderCommon.GetDefaultZoom(o.Mode, Resolution(), o.Sport, true);
    }

    /// <summary>
    /// Uses the loaded preview image's size, else the holder's source size, else 1920 x 1080.
    /// </summary>
    private (int W, int H) Resolution() => _preview.SourceSize is { Width: > 0 } size
        ? (size.Width, size.Height)
        : (GlobalVariableHolder.SourceWidth ?? 1920, GlobalVariableHolder.SourceHeight ?? 1080);

    /// <summary>Both zooms are stored together so the summary shows the pair.</summary>
    private void ApplyPreset(double? low, double? high, (double X, double Y)? fixedView)
    {
        var o = GlobalVariableHolder.Options;
        o.MinZoomFactor = low;
        o.MaxZoomFactor = high;
        o.FixedViewTarget = fixedView;
        MarkDirty("min-zoom", "max-zoom", "fixed-view");
        Sync();
    }

    /// <summary>
    /// A null side keeps its current value. A constant-zoom sport or a fixed view has one zoom,
    /// stored on both sides.
    /// </summary>
    private void SetZoom(double? low, double? high)
    {
        var o = GlobalVariableHolder.Options;
        var (currentLow, currentHigh) = Zooms();
        // Rounded to one decimal, for example 2.349 becomes 2.3.
        double newLow = Math.Round(low ?? currentLow, 1), newHigh = Math.Round(high ?? currentHigh, 1);
        if (!SportTraits.HasVariableZoom(o.Sport) || o.FixedViewTarget is not null) newHigh = newLow;
        // Min and max are reordered, so dragging low above high swaps them. Low 3 and high 2 store
        // min 2 and max 3.
        o.MinZoomFactor = Math.Min(newLow, newHigh);
        o.MaxZoomFactor = Math.Max(newLow, newHigh);
        MarkDirty("min-zoom", "max-zoom");
        Sync();
    }

    private void SetCamera(Action set, string key)
    {
        set();
        MarkDirty(key);
        Sync();
    }

    private void RestoreDefaults()
    {
        var o = GlobalVariableHolder.Options;
        // Nulls mean automatic or default for every option cleared here.
        o.MinZoomFactor = null;
        o.MaxZoomFactor = null;
        o.FixedViewTarget = null;
        o.CameraTextureHorizontalFovDegrees = null;
        o.CameraPitchDegrees = null;
        o.CameraRollDegrees = null;
        o.EnableAutoCameraAlignment = true;
        // Removing the keys, rather than marking them, lets these settings count as untouched
        // again.
        foreach (var key in new[] { "min-zoom", "max-zoom", "fixed-view", "camera-hfov", "camera-pitch", "camera-roll", "disable-camera-rotation" })
            GlobalVariableHolder.DirtySettingsKeys.Remove(PipelineSettings.NormalizeKey(key));
        Sync();
        _host.ShowToast(Strings.FramingDefaultsRestored);
    }

    private static void MarkDirty(params string[] keys) => PipelineSettings.MarkDirty(GlobalVariableHolder.DirtySettingsKeys, keys);

    /// <summary>The AUTO chip: lit while the value is automatic; a press returns it to automatic.</summary>
    private Border AutoChip(Action clear, string key)
    {
        var chip = new Border
        {
            CornerRadius = Metrics.RadiusSmall,
            Padding = new Thickness(9, 5),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = AcText.Make(Strings.FramingAuto, new TextStyleToken(11, FontWeight.Bold, Palette.TextBrush, LetterSpacing: 0.4)),
        };
        chip.PointerPressed += (_, e) =>
        {
            // Handled stops the press from reaching parent controls.
            e.Handled = true;
            SetCamera(clear, key);
        };
        return chip;
    }

    private static void SyncAuto(Border chip, bool isAuto)
    {
        chip.Background = isAuto ? Palette.GreenButtonBrush : Palette.SurfaceHighBrush;
        ((TextBlock)chip.Child!).Foreground = isAuto ? Palette.TextBrush : Palette.Text3Brush;
    }

    private void RenderView(Image view, Point anchor, double zoom, double hfov, double vfov, double pitch, double roll)
    {
        // There is no frame until LoadImageAsync finishes. Until then the view keeps whatever
        // source it had.
        if (_frame is null) return;
        try
        {
            // Output is sized to the image control (320 x 180). The source is read with the
            // frame's row stride.
            using var renderer = new CameraPreviewRenderer((int)view.Width, (int)view.Height, _frame.Width, _frame.Height, _frame.RowBytes,
                (float)hfov, (float)vfov, (float)pitch, (float)roll);
            using var frame = renderer.Render(_frame.GetPixels(), anchor.X, anchor.Y, zoom);
            // Built from plane 0 with its own stride as opaque BGRA at 96 DPI.
            view.Source = new Bitmap(Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque, frame.GetPlanePointer(0),
                new PixelSize(frame.Width, frame.Height), new Vector(96, 96), frame.GetPlaneStride(0));
        }
        catch (Exception e)
        {
            Logger.Log($"Framing view could not be rendered: {e.Message}", logToErrorStream: true);
        }
    }

    private static Image ViewImage() => new() { Width = 320, Height = 180, Stretch = Stretch.Uniform };

    private static Control WithAuto(Control row, Border chip) =>
        new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12, Children = { row, chip.Col(1) } };

    private static AcSelectionCard Card(Geometry icon, string title, string body, Action onClick) =>
        new(icon, title, body, onClick, compact: true);

    private static TextBlock Wrapped(string text, TextStyleToken style)
    {
        var block = AcText.Make(text, style);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }
}
