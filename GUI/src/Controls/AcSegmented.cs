/*
 * A horizontal segmented toggle. The constructor builds one Segment per item into a row,
 * optionally after a carved label cell, and wraps the row in a rounded, clipped border. Pointer
 * presses and Enter or Space on a focused segment go through Select, which stores the new index,
 * repaints every segment via ApplyState, and raises SelectionChanged. Writing SelectedIndex from
 * code uses the same path but raises no event. Each Segment keeps its own active flag and works
 * out its label colour from that flag and the hover state.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>One segment of an <see cref="AcSegmented"/> toggle.</summary>
public record AcSegmentItem(string Text, Geometry? Icon = null);

/// <summary>
/// A segmented toggle of flat segments with hairline dividers, the active one carrying the
/// dark-green fill. Built once from its items, with an optional leading label.
/// </summary>
public class AcSegmented : UserControl
{
    /// <summary>
    /// Holds one segment's visuals. Chrome is the focusable border that the parent adds to its row
    /// and attaches the selection handlers to.
    /// </summary>
    private sealed class Segment
    {
        private readonly TextBlock _label;
        private bool _active;

        public Border Chrome { get; }

        /// <summary>
        /// When separator is true, the segment gets a 1 px right border. The constructor passes it
        /// for every segment but the last, so dividers appear only between segments.
        /// </summary>
        public Segment(AcSegmentItem item, int index, bool separator)
        {
            _label = new TextBlock
            {
                Text = item.Text,
                FontSize = 12.5,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                Transitions = new Transitions { Anim.Brush(TextBlock.ForegroundProperty) },
            };

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };

            if (item.Icon is not null)
            {
                var icon = new IconControl(item.Icon, 19, 1.7)
                {
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The icon's foreground is bound to the label's, so hover and active colour
                // changes, including the brush transition, reach both without extra code.
                icon.Bind(IconControl.ForegroundProperty, _label.GetObservable(TextBlock.ForegroundProperty));
                content.Children.Add(icon);
            }

            content.Children.Add(_label);

            Chrome = new Border
            {
                Padding = new Thickness(16, 0),
                Background = Palette.ClearBrush,
                BorderBrush = Palette.SurfaceHighBrush,
                BorderThickness = new Thickness(0, 0, separator ? 1 : 0, 0),
                Focusable = true,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = content,
                Transitions = new Transitions { Anim.Brush(Border.BackgroundProperty) },
            };

            Chrome.PointerEntered += (_, _) => UpdateLabel(true);
            Chrome.PointerExited += (_, _) => UpdateLabel(false);
        }

        public void SetActive(bool active)
        {
            _active = active;
            Chrome.Background = active ? Palette.GreenDarkBrush : Palette.ClearBrush;
            // Reads the live pointer state, so a segment that becomes inactive while under the
            // pointer keeps its bright label rather than dimming until the next pointer move.
            UpdateLabel(Chrome.IsPointerOver);
        }

        private void UpdateLabel(bool hovered)
        {
            // The label is bright when the segment is active or hovered, and dim otherwise. For
            // example, an inactive segment without the pointer gets Text2Brush.
            _label.Foreground = _active || hovered
                ? Palette.TextBrush
                : Palette.Text2Brush;
        }
    }

    private readonly List<Segment> _segments = [];
    private int _selectedIndex;

    public event EventHandler<int>? SelectionChanged;

    public AcSegmented(
        IReadOnlyList<AcSegmentItem> items,
        int selectedIndex = 0,
        Action<int>? onSelected = null,
        string? label = null)
    {
        // The index is stored without a range check. An out-of-range value leaves every segment
        // inactive after ApplyState.
        _selectedIndex = selectedIndex;

        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        if (label is not null)
        {
            var lead = AcText.Make(
                label,
                new TextStyleToken(
                    Size: 11,
                    Weight: FontWeight.Bold,
                    Foreground: Palette.Text2Brush,
                    LetterSpacing: 0.77,
                    Uppercase: true));
            lead.VerticalAlignment = VerticalAlignment.Center;

            panel.Children.Add(
                new Border
                {
                    Background = Palette.CarveBrush,
                    BorderBrush = Palette.SurfaceHighBrush,
                    BorderThickness = new Thickness(0, 0, 1, 0),
                    Padding = new Thickness(16, 0),
                    Child = lead,
                });
        }

        for (var i = 0; i < items.Count; i++)
        {
            var segment = new Segment(items[i], i, i < items.Count - 1);
            // Copies the loop variable so each handler captures its own index rather than the
            // single shared i, which would equal items.Count once the loop ends.
            var index = i;

            segment.Chrome.PointerPressed += (_, e) =>
            {
                Select(index, notify: true);
                e.Handled = true;
            };

            segment.Chrome.KeyDown += (_, e) =>
            {
                if (e.Key is Key.Enter or Key.Space)
                {
                    Select(index, notify: true);
                    e.Handled = true;
                }
            };

            _segments.Add(segment);
            panel.Children.Add(segment.Chrome);
        }

        Content = new Border
        {
            Height = Metrics.SegmentedHeight,
            BorderBrush = Palette.SurfaceHighBrush,
            BorderThickness = Metrics.Hairline,
            CornerRadius = Metrics.RadiusControl,
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = panel,
        };

        // The initial selection is painted before onSelected is hooked up, so constructing the
        // control never calls it.
        ApplyState();

        // onSelected is added as an ordinary SelectionChanged handler, so it follows the same
        // rule: it runs for user selection but not for writes to SelectedIndex.
        if (onSelected is not null)
            SelectionChanged += (_, i) => onSelected(i);
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set => Select(value, notify: false);
    }

    private void Select(int index, bool notify)
    {
        // Reselecting the current segment, or passing an out-of-range index, does nothing: no
        // repaint and no event. For example, with three items, Select(3) returns here.
        if (index == _selectedIndex || index < 0 || index >= _segments.Count)
            return;

        _selectedIndex = index;
        ApplyState();

        if (notify)
            SelectionChanged?.Invoke(this, index);
    }

    private void ApplyState()
    {
        for (var i = 0; i < _segments.Count; i++)
            _segments[i].SetActive(i == _selectedIndex);
    }
}
