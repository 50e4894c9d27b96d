/*
 * Builds a select control: a bordered row shows the chosen item, and a pointer press or a key
 * opens a light-dismiss popup that lists every item. Render rebuilds both the row text and the
 * whole list from _items, _selected and _highlight, so any state change is followed by a Render
 * call. Pick is the only path that fires the change callback, and it does so only when the index
 * really changes. An index of -1, or any out-of-range index, shows the placeholder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Drop-down select: a carve row showing the current item (or the placeholder at index -1) that
/// opens a popover list. Picking an item reports its index; a set from code is silent.
/// </summary>
public class AcSelect : UserControl
{
    private readonly Action<int>? _onChanged;
    private readonly string? _placeholder;
    private readonly TextBlock _value;
    private readonly Border _row;
    private readonly StackPanel _list;
    private readonly Border _menu;
    private readonly Popup _popup;
    private List<string> _items = [];
    /// <summary>
    /// Can be -1 or out of range; Render then shows the placeholder.
    /// </summary>
    private int _selected;
    /// <summary>Keyboard-highlighted row while the list is open.</summary>
    private int _highlight;

    public AcSelect(IReadOnlyList<string> items, int selectedIndex, Action<int>? onChanged = null,
        string? label = null, string? placeholder = null)
    {
        _onChanged = onChanged;
        _placeholder = placeholder;
        _value = new TextBlock
        {
            FontSize = 13.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 8, 0),
        };
        _row = Carve.CreateRow();
        // A hand cursor marks the whole row as clickable.
        _row.Cursor = new Cursor(StandardCursorType.Hand);
        _row.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                _value.Col(0),
                new IconControl(Icons.ChevronDown, 16, 2)
                {
                    Foreground = Palette.Text2Brush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 16, 0),
                }.Col(1),
            },
        };
        Carve.Wire(_row, this, Palette.GreenDarkBrush);

        _list = new StackPanel { Spacing = 2 };
        _menu = new Border
        {
            Background = Palette.SurfaceHighBrush,
            BorderBrush = Palette.LineBrush,
            BorderThickness = Metrics.Hairline,
            CornerRadius = Metrics.RadiusControl,
            BoxShadow = Shadows.Menu,
            Padding = new Thickness(6),
            Opacity = 0,
            Transitions = [Anim.Double(OpacityProperty, Motion.Popover)],
            Child = new ScrollViewer { MaxHeight = 320, Content = _list },
        };
        // Opens below the row's left edge, 6 px down; a click outside closes it and raises Closed.
        _popup = new Popup
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            PlacementTarget = _row,
            VerticalOffset = 6,
            IsLightDismissEnabled = true,
            Child = _menu,
        };
        // Posted, so the menu renders once at opacity 0 and the fade plays.
        _popup.Opened += (_, _) => Dispatcher.UIThread.Post(() => _menu.Opacity = 1);
        // Resetting the opacity here makes the next open fade in again, however the popup was
        // closed.
        _popup.Closed += (_, _) => _menu.Opacity = 0;

        var stack = new StackPanel { Spacing = 8 };
        if (label is not null) stack.Children.Add(AcText.Make(label, Typography.FieldLabel));
        // The popup shares a panel with the row, so it is part of this control's tree.
        stack.Children.Add(new Panel { Children = { _row, _popup } });
        Content = stack;
        // Focusable so that the keyboard handler receives key presses.
        Focusable = true;

        // Marked handled so the press does not travel on to the parent controls.
        _row.PointerPressed += (_, e) => { Toggle(); e.Handled = true; };
        KeyDown += OnKeyDown;
        PropertyChanged += (_, e) =>
        {
            // A disabled select is shown at 45% opacity.
            if (e.Property == IsEnabledProperty) Opacity = IsEnabled ? 1 : 0.45;
        };

        // Set before SetItems so the starting index is clamped against the new items.
        _selected = selectedIndex;
        SetItems(items);
    }

    public int SelectedIndex
    {
        get => _selected;
        // A set from code is not clamped and does not fire the change callback; an out-of-range
        // index simply shows the placeholder.
        set { _selected = value; Render(); }
    }

    /// <summary>Replaces the items (copied); the index is kept when still in range, else clamped.</summary>
    public void SetItems(IReadOnlyList<string> items)
    {
        // Copied, so later changes to the caller's list do not show up here.
        _items = [.. items];
        // Clamps from above only: index 5 with 3 items becomes 2, -1 stays -1, and any index with
        // an empty list becomes -1.
        _selected = Math.Min(_selected, _items.Count - 1);
        Render();
    }

    private void Toggle()
    {
        // A second press or key closes the open list.
        if (_popup.IsOpen) { _popup.IsOpen = false; return; }
        if (_items.Count == 0) return;
        // The highlight starts on the selected row, or on the first row when nothing is selected.
        _highlight = Math.Max(_selected, 0);
        // The menu is at least as wide as the row, using the row's size from the last layout.
        _menu.MinWidth = _row.Bounds.Width;
        // Re-rendered before opening, so the new highlight is already drawn.
        Render();
        _popup.IsOpen = true;
    }

    private void Pick(int index)
    {
        _popup.IsOpen = false;
        // The popup closes even when the current item is picked again, but then no callback fires.
        if (index == _selected) return;
        _selected = index;
        Render();
        _onChanged?.Invoke(index);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!_popup.IsOpen)
        {
            // While closed, Enter, Space or Down opens the list; other keys pass through
            // unhandled.
            if (e.Key is Key.Enter or Key.Space or Key.Down) { Toggle(); e.Handled = true; }
            return;
        }
        switch (e.Key)
        {
            // Up and Down move the highlight and stop at the ends of the list; Enter picks the
            // highlighted item; Escape closes without changing the selection.
            case Key.Up: _highlight = Math.Max(0, _highlight - 1); Render(); break;
            case Key.Down: _highlight = Math.Min(_items.Count - 1, _highlight + 1); Render(); break;
            case Key.Enter: Pick(_highlight); break;
            case Key.Escape: _popup.IsOpen = false; break;
            // Other keys return before e.Handled, so they stay unhandled.
            default: return;
        }
        e.Handled = true;
    }

    private void Render()
    {
        // Any index outside the items, including -1, counts as no selection.
        bool none = _selected < 0 || _selected >= _items.Count;
        _value.Text = none ? _placeholder : _items[_selected];
        _value.Foreground = none ? Palette.Text3Brush : Palette.TextInputBrush;

        // The list is rebuilt on every render, so the highlight and the check mark always match
        // the current state.
        _list.Children.Clear();
        for (int i = 0; i < _items.Count; i++)
        {
            int index = i;
            var item = new Border
            {
                Padding = new Thickness(12, 9),
                CornerRadius = Metrics.RadiusSmall,
                Background = i == _highlight ? Palette.SurfaceBrush : Palette.ClearBrush,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 12,
                    Children =
                    {
                        new TextBlock { Text = _items[i], FontSize = 13, Foreground = i == _selected ? Palette.TextBrush : Palette.Text2Brush }.Col(0),
                        new IconControl(Icons.Check, 14, 2.5) { Foreground = Palette.GreenBrush, IsVisible = i == _selected }.Col(1),
                    },
                },
            };
            // Hovering paints a row's background, and leaving it clears the background again.
            item.PointerEntered += (_, _) => item.Background = Palette.SurfaceBrush;
            item.PointerExited += (_, _) => item.Background = Palette.ClearBrush;
            // The captured index is passed, so each row picks itself.
            item.PointerPressed += (_, e) => { Pick(index); e.Handled = true; };
            _list.Children.Add(item);
        }
    }
}
