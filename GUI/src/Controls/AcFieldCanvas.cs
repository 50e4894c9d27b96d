using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;

namespace GUI.Controls;

/// <summary>
/// Interactive field canvas over a background frame.
///
/// Placement: left-click adds a numbered point (up to <see cref="MaxPoints"/>),
/// dragging a point moves it, right-click removes the last point, Clear
/// clears them all.
///
/// Navigation: mouse wheel and trackpad pinch zoom around the cursor,
/// a drag on empty space pans, double-click resets the view. The view
/// is clamped so the content cannot be scrolled off screen.
///
/// Drawing goes straight to SkiaSharp through a custom draw operation,
/// with the frame split into tiles.
/// </summary>
public sealed class AcFieldCanvas : Control
{
    public const int MaxPoints = 10;
    public event Action? PointsChanged;

    /// <summary>
    /// While set the canvas paints nothing; layout is unchanged.
    /// </summary>
    private bool _paintSuppressed;
    public bool PaintSuppressed
    {
        get => _paintSuppressed;
        set
        {
            if (_paintSuppressed == value) return;
            _paintSuppressed = value;
            InvalidateVisual();
        }
    }

    // Zoom range: FitZoom is the fitted view; the wheel may zoom out
    // below it down to MinZoom and in up to MaxZoom.
    private const double MinZoom = 0.5f, FitZoom = 1f, MaxZoom = 10f;
    private const double ZoomStep = 1.18;

    private const float DotRadius = 11f;

    private static readonly SKColor DotFill = new(35, 209, 134, 64);
    private static readonly SKColor DotStroke = new(35, 209, 134, 255);
    private static readonly SKColor PolygonFill = new(35, 209, 134, 26);
    private static readonly SKPaint PolygonFillPaint = new() { IsAntialias = true, Color = PolygonFill, Style = SKPaintStyle.Fill };
    private static readonly SKPaint PolygonStrokePaint = new() { IsAntialias = true, Color = DotStroke, Style = SKPaintStyle.Stroke, StrokeWidth = 2f };
    private static readonly SKPaint DotFillPaint = new() { IsAntialias = true, Color = DotFill, Style = SKPaintStyle.Fill };
    private static readonly SKPaint DotStrokePaint = new() { IsAntialias = true, Color = DotStroke, Style = SKPaintStyle.Stroke, StrokeWidth = 2f };
    private static readonly SKPaint HoverStrokePaint = new() { IsAntialias = true, Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
    private static readonly SKPaint LabelShadowPaint = new() { IsAntialias = true, Color = new SKColor(0, 0, 0, 190) };
    private static readonly SKPaint LabelPaint = new() { IsAntialias = true, Color = SKColors.White };
    private static readonly SKFont LabelFont = new(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), size: 10.5f);

    // Hit detection slop, measured on screen so it feels the same at
    // any zoom level.
    private const double HitRadius = 16;

    // Screen pixels of pointer travel before a press becomes a pan
    // instead of a point placement - otherwise a click would always
    // drop a tiny accidental drag.
    private const double ClickSlop = 5;

    // The bitmap is drawn as tiles of at most this size per side.
    private const int TileSize = 1024;

    // Height cap when the canvas is measured with unbounded height.
    private const double MaxStageHeight = 640;

    // Content margin preserved when panning, so the scene can't scroll
    // off-screen and get lost.
    private const float ContentMargin = 80f;

    private readonly object _gate = new();
    private readonly Cursor _crossCursor = new(StandardCursorType.Cross);
    private readonly Cursor _handCursor = new(StandardCursorType.Hand);
    private readonly Cursor _panCursor = new(StandardCursorType.SizeAll);

    private readonly List<(SKImage Image, SKRect Source)> _tiles = [];
    private SKMatrix _view = SKMatrix.CreateIdentity();
    private SKBitmap? _bitmap;
    private readonly List<SKPoint> _points = [];

    // Content bounds in image coordinates: the image rect unioned
    // with all points, maintained under _gate. Pan/zoom clamps
    // this rect's screen position rather than the bare image, so
    // points beyond the image edges stay reachable. SKRect.Empty when
    // there is no image.
    private SKRect _content;
    private double _zoom = FitZoom;

    private int? _dragIndex;
    private Point? _pressOrigin;
    private Point _pressLast;
    private bool _panning;
    private SKPoint? _hover;

    public AcFieldCanvas()
    {
        Cursor = _crossCursor;
        ClipToBounds = true;

        // Trackpad pinch and magnify gestures both zoom.
        GestureRecognizers.Add(new PinchGestureRecognizer());
        Pinch += OnPinch;
        PinchEnded += OnPinchEnded;
        PointerTouchPadGestureMagnify += OnMagnify;
    }

    /// <summary>
    /// The background frame. The canvas owns the bitmap and disposes it
    /// when a new one is set.
    /// </summary>
    public SKBitmap? Bitmap => _bitmap;

    public IReadOnlyList<SKPoint> Points => _points;

    /// <summary>
    /// Replaces the background frame (disposing the previous one and its
    /// tiles) and resets the view. The frame is always fitted uniformly.
    /// </summary>
    public void SetBitmap(SKBitmap bitmap)
    {
        // Setting the same instance again must return early, or the Dispose below would free the
        // bitmap that stays in use.
        if (ReferenceEquals(_bitmap, bitmap)) { return; }

        bool needsPurge;
        lock (_gate)
        {
            // Tiles remain only if a previous bitmap was set, so only then were GPU-side images
            // released.
            needsPurge = _tiles.Count > 0;
            _bitmap?.Dispose();
            foreach (var (image, _) in _tiles) { image.Dispose(); }
            _tiles.Clear();
            _bitmap = bitmap;
            if (bitmap is not null) { BuildTiles(bitmap); }
            UpdateContentRect();
            ResetViewCore();
        }

        // Old tiles were released: ask for the GPU cache to be purged.
        if (needsPurge) { AcGpuCacheSweeper.RequestPurge(); }

        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Splits the bitmap into immutable <see cref="TileSize"/> tiles,
    /// each stored with its source rect. Assumes <c>_gate</c> is held.
    /// </summary>
    private void BuildTiles(SKBitmap bitmap)
    {
        // Marking the bitmap immutable lets SKImage.FromBitmap share the pixels instead of copying
        // them.
        bitmap.SetImmutable();
        for (int y = 0; y < bitmap.Height; y += TileSize)
        {
            for (int x = 0; x < bitmap.Width; x += TileSize)
            {
                var src = SKRectI.Create(x, y,
                    Math.Min(TileSize, bitmap.Width - x),
                    Math.Min(TileSize, bitmap.Height - y));
                using var subset = new SKBitmap();
                // A subset that cannot be extracted is skipped, so that area of the frame is left
                // undrawn and no exception is thrown.
                if (!bitmap.ExtractSubset(subset, src)) { continue; }
                var image = SKImage.FromBitmap(subset);
                if (image is not null) { _tiles.Add((image, src)); }
            }
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        if (_bitmap is null || _bitmap.Width <= 0 || double.IsInfinity(availableSize.Width)) return default;
        // With unbounded height the aspect ratio sets the height. Example: width 1000 on a
        // 1920×1080 frame gives 562.5, capped at 640.
        double h = double.IsInfinity(availableSize.Height)
            ? Math.Min(availableSize.Width * _bitmap.Height / _bitmap.Width, MaxStageHeight)
            : availableSize.Height;
        return new Size(availableSize.Width, h);
    }

    public void SetPoints(IEnumerable<SKPoint> points)
    {
        lock (_gate)
        {
            _points.Clear();
            foreach (var p in points)
            {
                // Points beyond MaxPoints are silently dropped, and the first ten are kept.
                if (_points.Count >= MaxPoints) break;
                _points.Add(p);
            }
            UpdateContentRect();
            ClampView();
        }
        PointsChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Recomputes the content rect (image ∪ all points) after a point
    /// change. Assumes <c>_gate</c> is held.
    /// </summary>
    private void UpdateContentRect()
    {
        // With no image the content is empty, and ClampView also returns early without a bitmap.
        if (_bitmap is null) { _content = SKRect.Empty; return; }

        var rect = new SKRect(0, 0, _bitmap.Width, _bitmap.Height);
        foreach (var p in _points)
        {
            rect.Left = Math.Min(rect.Left, p.X);
            rect.Top = Math.Min(rect.Top, p.Y);
            rect.Right = Math.Max(rect.Right, p.X);
            rect.Bottom = Math.Max(rect.Bottom, p.Y);
        }
        _content = rect;
    }

    public void ClearPoints()
    {
        if (_points.Count == 0) { return; }

        lock (_gate)
        {
            _points.Clear();
            UpdateContentRect();
            ClampView();
        }
        PointsChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>Back to the fitted view (also on double-click).</summary>
    public void ResetView()
    {
        lock (_gate) { ResetViewCore(); }
        InvalidateVisual();
    }

    /// <summary>
    /// Assumes <c>_gate</c> is held. Returns to <see cref="FitZoom"/>
    /// with no pan.
    /// </summary>
    private void ResetViewCore()
    {
        _zoom = FitZoom;
        _view = SKMatrix.CreateIdentity();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        e.Handled = true;
        // Delta.Y is raised as a power of the step, so one notch in zooms by ×1.18 and one out by
        // ×1/1.18.
        ApplyZoomFactor(e.GetPosition(this), Math.Pow(ZoomStep, e.Delta.Y));
    }

    private void OnMagnify(object? sender, PointerDeltaEventArgs e)
    {
        e.Handled = true;
        ApplyZoomFactor(e.GetPosition(this), 1.0 + e.Delta.X);
    }

    private void OnPinch(object? sender, PinchEventArgs e)
    {
        e.Handled = true;
        if (e.Scale <= 0) return;
        // The pinch reports a scale accumulated over the gesture, so only the ratio to the last
        // scale is applied. This keeps the zoom from compounding.
        ApplyZoomFactor(e.ScaleOrigin, e.Scale / _pinchLastScale);
        _pinchLastScale = e.Scale;
    }

    private void OnPinchEnded(object? sender, PinchEndedEventArgs e)
    {
        // Reset to 1 so the next gesture's first ratio is taken against a fresh baseline.
        _pinchLastScale = 1;
    }

    private double _pinchLastScale = 1;

    private void ApplyZoomFactor(Point position, double requestedFactor)
    {
        if (_bitmap is null || requestedFactor <= 0) { return; }
        double newZoom = Math.Clamp(_zoom * requestedFactor, MinZoom, MaxZoom);
        // Applied is the factor left after clamping. Example: at zoom 9.5 a 1.18 step requests
        // 11.21, which clamps to 10, so the view scales by about 1.053.
        float applied = (float)(newZoom / _zoom);
        if (Math.Abs(applied - 1f) < 1e-6f) { return; }

        // Translate the cursor to the origin, scale, then translate back, so the image point under
        // the cursor stays fixed.
        var zoom = SKMatrix.Concat(
            SKMatrix.CreateTranslation((float)position.X, (float)position.Y),
            SKMatrix.Concat(
                SKMatrix.CreateScale(applied, applied),
                SKMatrix.CreateTranslation((float)-position.X, (float)-position.Y)));

        lock (_gate)
        {
            // The zoom is pre-multiplied onto the view, so it acts in screen space after any
            // earlier pan and zoom.
            _view = SKMatrix.Concat(zoom, _view);
            _zoom = newZoom;
            ClampView();
        }
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        e.Handled = true;
        if (_bitmap is null) return;

        // A double-click resets the view. The first click of the pair has already started a press
        // gesture, which its release handles.
        if (e.ClickCount >= 2)
        {
            ResetView();
            return;
        }

        var props = e.GetCurrentPoint(this).Properties;
        if (props.IsRightButtonPressed)
        {
            UndoLastPoint();
            return;
        }
        if (!props.IsLeftButtonPressed) return;

        var ctrlLocal = e.GetPosition(this);
        if (!TryMapToBitmap(ctrlLocal, out var target))
        {
            return;
        }

        int? hit = FindPointNear(target);
        if (hit is int i)
        {
            _dragIndex = i;
            e.Pointer.Capture(this);
            return;
        }

        // Empty area: defer placement to release, so a drag pans
        // instead of scattering points.
        _pressOrigin = ctrlLocal;
        _pressLast = ctrlLocal;
        _panning = false;
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_bitmap is null) return;

        var ctrlLocal = e.GetPosition(this);

        if (_pressOrigin is Point origin)
        {
            // Once panning starts it stays on until release, even if the pointer returns near the
            // origin.
            if (!_panning && Point.Distance(ctrlLocal, origin) >= ClickSlop)
            {
                _panning = true;
            }
            if (_panning)
            {
                Pan(ctrlLocal - _pressLast);
                _pressLast = ctrlLocal;
                Cursor = _panCursor;
                return;
            }
        }

        if (!TryMapToBitmap(ctrlLocal, out var target))
        {
            lock (_gate) { _hover = null; }
            return;
        }

        lock (_gate)
        {
            _hover = target;
            if (_dragIndex is int i)
            {
                // The content rect follows the dragged point, but the view is not clamped during
                // the drag, so the view does not shift under the cursor. It is clamped once on
                // release.
                _points[i] = target;  // CLAMP deferred until drop - see OnPointerReleased.
                UpdateContentRect();
            }
        }

        if (_dragIndex is not null) { PointsChanged?.Invoke(); }

        Cursor = _dragIndex is not null || FindPointNear(target) is not null
            ? _handCursor
            : _crossCursor;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);

        if (_dragIndex is not null)
        {
            _dragIndex = null;
            e.Pointer.Capture(null);
            // The drag may have moved the content: clamp once on drop.
            lock (_gate) { ClampView(); }
            InvalidateVisual();
            return;
        }

        if (_pressOrigin is not Point origin) return;
        // Only a left press that never became a pan places a point. Right-press undo is handled on
        // press.
        bool place = !_panning && e.InitialPressMouseButton == MouseButton.Left;
        EndPressGesture();
        e.Pointer.Capture(null);

        // The point goes at the press position, mapped through the current view, and is not added
        // once MaxPoints is reached.
        if (!place || _points.Count >= MaxPoints || !TryMapToBitmap(origin, out var target))
        {
            return;
        }

        // Add at the point where the user pressed, not released.
        lock (_gate)
        {
            _points.Add(target);
            UpdateContentRect();
        }
        PointsChanged?.Invoke();

        InvalidateVisual();
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Losing capture, for example to another window, ends any drag or pan so that no stale
        // state carries into the next press.
        _dragIndex = null;
        EndPressGesture();
    }

    private void EndPressGesture()
    {
        _pressOrigin = null;
        _panning = false;
        Cursor = _crossCursor;
    }

    private void Pan(Vector delta)
    {
        if (_bitmap is null) return;
        lock (_gate)
        {
            _view = SKMatrix.Concat(
                SKMatrix.CreateTranslation((float)delta.X, (float)delta.Y), _view);
            ClampView();
        }
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        lock (_gate) { _hover = null; }
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (_paintSuppressed || Bounds.Width <= 0 || Bounds.Height <= 0) { return; }

        context.FillRectangle(GUI.Theme.Palette.BgDeepBrush, new Rect(Bounds.Size));
        context.Custom(new SkiaDrawOperation(new Rect(Bounds.Size), RenderToCanvas));
    }

    public void UndoLastPoint()
    {
        if (_points.Count == 0) { return; }
        lock (_gate)
        {
            _points.RemoveAt(_points.Count - 1);
            UpdateContentRect();
            ClampView();
        }
        PointsChanged?.Invoke();
        InvalidateVisual();
    }

    private int? FindPointNear(SKPoint target)
    {
        // The hit radius is in screen pixels and is divided by the total scale to get image units.
        // At a scale of 2, the slop is 8 image pixels.
        double slop = HitRadius / TotalScale();
        for (int i = 0; i < _points.Count; i++)
        {
            double dx = _points[i].X - target.X;
            double dy = _points[i].Y - target.Y;
            if (Math.Sqrt(dx * dx + dy * dy) < slop) return i;
        }
        return null;
    }

    /// <summary>
    /// Maps a control position to image coordinates; false without a
    /// bitmap, a laid-out size or an invertible transform.
    /// </summary>
    private bool TryMapToBitmap(Point position, out SKPoint target)
    {
        target = SKPoint.Empty;
        if (_bitmap is null || Bounds.Width <= 0 || Bounds.Height <= 0) return false;

        // A zero scale, for example with empty bounds, makes the matrix non-invertible, so mapping
        // fails.
        if (!TotalTransform().TryInvert(out var inverse)) return false;

        target = inverse.MapPoint(new SKPoint((float)position.X, (float)position.Y));
        return true;
    }

    /// <summary>
    /// Scale of the uniform fit of the bitmap into the bounds.
    /// </summary>
    private float BaseScale()
    {
        if (_bitmap is null || _bitmap.Width <= 0 || _bitmap.Height <= 0) { return 1; }

        return Math.Min(
            (float)Bounds.Width / _bitmap.Width,
            (float)Bounds.Height / _bitmap.Height);
    }

    private float TotalScale() => BaseScale() * (float)_zoom;

    /// <summary>
    /// Image coordinates -> view coordinates at the fitted view,
    /// centered in the bounds.
    /// </summary>
    private SKMatrix BaseTransform()
    {
        if (_bitmap is null) return SKMatrix.CreateIdentity();

        float scale = BaseScale();
        float padX = ((float)Bounds.Width - _bitmap.Width * scale) / 2;
        float padY = ((float)Bounds.Height - _bitmap.Height * scale) / 2;
        return SKMatrix.Concat(
            SKMatrix.CreateTranslation(padX, padY),
            SKMatrix.CreateScale(scale, scale));
    }

    /// <summary>
    /// The view is applied after the fit transform, so pan and zoom are in screen coordinates.
    /// </summary>
    private SKMatrix TotalTransform() => SKMatrix.Concat(_view, BaseTransform());

    /// <summary>
    /// Adjusts the view translation so the content (image ∪ points)
    /// plus <see cref="ContentMargin"/> is centered when smaller than the
    /// canvas and covers it when larger. Assumes <c>_gate</c> is held.
    /// </summary>
    private void ClampView()
    {
        if (_bitmap is null || Bounds.Width <= 0 || Bounds.Height <= 0) { return; }

        // Per axis: content wider than the canvas may not leave a gap at
        // either edge; narrower content is centered.
        float Offset(float near, float far, float panel)
        {
            float span = far - near;
            // Example: a panel of 800 with content at 100..500 (span 400) gives an offset of
            // 200−100 = 100, which moves the content to 200..600.
            if (span >= panel)
            {
                if (near > 0) return -near;
                if (far < panel) return panel - far;
                return 0;
            }
            return (panel - span) * 0.5f - near;
        }

        var t = TotalTransform();
        var c0 = t.MapPoint(new SKPoint(_content.Left, _content.Top));
        var c1 = t.MapPoint(new SKPoint(_content.Right, _content.Bottom));
        var usable = new SKRect(c0.X, c0.Y, c1.X, c1.Y);
        // The margin is added in screen pixels, so at every zoom level the clamp keeps 80 px of
        // space around the content.
        usable.Inflate(ContentMargin, ContentMargin);

        float dx = Offset(usable.Left, usable.Right, (float)Bounds.Width);
        float dy = Offset(usable.Top, usable.Bottom, (float)Bounds.Height);

        // Skip the concat when nothing moves, to avoid building up float noise in the view matrix.
        if (Math.Abs(dx) > float.Epsilon || Math.Abs(dy) > float.Epsilon)
        {
            _view = SKMatrix.Concat(SKMatrix.CreateTranslation(dx, dy), _view);
        }
    }

    /// <summary>
    /// Takes <c>_gate</c> (the render op calls this, possibly on the
    /// render thread) then delegates to Core.
    /// </summary>
    private void RenderToCanvas(SKCanvas canvas)
    {
        // The draw may run on the render thread while the UI thread changes points or the view, so
        // all shared state is read under the lock.
        lock (_gate) { RenderToCanvasCore(canvas); }
    }

    /// <summary>
    /// Assumes <c>_gate</c> is held. Draws the visible tiles, then the
    /// point polygon (clipped to the bounds), the numbered dots and the
    /// hover ring in view coordinates.
    /// </summary>
    private void RenderToCanvasCore(SKCanvas canvas)
    {
        if (_bitmap is null) return;

        var total = TotalTransform();

        canvas.Save();
        canvas.ClipRect(new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height));

        // Tiles in image space; QuickReject skips tiles fully outside
        // the clip.
        canvas.Save();
        canvas.Concat(in total);
        foreach (var (image, rect) in _tiles)
        {
            // QuickReject tests the image-space rect against the clip under the current matrix, so
            // off-screen tiles cost nothing.
            if (canvas.QuickReject(rect)) continue;
            canvas.DrawImage(image, rect);
        }
        canvas.Restore();

        // Map point coordinates to view coordinates
        var mappedPoints = new SKPoint[_points.Count];
        for (int i = 0; i < _points.Count; i++)
        {
            mappedPoints[i] = total.MapPoint(_points[i]);
        }

        if (mappedPoints.Length >= 3)
        {
            using var poly = new SKPath();
            poly.MoveTo(mappedPoints[0]);
            for (int i = 1; i < mappedPoints.Length; i++) { poly.LineTo(mappedPoints[i]); }
            poly.Close();

            using var bounds = new SKPath();
            bounds.AddRect(new SKRect(0, 0,
                (float)Bounds.Width, (float)Bounds.Height));

            // The fill is intersected with the bounds before drawing; the outline edges are drawn
            // separately, as lines.
            using var intersection = poly.Op(bounds, SKPathOp.Intersect);
            if (intersection is not null) { canvas.DrawPath(intersection, PolygonFillPaint); }

            for (int i = 0; i < mappedPoints.Length; i++)
            {
                canvas.DrawLine(mappedPoints[i], mappedPoints[(i + 1) % mappedPoints.Length],
                    PolygonStrokePaint);
            }
        }

        double slop = HitRadius / TotalScale();
        var metrics = LabelFont.Metrics;

        for (int i = 0; i < mappedPoints.Length; i++)
        {
            canvas.DrawCircle(mappedPoints[i], DotRadius, DotFillPaint);
            canvas.DrawCircle(mappedPoints[i], DotRadius, DotStrokePaint);
            if (_hover is SKPoint hover &&
                Math.Sqrt(Math.Pow(_points[i].X - hover.X, 2) + Math.Pow(_points[i].Y - hover.Y, 2)) < slop)
            {
                canvas.DrawCircle(mappedPoints[i], 16, HoverStrokePaint);
            }

            string label = (i + 1).ToString();
            // Offsetting by half of ascent plus descent centres the digits vertically on the dot.
            float y = mappedPoints[i].Y - (metrics.Ascent + metrics.Descent) / 2;
            canvas.DrawText(label, mappedPoints[i].X, y + 1, SKTextAlign.Center, LabelFont, LabelShadowPaint);
            canvas.DrawText(label, mappedPoints[i].X, y, SKTextAlign.Center, LabelFont, LabelPaint);
        }

        canvas.Restore();
    }

    private sealed class SkiaDrawOperation(Rect bounds, Action<SKCanvas> draw) : ICustomDrawOperation
    {
        private readonly Action<SKCanvas> _draw = draw;
        public Rect Bounds { get; } = bounds;

        public bool HitTest(Point point) => true;

        /// <summary>
        /// Returning false means no draw is ever treated as equal to another, so each frame
        /// repaints.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;

        public void Render(ImmediateDrawingContext context)
        {
            var feature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (feature is null) { return; }
            using var skiaLease = feature.Lease();
            _draw(skiaLease.SkCanvas);
        }

        public void Dispose() { }
    }
}
