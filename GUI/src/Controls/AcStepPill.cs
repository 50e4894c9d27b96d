/*
 * Builds a wizard step pill: a bordered chrome holding a badge (a number, or a check icon once the
 * step is Done) and a label, sized for the header or the footer. The State and Collapsed setters
 * route through ApplyState and ApplyCollapse, which restyle brushes, visibility, cursor,
 * focusability and padding. The brush transitions let these changes fade. Pointer and key handlers
 * raise Clicked, and hover tints the pill, only while the state is Done. The check's draw
 * animation plays only when the state changes into Done.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Wizard step pill with a number badge and a label, in header or footer size.
/// States upcoming/current/done; Done shows a check, is clickable and
/// keyboard-activatable (navigates back) and carries a focus ring.
/// </summary>
public class AcStepPill : UserControl
{
    /// <summary>
    /// Kept so ApplyCollapse can restore the size-specific padding after a collapse.
    /// </summary>
    private readonly StepPillSize _size;
    private readonly Border _chrome, _dot;
    private readonly TextBlock _number, _label;
    private readonly IconControl _check;
    private StepState _state;
    private bool _collapsed;

    /// <summary>Fires on activation of a Done pill (parent navigates back).</summary>
    public event EventHandler? Clicked;

    public AcStepPill(int number, string label, StepPillSize size = StepPillSize.Header,
        Action? onClicked = null)
    {
        _size = size;
        bool footer = size == StepPillSize.Footer;
        double badge = footer ? 18 : 21;

        _number = new TextBlock
        {
            Text = number.ToString(),
            FontSize = footer ? 10 : 11,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Starts hidden; ApplyState shows either the check or the number, never both.
        _check = new IconControl(Icons.Check, footer ? 10 : 12, 3)
        {
            Foreground = Palette.TextBrush, DrawLength = 21,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, IsVisible = false,
        };
        _dot = new Border
        {
            Width = badge, Height = badge,
            CornerRadius = new CornerRadius(footer ? 6 : 8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Panel { Children = { _number, _check } },
            Transitions = new Transitions
                { Anim.Brush(Border.BackgroundProperty) },
        };
        _label = new TextBlock
        {
            Text = label,
            FontSize = footer ? 12.5 : 13.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Transitions = new Transitions { Anim.Brush(TextBlock.ForegroundProperty) },
        };
        _chrome = new Border
        {
            Height = footer ? 34 : 40,
            Padding = footer ? new Thickness(8, 0, 12, 0) : new Thickness(10, 0, 16, 0),
            CornerRadius = footer ? Metrics.RadiusChip : Metrics.RadiusControl,
            BorderThickness = Metrics.Hairline,
            Background = Palette.ClearBrush,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 9,
                Children = { _dot, _label },
            },
            Transitions = new Transitions
            {
                Anim.Brush(Border.BackgroundProperty),
                Anim.Brush(Border.BorderBrushProperty),
            },
        };
        Content = _chrome;
        FocusRing.Attach(this, _chrome);

        // Styles the pill for the field's initial state without animating the check, since nothing
        // has changed yet.
        ApplyState(animateCheck: false);

        PointerEntered += (_, _) => ApplyHover(true);
        PointerExited += (_, _) => ApplyHover(false);
        // Presses on pills that are not Done are left unhandled, so they still reach parent
        // handlers.
        PointerPressed += (_, e) =>
        {
            if (_state == StepState.Done) { Clicked?.Invoke(this, EventArgs.Empty); e.Handled = true; }
        };
        KeyDown += (_, e) =>
        {
            // Key handling is reachable only when the pill can take focus, and only the Done state
            // sets Focusable.
            if (_state == StepState.Done && (e.Key is Key.Space or Key.Enter))
            { Clicked?.Invoke(this, EventArgs.Empty); e.Handled = true; }
        };
        // The optional callback becomes a Clicked subscriber, so it runs on both pointer and
        // keyboard activation.
        if (onClicked != null) Clicked += (_, _) => onClicked();
    }

    public StepState State
    {
        get => _state;
        set
        {
            // Skipping same-value sets keeps a repeated Done assignment from replaying the check
            // animation.
            if (_state == value) return;
            bool wasDone = _state == StepState.Done;
            _state = value;
            // Only a change from another state into Done animates, for example Current to Done.
            // Done to Upcoming does not.
            ApplyState(animateCheck: !wasDone && value == StepState.Done);
        }
    }

    /// <summary>Collapsed: label hidden unless the step is current.</summary>
    public bool Collapsed
    {
        get => _collapsed;
        set { if (_collapsed == value) return; _collapsed = value; ApplyCollapse(); }
    }

    private void ApplyState(bool animateCheck)
    {
        switch (_state)
        {
            case StepState.Upcoming:
                _chrome.BorderBrush = Palette.SurfaceHighBrush;
                _chrome.Background = Palette.ClearBrush;
                _label.Foreground = Palette.Text3Brush;
                _dot.Background = Palette.SurfaceHighBrush;
                _number.Foreground = Palette.Text2Brush;
                Cursor = Cursor.Default;
                Focusable = false;
                break;
            case StepState.Current:
                _chrome.BorderBrush = Palette.GreenBrush;
                _chrome.Background = Palette.GreenA25Brush;
                _label.Foreground = Palette.TextBrush;
                _dot.Background = Palette.GreenButtonBrush;
                _number.Foreground = Palette.TextBrush;
                Cursor = Cursor.Default;
                Focusable = false;
                break;
            // The number's foreground is left untouched here because the number is hidden in this
            // state.
            case StepState.Done:
                _chrome.BorderBrush = Palette.GreenDarkBrush;
                _chrome.Background = Palette.ClearBrush;
                _label.Foreground = Palette.Text2Brush;
                _dot.Background = Palette.GreenDarkBrush;
                Cursor = new Cursor(StandardCursorType.Hand);
                Focusable = true;
                break;
        }
        bool done = _state == StepState.Done;
        _number.IsVisible = !done;
        _check.IsVisible = done;
        if (done && animateCheck) AnimateCheck();
        else if (done) _check.DrawProgress = 1;
        // Collapse is re-applied because whether the label hides depends on the state.
        ApplyCollapse();
    }

    private void ApplyHover(bool hovered)
    {
        // Only Done reacts to hover. Leaving the pill restores exactly the Clear background and
        // Text2 label that ApplyState gives Done.
        if (_state != StepState.Done) return;
        _chrome.Background = hovered ? Palette.GreenDarkA10Brush : Palette.ClearBrush;
        _label.Foreground = hovered ? Palette.TextBrush : Palette.Text2Brush;
    }

    private void ApplyCollapse()
    {
        // The label stays visible in the Current state even when collapsed. A collapsed Upcoming
        // or Done pill shows only its badge, with symmetric 9-pixel side padding instead of 8/12
        // (footer) or 10/16 (header).
        bool hide = _collapsed && _state != StepState.Current;
        _label.IsVisible = !hide;
        bool footer = _size == StepPillSize.Footer;
        _chrome.Padding = hide ? new Thickness(9, 0)
            : footer ? new Thickness(8, 0, 12, 0)
            : new Thickness(10, 0, 16, 0);
    }

    private void AnimateCheck()
    {
        // Draws the check from 0 to 1 over 350 ms with the standard easing.
        var anim = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(350),
            Easing = Motion.EaseStandard,
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(IconControl.DrawProgressProperty, 0.0) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(IconControl.DrawProgressProperty, 1.0) } },
            },
        };
        // The local value of 1 is what remains after the animation, which runs from 0 to 1, has
        // finished.
        _check.DrawProgress = 1;
        // Not awaited, so the State setter returns while the check is still being drawn.
        anim.RunAsync(_check);
    }
}
