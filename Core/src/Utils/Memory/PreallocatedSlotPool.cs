using System;
using System.Collections.Generic;
using System.Threading;

namespace Core.Utils.Memory;

/// <summary>
/// A preallocated, window-based slot pool that keeps a contiguous window of ready slots.
///
/// <para>
/// Invariants:
/// <br/>- Capacity is fixed at construction: <c>Capacity = windowSize + additionalSlots</c>.
/// <br/>- All slot objects are allocated once by the pool constructor.
/// <br/>- Exactly one producer thread and one consumer thread are assumed.
/// <br/>- Ready slots are tracked in an index-based linked list.
/// <br/>- Published items always go to the ready tail; they are consumed from the ready head.
/// </para>
///
/// <para>
/// Slot lifecycle: <c>Free -> Writing -> Ready -> InUse -> Free</c>.
/// <br/>- <c>Rent</c>/<c>TryRent</c> dequeue a Free slot in <c>Writing</c> state.
/// <br/>- <c>Publish</c> enqueues it as <c>Ready</c>.
/// <br/>- <c>ConsumeWindowHead</c>/<c>TryPeekReadyHead</c> access only the ready head.
/// <br/>- <c>Clear</c> returns a slot to the free queue from either Writing (rollback) or InUse (normal consumption).
/// </para>
///
/// <para>
/// This type provides synchronous waiting only.
/// </para>
/// </summary>
/// <typeparam name="T">Slot type that tracks its own identity and state.</typeparam>
public sealed class PreallocatedSlotPool<T> : IDisposable
    where T : class, ISlot
{
    /// <summary>Slot lifecycle states.</summary>
    internal enum SlotState
    {
        /// <summary>Slot is available for renting.</summary>
        Free = 0,

        /// <summary>Slot was rented and is being prepared for publication.</summary>
        Writing = 1,

        /// <summary>Slot is published and waiting for consumer.</summary>
        Ready = 2,

        /// <summary>Slot has been consumed and is being returned/cleared.</summary>
        InUse = 3,
    }

    // Internal slot entry — per-slot object that owns one T value together with the
    // slot-external state machine fields and the identity.
    private sealed class SlotEntry
    {
        /// <summary>
        /// Every entry starts Free; the constructor then enqueues its id on the free queue, so a
        /// new pool's free count equals Capacity.
        /// </summary>
        internal SlotEntry(int slotId, T value)
        {
            SlotId = slotId;
            Value = value;
            State = SlotState.Free;
        }

        internal int SlotId { get; }
        internal T Value { get; }
        internal SlotState State { get; set; }
        /// <summary>
        /// Non-null only while the slot is Ready. It lets ClearById unlink a Ready slot from the
        /// middle of the ready list without searching it.
        /// </summary>
        internal LinkedListNode<int>? ReadyNode { get; set; }
    }

    private readonly SlotEntry[] _entries;
    private readonly Queue<int> _freeIds;
    private readonly object _gate = new();
    private readonly LinkedList<int> _readyIds = new();

    /// <summary>
    /// Initial batch size that must be accumulated before the first consume. Once the window prefills,
    /// <c>_isInitialized</c> latches true and is never reset.
    /// </summary>
    public int WindowSize { get; }

    /// <summary>Extra slots beyond the window for async pipeline occupancy.</summary>
    public int AdditionalSlots { get; }

    /// <summary>Total slots: <c>WindowSize + AdditionalSlots</c>. Fixed at construction.</summary>
    public int Capacity { get; }

    /// <summary>
    /// Latches true on the first Publish that brings the ready count to WindowSize. Nothing resets
    /// it, so after a drain ConsumeWindowHead hands out single frames without waiting for the
    /// window to refill.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Once set, ConsumeWindowHead skips the window gate and drains whatever is ready, even when
    /// the window never filled.
    /// </summary>
    private bool _addingCompleted;
    private bool _disposed;

    /// <summary>Current number of slots in the free queue.</summary>
    public int FreeCount
    {
        get
        {
            lock (_gate)
            {
                return _freeIds.Count;
            }
        }
    }

    /// <summary>Current number of slots in the ready queue.</summary>
    public int ReadyCount
    {
        get
        {
            lock (_gate)
            {
                return _readyIds.Count;
            }
        }
    }

    /// <summary>True after <see cref="CompleteAdding"/> is called and the ready queue is fully flushed.</summary>
    public bool IsCompleted
    {
        get
        {
            lock (_gate)
            {
                return _addingCompleted && _readyIds.Count == 0;
            }
        }
    }

    /// <summary>True once the initial publish burst has reached <see cref="WindowSize"/>.</summary>
    public bool IsInitialized
    {
        get
        {
            lock (_gate)
            {
                return _isInitialized;
            }
        }
    }

    /// <summary>
    /// Creates a window-based pool.
    /// </summary>
    /// <param name="windowSize">Initial prefill batch size; must be &gt; 0.</param>
    /// <param name="additionalSlots">Extra slots for async pipeline occupancy; must be &gt;= 0.</param>
    /// <param name="factory">Creates each preallocated <typeparamref name="T"/> (call once per slot).</param>
    public PreallocatedSlotPool(int windowSize, int additionalSlots, Func<T> factory)
    {
        if (windowSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowSize), "Window size must be positive.");
        }

        if (additionalSlots < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(additionalSlots), "Additional slots must be non-negative.");
        }

        ArgumentNullException.ThrowIfNull(factory);

        WindowSize = windowSize;
        AdditionalSlots = additionalSlots;
        // The sum is checked so an oversized request throws OverflowException instead of wrapping
        // to a negative array length.
        Capacity = checked(windowSize + additionalSlots);

        // Preallocate all slots once.
        _entries = new SlotEntry[Capacity];
        _freeIds = new Queue<int>(Capacity);

        for (int i = 0; i < Capacity; i++)
        {
            // The factory is called exactly Capacity times. If it throws part way through, the
            // slots built so far are not disposed.
            T value = factory();
            // Ids match array indexes, so ResolveEntry and ClearById find an entry by direct
            // indexing. ResolveEntry also checks reference identity, so an item from another pool
            // with the same id is still rejected.
            value.SetSlotId(i);
            if (value is IPoolManagedReferenceCounted refCounted)
            {
                // Reference-counted values get ClearById as their release callback, which lets
                // them free their own slot when the last reference is dropped.
                refCounted.BindPoolRelease(ClearById, i);
            }

            _entries[i] = new SlotEntry(i, value);
            _freeIds.Enqueue(i);
        }
    }

    /// <summary>
    /// Rents the next free slot for filling, waiting until one is available.
    /// Blocks on input backpressure until the consumer calls <see cref="Clear"/>.
    /// </summary>
    /// <returns>A slot in Writing state, ready to be filled.</returns>
    public T Rent()
    {
        return Rent(CancellationToken.None);
    }

    /// <summary>
    /// Rents the next free slot for filling, waiting until one is available or cancellation is requested.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token that interrupts the wait.</param>
    /// <returns>A slot in Writing state, ready to be filled.</returns>
    public T Rent(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            // A loop, not a single wait: PulseAll wakes every waiter, and another caller may take
            // the freed slot first. This loop waits only while the queue is empty, so an
            // uncancelled token with free slots still rents.
            while (_freeIds.Count == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Wait for a consumer to Clear() a slot — input backpressure.
                _ = Monitor.Wait(_gate, 10);
                // Dispose pulses all waiters, so a blocked renter wakes here and throws instead of
                // waiting forever on a pool that will never free a slot.
                ThrowIfDisposed();
            }

            int slotId = _freeIds.Dequeue();
            SlotEntry entry = _entries[slotId];
            EnsureState(entry, SlotState.Free);
            entry.State = SlotState.Writing;
            if (entry.Value is IPoolManagedReferenceCounted refCounted)
            {
                // The count is reset on rent rather than on release, so the value left over from
                // the slot's previous use never leaks into the new one.
                refCounted.ResetReferenceCount();
            }

            return entry.Value;
        }
    }

    /// <summary>
    /// Attempts to rent a free slot without blocking.
    /// </summary>
    /// <param name="item">Receives the rented slot when one is available; otherwise <c>default</c>.</param>
    /// <returns><c>true</c> when a free slot was rented; otherwise <c>false</c>.</returns>
    public bool TryRent(out T item)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            if (_freeIds.Count == 0)
            {
                item = default!;
                return false;
            }

            int slotId = _freeIds.Dequeue();
            SlotEntry entry = _entries[slotId];
            EnsureState(entry, SlotState.Free);
            entry.State = SlotState.Writing;
            if (entry.Value is IPoolManagedReferenceCounted refCounted)
            {
                refCounted.ResetReferenceCount();
            }

            item = entry.Value;
            return true;
        }
    }

    /// <summary>
    /// Publishes a filled slot to the ready tail of the window.
    /// Sets the window as initialized when it first reaches <see cref="WindowSize"/> ready entries.
    /// </summary>
    /// <param name="item">Slot in Writing state that has been filled.</param>
    public void Publish(T item)
    {
        ArgumentNullException.ThrowIfNull(item);

        lock (_gate)
        {
            ThrowIfDisposed();
            SlotEntry entry = ResolveEntry(item);
            EnsureState(entry, SlotState.Writing);
            entry.State = SlotState.Ready;
            LinkAtReadyTail(entry);

            // Uses >= rather than == so that the latch still trips when one Publish pushes the
            // count past WindowSize.
            if (!_isInitialized && _readyIds.Count >= WindowSize)
            {
                _isInitialized = true;
            }
        }
    }

    /// <summary>
    /// Signals that no more items will be published.
    /// </summary>
    public void CompleteAdding()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _addingCompleted = true;
        }
    }

    /// <summary>
    /// Called by the consumer on each fixed-rate tick. Dequeues the ready head once the window has been
    /// initialized; if the ready queue is empty, returns <c>default</c> and the caller renders black this tick.
    /// When <see cref="CompleteAdding"/> has been called, drains all remaining ready items first.
    /// Does not wait.
    /// </summary>
    /// <returns>
    /// The current consume target: head slot when available, or <c>default</c>
    /// when still filling or the ready queue is empty.
    /// </returns>
    public T ConsumeWindowHead()
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            // After completion, drain any remaining ready items.
            if (_addingCompleted)
            {
                // After CompleteAdding the window gate is bypassed, so items published before the
                // window filled are still delivered instead of being stranded.
                return ConsumeHeadLocked();
            }

            if (!_isInitialized)
            {
                return default!;
            }

            return ConsumeHeadLocked();
        }
    }

    /// <summary>
    /// Non-destructive peek at the ready head. Returns <c>false</c> if the ready queue is empty.
    /// </summary>
    /// <param name="item">Receives the head slot when available; otherwise <c>default</c>.</param>
    /// <returns><c>true</c> when a head slot is available; otherwise <c>false</c>.</returns>
    public bool TryPeekReadyHead(out T item)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            LinkedListNode<int>? head = _readyIds.First;
            if (head == null)
            {
                item = default!;
                return false;
            }

            int slotId = head.Value;
            SlotEntry entry = _entries[slotId];
            EnsureState(entry, SlotState.Ready);
            // A mismatch means the ready list and the entry's stored node disagree. Throwing here
            // stops a corrupted list from handing out the wrong slot.
            if (!ReferenceEquals(entry.ReadyNode, head))
            {
                throw new InvalidOperationException("Pool ready-list state is inconsistent.");
            }

            item = entry.Value;
            return true;
        }
    }

    /// <summary>
    /// Returns a slot back to Free and wakes a blocked renter if any.
    /// </summary>
    /// <param name="item">Slot in Writing (rollback) or InUse (normal consumption) state.</param>
    public void Clear(T item)
    {
        ArgumentNullException.ThrowIfNull(item);

        lock (_gate)
        {
            // Clear and ClearById return silently after Dispose instead of throwing, so releases
            // that come in late during shutdown do not fault.
            if (_disposed)
            {
                return;
            }

            SlotEntry entry = ResolveEntry(item);

            switch (entry.State)
            {
                case SlotState.Writing:
                case SlotState.InUse:
                    MoveSlotToFreeLocked(entry);
                    break;
                default:
                    // Clearing a Free or Ready slot throws. To release a Ready slot by id,
                    // ClearById is the path that unlinks it first.
                    throw new InvalidOperationException($"Slot {entry.SlotId} cannot be cleared from state '{entry.State}'.");
            }
        }
    }

    /// <summary>
    /// Clears by slot id. Used internally when a ref is explicitly disposed and no item reference is available.
    /// </summary>
    /// <param name="slotId">Valid slot index within <c>[0, Capacity)</c>.</param>
    public void ClearById(int slotId)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            ValidateSlotId(slotId);
            SlotEntry entry = _entries[slotId];

            switch (entry.State)
            {
                // A second release of the same slot is ignored, so a double dispose cannot enqueue
                // the same id on the free queue twice.
                case SlotState.Free:
                    // Idempotent: already free.
                    return;

                case SlotState.Ready:
                    // Synthetic-ref dispose cannot give us an item reference to dequeue-by-identity;
                    // remove this slot from the ready list directly via its stored node reference.
                    if (entry.ReadyNode != null)
                    {
                        _readyIds.Remove(entry.ReadyNode);
                        entry.ReadyNode = null;
                    }

                    // Moves the slot to InUse first because MoveSlotToFreeLocked accepts only
                    // Writing or InUse. This pairs with the MoveSlotToFreeLocked call after the
                    // switch.
                    entry.State = SlotState.InUse;
                    break;

                case SlotState.Writing:
                case SlotState.InUse:
                    // Writing: tick-rejection rollback. InUse: normal read ref dispose.
                    MoveSlotToFreeLocked(entry);
                    return;

                default:
                    throw new InvalidOperationException($"Slot {entry.SlotId} cannot be cleared from state '{entry.State}'.");
            }

            MoveSlotToFreeLocked(entry);
        }
    }

    /// <summary>
    /// Disposes pool-owned backing resources for each preallocated slot.
    /// </summary>
    public void Dispose()
    {
        SlotEntry[] snapshot;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Wakes renters blocked in Rent so they re-check _disposed and throw
            // ObjectDisposedException.
            Monitor.PulseAll(_gate);
            snapshot = _entries;
        }

        // Backing resources are released outside the lock, so the dispose callbacks never run
        // while _gate is held.
        foreach (SlotEntry entry in snapshot)
        {
            if (entry.Value is IPoolManagedReferenceCounted refCounted)
            {
                refCounted.DisposeBackingResource();
            }
            else if (entry.Value is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>Diagnostic summary including a point-in-time ready count for debugging only.</summary>
    public override string ToString()
    {
        lock (_gate)
        {
            return $"PreallocatedSlotPool<{typeof(T).Name}>(" +
                   $"Capacity={Capacity}, WindowSize={WindowSize}, AdditionalSlots={AdditionalSlots}, " +
                   $"Free={_freeIds.Count}, Ready={_readyIds.Count}, Completed={_addingCompleted})";
        }
    }

    // Must be called while holding _gate.
    private T ConsumeHeadLocked()
    {
        LinkedListNode<int>? head = _readyIds.First;
        if (head == null)
        {
            return default!;
        }

        int slotId = head.Value;
        SlotEntry entry = _entries[slotId];
        EnsureState(entry, SlotState.Ready);
        if (!ReferenceEquals(entry.ReadyNode, head))
        {
            throw new InvalidOperationException("Pool ready-list state is inconsistent.");
        }

        _readyIds.RemoveFirst();
        entry.ReadyNode = null;
        entry.State = SlotState.InUse;
        return entry.Value;
    }

    // Must be called while holding _gate.
    private void MoveSlotToFreeLocked(SlotEntry entry)
    {
        switch (entry.State)
        {
            case SlotState.Writing:
            case SlotState.InUse:
                entry.State = SlotState.Free;
                // ReadyNode is cleared again here so that a later Publish does not hit the
                // "already linked" guard in LinkAtReadyTail.
                entry.ReadyNode = null;
                _freeIds.Enqueue(entry.SlotId);
                // Wake any blocked producer (Rent) waiting for a free slot — input backpressure.
                Monitor.PulseAll(_gate);
                break;
            default:
                throw new InvalidOperationException($"Slot {entry.SlotId} cannot transition to free from state '{entry.State}'.");
        }
    }

    // Must be called while holding _gate. Enqueues at the ready tail; node reference stored
    // on the slot entry for O(1) mid-list removal on counter-based clear.
    private void LinkAtReadyTail(SlotEntry entry)
    {
        if (entry.ReadyNode != null)
        {
            throw new InvalidOperationException("Slot is already linked in the ready list.");
        }

        entry.ReadyNode = _readyIds.AddLast(entry.SlotId);
    }

    // Must be called while holding _gate.
    private SlotEntry ResolveEntry(T item)
    {
        int slotId = item.SlotId;
        ValidateSlotId(slotId);

        SlotEntry entry = _entries[slotId];
        if (!ReferenceEquals(entry.Value, item))
        {
            throw new InvalidOperationException("Item does not belong to this pool.");
        }

        return entry;
    }

    private static void EnsureState(SlotEntry entry, SlotState expected)
    {
        if (entry.State != expected)
        {
            throw new InvalidOperationException(
                $"Slot {entry.SlotId} is in state '{entry.State}' but expected '{expected}'.");
        }
    }

    private void ValidateSlotId(int slotId)
    {
        // The uint cast makes negative ids wrap to large values, so one comparison rejects both id
        // < 0 and id >= Capacity.
        if ((uint)slotId >= (uint)_entries.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(slotId));
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(PreallocatedSlotPool<T>));
        }
    }
}
