/*
 * Draws a bitmap scaled to fit and centered in the control's bounds, then overlays two crop
 * rectangles: a solid widest (Low) crop and an optional dashed tightest (High) crop. Each crop's
 * height comes from its zoom and its width from CameraViewMath.HeightToUScale and the output
 * aspect; its center comes from a normalized anchor clamped to the frame. Pointer presses pick a
 * target: a nearby corner handle starts a resize and a point inside a crop starts a move. The
 * pointer is then captured until release. Resizing only raises the zoom events and leaves the zoom
 * fields unchanged, so the host must write the zoom back. Moving stores the clamped anchor and
 * then raises the anchor event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Core.Pipeline.Stages.Camera;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Controls;

public sealed class AcZoomPreview : Control
{
    private readonly Cursor _resizeCursor = new(StandardCursorType.BottomRightCorner);
    private readonly Cursor _moveCursor = new(StandardCursorType.Hand);
    private readonly Cursor _arrowCursor = new(StandardCursorType.Arrow);
    /// <summary>
    /// Zoom divides the frame height, so 1.0 gives a crop as tall as the frame and 2.0 gives one
    /// half as tall.
    /// </summary>
    private double _lowZoom = 1.0;
    private double _highZoom = 2.0;
    private bool _showHighZoom = true;
    private bool _lowDraggable = true;
    private bool _highDraggable = true;
    private double _outputAspect = DefaultOutputAspect;
    /// <summary>
    /// These multiply a crop's normalized half extent when limiting its center: at 1.0 a half
    /// extent of 0.25 keeps the center within 0.25..0.75, and at 0 the center may reach either
    /// edge.
    /// </summary>
    private double _horizontalClampFactor = 1.0;
    private double _verticalClampFactor = 1.0;
    private double _horizontalFovDegrees;
    private double _verticalFovDegrees;
    /// <summary>
    /// Anchors are crop centers in normalized frame coordinates (0..1). They are stored as given
    /// and clamped only when the rectangle is computed, except during a drag, which stores the
    /// already clamped value.
    /// </summary>
    private Point _lowAnchor = FallbackLowAnchor;
    private Point _highAnchor = FallbackHighAnchor;
    /// <summary>
    /// _drag lasts from press to release. _hover is updated only while no drag is active and
    /// enlarges the matching band's handles.
    /// </summary>
    private DragTarget? _drag;
    private DragTarget? _hover;
    /// <summary>
    /// This is the pointer's offset from the crop center at press time, so a move keeps the grab
    /// point under the pointer instead of snapping the center to it.
    /// </summary>
    private Point _moveOffset;

    public const double DefaultOutputAspect = 16.0 / 9.0;
    public static readonly Point FallbackLowAnchor = new(0.5, 0.5);
    public static readonly Point FallbackHighAnchor = new(0.12, 0.38);
    private const double StrokeWidth = 2.0;
    private const double LabelFontSize = 11.0;
    private const double LabelPaddingX = 8.0;
    private const double LabelPaddingY = 3.0;
    private const double LabelGap = 6.0;
    private const double HandleRadius = 4.5;
    /// <summary>
    /// A corner within 15 px of the pointer starts a resize. FindTarget tests handles before crop
    /// interiors.
    /// </summary>
    private const double HandleHitRadius = 15.0;
    /// <summary>
    /// This stops near-center drags from producing extreme zooms. With a 400 px tall frame, a 4 px
    /// half height already means zoom 50.
    /// </summary>
    private const double MinDragHalfHeight = 4.0;

    private static readonly IImmutableSolidColorBrush HighStroke =
        new ImmutableSolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF));

    private static readonly Typeface LabelTypeface =
        new(Typography.Inter, FontStyle.Normal, FontWeight.SemiBold);

    private static readonly ImmutablePen HighPen =
        new(HighStroke, StrokeWidth, new DashStyle([4.0, 3.0], 0).ToImmutable());
    private static readonly ImmutablePen HighHandlePen =
        new(HighStroke, StrokeWidth);

    private Bitmap? _image;
    private static readonly ImmutablePen LowPen =
        new(Palette.GreenBrush, StrokeWidth);

    /// <summary>
    /// These cache each band's label text and layout, so a redraw only rebuilds a label when its
    /// text changes.
    /// </summary>
    private string? _lowLabelText;
    private FormattedText? _lowLabel;
    private string? _highLabelText;
    private FormattedText? _highLabel;

    /// <summary>
    /// The zoom events carry a proposed zoom from a resize drag. The control does not apply it
    /// itself.
    /// </summary>
    public event EventHandler<double>? LowZoomDragged;
    public event EventHandler<double>? HighZoomDragged;
    public event EventHandler<Point>? LowAnchorDragged;
    public event EventHandler<Point>? HighAnchorDragged;

    public Bitmap? Image => _image;
    public PixelSize SourceSize => _image?.PixelSize ?? default;

    public double LowZoom { get => _lowZoom; set => Set(ref _lowZoom, value); }
    public double HighZoom { get => _highZoom; set => Set(ref _highZoom, value); }
    /// <summary>
    /// A zero or negative aspect falls back to 16:9.
    /// </summary>
    public double OutputAspect { get => _outputAspect; set => Set(ref _outputAspect, value > 0 ? value : DefaultOutputAspect); }
    public double HorizontalClampFactor { get => _horizontalClampFactor; set => Set(ref _horizontalClampFactor, value); }
    public double VerticalClampFactor { get => _verticalClampFactor; set => Set(ref _verticalClampFactor, value); }
    public double HorizontalFovDegrees { get => _horizontalFovDegrees; set => Set(ref _horizontalFovDegrees, value); }
    public double VerticalFovDegrees { get => _verticalFovDegrees; set => Set(ref _verticalFovDegrees, value); }
    public Point LowAnchor { get => _lowAnchor; set => SetAnchor(ref _lowAnchor, value); }
    public Point HighAnchor { get => _highAnchor; set => SetAnchor(ref _highAnchor, value); }
    public bool ShowHighZoom { get => _showHighZoom; set => SetFlag(ref _showHighZoom, value); }
    public bool LowDraggable { get => _lowDraggable; set => SetFlag(ref _lowDraggable, value); }
    public bool HighDraggable { get => _highDraggable; set => SetFlag(ref _highDraggable, value); }

    /// <summary>
    /// Measure is invalidated too, because the desired height follows the image's aspect ratio.
    /// </summary>
    public void SetImage(Bitmap image)
    {
        _image = image;
        InvalidateMeasure();
        InvalidateVisual();
    }

    private void Set(ref double field, double value)
    {
        // Changes under 1e-9 are ignored, so repeated sets of the same value cause no redraw.
        if (Math.Abs(field - value) < 1e-9) return;
        field = value;
        InvalidateVisual();
    }

    /// <summary>
    /// Returns whether the value changed, so a drag raises an anchor event only when the anchor
    /// actually moved.
    /// </summary>
    private bool SetAnchor(ref Point field, Point value)
    {
        if (Math.Abs(field.X - value.X) < 1e-9 && Math.Abs(field.Y - value.Y) < 1e-9) return false;
        field = value;
        InvalidateVisual();
        return true;
    }

    private void SetFlag(ref bool field, bool value)
    {
        if (field == value) return;
        field = value;
        InvalidateVisual();
    }

    /// <summary>
    /// Fills the available width and derives the height from the source aspect, capped at the
    /// available height. For example, a 1920x1080 image at width 640 asks for 360. With no image or
    /// an unbounded width it asks for zero size.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        PixelSize source = _image?.PixelSize ?? default;
        if (source.Width <= 0 || source.Height <= 0 || double.IsInfinity(availableSize.Width))
            return default;

        double height = availableSize.Width * source.Height / source.Width;
        if (!double.IsInfinity(availableSize.Height)) height = Math.Min(height, availableSize.Height);
        return new Size(availableSize.Width, height);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var p = e.GetPosition(this);
        DragTarget? target = FindTarget(p);
        if (target is null) return;
        if (target.Value.Kind == DragKind.Move && TryGetFrame(out Rect frame))
            _moveOffset = p - CropRect(frame, target.Value.Band).Center;
        _drag = target;
        // Capture keeps move and release events arriving even when the pointer leaves the control
        // mid-drag.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        // During a drag the cursor and hover state are frozen, and each move updates only the
        // dragged band.
        if (_drag is { } drag)
        {
            if (drag.Kind == DragKind.Resize) RaiseZoomFromPointer(drag.Band, p);
            else MoveAnchorFromPointer(drag.Band, p);
            return;
        }

        DragTarget? target = FindTarget(p);
        Cursor = target?.Kind switch
        {
            DragKind.Resize => _resizeCursor,
            DragKind.Move => _moveCursor,
            _ => _arrowCursor,
        };

        // DragTarget is a record struct, so this compares by value. A redraw happens only when the
        // hovered band or kind really changes.
        if (target != _hover)
        {
            _hover = target;
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag is null) return;
        _drag = null;
        e.Pointer.Capture(null);
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hover is null) return;
        _hover = null;
        InvalidateVisual();
    }

    /// <summary>
    /// The half height is the larger of the vertical distance to the crop center and the horizontal
    /// distance divided by the output aspect. For example, on a 360 px tall frame, a pointer 90 px
    /// above center gives zoom 360 / 180 = 2.
    /// </summary>
    private void RaiseZoomFromPointer(Band band, Point position)
    {
        if (!TryGetFrame(out Rect frame)) return;

        Rect rect = CropRect(frame, band);
        double halfHeight = Math.Max(Math.Abs(position.Y - rect.Center.Y),
                                     Math.Abs(position.X - rect.Center.X) / _outputAspect);
        if (halfHeight < MinDragHalfHeight) return;

        double zoom = frame.Height / (2.0 * halfHeight);
        if (band == Band.Low) LowZoomDragged?.Invoke(this, zoom);
        else HighZoomDragged?.Invoke(this, zoom);
    }

    /// <summary>
    /// Handles of either band win over interiors. Within each test High is checked before Low, so
    /// where the two overlap the High band is picked.
    /// </summary>
    private DragTarget? FindTarget(Point position)
    {
        if (!TryGetFrame(out Rect frame)) return null;

        Band? handle = FindHandleNear(frame, position);
        if (handle is { } resizing) return new DragTarget(resizing, DragKind.Resize);

        foreach (Band band in DraggableBands())
            if (CropRect(frame, band).Contains(position)) return new DragTarget(band, DragKind.Move);
        return null;
    }

    private void MoveAnchorFromPointer(Band band, Point position)
    {
        if (!TryGetFrame(out Rect frame)) return;

        Point origin = position - _moveOffset;
        (double halfW, double halfH) = CropHalfExtents(frame, band);
        // The pointer's center is converted to normalized frame coordinates and clamped with the
        // same rule CropRect uses, so the stored anchor matches what is drawn.
        var clamped = new Point(ClampCenter((origin.X - frame.Left) / frame.Width, halfW / frame.Width, _horizontalClampFactor),
                                ClampCenter((origin.Y - frame.Top) / frame.Height, halfH / frame.Height, _verticalClampFactor));

        if (band == Band.Low)
        {
            if (SetAnchor(ref _lowAnchor, clamped)) LowAnchorDragged?.Invoke(this, clamped);
        }
        else if (SetAnchor(ref _highAnchor, clamped))
        {
            HighAnchorDragged?.Invoke(this, clamped);
        }
    }

    /// <summary>
    /// Finds the band whose corner is strictly closest within the hit radius. On equal distance the
    /// earlier corner, and so the High band, is kept.
    /// </summary>
    private Band? FindHandleNear(Rect frame, Point position)
    {
        Band? closest = null;
        double closestDistance = HandleHitRadius;
        foreach (Band band in DraggableBands())
        foreach (Point corner in Corners(CropRect(frame, band)))
        {
            double d = Distance(corner, position);
            if (d >= closestDistance) continue;
            closestDistance = d;
            closest = band;
        }
        return closest;
    }

    /// <summary>
    /// High is offered only when it is both shown and draggable. Low depends only on its own flag.
    /// </summary>
    private IEnumerable<Band> DraggableBands()
    {
        if (_showHighZoom && _highDraggable) yield return Band.High;
        if (_lowDraggable) yield return Band.Low;
    }

    private double ZoomOf(Band band) => band == Band.Low ? _lowZoom : _highZoom;

    /// <summary>
    /// Math.Clamp throws when min exceeds max. Here that case, such as a label wider than the
    /// frame, yields min instead.
    /// </summary>
    private static double Clamp(double value, double min, double max)
        => min > max ? min : Math.Clamp(value, min, max);

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static Point[] Corners(Rect rect) => [rect.TopLeft, rect.TopRight, rect.BottomLeft, rect.BottomRight];

    /// <summary>
    /// Letterboxes the image into the bounds. For example, bounds of 800x500 and a 1920x1080 source
    /// give scale min(0.417, 0.463), a frame of 800x450 and a top offset of 25.
    /// </summary>
    private bool TryGetFrame(out Rect frame)
    {
        frame = default;
        if (_image is null || Bounds.Width <= 0 || Bounds.Height <= 0) return false;
        PixelSize source = _image.PixelSize;
        if (source.Width <= 0 || source.Height <= 0) return false;

        double scale = Math.Min(Bounds.Width / source.Width, Bounds.Height / source.Height);
        double w = source.Width * scale, h = source.Height * scale;
        frame = new Rect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h);
        return true;
    }

    /// <summary>
    /// Builds the on-screen crop from its half extents and its clamped anchor. Drawing and hit
    /// testing both use it, so they always agree.
    /// </summary>
    private Rect CropRect(Rect frame, Band band)
    {
        (double halfW, double halfH) = CropHalfExtents(frame, band);
        Point normalized = band == Band.Low ? _lowAnchor : _highAnchor;
        double cx = frame.Left + ClampCenter(normalized.X, halfW / frame.Width, _horizontalClampFactor) * frame.Width;
        double cy = frame.Top + ClampCenter(normalized.Y, halfH / frame.Height, _verticalClampFactor) * frame.Height;
        return new Rect(cx - halfW, cy - halfH, halfW * 2, halfH * 2);
    }

    private (double halfW, double halfH) CropHalfExtents(Rect frame, Band band)
    {
        // The 0.001 floor keeps a zero or negative zoom from dividing by zero here. DrawCrop skips
        // such bands anyway.
        double zoom = Math.Max(ZoomOf(band), 0.001);
        double halfH = frame.Height / zoom / 2.0;
        double scale = CameraViewMath.HeightToUScale(
            (float)frame.Width,
            (float)frame.Height,
            (float)_horizontalFovDegrees,
            (float)_verticalFovDegrees);

        // Effective video AR equals 1 / NormalizedCropHeight * HeightToUScale * OutputAspect,
        // so the on-screen crop shape matches the transmitted projection exactly.
        double halfW = 1.0 / zoom * scale * _outputAspect * 0.5 * frame.Width;
        return (halfW, halfH);
    }

    /// <summary>
    /// If the limit leaves no valid range (limit above 0.5), the crop is centered at 0.5 instead.
    /// </summary>
    private static double ClampCenter(double center, double halfExtent, double clampFactor)
    {
        double limit = halfExtent * clampFactor;
        double min = limit;
        double max = 1.0 - limit;
        return min > max ? 0.5 : Math.Clamp(center, min, max);
    }

    /// <summary>
    /// High is drawn first so that its label rectangle can be passed to Low's label, which then
    /// moves out of its way.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (!TryGetFrame(out Rect frame) || _image is null) return;
        PixelSize source = _image.PixelSize;
        context.DrawImage(_image, new Rect(0, 0, source.Width, source.Height), frame);

        Rect? tightLabel = null;
        if (_showHighZoom)
            tightLabel = DrawCrop(context, frame, Band.High, Strings.ZoomCropTightest, HighPen, HighHandlePen, labelAbove: false);
        DrawCrop(context, frame, Band.Low, Strings.ZoomCropWidest, LowPen, LowPen, labelAbove: true, avoid: tightLabel);
    }

    private Rect DrawCrop(DrawingContext context, Rect frame, Band band, string caption,
        ImmutablePen pen, ImmutablePen handlePen, bool labelAbove, Rect? avoid = null)
    {
        double zoom = ZoomOf(band);
        // Returns an empty rectangle and draws nothing for a zoom of zero or less.
        if (zoom <= 0) return default;

        Rect rect = CropRect(frame, band);
        context.DrawRectangle(null, pen, rect, 3, 3);

        // Handles appear only on bands that can currently be dragged, matching what FindTarget
        // accepts.
        if (DraggableBands().Contains(band))
            DrawHandles(context, rect, handlePen, active: _hover?.Band == band || _drag?.Band == band);

        FormattedText label = band == Band.High ? Label(ref _highLabelText, ref _highLabel, caption, zoom)
                                                : Label(ref _lowLabelText, ref _lowLabel, caption, zoom);
        double w = label.Width + LabelPaddingX * 2, h = label.Height + LabelPaddingY * 2;
        // The Low label sits above the crop's top edge. The High label sits just inside it.
        double y = labelAbove ? rect.Top - h - LabelGap : rect.Top + LabelGap;
        // The label is clamped to stay within the frame, with a gap from its top and bottom edges.
        var placed = new Rect(Clamp(rect.Left, frame.Left, frame.Right - w), Clamp(y, frame.Top + LabelGap, frame.Bottom - h - LabelGap), w, h);
        // Shift the lower-priority label clear of the one already drawn so
        // heavy zoom stays readable.
        if (avoid is { } other && placed.Intersects(other))
            placed = placed.WithY(Clamp(other.Bottom + LabelGap, frame.Top + LabelGap, frame.Bottom - h - LabelGap));

        context.DrawRectangle(Palette.BgHeaderBrush, null, placed, 8, 8);
        context.DrawText(label, new Point(placed.Left + LabelPaddingX, placed.Top + LabelPaddingY));
        return placed;
    }

    private static void DrawHandles(DrawingContext context, Rect rect, ImmutablePen pen, bool active)
    {
        // Hovered or dragged handles are drawn 1.4 times larger as feedback.
        double radius = active ? HandleRadius * 1.4 : HandleRadius;
        foreach (Point corner in Corners(rect))
            context.DrawEllipse(Palette.BgHeaderBrush, pen, corner, radius, radius);
    }

    /// <summary>
    /// The cache is keyed on the formatted text, so a zoom change that does not change the text
    /// reuses the existing layout.
    /// </summary>
    private static FormattedText Label(ref string? cachedText, ref FormattedText? cached, string caption, double zoom)
    {
        string text = Strings.ZoomCropLabel(caption, zoom);
        if (cached is null || !string.Equals(text, cachedText, StringComparison.Ordinal))
        {
            cached = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                LabelTypeface, LabelFontSize, Palette.TextInputBrush);
            cachedText = text;
        }
        return cached;
    }

    /// <summary>
    /// Value equality lets pointer-move code compare the new target with _hover directly.
    /// </summary>
    private readonly record struct DragTarget(Band Band, DragKind Kind);

    private enum Band
    {
        Low,
        High
    }

    private enum DragKind
    {
        /// <summary>Dragging a corner handle resizes the crop.</summary>
        Resize,

        /// <summary>Dragging the crop rectangle itself moves it over the frame.</summary>
        Move,
    }
}
