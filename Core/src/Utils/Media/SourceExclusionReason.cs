namespace Core.Utils.Media;

/// <summary>
/// Why a selected source camera was excluded from processing at snapshot validation.
/// Distinct enumerators for distinct branches.
/// </summary>
public enum SourceExclusionReason
{
    /// <summary>The recording could not be opened or probed.</summary>
    OpenFailed,
    /// <summary>The recording's pixel dimensions differ from the run frame size.</summary>
    LowerResolution,
}
