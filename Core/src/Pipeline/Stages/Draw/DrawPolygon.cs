/*
 * Outlines a polygon taken from DebugOverlayContext.PolygonNormalized, marks each vertex with a
 * dot and can label each vertex with its index. Coordinates are normalized and are turned into
 * pixels by multiplying by the context's Width and Height. TryGetBounds returns the padded pixel
 * box around the vertices. Draw rescales the shared stroke width and font for each call before it
 * builds the path.
 */
using SkiaSharp;

namespace Core.Pipeline.Stages.Draw;

public sealed class DrawPolygon : DrawElement
{
    /// <summary>
    /// Extra margin, in reference-width pixels, that TryGetBounds adds on every side of the vertex
    /// box after scaling it through ScaleIntByWidth.
    /// </summary>
    private const int BaseBoundsPadding = 18;

    private readonly SKPaint _linePaint;
    private readonly SKPaint _pointPaint;
    private readonly SKPaint _textPaint;
    private readonly SKFont _textFont;

    public DrawPolygon(bool showPointIndices = false, bool enabled = true)
    {
        ShowPointIndices = showPointIndices;
        Enabled = enabled;
        _linePaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0, 255, 180, 210),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
        };

        _pointPaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(255, 100, 80, 230),
            Style = SKPaintStyle.Fill,
        };

        _textPaint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White,
        };

        _textFont = new SKFont
        {
            Size = 16,
        };
    }

    public bool ShowPointIndices { get; set; }
    public bool Enabled { get; set; }

    public override bool IsVisible(DrawContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Enabled && TryGetPolygon(context, out IReadOnlyList<(double X, double Y)> polygon) && polygon.Count > 0;
    }

    public override bool TryGetBounds(DrawContext context, out SKRectI bounds)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!TryGetPolygon(context, out IReadOnlyList<(double X, double Y)> polygon) || polygon.Count == 0)
        {
            bounds = default;
            return false;
        }

        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;

        // Scanning every vertex gives the extremes in normalized units; they become pixels only in
        // the next steps.
        foreach ((double x, double y) in polygon)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        int padding = ScaleIntByWidth(context, BaseBoundsPadding, 1920f);
        // Example on 1920×1080 with vertices (0.25, 0.5) and (0.75, 0.6), and padding p: left =
        // 480 - p, top = 540 - p, right = 1440 + p, bottom = 648 + p. The padding widens the box
        // past the outermost vertices, where the stroke, the dots and the index labels reach.
        int left = (int)Math.Floor(minX * context.Width) - padding;
        int top = (int)Math.Floor(minY * context.Height) - padding;
        int right = (int)Math.Ceiling(maxX * context.Width) + padding;
        int bottom = (int)Math.Ceiling(maxY * context.Height) + padding;

        bounds = new SKRectI(left, top, right, bottom);
        return true;
    }

    public override void Draw(SKCanvas canvas, DrawContext context)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(context);

        if (!TryGetPolygon(context, out IReadOnlyList<(double X, double Y)> polygon) || polygon.Count == 0)
        {
            return;
        }

        const float referenceWidth = 1920f;
        const float minScale = 1f;
        const float maxScale = 6f;
        float widthScale = GetWidthScale(context, referenceWidth, minScale, maxScale);
        // These sizes are rescaled on each Draw, so the drawing follows the current context's
        // width.
        _linePaint.StrokeWidth = 2f * widthScale;
        _textFont.Size = 16 * widthScale;

        using SKPath path = new();
        for (int index = 0; index < polygon.Count; index++)
        {
            (double x, double y) = polygon[index];
            float px = (float)(x * context.Width);
            float py = (float)(y * context.Height);

            // The first vertex starts the path and each later vertex adds a straight segment to
            // it.
            if (index == 0)
            {
                path.MoveTo(px, py);
            }
            else
            {
                path.LineTo(px, py);
            }
        }

        // Only three or more vertices are closed back to the first. Two vertices stay a single
        // segment, and one vertex gives a path with no segments, so only its dot appears.
        if (polygon.Count >= 3)
        {
            path.Close();
        }

        canvas.DrawPath(path, _linePaint);

        // The dots and labels are drawn in a second pass after the path, so they appear on top of
        // the lines.
        for (int index = 0; index < polygon.Count; index++)
        {
            (double x, double y) = polygon[index];
            float px = (float)(x * context.Width);
            float py = (float)(y * context.Height);

            canvas.DrawCircle(px, py, 3.5f * widthScale, _pointPaint);

            if (ShowPointIndices)
            {
                // The index is offset up and to the right of the vertex by 5 scaled pixels, so it
                // does not sit on the dot.
                canvas.DrawText(index.ToString(), px + (5f * widthScale), py - (5f * widthScale), SKTextAlign.Left, _textFont, _textPaint);
            }
        }
    }

    protected override void DisposeManaged()
    {
        _linePaint.Dispose();
        _pointPaint.Dispose();
        _textPaint.Dispose();
        _textFont.Dispose();
    }

    /// <summary>
    /// Returns true only for a DebugOverlayContext with at least one vertex; otherwise it hands
    /// back an empty array, so callers never receive null.
    /// </summary>
    private static bool TryGetPolygon(DrawContext context, out IReadOnlyList<(double X, double Y)> polygon)
    {
        if (context is DebugOverlayContext debugContext && debugContext.PolygonNormalized.Count > 0)
        {
            polygon = debugContext.PolygonNormalized;
            return true;
        }

        polygon = Array.Empty<(double X, double Y)>();
        return false;
    }

}
