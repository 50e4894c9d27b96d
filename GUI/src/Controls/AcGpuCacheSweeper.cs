using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;

namespace GUI.Controls;

/// <summary>
/// Frees unused GPU textures after a large image was released. <see cref="RequestPurge"/> may be
/// called from any thread; the next render of a live sweeper purges on the render thread, where
/// the Skia context lives. 1×1 and not hit-testable, so it stays out of the way but is not culled.
/// </summary>
public sealed class AcGpuCacheSweeper : Control
{
    private static readonly List<WeakReference<AcGpuCacheSweeper>> Live = [];
    private static int _pending;

    public AcGpuCacheSweeper()
    {
        Width = 1;
        Height = 1;
        IsHitTestVisible = false;
        lock (Live) Live.Add(new WeakReference<AcGpuCacheSweeper>(this));
    }

    public static void RequestPurge()
    {
        Interlocked.Exchange(ref _pending, 1);
        Dispatcher.UIThread.Post(() =>
        {
            lock (Live)
            {
                Live.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var weak in Live)
                    if (weak.TryGetTarget(out var sweeper)) sweeper.InvalidateVisual();
            }
        });
    }

    public override void Render(DrawingContext context)
    {
        if (Volatile.Read(ref _pending) == 1)
            context.Custom(new PurgeOperation(new Rect(Bounds.Size)));
    }

    private sealed class PurgeOperation(Rect bounds) : ICustomDrawOperation
    {
        public Rect Bounds { get; } = bounds;
        public bool HitTest(Point point) => false;
        public bool Equals(ICustomDrawOperation? other) => false;

        public void Render(ImmediateDrawingContext context)
        {
            if (Interlocked.Exchange(ref _pending, 0) == 0) return;
            var feature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (feature is null) return;
            using var lease = feature.Lease();
            lease.GrContext?.PurgeUnlockedResources(false);
        }

        public void Dispose() { }
    }
}
