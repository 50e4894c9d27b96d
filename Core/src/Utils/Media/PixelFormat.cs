namespace Core.Utils.Media;

/// <summary>
/// Decoded pixel layout of a frame read from a video source. Distinct values
/// drive distinct decode/consume branches.
/// </summary>
public enum PixelFormat
{
    /// <summary>
    /// Lowercase names are kept as they stand; each value selects its own decode path.
    /// </summary>
    rgb24,
    bgr24,
    yuv420p,
    nv12,
    bgra,
}
