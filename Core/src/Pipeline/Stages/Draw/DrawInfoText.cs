/*
 * Draws a translucent rounded panel listing tracking values for the current frame: frame id,
 * timestamp, u/v, ball x/y, zoom, ball distance and an optional zone. IsVisible, TryGetBounds and
 * Draw each re-read the values through TryReadOverlayValues. TryGetBounds and Draw both rebuild
 * the same layout through BuildLayout, so the reported bounds match the drawn panel. BuildLayout
 * rewrites the shared stroke width and font sizes on every call, so Draw measures and draws with
 * sizes set for that same context. Only IsVisible consults Enabled.
 */
using SkiaSharp;

namespace Core.Pipeline.Stages.Draw;

public sealed class DrawInfoText : DrawElement
{
    private readonly SKPaint _panelPaint;
    private readonly SKPaint _borderPaint;
    private readonly SKPaint _labelPaint;
    private readonly SKPaint _valuePaint;
    private readonly SKFont _labelFont;
    private readonly SKFont _valueFont;

    /// <summary>
    /// Panel origin in reference-width pixels; BuildLayout multiplies it by the width scale, so x =
    /// 20 lands at 20 px when the scale is 1.
    /// </summary>
    private readonly int _baseX;
    private readonly int _baseY;
    /// <summary>
    /// Minimum panel size, also in reference-width pixels; the panel grows past it to fit the text
    /// but never shrinks below it.
    /// </summary>
    private readonly int _minimumWidth;
    private readonly int _minimumHeight;

    public DrawInfoText(int x = 20, int y = 20, int width = 0, int height = 0, bool enabled = true)
    {
        Enabled = enabled;
        _baseX = x;
        _baseY = y;
        // Negative sizes are clamped to 0, so a negative minimum never takes part in the Math.Max
        // against the content size.
        _minimumWidth = Math.Max(0, width);
        _minimumHeight = Math.Max(0, height);

        _panelPaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0, 0, 0, 140),
            Style = SKPaintStyle.Fill,
        };

        // StrokeWidth and both font sizes set here are starting values only; BuildLayout
        // overwrites them with scaled sizes before any measuring or drawing.
        _borderPaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(190, 222, 255, 170),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
        };

        _labelPaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(194, 214, 237),
        };

        _labelFont = new SKFont
        {
            Size = 16,
        };

        _valuePaint = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(242, 248, 255),
        };

        _valueFont = new SKFont
        {
            Size = 17,
        };
    }

    public bool Enabled { get; set; }

    public override bool IsVisible(DrawContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Enabled && TryReadOverlayValues(context, out OverlayValues _);
    }

    public override bool TryGetBounds(DrawContext context, out SKRectI bounds)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Without overlay values there is nothing to lay out, so the element reports no bounds.
        if (!TryReadOverlayValues(context, out OverlayValues values))
        {
            bounds = default;
            return false;
        }

        Layout layout = BuildLayout(context, values);
        // Floor on the top-left and ceiling on the bottom-right make the integer rectangle cover
        // fractional edges, e.g. a left edge of 20.4 becomes 20 and a right edge of 250.2 becomes
        // 251.
        bounds = new SKRectI(
            (int)Math.Floor(layout.PanelRect.Left),
            (int)Math.Floor(layout.PanelRect.Top),
            (int)Math.Ceiling(layout.PanelRect.Right),
            (int)Math.Ceiling(layout.PanelRect.Bottom));
        return true;
    }

    public override void Draw(SKCanvas canvas, DrawContext context)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(context);

        if (!TryReadOverlayValues(context, out OverlayValues values))
        {
            return;
        }

        Layout layout = BuildLayout(context, values);
        // The fill is drawn first and the border second, so the outline sits on top of the
        // translucent background.
        canvas.DrawRoundRect(layout.PanelRect, layout.CornerRadius, layout.CornerRadius, _panelPaint);
        canvas.DrawRoundRect(layout.PanelRect, layout.CornerRadius, layout.CornerRadius, _borderPaint);

        // Each row shares one baseline for its label and value; the baseline moves down by RowStep
        // after every row.
        float y = layout.FirstRowBaselineY;
        foreach ((string label, string value) in layout.Rows)
        {
            DrawRow(
                canvas,
                layout.LabelX,
                layout.ValueX,
                y,
                label,
                value);
            y += layout.RowStep;
        }
    }

    protected override void DisposeManaged()
    {
        _panelPaint.Dispose();
        _borderPaint.Dispose();
        _labelPaint.Dispose();
        _valuePaint.Dispose();
        _labelFont.Dispose();
        _valueFont.Dispose();
    }

    /// <summary>
    /// Non-finite input (NaN or an infinity) is shown as "n/a"; any other value is printed with
    /// three decimals, e.g. 0.5 becomes "0.500".
    /// </summary>
    private static string FormatValue(double value)
    {
        if (!double.IsFinite(value))
        {
            return "n/a";
        }

        return value.ToString("F3");
    }

    /// <summary>
    /// Same rule as FormatValue, with a seconds suffix, e.g. 12.3456 becomes "12.346 s".
    /// </summary>
    private static string FormatTimestamp(double value)
    {
        if (!double.IsFinite(value))
        {
            return "n/a";
        }

        return $"{value:F3} s";
    }

    /// <summary>
    /// CameraU and CameraV are filled from the track's TargetX and TargetY; BallX and BallY come
    /// from the two items of BallLocation.
    /// </summary>
    private readonly record struct OverlayValues(
        long FrameId,
        double TimestampSeconds,
        double BallDistance,
        double ZoomFactor,
        double CameraU,
        double CameraV,
        double BallX,
        double BallY,
        string Zone);
    private readonly record struct Row(string Label, string Value);
    private readonly record struct Layout(
        SKRect PanelRect,
        float CornerRadius,
        float LabelX,
        float ValueX,
        float FirstRowBaselineY,
        float RowStep,
        Row[] Rows);

    /// <summary>
    /// This succeeds only for a DebugOverlayContext whose TrackParameters is non-null; in every
    /// other case values stays default and the method returns false.
    /// </summary>
    private static bool TryReadOverlayValues(DrawContext context, out OverlayValues values)
    {
        values = default;
        if (context is not DebugOverlayContext debugContext)
        {
            return false;
        }

        var track = debugContext.TrackParameters;
        if (track is null)
        {
            return false;
        }

        values = new OverlayValues(
            track.FrameId,
            track.TimestampSeconds,
            track.BallDistance,
            track.ZoomFactor,
            track.TargetX,
            track.TargetY,
            track.BallLocation.Item1,
            track.BallLocation.Item2,
            track.Zone);
        return true;
    }

    private Layout BuildLayout(DrawContext context, OverlayValues values)
    {
        const float referenceWidth = 1920f;
        const float minScale = 1f;
        const float maxScale = 6f;

        // Every pixel size below is multiplied by the factor that GetWidthScale returns for a 1920
        // reference width with bounds 1 and 6.
        float widthScale = GetWidthScale(context, referenceWidth, minScale, maxScale);

        Row[] rows = BuildRows(values);
        // These assignments must come before the measuring loop, because MeasureText uses the
        // current font sizes.
        _borderPaint.StrokeWidth = 1.5f * widthScale;
        _labelFont.Size = 16 * widthScale;
        _valueFont.Size = 17 * widthScale;

        float paddingX = 14 * widthScale;
        float paddingY = 10 * widthScale;
        float valueOffsetX = 14 * widthScale;
        float rowStep = 24 * widthScale;
        float cornerRadius = 10 * widthScale;

        float maxLabelWidth = 0f;
        float maxValueWidth = 0f;
        // The widest label and the widest value are tracked separately, so all values line up in
        // one column after the widest label.
        foreach ((string label, string value) in rows)
        {
            maxLabelWidth = Math.Max(maxLabelWidth, _labelFont.MeasureText(label, _labelPaint));
            maxValueWidth = Math.Max(maxValueWidth, _valueFont.MeasureText(value, _valuePaint));
        }

        float combinedColumnWidth = maxLabelWidth + valueOffsetX + maxValueWidth;
        float contentWidth = (paddingX * 2f) + combinedColumnWidth;
        // Height is both paddings, plus one value-font height for the first row, plus one step per
        // extra row. At scale 1 with six rows: 20 + 17 + 5 × 24 = 157; adding a zone row gives
        // 181. BuildRows always returns at least six rows, so rows.Length - 1 is never negative.
        float contentHeight = (paddingY * 2f) + _valueFont.Size + ((rows.Length - 1) * rowStep);

        float minimumWidth = _minimumWidth * widthScale;
        float minimumHeight = _minimumHeight * widthScale;
        // The minimum size is scaled like everything else before it is compared, so the content
        // and the minimum are in the same units.
        float panelWidth = Math.Max(contentWidth, minimumWidth);
        float panelHeight = Math.Max(contentHeight, minimumHeight);

        float left = _baseX * widthScale;
        float top = _baseY * widthScale;
        SKRect panelRect = new(left, top, left + panelWidth, top + panelHeight);
        float labelX = panelRect.Left + paddingX;
        float valueX = labelX + maxLabelWidth + valueOffsetX;
        // The font size stands in for the text ascent, which places the first baseline roughly one
        // line below the top padding.
        float firstRowBaselineY = panelRect.Top + paddingY + _valueFont.Size;

        return new Layout(panelRect, cornerRadius, labelX, valueX, firstRowBaselineY, rowStep, rows);
    }

    private static Row[] BuildRows(OverlayValues values)
    {
        List<Row> rows =
        [
            new Row("frame id", values.FrameId.ToString()),
            new Row("timestamp", FormatTimestamp(values.TimestampSeconds)),
            new Row("u/v", FormatValue(values.CameraU) + ", " + FormatValue(values.CameraV)),
            new Row("ball x/y", FormatValue(values.BallX) + ", " + FormatValue(values.BallY)),
            new Row("zoom", FormatValue(values.ZoomFactor)),
            new Row("ball distance", FormatValue(values.BallDistance)),
        ];

        // A zone row is added only when the zone has visible text, so the panel has six rows
        // without it and seven with it.
        if (!string.IsNullOrWhiteSpace(values.Zone))
        {
            // The label includes a colon and a trailing space, and these count toward the measured
            // label width.
            rows.Add(new Row("zone: ", values.Zone));
        }

        return rows.ToArray();
    }

    private void DrawRow(SKCanvas canvas, float labelX, float valueX, float y, string label, string value)
    {
        // Both texts are left-aligned at the same baseline; each uses its own font and paint.
        canvas.DrawText(label, labelX, y, SKTextAlign.Left, _labelFont, _labelPaint);
        canvas.DrawText(value, valueX, y, SKTextAlign.Left, _valueFont, _valuePaint);
    }
}
