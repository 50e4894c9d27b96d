using System;

namespace Core.Utils.Memory;

/// <summary>Pool-owned metadata retained after frame decode and release.</summary>
public interface ISlot
{
    /// <summary>Pool slot identifier assigned on lease.</summary>
    int SlotId { get; }

    /// <summary>Assigns the pool slot identifier during lease.</summary>
    void SetSlotId(int slotId);
}
