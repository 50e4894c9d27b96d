/*
 * Builds a selectable card from an icon tile, a title and a body text. The card never changes its
 * own selection: a pointer press or Enter/Space only raises Clicked, and the owner then sets
 * IsSelected. ApplyState turns the selected flag and the pointer-over state into colours for the
 * card, the tile and the icon, and hover events call it again. Brush transitions on each of these
 * parts let the colour changes animate.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// A clickable choice card: icon tile, title and body. The caller owns the selection and sets
/// <see cref="IsSelected"/>; a click or Enter/Space raises <see cref="Clicked"/>.
/// </summary>
public class AcSelectionCard : UserControl
{
    private readonly Border _chrome;
    private readonly Border _tile;
    private readonly IconControl _icon;
    private bool _selected;

    public event EventHandler? Clicked;

    /// <param name="compact">Compact vertical layout, for the five-column sport grid.</param>
    public AcSelectionCard(Geometry icon, string title, string body, Action? onClick = null, bool compact = false)
    {
        // The icon's colour animates when it changes between selected and unselected.
        _icon = new IconControl(icon, 26, 1.7)
        {
            Foreground = Palette.Text2Brush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Transitions = [Anim.Brush(IconControl.ForegroundProperty, Motion.Micro)],
        };
        // The tile is centered above the text in compact mode and kept at the left otherwise.
        _tile = new Border
        {
            Width = Metrics.IconCell, Height = Metrics.IconCell,
            CornerRadius = Metrics.RadiusRow,
            Background = Palette.SurfaceHighBrush,
            HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Transitions = [Anim.Brush(Border.BackgroundProperty, Motion.Micro)],
            Child = _icon,
        };
        // Text alignment follows the layout: centered under the tile when compact, left-aligned
        // next to it otherwise.
        var align = compact ? TextAlignment.Center : TextAlignment.Left;
        var text = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Palette.TextBrush, TextAlignment = align, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = body, FontSize = compact ? 11.5 : 12, Foreground = Palette.Text3Brush, TextAlignment = align, TextWrapping = TextWrapping.Wrap },
            },
        };

        // In compact mode the tile sits above the text; otherwise the tile takes an Auto column on
        // the left and the text fills the rest.
        Control layout = compact
            ? new StackPanel { Spacing = 12, Children = { _tile, text } }
            : new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14, Children = { _tile.Col(0), text.Col(1) } };
        // The border and background colours animate, so selection and hover changes fade in.
        _chrome = new Border
        {
            Background = Palette.CarveBrush,
            BorderBrush = Palette.CarveLineBrush,
            BorderThickness = Metrics.Hairline,
            CornerRadius = Metrics.RadiusCard,
            Padding = compact ? new Thickness(12, 18) : new Thickness(18, 16),
            Cursor = new Cursor(StandardCursorType.Hand),
            Transitions =
            [
                Anim.Brush(Border.BorderBrushProperty, Motion.Micro),
                Anim.Brush(Border.BackgroundProperty, Motion.Micro),
            ],
            Child = layout,
        };
        Content = _chrome;
        // Focusable, together with the focus ring, lets the card be reached with Tab and chosen
        // with Enter or Space.
        Focusable = true;
        FocusRing.Attach(this, _chrome);

        // Hover only changes the border, and only while the card is not selected.
        PointerEntered += (_, _) => ApplyState();
        PointerExited += (_, _) => ApplyState();
        // A press raises Clicked without changing IsSelected, and marks the event handled.
        PointerPressed += (_, e) => { Raise(); e.Handled = true; };
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space) { Raise(); e.Handled = true; }
        };
        // onClick is added as one more Clicked subscriber, so it runs along with any other
        // handlers.
        if (onClick is not null) Clicked += (_, _) => onClick();
    }

    public bool IsSelected
    {
        get => _selected;
        // Every set repaints the card, even when the value has not changed.
        set { _selected = value; ApplyState(); }
    }

    private void Raise() => Clicked?.Invoke(this, EventArgs.Empty);

    private void ApplyState()
    {
        // The colours follow a fixed order of priority: selected first, then hover, then the
        // resting state.
        _chrome.Background = _selected ? Palette.GreenA06Brush : Palette.CarveBrush;
        _chrome.BorderBrush = _selected ? Palette.GreenBrush
            : IsPointerOver ? Palette.GreenDarkBrush : Palette.CarveLineBrush;
        _tile.Background = _selected ? Palette.GreenDarkA18Brush : Palette.SurfaceHighBrush;
        _icon.Foreground = _selected ? Palette.GreenBrush : Palette.Text2Brush;
    }
}
