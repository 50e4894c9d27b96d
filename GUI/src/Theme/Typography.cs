/*
 * Font families, a tabular-figures feature, and TextStyleToken presets pairing size, weight and
 * brush for each text role; AutocamTheme reads Inter and Base as its window defaults.
 */
using Avalonia.Media;

namespace GUI.Theme;

/// <summary>Type tokens: family, weight, size and colour per role.</summary>
public static class Typography
{
    /// <summary>
    /// The fonts: prefix names a font collection, and the text after # is the family name looked up
    /// in it.
    /// </summary>
    public static readonly FontFamily Inter = new("fonts:Inter#Inter");
    public static readonly FontFamily Mono = FontFamily.Parse("Menlo, Consolas, DejaVu Sans Mono, monospace");
    /// <summary>
    /// "+tnum" enables the OpenType tabular-numbers feature, so digits share one width and columns
    /// of numbers line up.
    /// </summary>
    public static readonly FontFeatureCollection TabularNumbers = FontFeatureCollection.Parse("+tnum");

    public static readonly TextStyleToken Base = new(14, FontWeight.Normal, Palette.TextBrush);

    public static readonly TextStyleToken ViewTitle = new(20, FontWeight.SemiBold, Palette.GreenBrush);

    public static readonly TextStyleToken SectionHeading = new(16, FontWeight.SemiBold, Palette.TextBrush);

    public static readonly TextStyleToken Body = new(13, FontWeight.Normal, Palette.Text2Brush);

    public static readonly TextStyleToken ButtonLabel = new(12.5, FontWeight.SemiBold, Palette.TextBrush);

    /// <summary>Uppercased settings-section label.</summary>
    public static readonly TextStyleToken FieldLabel = new(11.5, FontWeight.SemiBold, Palette.Text2Brush, 0.46, Uppercase: true);
}
