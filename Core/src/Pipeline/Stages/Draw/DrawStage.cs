/*
 * Reads frames, draws each visible element into a patch around its bounds, and forwards the same
 * frame to one output, or to two when a preview output is requested. BGRA frames are drawn on in
 * place through a bitmap wrapped around frame memory; the other supported formats use each
 * element's convert, draw and convert-back sequence. Patches are aligned to 64 pixels and given
 * even spans first. The stage owns the elements and disposes them, together with its own Skia
 * objects, when its outputs complete.
 */
using Core.Pipeline.Stages;
using Core.Utils.Logging;
using Core.Utils.Media;
using Core.Utils.Memory;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Core.Pipeline.Stages.Draw;

public sealed class DrawStage : PipelineStage
{
    private readonly IReadOnlyList<DrawElement> _elements;
    private readonly IDrawContextFactory _contextFactory;
    private SKBitmap? _directBitmap;
    private SKCanvas? _directCanvas;
    private bool _disposed;

    /// <summary>Takes ownership of the elements; a second Frame output is added for the preview.</summary>
    public DrawStage(string name, IReadOnlyList<DrawElement> elements, IDrawContextFactory contextFactory, bool emitPreview = false, Action<string>? log = null)
        : base(name, [typeof(Frame)], emitPreview ? [typeof(Frame), typeof(Frame)] : [typeof(Frame)], log)
    {
        _elements = elements;
        _contextFactory = contextFactory;
    }

    protected override async ValueTask ExecuteAsync(CancellationToken cancellationToken)
    {
        var reader = In<Frame>();
        var writers = new ChannelWriter<Frame>[OutputCount];
        for (var i = 0; i < writers.Length; i++) writers[i] = Out<Frame>(i);

        await foreach (var frameItem in reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null item marks the end of the stream and is passed to every output before the
            // loop stops.
            if (frameItem is null)
            {
                foreach (var w in writers) await w.WriteAsync(null!, cancellationToken).ConfigureAwait(false);
                return;
            }

            // Counts the references this stage must release: one for the frame as received, or one
            // per output after Retain; delivered counts those already handed to writers.
            var owned = 1;
            var delivered = 0;
            try
            {
                using (BeginFrameTrace("draw.frame", frameItem.FrameId))
                {
                    DrawFrame(frameItem);
                }

                if (writers.Length > 1)
                {
                    if (frameItem is not PooledFrame pooled)
                    {
                        throw new InvalidOperationException(
                            $"Stage '{Name}' can only fan out pooled frames (got {frameItem.GetType().Name}).");
                    }

                    // Each output disposes its own reference, so with two outputs one extra
                    // reference is taken and each writer receives one.
                    pooled.Retain(writers.Length - 1);
                    owned = writers.Length;
                }

                foreach (var writer in writers)
                {
                    await writer.WriteAsync(frameItem, cancellationToken).ConfigureAwait(false);
                    delivered++;
                }
            }
            catch
            {
                // Releases only undelivered references: if drawing fails, owned is 1 and the frame
                // is disposed once; if the second of two writes fails, one reference is disposed.
                for (var i = delivered; i < owned; i++) frameItem.Dispose();
                throw;
            }
        }
    }

    protected override void CompleteOutputs(Exception? completionError)
    {
        DisposeResources();
        base.CompleteOutputs(completionError);
    }

    private void DrawFrame(Frame frame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureSupportedFormat(frame.Format);

        var context = _contextFactory.Create(frame) ??
                      throw new InvalidOperationException($"Stage '{Name}' context factory returned null context.");

        for (var i = 0; i < _elements.Count; i++)
        {
            var element = _elements[i];
            if (!element.IsVisible(context))
            {
                continue;
            }

            // Elements with no bounds, or whose bounds lie wholly outside the frame, are skipped.
            if (!element.TryGetBounds(context, out var bounds))
            {
                continue;
            }

            if (!TryBuildPatchRect(bounds, frame, out var patchRect))
            {
                continue;
            }

            DrawSingleElementPatch(frame, element, context, patchRect);
        }
    }

    private void DrawSingleElementPatch(Frame frame, DrawElement element, DrawContext context, SKRectI patchRect)
    {
        if (frame.Format == PixelFormat.bgra)
        {
            DrawDirectOnBgraPatch(frame, patchRect, element, context);
            return;
        }

        element.EnsurePatchConversionResources(
            frame.Format,
            patchRect.Width,
            patchRect.Height,
            frame.StrideAlignment);
        element.ConvertPatchToBgra(frame, patchRect);
        element.DrawOnPatchCanvas(context, patchRect);
        element.ConvertPatchBackToSource(frame, patchRect);
    }

    private void DrawDirectOnBgraPatch(Frame frame, SKRectI patchRect, DrawElement element, DrawContext context)
    {
        var stride = frame.GetPlaneStride(0);
        // The bitmap is pointed at frame memory with the frame's stride, so drawing writes
        // straight into the frame with no conversion.
        var pixelsPtr = frame.GetPlanePointer(0) + patchRect.Top * stride + patchRect.Left * 4;
        var imageInfo = new SKImageInfo(patchRect.Width, patchRect.Height, SKColorType.Bgra8888, SKAlphaType.Premul);

        // The old canvas is tied to the pixels installed before, so it is dropped and a new one is
        // made for each patch.
        _directCanvas?.Dispose();
        _directCanvas = null;

        _directBitmap ??= new SKBitmap();
        if (!_directBitmap.InstallPixels(imageInfo, pixelsPtr, stride))
        {
            throw new InvalidOperationException($"Stage '{Name}' failed to wrap direct BGRA patch for drawing.");
        }

        _directCanvas = new SKCanvas(_directBitmap);
        element.DrawTranslated(_directCanvas, context, patchRect);
        _directCanvas.Flush();
    }

    /// <summary>
    /// On a 1920x1080 frame, bounds (100, 50, 300, 170) become (64, 0, 320, 192), whose spans 256
    /// and 192 are already even. On a 1001-wide frame, right 1001 aligns to 1024 and clamps back to
    /// 1001, and the odd span is then trimmed to end at 1000.
    /// </summary>
    private static bool TryBuildPatchRect(SKRectI elementBounds, Frame frame, out SKRectI patchRect)
    {
        var left = Math.Clamp(elementBounds.Left, 0, frame.Width);
        var top = Math.Clamp(elementBounds.Top, 0, frame.Height);
        var right = Math.Clamp(elementBounds.Right, 0, frame.Width);
        var bottom = Math.Clamp(elementBounds.Bottom, 0, frame.Height);

        // Checked before alignment, so bounds lying entirely off the frame cannot grow into a
        // patch.
        if (right <= left || bottom <= top)
        {
            patchRect = default;
            return false;
        }

        // Left and top round down to multiples of 64 and so stay even, which keeps patch origins
        // on the half-size chroma grid.
        left = AlignDown64(left);
        top = AlignDown64(top);
        right = AlignUp64(right);
        bottom = AlignUp64(bottom);

        right = Math.Clamp(right, 0, frame.Width);
        bottom = Math.Clamp(bottom, 0, frame.Height);

        EnsureEvenSpan(ref left, ref right, frame.Width);
        EnsureEvenSpan(ref top, ref bottom, frame.Height);

        if (right <= left || bottom <= top)
        {
            patchRect = default;
            return false;
        }

        patchRect = new SKRectI(left, top, right, bottom);
        return true;
    }

    private static int AlignDown64(int value) => value & ~63;
    private static int AlignUp64(int value) => (value + 63) & ~63;

    private static int AlignDownEven(int value) => value & ~1;
    private static int AlignUpEven(int value) => (value + 1) & ~1;

    /// <summary>
    /// Makes the span even by extending the end by one where there is room and shrinking it
    /// otherwise, so half-size chroma rows and columns come out whole.
    /// </summary>
    private static void EnsureEvenSpan(ref int start, ref int end, int maxExclusive)
    {
        if (((end - start) & 1) == 0)
        {
            return;
        }

        if (end < maxExclusive)
        {
            end++;
            return;
        }

        end--;
    }

    private static void EnsureSupportedFormat(PixelFormat format)
    {
        if (format is PixelFormat.bgr24 or PixelFormat.rgb24 or PixelFormat.bgra or PixelFormat.nv12 or PixelFormat.yuv420p)
        {
            return;
        }

        throw new NotSupportedException($"DrawStage does not support frame format '{format}'.");
    }

    private void DisposeResources()
    {
        if (_disposed)
        {
            return;
        }

        // Setting the flag first makes a repeat call do nothing and makes DrawFrame reject any
        // later frame.
        _disposed = true;
        foreach (var element in _elements)
        {
            element.Dispose();
        }

        _directCanvas?.Dispose();
        _directBitmap?.Dispose();
    }
}
