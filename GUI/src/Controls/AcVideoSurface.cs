/*
 * Shows video frames that are pushed from any thread, letterboxed inside the control. SubmitFrame
 * copies the pixels into one shared bitmap under _gate and posts at most one pending repaint.
 * Render then queues a custom operation that leases the Skia canvas and calls Draw, which reads
 * that same bitmap under the lock. Counters record frames submitted, frames painted and the
 * average copy time.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using SkiaSharp;

namespace GUI.Controls;

/// <summary>
/// Direct Skia presentation surface for video frames. Incoming frames are copied into a bitmap
/// under a lock and a repaint is requested; the UI thread draws the current frame scaled to fit.
/// </summary>
public sealed class AcVideoSurface : Control
{
    /// <summary>
    /// Guards _front across SubmitFrame, Clear and Draw, so a bitmap is never drawn while it is
    /// being replaced or disposed.
    /// </summary>
    private readonly object _gate = new();
    private readonly Stopwatch _copyWatch = new();
    private SKBitmap? _front;
    /// <summary>
    /// While a repaint post is still queued, further frames only overwrite the bitmap and do not
    /// post again.
    /// </summary>
    private bool _invalidatePending;
    private long _submitted;
    private long _painted;
    private double _copyTotalMs;
    public long SubmittedFrames => Interlocked.Read(ref _submitted);
    public long PaintedFrames => Interlocked.Read(ref _painted);
    /// <summary>
    /// For example, 50 ms of copying over 100 frames gives 0.5.
    /// </summary>
    public double AverageCopyMilliseconds
    {
        get
        {
            long submitted = SubmittedFrames;
            return submitted == 0 ? 0 : _copyTotalMs / submitted;
        }
    }

    /// <summary>
    /// The source is read as one contiguous block of width*height*4 bytes of premultiplied BGRA.
    /// </summary>
    public unsafe void SubmitFrame(nint pixels, int width, int height)
    {
        if (pixels == IntPtr.Zero || width <= 0 || height <= 0) return;
        _copyWatch.Restart();
        lock (_gate)
        {
            // A new bitmap is allocated only when the frame size changes.
            if (_front is null || _front.Width != width || _front.Height != height)
            {
                _front?.Dispose();
                _front = new SKBitmap(new SKImageInfo(width, height,
                    SKColorType.Bgra8888, SKAlphaType.Premul));
            }
            // The size is computed in long, so it cannot overflow int. For example, 1920×1080
            // copies 8,294,400 bytes.
            System.Buffer.MemoryCopy((void*)pixels, (void*)_front.GetPixels(), width * (long)height * 4L, width * (long)height * 4L);
        }
        _copyWatch.Stop();
        _copyTotalMs += _copyWatch.Elapsed.TotalMilliseconds;
        Interlocked.Increment(ref _submitted);
        if (_invalidatePending) return;
        _invalidatePending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is reset before invalidating, so a frame that arrives during this repaint
            // can post the next one.
            _invalidatePending = false;
            InvalidateVisual();
        }, DispatcherPriority.Render);
    }

    public void Clear()
    {
        // With _front set to null, Draw returns without painting anything, which leaves the
        // control blank.
        lock (_gate) { _front?.Dispose(); _front = null; }
        Dispatcher.UIThread.Post(InvalidateVisual, DispatcherPriority.Render);
    }

    public override void Render(DrawingContext context)
    {
        context.Custom(new FrameDrawOperation(new Rect(Bounds.Size), this));
    }

    private void Draw(SKCanvas canvas, Rect bounds)
    {
        lock (_gate)
        {
            if (_front is null) return;
            // For example, an 800×600 area with a 1920×1080 frame gives min(0.417, 0.556), which
            // draws the frame at 800×450 with top at 75.
            double scale = Math.Min(bounds.Width / _front.Width, bounds.Height / _front.Height);
            float width = (float)(_front.Width * scale), height = (float)(_front.Height * scale);
            float left = (float)((bounds.Width - width) / 2), top = (float)((bounds.Height - height) / 2);
            using var paint = new SKPaint { IsAntialias = false };
            canvas.DrawBitmap(_front, new SKRect(left, top, left + width, top + height), paint);
        }
        // Counted only when a frame was actually drawn.
        Interlocked.Increment(ref _painted);
    }

    private sealed class FrameDrawOperation(Rect bounds, AcVideoSurface owner) : ICustomDrawOperation
    {
        public Rect Bounds { get; } = bounds;
        public bool HitTest(Point point) => true;
        /// <summary>
        /// No two operations compare equal, so each Render queues a fresh draw.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;
        public void Render(ImmediateDrawingContext context)
        {
            var feature = context.PlatformImpl.GetFeature<ISkiaSharpApiLeaseFeature>();
            // Nothing is drawn when the rendering backend offers no Skia lease.
            if (feature is null) return;
            using var lease = feature.Lease();
            lease.SkCanvas.Save();
            // The clip keeps drawing inside the control's bounds. Save and Restore undo it for the
            // shared canvas.
            lease.SkCanvas.ClipRect(new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height));
            owner.Draw(lease.SkCanvas, Bounds);
            lease.SkCanvas.Restore();
        }
        public void Dispose() { }
    }
}
