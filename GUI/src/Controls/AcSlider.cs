/*
 * Builds a horizontal slider: the knob sits at the value's share of the width, and a fill runs
 * from the left end of the track to the knob's center. Pointer drags, clicks and arrow keys go
 * through SetByUser, which snaps and clamps the value, places the knob and raises ValueChanged
 * only for a real change. Setting Value from code also snaps and places the knob, but only updates
 * the readout callback. Place runs again on every size change, because the knob's position depends
 * on the current width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Reactive;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Horizontal slider: a 5-px track with a green fill and a round 16-px knob. Drag, click and the
/// arrow keys move it; <see cref="ValueChanged"/> reports user moves only. Step 0 is continuous.
/// </summary>
public class AcSlider : UserControl
{
    /// <summary>
    /// The knob's center moves from Knob/2 to width - Knob/2, so the track and the fill are inset
    /// by half a knob.
    /// </summary>
    private const double Knob = 16;
    private readonly double _min, _max, _step;
    private readonly Border _fill;
    private readonly Border _knob;
    private double _value;
    /// <summary>Every change, from code or from the user (drives the row readout).</summary>
    private Action<double>? _shown;

    public event EventHandler<double>? ValueChanged;

    public AcSlider(double minimum, double maximum, double value, double step = 0)
    {
        _min = minimum;
        _max = maximum;
        _step = step;
        _fill = new Border
        {
            Height = 5, CornerRadius = new CornerRadius(3),
            Background = Palette.GreenButtonBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _knob = new Border
        {
            Width = Knob, Height = Knob, CornerRadius = new CornerRadius(Knob / 2),
            Background = Palette.TextBrush,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The half-knob margin lines the track's ends up with the knob's center at the minimum and
        // maximum.
        var track = new Border
        {
            Height = 5, CornerRadius = new CornerRadius(3),
            Background = Palette.SurfaceHighBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(Knob / 2, 0),
        };
        var chrome = new Border
        {
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Background = Palette.ClearBrush,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Panel { Children = { track, _fill, _knob } },
        };
        Content = chrome;
        Focusable = true;
        FocusRing.Attach(this, chrome);
        // The starting value is snapped and clamped like any later value.
        _value = Snap(value);

        // Each change of size places the knob and fill again, including the first layout pass.
        this.GetObservable(BoundsProperty).Subscribe(new AnonymousObserver<Rect>(_ => Place()));
        chrome.PointerPressed += (_, e) =>
        {
            // Pointer capture keeps the drag working when the pointer leaves the control.
            e.Pointer.Capture(chrome);
            MoveTo(e.GetPosition(chrome).X);
            e.Handled = true;
        };
        chrome.PointerMoved += (_, e) =>
        {
            // Moves only while the press holds the capture, so hovering alone does nothing.
            if (e.Pointer.Captured == chrome) MoveTo(e.GetPosition(chrome).X);
        };
        chrome.PointerReleased += (_, e) => e.Pointer.Capture(null);
        KeyDown += (_, e) =>
        {
            // Each key press moves one step, or 1% of the range when continuous: 0 to 1 moves by
            // 0.01.
            double delta = _step > 0 ? _step : (_max - _min) / 100;
            if (e.Key is Key.Left or Key.Down) SetByUser(_value - delta);
            else if (e.Key is Key.Right or Key.Up) SetByUser(_value + delta);
            else return;
            e.Handled = true;
        };
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsEnabledProperty) Opacity = IsEnabled ? 1 : 0.45;
        };
    }

    /// <summary>A set from code is silent.</summary>
    public double Value
    {
        get => _value;
        // Updates the readout but does not raise ValueChanged.
        set { _value = Snap(value); Place(); _shown?.Invoke(_value); }
    }

    /// <summary>Field label, the slider and a live tabular readout of the value.</summary>
    public static Control CreateRow(string label, AcSlider slider, Func<double, string> format)
    {
        var readout = AcText.MakeTabular(format(slider.Value), new TextStyleToken(13, Avalonia.Media.FontWeight.SemiBold, Palette.TextInputBrush));
        readout.VerticalAlignment = VerticalAlignment.Center;
        readout.MinWidth = 56;
        var title = AcText.Make(label, Typography.FieldLabel);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.MinWidth = 120;
        // One readout per slider; calling CreateRow again with the same slider redirects the
        // updates to the new row.
        slider._shown = v => readout.Text = format(v);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 16,
            Children = { title.Col(0), slider.Col(1), readout.Col(2) },
        };
    }

    private void MoveTo(double x)
    {
        // Example: at a width of 216 the run is 200, so a press at x = 108 gives (108 - 8) / 200 =
        // 0.5, which is mid-range.
        double run = Bounds.Width - Knob;
        // Before the first layout, the run is not positive and presses are ignored.
        if (run > 0) SetByUser(_min + Math.Clamp((x - Knob / 2) / run, 0, 1) * (_max - _min));
    }

    private void SetByUser(double value)
    {
        value = Snap(value);
        // No event is raised when the snapped value is unchanged, such as on small drags within a
        // step or keys pressed at an end.
        if (value == _value) return;
        Value = value;
        ValueChanged?.Invoke(this, value);
    }

    private double Snap(double value)
    {
        // Snapping is measured from the minimum: with min 1 and step 0.5, 2.3 becomes 1 +
        // round(2.6) * 0.5 = 2.5, and is then clamped to the range.
        if (_step > 0) value = _min + Math.Round((value - _min) / _step) * _step;
        return Math.Clamp(value, _min, _max);
    }

    private void Place()
    {
        double run = Math.Max(0, Bounds.Width - Knob);
        // When the range is empty or inverted, the knob is placed at the start.
        double x = _max > _min ? (_value - _min) / (_max - _min) * run : 0;
        _knob.Margin = new Thickness(x, 0, 0, 0);
        // The fill starts where the track starts and is x wide, so it ends at the knob's center.
        _fill.Margin = new Thickness(Knob / 2, 0, 0, 0);
        _fill.Width = x;
    }
}
