/*
 * Animation durations, cubic-Bezier easing curves and factories for brush transitions;
 * HoverBackground wraps HoverBrush so a control fades its Background over Micro using
 * EaseStandard.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls.Primitives;

namespace GUI.Theme;

/// <summary>Animation durations and easing curves used across the UI.</summary>
public static class Motion
{
    public static readonly TimeSpan Standard = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan StepSlide = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan Micro = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan Popover = TimeSpan.FromMilliseconds(180);
    public static readonly TimeSpan FlashHop = TimeSpan.FromMilliseconds(180);

    public static readonly Easing EaseStandard = new SplineEasing(0.45, 0, 0.25, 1);
    /// <summary>
    /// The second control point's y of 1.56 exceeds 1, so the curve overshoots its end value before
    /// settling back.
    /// </summary>
    public static readonly Easing EaseSpring = new SplineEasing(0.34, 1.56, 0.64, 1);

    public static BrushTransition HoverBrush(AvaloniaProperty property) =>
        new()
        {
            Property = property,
            Duration = Micro,
            Easing = EaseStandard
        };

    /// <summary>
    /// Builds a new Transitions collection on each call rather than handing out one shared
    /// instance.
    /// </summary>
    public static Transitions HoverBackground()
    {
        Transitions transitions = [];
        transitions.Add(HoverBrush(TemplatedControl.BackgroundProperty));
        return transitions;
    }
}
