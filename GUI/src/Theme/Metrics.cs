/*
 * Layout constants in device-independent pixels, grouped into control sizes, corner radii, border
 * and padding thicknesses, and spacing gaps, so other code can read shared values instead of
 * repeating literals.
 */
using Avalonia;

namespace GUI.Theme;

/// <summary>Sizes, radii, thicknesses and spacing reused across the UI.</summary>
public static class Metrics
{
    // Controls
    public const double FocusRingWidth = 2;
    public const double FocusRingOffset = 2;

    public const double ButtonHeight = 42;
    public const double ButtonHeightSmall = 32;
    public const double ButtonHeightLarge = 48;
    public const double InputRowHeight = 48;
    public const double SegmentedHeight = 44;
    public const double ToggleWidth = 40;
    public const double ToggleHeight = 22;
    public const double IconCell = 54;

    // Corners
    public static readonly CornerRadius RadiusControl = new(13);
    /// <summary>
    /// A single-argument CornerRadius gives all four corners the same radius, so 14 rounds every
    /// corner by 14.
    /// </summary>
    public static readonly CornerRadius RadiusRow = new(14);
    public static readonly CornerRadius RadiusPreview = new(10);
    public static readonly CornerRadius RadiusCard = new(16);
    public static readonly CornerRadius RadiusChip = new(11);
    public static readonly CornerRadius RadiusSmall = new(10);
    public static readonly CornerRadius RadiusProgress = new(5);

    // Structure
    public static readonly Thickness Hairline = new(1);
    /// <summary>
    /// Uniform thickness: a 2-pixel border on all four sides of a preview.
    /// </summary>
    public static readonly Thickness PreviewBorder = new(2);
    /// <summary>
    /// With two values, Thickness sets horizontal then vertical, so this is 32 on left and right
    /// and 16 on top and bottom.
    /// </summary>
    public static readonly Thickness HeaderPadding = new(32, 16);
    public static readonly Thickness PanelPadding = new(32, 24);

    // Spacing
    public const double GapS = 8;
    public const double GapM = 12;
    public const double GapL = 16;
    public const double GapXl = 22;
}
