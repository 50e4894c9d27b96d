using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;

namespace GUI.Theme;

/// <summary>
/// Base control styling for windows, text and text inputs.
/// </summary>
public sealed class AutocamTheme : Styles
{
    /// <summary>Shared instance.</summary>
    public static AutocamTheme Instance { get; } = new();

    /// <summary>
    /// Type selectors apply to every Window, TextBlock and TextBox in scope of these styles.
    /// </summary>
    public AutocamTheme()
    {
        Style windows = new(x => x.Is<Window>());
        // Windows take the content background, Inter font and base size and colour from the theme
        // tokens.
        windows.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Palette.BgContentBrush));
        windows.Setters.Add(new Setter(TemplatedControl.FontFamilyProperty, Typography.Inter));
        windows.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, Typography.Base.Size));
        windows.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Typography.Base.Foreground));
        Add(windows);

        Style text = new(x => x.Is<TextBlock>());
        text.Setters.Add(new Setter(TextBlock.ForegroundProperty, Palette.TextBrush));
        Add(text);

        Style inputs = new(x => x.Is<TextBox>());
        // Selection uses the 25% green so selected text stays readable; the caret uses solid
        // green.
        inputs.Setters.Add(new Setter(TextBox.SelectionBrushProperty, Palette.GreenA25Brush));
        inputs.Setters.Add(new Setter(TextBox.CaretBrushProperty, Palette.GreenBrush));
        Add(inputs);

        // Where a platform cannot make a popup window transparent, its rounded corners show this
        // fallback fill (white by default) instead of the content behind it.
        Style popups = new(x => x.Is<PopupRoot>());
        popups.Setters.Add(new Setter(TopLevel.TransparencyBackgroundFallbackProperty, Palette.BgContentBrush));
        Add(popups);
    }
}
