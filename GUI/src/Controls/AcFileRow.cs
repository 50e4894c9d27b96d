/*
 * Builds a bordered file row with four columns: an icon, a hairline divider, the path and a Browse
 * button. Setting Path switches the middle text between the placeholder in a dim brush and the
 * path in the input brush, and sets the tooltip to match. The chrome object returned by Carve.Wire
 * is kept because drag highlighting and Flash both go through it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// The single-file sibling of <see cref="AcMultiFileRow"/>: icon, the path (or the placeholder
/// when null) and Browse. Files can be dropped onto the row when a drop callback is given.
/// </summary>
public class AcFileRow : UserControl
{
    private readonly TextBlock _pathText;
    private readonly string _placeholder;
    private readonly RowChrome _chrome;
    private string? _path;

    public AcFileRow(Geometry icon, string placeholder, Action? onBrowse = null, string? browseText = null,
        Action<IReadOnlyList<string>>? dropped = null)
    {
        _placeholder = placeholder;
        // Without a browse callback, the button stays hidden and the row is display-only.
        var browse = new AcButton(browseText ?? Strings.Browse, onBrowse, "attach") { IsVisible = onBrowse is not null };
        var row = Carve.CreateRow();
        // Column widths are a 53-px icon cell, a 1-px divider, the path taking the rest, and the
        // button at its natural width.
        row.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("53,1,*,Auto"),
            Children =
            {
                new IconControl(icon, 21, 1.7)
                {
                    Foreground = Palette.Text2Brush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }.Col(0),
                new Border { Background = Palette.CarveLineBrush }.Col(1),
                (_pathText = new TextBlock
                {
                    FontSize = 13.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(14, 0),
                }).Col(2),
                browse.Col(3),
            },
        };
        // Kept so that drag feedback and Flash can reach the row's chrome.
        _chrome = Carve.Wire(row, this, Palette.GreenDarkBrush);
        if (dropped is not null)
            Carve.WireDrop(row, _chrome.SetDragging, dropped);
        Content = row;
        // Runs the setter once so the placeholder and its brush show from the start.
        Path = null;
    }

    public string? Path
    {
        get => _path;
        set
        {
            _path = value;
            // An empty string is shown like null, but _path still holds the empty string.
            bool empty = string.IsNullOrEmpty(value);
            _pathText.Text = empty ? _placeholder : value;
            _pathText.Foreground = empty ? Palette.Text3Brush : Palette.TextInputBrush;
            // The tooltip carries the full path, because long paths are trimmed with an ellipsis
            // in the row.
            ToolTip.SetTip(this, empty ? null : value);
        }
    }

    /// <summary>The "you changed this" cue: scroll the row into view and flash it.</summary>
    public void Flash()
    {
        this.BringIntoView();
        _chrome.Flash();
    }
}
