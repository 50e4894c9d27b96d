/*
 * Converts the five supported pixel formats to and from their lowercase names, and maps each to
 * the Cyren layout. Any other enum value or name throws NotSupportedException.
 */
using System;
using static Nornevia.Cyren;

namespace Core.Utils.Media;

/// <summary>
/// Encodes/decodes <see cref="PixelFormat"/> as lowercase names and
/// maps it to the FFI's pixel layout.
/// </summary>
public static class PixelFormatCodec
{
    /// <summary>
    /// The names match the enum member names, so Parse(ToString(x)) returns x for every supported
    /// format.
    /// </summary>
    public static string ToString(PixelFormat pixelFormat) => pixelFormat switch
    {
        PixelFormat.rgb24 => "rgb24",
        PixelFormat.bgr24 => "bgr24",
        PixelFormat.yuv420p => "yuv420p",
        PixelFormat.nv12 => "nv12",
        PixelFormat.bgra => "bgra",
        _ => throw new NotSupportedException($"Unsupported pixel format '{pixelFormat}'."),
    };

    public static PixelFormat Parse(string pixelFormatName)
    {
        if (string.IsNullOrWhiteSpace(pixelFormatName))
        {
            throw new ArgumentException("Pixel format must not be empty.", nameof(pixelFormatName));
        }

        // Input is trimmed and lowercased first, so " NV12 " parses as nv12. A blank string throws
        // ArgumentException instead.
        return pixelFormatName.Trim().ToLowerInvariant() switch
        {
            "rgb24" => PixelFormat.rgb24,
            "bgr24" => PixelFormat.bgr24,
            "yuv420p" => PixelFormat.yuv420p,
            "nv12" => PixelFormat.nv12,
            "bgra" => PixelFormat.bgra,
            _ => throw new NotSupportedException($"Unsupported pixel format '{pixelFormatName}'."),
        };
    }

    /// <summary>
    /// Extension method mapping to the Cyren enum; bgr24 and rgb24 both yield Bgr24 here.
    /// </summary>
    public static CyrenPixelFormat ToCyrenPixelFormat(this PixelFormat pixelFormat) => pixelFormat switch
    {
        PixelFormat.bgr24 => CyrenPixelFormat.Bgr24,
        PixelFormat.rgb24 => CyrenPixelFormat.Bgr24,
        PixelFormat.bgra => CyrenPixelFormat.Bgra,
        PixelFormat.yuv420p => CyrenPixelFormat.Yuv420p,
        PixelFormat.nv12 => CyrenPixelFormat.Nv12,
        _ => throw new NotSupportedException($"Unsupported pixel format '{pixelFormat}'."),
    };
}
