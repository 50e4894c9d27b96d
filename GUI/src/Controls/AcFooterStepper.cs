/*
 * Lays out the step pills in one centered horizontal row with a 16-px connector between
 * neighbours. Every change to the current step or the done set calls ApplyStates, which gives each
 * pill exactly one of Current, Done or Upcoming. During measure, the control compares the row's
 * natural expanded width with the available width, and collapses or expands all pills as a group.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// The footer's step strip: one footer-size <see cref="AcStepPill"/> per step joined by hairline
/// connectors. When the width is too small for the expanded pills, non-current pills collapse to
/// their badges.
/// </summary>
public class AcFooterStepper : UserControl
{
    private readonly List<AcStepPill> _pills = [];
    private readonly StackPanel _row;
    private HashSet<int> _done = [];
    private int _current;
    private bool _collapsed;
    /// <summary>Natural width with every label shown, taken while expanded.</summary>
    private double _expandedWidth;

    public AcFooterStepper(IReadOnlyList<string> titles, Action<int>? onStepClicked = null)
    {
        var row = _row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // A connector goes before every pill except the first, so n steps get n-1 connectors.
        for (int i = 0; i < titles.Count; i++)
        {
            // Copied so that each click callback reports its own index, not the loop's final
            // value.
            int index = i;
            if (i > 0)
                row.Children.Add(new Border
                {
                    Width = 16, Height = 1,
                    Background = Palette.SurfaceHighBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                });
            // Badges are numbered from 1, while the click callback receives the 0-based index.
            var pill = new AcStepPill(i + 1, titles[i], StepPillSize.Footer, () => onStepClicked?.Invoke(index));
            _pills.Add(pill);
            row.Children.Add(pill);
        }
        Content = row;
        ApplyStates();
    }

    /// <summary>0-based; clamped to the steps.</summary>
    public int CurrentStep
    {
        get => _current;
        // Math.Max keeps the range valid when there are no pills, so the step becomes 0. With 5
        // steps, setting 7 gives 4 and setting -2 gives 0.
        set { _current = Math.Clamp(value, 0, Math.Max(0, _pills.Count - 1)); ApplyStates(); }
    }

    public void SetDoneSteps(IEnumerable<int> done)
    {
        // The steps are copied into a new set, so later changes to the caller's collection have no
        // effect.
        _done = [.. done];
        ApplyStates();
    }

    private void ApplyStates()
    {
        // The current step wins over done, so a current step that is also in the done set shows as
        // Current.
        for (int i = 0; i < _pills.Count; i++)
            _pills[i].State = i == _current ? StepState.Current
                : _done.Contains(i) ? StepState.Done : StepState.Upcoming;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Measured only while expanded, because collapsed pills would report a smaller width. The
        // stored width then decides when to expand again: at 640 wide, the pills collapse when 500
        // is available and expand again once at least 640 is.
        if (!_collapsed)
        {
            // Infinite space gives the natural width with every label shown.
            _row.Measure(Size.Infinity);
            _expandedWidth = _row.DesiredSize.Width;
        }
        bool collapse = _expandedWidth > availableSize.Width;
        if (collapse != _collapsed)
        {
            _collapsed = collapse;
            foreach (var pill in _pills) pill.Collapsed = collapse;
        }
        // The base measures the row again under the real constraint, after the collapsed state has
        // been set.
        return base.MeasureOverride(availableSize);
    }
}
