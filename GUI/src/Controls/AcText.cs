using System.Globalization;
using Avalonia.Controls;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>Builds a TextBlock from a <see cref="TextStyleToken"/>.</summary>
public static class AcText
{
    public static TextBlock Make(string text, TextStyleToken style) => new()
    {
        // Upper-cased once here; a later Text assignment is shown as given.
        Text = style.Uppercase ? text.ToUpper(CultureInfo.CurrentCulture) : text,
        FontSize = style.Size,
        FontWeight = style.Weight,
        Foreground = style.Foreground,
        LetterSpacing = style.LetterSpacing,
    };

    /// <summary>Tabular figures, so changing numbers keep their width.</summary>
    public static TextBlock MakeTabular(string text, TextStyleToken style)
    {
        var block = Make(text, style);
        block.FontFeatures = Typography.TabularNumbers;
        return block;
    }
}
