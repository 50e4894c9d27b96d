using Core.Runtime;

namespace Core.Pipeline.Stages.Produce;
/// <summary>Frame-flow decision returned by a produce-stage action.</summary>
public enum FrameAction
{
    /// <summary>
    /// Commit passes the frame on, Drop discards it, and Stop ends the frame flow.
    /// </summary>
    Commit,
    Drop,
    Stop
}

/// <summary>Explains why a frame was dropped when the action drops it.</summary>
public enum FrameDropReason
{
    /// <summary>
    /// None is the reason to use when the action is not Drop.
    /// </summary>
    None,
    Policy,
    Synchronization
}
