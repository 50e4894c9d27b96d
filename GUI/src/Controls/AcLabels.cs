/*
 * Small factory helpers for read-only text: a section title in the field-label style and two kinds
 * of rounded chips. Both chips draw secondary text on a raised background, and only the full chip
 * can hold an icon.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>Section labels and the read-only chips shared by the pages.</summary>
public static class AcLabels
{
    /// <summary>
    /// Uses the same field-label typography that other controls use for their labels.
    /// </summary>
    public static TextBlock Section(string title) => AcText.Make(title, Typography.FieldLabel);

    /// <summary>A pill with an optional leading 13-px icon.</summary>
    public static Control Chip(string text, Geometry? icon = null)
    {
        // The icon, when given, sits 6 px before the text, and both are centered vertically.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (icon is not null)
            panel.Children.Add(new IconControl(icon, 13, 2)
                { Foreground = Palette.Text2Brush, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11.5, Foreground = Palette.Text2Brush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The border supplies the pill shape and the raised background around the content.
        return new Border
        {
            Background = Palette.SurfaceHighBrush,
            CornerRadius = Metrics.RadiusChip,
            Padding = new Thickness(10, 5),
            VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
        };
    }

    /// <summary>A small info chip, like the "+N more" chip of <see cref="AcMultiFileRow"/>.</summary>
    public static Control MetaChip(string text, IBrush? background = null) => new Border
    {
        Background = background ?? Palette.SurfaceHighBrush,
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(8, 3),
        Child = new TextBlock { Text = text, FontSize = 11, Foreground = Palette.Text2Brush },
    };
}
