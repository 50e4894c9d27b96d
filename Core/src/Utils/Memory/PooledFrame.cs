using Core.Utils.Media;

namespace Core.Utils.Memory;

/// <summary>
/// A pool slot frame with a reference count: the last Dispose hands the slot back to its pool. The
/// native buffer is freed only by the pool (or by Dispose when no pool is bound).
/// </summary>
public sealed class PooledFrame : Frame, IPoolManagedReferenceCounted
{
    private Action<int>? _release;
    private int _references;

    public PooledFrame(int width, int height, PixelFormat format, int strideAlignment)
        : base(width, height, format, strideAlignment)
    {
    }

    public int SlotId { get; private set; } = -1;

    public void SetSlotId(int slotId) => SlotId = slotId;

    public void BindPoolRelease(Action<int> releaseBySlotId, int slotId)
    {
        _release = releaseBySlotId;
        SlotId = slotId;
    }

    public void ResetReferenceCount() => Volatile.Write(ref _references, 0);

    /// <summary>Adds references, one per consumer that will Dispose the frame.</summary>
    public void Retain(int count = 1) => Interlocked.Add(ref _references, count);

    public override void Dispose()
    {
        if (_release is null)
        {
            base.Dispose();
            return;
        }

        var left = Interlocked.Decrement(ref _references);
        // A release below zero is clamped and ignored; only the drop to zero frees the slot.
        if (left < 0)
            Interlocked.CompareExchange(ref _references, 0, left);
        else if (left == 0)
            _release(SlotId);
    }

    public void DisposeBackingResource() => base.Dispose();
}
