/*
 * Draws a decoded image file stretched into a fixed pixel rectangle at a constant opacity, and can
 * compute that rectangle for one corner of the output. The image is decoded once at construction
 * and its bounds never depend on the draw context, so Enabled alone decides visibility.
 */
using SkiaSharp;
using System;

namespace Core.Pipeline.Stages.Draw;

public class DrawImage : DrawElement  
{
    private readonly SKImage _image;
    private readonly SKRect _destination;
    private readonly SKRectI _bounds;
    private readonly SKSamplingOptions _sampling;
    private readonly SKPaint _paint;

    public DrawImage(
        string imagePath,
        int x,
        int y,
        int width,
        int height,
        float opacity = 1f,
        bool enabled = true)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            throw new ArgumentException("Image path must not be empty.", nameof(imagePath));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // The encoded bytes are only needed for decoding, so they are released when the
        // constructor ends, while the decoded image lives until dispose.
        using var data = SKData.Create(imagePath) ??
                         throw new InvalidOperationException($"Failed to open image data from '{imagePath}'.");

        _image = SKImage.FromEncodedData(data) ??
                 throw new InvalidOperationException($"Failed to decode image from '{imagePath}'.");

        _destination = new SKRect(x, y, x + width, y + height);
        _bounds = new SKRectI(x, y, x + width, y + height);
        _sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
        // Opacity becomes the alpha of a white paint color: 0.5 gives 127 after truncation, and
        // values below 0 or above 1 clamp to 0 and 255.
        _paint = new SKPaint
        {
            IsAntialias = true,
            IsDither = true,
            Color = SKColors.White.WithAlpha((byte)Math.Clamp((int)(opacity * 255f), 0, 255))
        };

        Enabled = enabled;
    }

    public bool Enabled { get; set; }

    public static DrawImage CreateInCorner(
        string imagePath,
        int outputWidth,
        int outputHeight,
        DrawImageCorner corner,
        float opacity = 1f,
        float normalizedWidth = 0.1f,
        float normalizedMargin = 0.02f,
        bool enabled = true)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            throw new ArgumentException("Image path must not be empty.", nameof(imagePath));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(normalizedWidth);
        ArgumentOutOfRangeException.ThrowIfNegative(normalizedMargin);

        // The codec only supplies the image size for the aspect ratio; the constructor then opens
        // and decodes the file again.
        using var codec = SKCodec.Create(imagePath) ??
                          throw new InvalidOperationException($"Failed to open draw image '{imagePath}'.");
        var info = codec.Info;
        if (info.Width <= 0 || info.Height <= 0)
        {
            throw new InvalidOperationException($"Image '{imagePath}' has invalid dimensions.");
        }

        // Margin and width both come from the output width, and height keeps the image's aspect.
        // At 1920x1080 with the defaults and a 400x200 image, margin is 38 and size is 192x96, so
        // BottomRight lands at (1690, 946).
        var margin = Math.Max(1, (int)Math.Round(outputWidth * normalizedMargin));
        var width = Math.Max(1, (int)Math.Round(outputWidth * normalizedWidth));
        var aspectRatio = (double)info.Width / info.Height;
        var height = Math.Max(1, (int)Math.Round(width / aspectRatio));

        var x = corner switch
        {
            DrawImageCorner.TopLeft => margin,
            DrawImageCorner.BottomLeft => margin,
            DrawImageCorner.TopRight => outputWidth - margin - width,
            DrawImageCorner.BottomRight => outputWidth - margin - width,
            _ => margin
        };

        // A corner value outside the four listed falls back to the bottom-left placement.
        var y = corner switch
        {
            DrawImageCorner.TopLeft => margin,
            DrawImageCorner.TopRight => margin,
            DrawImageCorner.BottomLeft => outputHeight - margin - height,
            DrawImageCorner.BottomRight => outputHeight - margin - height,
            _ => outputHeight - margin - height
        };

        return new DrawImage(imagePath, x, y, width, height, opacity, enabled);
    }

    public override bool IsVisible(DrawContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        return Enabled;
    }

    public override bool TryGetBounds(DrawContext context, out SKRectI bounds)
    {
        ArgumentNullException.ThrowIfNull(context);

        // The bounds are fixed at construction and may reach past the frame; the caller clips
        // them.
        bounds = _bounds;
        return true;
    }

    public override void Draw(SKCanvas canvas, DrawContext context)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentNullException.ThrowIfNull(context);
        ThrowIfDisposed();

        // The image is scaled to the destination rectangle, so a width and height that differ from
        // the image's aspect ratio distort it.
        canvas.DrawImage(_image, _destination, _sampling, _paint);
    }

    protected override void DisposeManaged()
    {
        _paint.Dispose();
        _image.Dispose();
    }
}
