namespace Core.Cli;

/// <summary>
/// Top-level CLI command type.
/// </summary>
public enum CliCommandKind
{
    /// <summary>
    /// Run the basic tracking pipeline.
    /// </summary>
    RunBasic,

    /// <summary>
    /// Run the stitch tracking pipeline.
    /// </summary>
    RunStitch,

    /// <summary>
    /// Check for updates and download/install.
    /// </summary>
    Update,

    /// <summary>
    /// Validate and store a licence key.
    /// </summary>
    Activate,

    /// <summary>
    /// Show usage blurb.
    /// </summary>
    Help,

    /// <summary>
    /// Windows only: register and download the Windows ML execution providers.
    /// </summary>
    WinMlDownload,
}
