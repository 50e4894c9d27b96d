/*
 * Builds a bitrate row in which an Auto chip, minus and plus steppers of 0.5 and a text field all
 * edit one clamped megabit value and an auto/manual flag. User actions (pressing the chip, typing
 * a number, stepping) update that state and then invoke the optional callback, while SetAuto and
 * SetManual set it from code without invoking it. ApplyState rewrites the field text and chip
 * colours from the state, and it records the text it wrote so the field's change handler can tell
 * its own write-back from user typing.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Bitrate control row - auto/manual model:
/// "Auto" chip toggles back to auto mode; a numeric field (1-50 Mbps, 0.5 Mbps step
/// buttons) sets a manual override. The wrapping page owns persistence - this row only holds UI
/// state; user changes are reported through the <c>Action</c> callback so the
/// caller decides when to persist.
/// </summary>
public sealed class AcBitrateRow : UserControl
{
    public const double MinMegabits = 1;
    public const double MaxMegabits = 50;
    private const double StepMegabits = 0.5;

    /// <summary>
    /// Optional; when it is null, user changes still update the row but are reported to nobody.
    /// </summary>
    private readonly Action? _onChanged;
    private readonly Border _autoChip;
    private readonly TextBlock _autoText;
    private readonly TextBox _value;

    private bool _isAuto = true;
    private double _megabits = 8;
    /// <summary>
    /// Always the one-decimal form of Megabits as of the last ApplyState call, for example "8.0".
    /// </summary>
    private string _pushedText = string.Empty;   // guards `_value.Text` writes against TextChanged

    public AcBitrateRow(Action? onChanged = null)
    {
        _onChanged = onChanged;

        _autoText = AcText.Make(Strings.BitrateAutoChip, new TextStyleToken(
            Size: 11, Weight: FontWeight.Bold, Foreground: Palette.TextBrush, LetterSpacing: 0.4));
        _autoText.VerticalAlignment = VerticalAlignment.Center;
        _autoText.Transitions = [Anim.Brush(TextBlock.ForegroundProperty, Motion.Micro)];

        _autoChip = new Border
        {
            CornerRadius = Metrics.RadiusSmall,
            Padding      = new Thickness(9, 5),
            Margin       = new Thickness(8, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor       = new Cursor(StandardCursorType.Hand),
            Child        = _autoText,
            Transitions  = [Anim.Brush(Border.BackgroundProperty, Motion.Micro)],
        };
        // Hover tints the chip only in manual mode, so the green auto fill is never overwritten.
        _autoChip.PointerEntered += (_, _) =>
        {
            if (!_isAuto) _autoChip.Background = Palette.InputBgBrush;
        };
        _autoChip.PointerExited += (_, _) =>
        {
            if (!_isAuto) _autoChip.Background = Palette.SurfaceHighBrush;
        };
        _autoChip.PointerPressed += (_, e) =>
        {
            // Marked handled so the press stops bubbling to the chip's ancestors.
            e.Handled = true;
            if (_isAuto) return;   // already auto; nothing to revert to
            _isAuto = true;
            ApplyState();
            _onChanged?.Invoke();
        };

        _value = new TextBox
        {
            Width           = 54,
            Background      = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding         = new Thickness(0),
            FontSize        = 13.5,
            FontFamily      = Typography.Inter,
            FontFeatures    = Typography.TabularNumbers,
            Foreground      = Palette.TextInputBrush,
            TextAlignment   = TextAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _value.TextChanged += (_, _) =>
        {
            // Typing text identical to the last written value is also treated as a write-back, so
            // it does not switch to manual.
            if (_value.Text == _pushedText) return;   // our own write-back
            // Unparsable or partial text such as "" or "abc" leaves the state untouched; parsing
            // uses the invariant culture, so "12.5" parses but "12,5" does not.
            if (!double.TryParse(_value.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mb)) return;
            // Out-of-range input is clamped in the state, but the field keeps the typed text until
            // focus leaves: typing "80" stores 50, and LostFocus then shows "50.0"; "12.34" is
            // stored as typed and shown as "12.3".
            _megabits = Math.Clamp(mb, MinMegabits, MaxMegabits);
            _isAuto   = false;
            SyncAutoChip();
            _onChanged?.Invoke();
        };
        _value.LostFocus += (_, _) => ApplyState();   // normalise the typed text on commit

        var unit = AcText.Make(Strings.BitrateUnit, new TextStyleToken(
            Size: 11.5, Weight: FontWeight.Normal, Foreground: Palette.Text3Brush));
        unit.VerticalAlignment = VerticalAlignment.Center;
        unit.Margin = new Thickness(2, 0, 6, 0);

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _autoChip,
                MakeStepper("-", -StepMegabits),
                _value,
                unit,
                MakeStepper("+", StepMegabits),
            },
        };

        var row = Carve.CreateRow();
        row.Child = panel;
        Carve.Wire(row, this, Palette.GreenDarkBrush);
        Content = row;

        // Writes the initial text "8.0" and the auto chip colours before the row is shown.
        ApplyState();
    }

    public bool IsAuto => _isAuto;
    /// <summary>
    /// Clamped again on read, so callers always get a value from 1 to 50.
    /// </summary>
    public double Megabits => Math.Clamp(_megabits, MinMegabits, MaxMegabits);

    /// <summary>Drive the row from the engine readout in auto mode - switches to auto and
    /// shows the given value.</summary>
    public void SetAuto(double autoMegabits)
    {
        // Unlike a chip press, this does not invoke the callback.
        _isAuto   = true;
        _megabits = Math.Clamp(autoMegabits, MinMegabits, MaxMegabits);
        ApplyState();
    }

    public void SetManual(double megabits)
    {
        // Also silent: the callback is not invoked.
        _isAuto   = false;
        _megabits = Math.Clamp(megabits, MinMegabits, MaxMegabits);
        ApplyState();
    }

    private Control MakeStepper(string glyph, double delta)
    {
        var label = AcText.Make(glyph, new TextStyleToken(
            Size: 15, Weight: FontWeight.SemiBold, Foreground: Palette.Text2Brush));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment   = VerticalAlignment.Center;

        var button = new Border
        {
            Width           = 26,
            Height          = 26,
            CornerRadius    = Metrics.RadiusSmall,
            Background      = Palette.ClearBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor          = new Cursor(StandardCursorType.Hand),
            Child           = label,
            Transitions     = [Anim.Brush(Border.BackgroundProperty, Motion.Micro)],
        };
        button.PointerEntered += (_, _) => button.Background = Palette.SurfaceHighBrush;
        button.PointerExited  += (_, _) => button.Background = Palette.ClearBrush;
        button.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            // Steps from the displayed value, so stepping out of auto starts from the auto
            // readout; 1.0 minus 0.5 clamps back to 1.0, and 49.8 plus 0.5 clamps to 50.
            _megabits = Math.Clamp(Megabits + delta, MinMegabits, MaxMegabits);
            _isAuto   = false;
            ApplyState();
            _onChanged?.Invoke();
        };
        return button;
    }

    private void ApplyState()
    {
        // Set before Text so that the TextChanged handler fired by the next line sees a match and
        // returns.
        _pushedText = Megabits.ToString("0.0", CultureInfo.InvariantCulture);
        _value.Text = _pushedText;
        SyncAutoChip();
    }

    private void SyncAutoChip()
    {
        // green pill + main text when in auto; quiet pill + subtle text when manual.
        _autoChip.Background = _isAuto ? Palette.GreenButtonBrush : Palette.SurfaceHighBrush;
        _autoText.Foreground = _isAuto ? Palette.TextBrush        : Palette.Text3Brush;
    }
}
