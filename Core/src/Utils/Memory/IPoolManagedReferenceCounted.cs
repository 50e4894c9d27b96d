using Core.Utils.Memory;
using System;

namespace Core.Utils.Memory;

/// <summary>Pool acquire/release accounting surface (reference-counted frames).</summary>
internal interface IPoolManagedReferenceCounted : ISlot
{
    /// <summary>Binds the pool release callback and slot id for acquire/release accounting.</summary>
    void BindPoolRelease(Action<int> releaseBySlotId, int slotId);

    /// <summary>Resets reference accounting when a slot is re-leased to a new consumer.</summary>
    void ResetReferenceCount();

    /// <summary>Releases the underlying backing resource when pool accounting drains.</summary>
    void DisposeBackingResource();
}
