/*
 * Draws elements onto video frames through Skia, each into a BGRA surface that covers only a
 * rectangular patch of the frame. For BGRA frames a caller can draw straight into frame memory
 * with DrawTranslated. Other formats follow a fixed order: EnsurePatchConversionResources builds
 * or reuses buffers and converters, ConvertPatchToBgra converts the frame region into the BGRA
 * patch, DrawOnPatchCanvas draws on it, and ConvertPatchBackToSource converts back and copies the
 * result into the frame. The patch buffers belong to the element and are rebuilt only when format
 * or patch size changes; Dispose frees them along with subclass resources.
 */
using SkiaSharp;
using System;

namespace Core.Pipeline.Stages.Draw;

public abstract class DrawElement : IDisposable
{
    /// <summary>
    /// Plane pointers and strides into the caller's source frame at the patch's top-left corner,
    /// refilled on every ConvertPatchToBgra call; four slots hold the planes of any listed format.
    /// </summary>
    private readonly nint[] _srcPlanes = new nint[4];
    private readonly int[] _srcLinesizes = new int[4];
    /// <summary>
    /// Planes of the cached BGRA patch frame, filled when resources are built and shared by both
    /// converters: the forward conversion writes them and the reverse conversion reads them.
    /// </summary>
    private readonly nint[] _patchBgraPlanes = new nint[4];
    private readonly int[] _patchBgraLinesizes = new int[4];
    private readonly nint[] _patchSourcePlanes = new nint[4];
    private readonly int[] _patchSourceLinesizes = new int[4];

    private Core.Utils.Media.Frame? _patchBgraFrame;
    private Core.Utils.Media.Frame? _patchSourceFrame;
    /// <summary>
    /// Wraps the BGRA patch frame's own memory, so drawing on _patchCanvas changes the pixels the
    /// reverse converter reads, with no copy in between.
    /// </summary>
    private SKBitmap? _patchBitmap;
    private SKCanvas? _patchCanvas;
    private Nornevia.ImageConverter? _sourceToBgraConverter;
    private Nornevia.ImageConverter? _bgraToSourceConverter;
    private int _patchWidth;
    private int _patchHeight;
    private Core.Utils.Media.PixelFormat? _patchSourceFormat;
    private bool _disposed;

    protected DrawElement()
    {
    }

    public abstract bool IsVisible(DrawContext context);

    public abstract bool TryGetBounds(DrawContext context, out SKRectI bounds);

    public abstract void Draw(SKCanvas canvas, DrawContext context);

    /// <summary>
    /// Must run before each patch with the frame's format and the patch size, because
    /// ConvertPatchToBgra and ConvertPatchBackToSource use the converters without a null check.
    /// </summary>
    internal void EnsurePatchConversionResources(
        Core.Utils.Media.PixelFormat sourceFormat,
        int patchWidth,
        int patchHeight,
        int strideAlignment)
    {
        ThrowIfDisposed();

        // Reuses the resources when format and size match the last call, so the same 256x192 bgr24
        // patch on every frame allocates nothing after the first; strideAlignment is not part of
        // this key.
        if (_patchBgraFrame is not null &&
            _patchSourceFormat == sourceFormat &&
            _patchWidth == patchWidth &&
            _patchHeight == patchHeight)
        {
            return;
        }

        // Any change frees the whole set first, so the frames, bitmap, canvas and converters
        // always share one size and format.
        DisposePatchResources();

        _patchBgraFrame = new Core.Utils.Media.Frame(
            patchWidth,
            patchHeight,
            Core.Utils.Media.PixelFormat.bgra,
            strideAlignment);
        _patchSourceFrame = new Core.Utils.Media.Frame(
            patchWidth,
            patchHeight,
            sourceFormat,
            strideAlignment);

        _patchWidth = patchWidth;
        _patchHeight = patchHeight;
        _patchSourceFormat = sourceFormat;

        var sourceFormatName = Core.Utils.Media.PixelFormatCodec.ToString(sourceFormat);
        _sourceToBgraConverter = new Nornevia.ImageConverter(
            patchWidth,
            patchHeight,
            sourceFormatName,
            patchWidth,
            patchHeight,
            Core.Utils.Media.PixelFormatCodec.ToString(Core.Utils.Media.PixelFormat.bgra),
            4);
        _bgraToSourceConverter = new Nornevia.ImageConverter(
            patchWidth,
            patchHeight,
            Core.Utils.Media.PixelFormatCodec.ToString(Core.Utils.Media.PixelFormat.bgra),
            patchWidth,
            patchHeight,
            sourceFormatName,
            4);

        if (!_patchBgraFrame.TryGetSkiaPixels(out var imageInfo, out var pixelsPtr, out var rowBytes))
        {
            throw new InvalidOperationException(
                $"Element '{GetType().Name}' failed to expose patch BGRA frame pixels.");
        }

        _patchBitmap = new SKBitmap();
        if (!_patchBitmap.InstallPixels(imageInfo, pixelsPtr, rowBytes))
        {
            throw new InvalidOperationException(
                $"Element '{GetType().Name}' failed to install patch bitmap pixels.");
        }

        _patchCanvas = new SKCanvas(_patchBitmap);
        _patchBgraFrame.GetInteropPlanes(_patchBgraPlanes, _patchBgraLinesizes);
        _patchSourceFrame.GetInteropPlanes(_patchSourcePlanes, _patchSourceLinesizes);
    }

    internal void ConvertPatchToBgra(Core.Utils.Media.Frame sourceFrame, SKRectI patchRect)
    {
        ThrowIfDisposed();

        FillPatchSourceInterop(sourceFrame, patchRect, _srcPlanes, _srcLinesizes);
        _sourceToBgraConverter!.Convert(_srcPlanes, _srcLinesizes, _patchBgraPlanes, _patchBgraLinesizes);
    }

    internal void DrawOnPatchCanvas(DrawContext context, SKRectI patchRect)
    {
        ThrowIfDisposed();

        var patchCanvas = _patchCanvas ??
                          throw new InvalidOperationException(
                              $"Element '{GetType().Name}' patch canvas is not initialized.");
        DrawTranslated(patchCanvas, context, patchRect);
        patchCanvas.Flush();
    }

    internal void ConvertPatchBackToSource(Core.Utils.Media.Frame destinationFrame, SKRectI patchRect)
    {
        ThrowIfDisposed();

        var patchSourceFrame = _patchSourceFrame ??
                               throw new InvalidOperationException(
                                   $"Element '{GetType().Name}' patch source frame is not initialized.");

        // The converter writes a full patch, so it targets the patch-sized source frame; the copy
        // then places that result at patchRect inside the destination.
        _bgraToSourceConverter!.Convert(_patchBgraPlanes, _patchBgraLinesizes, _patchSourcePlanes, _patchSourceLinesizes);
        CopyPatchToDestination(patchSourceFrame, destinationFrame, patchRect);
    }

    /// <summary>
    /// Lets an element that draws in full-frame coordinates render onto a canvas whose origin is
    /// the patch's top-left corner: for a patch at (64, 128), frame point (100, 150) lands at
    /// canvas point (36, 22).
    /// </summary>
    internal void DrawTranslated(SKCanvas canvas, DrawContext context, SKRectI patchRect)
    {
        ThrowIfDisposed();

        canvas.Save();
        canvas.Translate(-patchRect.Left, -patchRect.Top);
        try
        {
            Draw(canvas, context);
        }
        finally
        {
            // Restore runs even if Draw throws, so the translation never carries over to later
            // draws on the same canvas.
            canvas.Restore();
        }
    }

    /// <summary>
    /// The linesizes stay the full frame strides, so moving one row from a patch pointer reaches
    /// the next frame row in the same patch column, and the input is never copied.
    /// </summary>
    private static void FillPatchSourceInterop(
        Core.Utils.Media.Frame frame,
        SKRectI patchRect,
        nint[] planes,
        int[] linesizes)
    {
        Array.Clear(planes);
        Array.Clear(linesizes);

        switch (frame.Format)
        {
            case Core.Utils.Media.PixelFormat.bgr24:
            {
                var stride = frame.GetPlaneStride(0);
                planes[0] = frame.GetPlanePointer(0) + patchRect.Top * stride + patchRect.Left * 3;
                linesizes[0] = stride;
                break;
            }

            case Core.Utils.Media.PixelFormat.rgb24:
            {
                var stride = frame.GetPlaneStride(0);
                planes[0] = frame.GetPlanePointer(0) + patchRect.Top * stride + patchRect.Left * 3;
                linesizes[0] = stride;
                break;
            }

            case Core.Utils.Media.PixelFormat.bgra:
            {
                var stride = frame.GetPlaneStride(0);
                planes[0] = frame.GetPlanePointer(0) + patchRect.Top * stride + patchRect.Left * 4;
                linesizes[0] = stride;
                break;
            }

            case Core.Utils.Media.PixelFormat.nv12:
            {
                var yStride = frame.GetPlaneStride(0);
                var uvStride = frame.GetPlaneStride(1);
                planes[0] = frame.GetPlanePointer(0) + patchRect.Top * yStride + patchRect.Left;
                // NV12 chroma is one interleaved UV plane at half height with one UV byte pair per
                // two pixels, so the byte offset equals Left while the row is Top/2; a patch at
                // (64, 128) starts at row 64, byte 64.
                planes[1] = frame.GetPlanePointer(1) + (patchRect.Top / 2) * uvStride + patchRect.Left;
                linesizes[0] = yStride;
                linesizes[1] = uvStride;
                break;
            }

            case Core.Utils.Media.PixelFormat.yuv420p:
            {
                var yStride = frame.GetPlaneStride(0);
                var uStride = frame.GetPlaneStride(1);
                var vStride = frame.GetPlaneStride(2);
                planes[0] = frame.GetPlanePointer(0) + patchRect.Top * yStride + patchRect.Left;
                // Planar 4:2:0 chroma is halved both ways, so for a patch at (64, 128) the U and V
                // pointers start at row 64, byte 32.
                planes[1] = frame.GetPlanePointer(1) + (patchRect.Top / 2) * uStride + patchRect.Left / 2;
                planes[2] = frame.GetPlanePointer(2) + (patchRect.Top / 2) * vStride + patchRect.Left / 2;
                linesizes[0] = yStride;
                linesizes[1] = uStride;
                linesizes[2] = vStride;
                break;
            }

            default:
                throw new NotSupportedException($"Unsupported draw input format '{frame.Format}'.");
        }
    }

    /// <summary>
    /// The patch frame holds only the patch, so reading starts at its origin while writing starts
    /// at patchRect in the destination; each case turns the pixel width into bytes for its format.
    /// </summary>
    private static unsafe void CopyPatchToDestination(
        Core.Utils.Media.Frame patchSourceFrame,
        Core.Utils.Media.Frame destinationFrame,
        SKRectI patchRect)
    {
        if (patchSourceFrame.Format != destinationFrame.Format)
        {
            throw new InvalidOperationException("Patch source and destination frame formats must match.");
        }

        var width = patchRect.Width;
        var height = patchRect.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        switch (destinationFrame.Format)
        {
            case Core.Utils.Media.PixelFormat.bgr24:
                CopyPlaneRegion(patchSourceFrame, destinationFrame, 0, 0, 0, patchRect.Left * 3, patchRect.Top, width * 3, height);
                break;

            case Core.Utils.Media.PixelFormat.rgb24:
                CopyPlaneRegion(patchSourceFrame, destinationFrame, 0, 0, 0, patchRect.Left * 3, patchRect.Top, width * 3, height);
                break;

            case Core.Utils.Media.PixelFormat.bgra:
                CopyPlaneRegion(patchSourceFrame, destinationFrame, 0, 0, 0, patchRect.Left * 4, patchRect.Top, width * 4, height);
                break;

            case Core.Utils.Media.PixelFormat.nv12:
                CopyPlaneRegion(patchSourceFrame, destinationFrame, 0, 0, 0, patchRect.Left, patchRect.Top, width, height);
                // The chroma copy covers half the rows, and because U and V are interleaved its
                // byte width equals the patch width: a 256x192 patch copies 96 rows of 256 bytes.
                CopyPlaneRegion(patchSourceFrame, destinationFrame, 1, 0, 0, patchRect.Left, patchRect.Top / 2, width, height / 2);
                break;

            case Core.Utils.Media.PixelFormat.yuv420p:
                CopyPlaneRegion(patchSourceFrame, destinationFrame, 0, 0, 0, patchRect.Left, patchRect.Top, width, height);
                // Each planar chroma copy covers half the width and half the height, which is 128
                // bytes by 96 rows for a 256x192 patch.
                CopyPlaneRegion(patchSourceFrame, destinationFrame, 1, 0, 0, patchRect.Left / 2, patchRect.Top / 2, width / 2, height / 2);
                CopyPlaneRegion(patchSourceFrame, destinationFrame, 2, 0, 0, patchRect.Left / 2, patchRect.Top / 2, width / 2, height / 2);
                break;

            default:
                throw new NotSupportedException($"Unsupported draw copy format '{destinationFrame.Format}'.");
        }
    }

    /// <summary>
    /// Copies one row at a time because the two frames have different strides; offsets and rowBytes
    /// are in bytes, not pixels.
    /// </summary>
    private static unsafe void CopyPlaneRegion(
        Core.Utils.Media.Frame sourceFrame,
        Core.Utils.Media.Frame destinationFrame,
        int plane,
        int sourceXBytes,
        int sourceY,
        int destinationXBytes,
        int destinationY,
        int rowBytes,
        int rows)
    {
        if (rowBytes <= 0 || rows <= 0)
        {
            return;
        }

        var sourceStride = sourceFrame.GetPlaneStride(plane);
        var destinationStride = destinationFrame.GetPlaneStride(plane);
        var sourcePtr = (byte*)sourceFrame.GetPlanePointer(plane) + sourceY * sourceStride + sourceXBytes;
        var destinationPtr = (byte*)destinationFrame.GetPlanePointer(plane) + destinationY * destinationStride + destinationXBytes;

        for (var row = 0; row < rows; row++)
        {
            Buffer.MemoryCopy(
                sourcePtr + row * sourceStride,
                destinationPtr + row * destinationStride,
                rowBytes,
                rowBytes);
        }
    }

    protected void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Ratio of output width to a reference width, clamped; with the defaults, 3840 gives 2, 1280
    /// gives 0.667 raised to 1, and 15360 gives 8 capped at 6.
    /// </summary>
    protected static float GetWidthScale(
        DrawContext context,
        float referenceWidth = 1920f,
        float minScale = 1f,
        float maxScale = 6f)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (referenceWidth <= 0f)
        {
            return 1f;
        }

        return Math.Clamp(context.Width / referenceWidth, minScale, maxScale);
    }

    /// <summary>
    /// Scales a pixel size by output width and rounds it, with a floor of 1: 10 at 2880 wide
    /// becomes 15, and 0 becomes 1.
    /// </summary>
    protected static int ScaleIntByWidth(DrawContext context, int value, float referenceWidth = 1920f)
    {
        var scaled = (int)Math.Round(value * GetWidthScale(context, referenceWidth, minScale: 1f, maxScale: 6f));
        return Math.Max(1, scaled);
    }

    protected virtual void DisposeManaged()
    {
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        DisposeManaged();
        DisposePatchResources();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The canvas goes before the bitmap and the bitmap before the BGRA frame, since each draws
    /// into or wraps the memory of the next; resetting the cache key makes the next
    /// EnsurePatchConversionResources rebuild everything.
    /// </summary>
    private void DisposePatchResources()
    {
        _patchCanvas?.Dispose();
        _patchCanvas = null;

        _patchBitmap?.Dispose();
        _patchBitmap = null;

        _patchBgraFrame?.Dispose();
        _patchBgraFrame = null;

        _patchSourceFrame?.Dispose();
        _patchSourceFrame = null;

        _sourceToBgraConverter?.Dispose();
        _sourceToBgraConverter = null;
        _bgraToSourceConverter?.Dispose();
        _bgraToSourceConverter = null;

        _patchSourceFormat = null;
        _patchWidth = 0;
        _patchHeight = 0;
    }
}
