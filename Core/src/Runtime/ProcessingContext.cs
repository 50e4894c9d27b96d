using System.Linq;

namespace Core.Runtime;

/// <summary>Settings overlay scope.</summary>
public enum PipelineSettingsConfigScope
{
    /// <summary>
    /// RunConfig and GuiSettingsConfig name the two scopes a settings overlay can apply to.
    /// </summary>
    RunConfig,
    GuiSettingsConfig,
}

/// <summary>
/// Explicit processing mode. `Basic` processes each selected source camera as
/// its own full-size (1920x1080) video output. `Stitch` forms Left→Right
/// camera columns from the resolved camera positions in one combined video
/// output. The resolved camera positions are Autocam's processed camera set,
/// not automatically the full physical rig.
/// </summary>
public enum ProcessingMode
{
    /// <summary>
    /// Basic yields one 1920x1080 output per selected camera; Stitch yields a single combined
    /// output.
    /// </summary>
    Basic,
    Stitch,
}
