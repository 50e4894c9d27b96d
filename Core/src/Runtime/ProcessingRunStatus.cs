namespace Core.Runtime;

/// <summary>
/// Outward status of one StartProcessing / FinishProcessing run. Distinct
/// enumerators carry distinct calling-code branches.
/// Observer/game-end ordinary early stop is normal Canceled.
/// </summary>
public enum ProcessingRunStatus
{
    /// <summary>
    /// Succeeded, Failed and Canceled are end states; an observer or game-end early stop reports
    /// Canceled, not Failed.
    /// </summary>
    Succeeded,
    Failed,
    Canceled,
    Initializing,
    Running,
    Paused,
    Refused,
    Limited,
}
