/*
 * Draws an on/off switch whose one `_checked` flag drives both the track colours and the knob
 * offset through `ApplyState`. The constructor seeds the flag from `isChecked` and paints it
 * without calling `onToggled`. Only a pointer press or the Space key go through `Flip`, which
 * inverts the flag, repaints and then reports the new value. The `IsChecked` setter repaints but
 * never reports, and a disabled switch is dimmed to 45% opacity.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Transformation;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// On/off switch: a 40×22 pill whose white knob slides right and whose track turns green when on.
/// Click or Space toggles and reports the new value; a set from code is silent.
/// </summary>
public class AcToggle : UserControl
{
    private readonly Border _track;
    private readonly Border _knob;
    private bool _checked;

    public AcToggle(bool isChecked = false, Action<bool>? onToggled = null)
    {
        _knob = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            Background = Palette.TextBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0),
            Transitions = [Anim.Transform(Motion.Micro)],
        };
        _track = new Border
        {
            Width = Metrics.ToggleWidth, Height = Metrics.ToggleHeight,
            CornerRadius = new CornerRadius(Metrics.ToggleHeight / 2),
            BorderThickness = Metrics.Hairline,
            Cursor = new Cursor(StandardCursorType.Hand),
            Transitions =
            [
                Anim.Brush(Border.BackgroundProperty, Motion.Micro),
                Anim.Brush(Border.BorderBrushProperty, Motion.Micro),
            ],
            Child = _knob,
        };
        Content = _track;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        Focusable = true;
        FocusRing.Attach(this, _track);

        // The starting state is painted without being reported, so `onToggled` only ever sees
        // flips made by the user.
        _checked = isChecked;
        ApplyState();

        // The flag is inverted and repainted before the callback, so the callback reads the
        // already updated `IsChecked`.
        void Flip()
        {
            _checked = !_checked;
            ApplyState();
            onToggled?.Invoke(_checked);
        }
        // Marking the press and the Space key as handled stops them from going on to other
        // handlers up the tree.
        PointerPressed += (_, e) => { Flip(); e.Handled = true; };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Space) { Flip(); e.Handled = true; }
        };
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsEnabledProperty) Opacity = IsEnabled ? 1 : 0.45;
        };
    }

    public bool IsChecked
    {
        get => _checked;
        // There is no change check, so setting the same value repaints again, and `onToggled` is
        // never called from here.
        set { _checked = value; ApplyState(); }
    }

    private void ApplyState()
    {
        _track.Background = _checked ? Palette.GreenButtonBrush : Palette.ToggleTrackBrush;
        _track.BorderBrush = _checked ? Palette.GreenButtonBrush : Palette.InputUncheckedBrush;
        // Track 40 minus knob 16 minus 2 × 2 margin minus the two hairlines leaves an 18-px run.
        _knob.RenderTransform = TransformOperations.Parse(_checked ? "translateX(18px)" : "translateX(0px)");
    }
}
