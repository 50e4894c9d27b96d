/*
 * Shows a clickable header with a chevron above a clipped body whose Height animates between 0 and
 * the content's measured height. Toggling IsOpen, by pressing the header or from code, rotates the
 * chevron and calls Animate. Animate pins the current height, attaches a height transition and
 * sets the target. After the same 400 ms it removes the transition and, when the body is open,
 * returns the height to automatic so it follows the content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Animated collapse row - header with a chevron and a collapsible body.
/// The chevron rotates via its own transition and the body opens by animating a pixel height from ~0.
/// </summary>
public class AcCollapse : UserControl
{
    /// <summary>
    /// Shared by the height transition and the settle timer in Animate; changing it here keeps the
    /// two in step.
    /// </summary>
    private static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(400);
    private readonly Border _body;
    private readonly Control _inner;
    private readonly IconControl _chevron;
    private bool _isOpen;

    public AcCollapse(string headerText, Control content, bool initiallyOpen = false,
                      Control? headerTrailing = null)
    {
        _inner = content;

        var headerLabel = new TextBlock
        {
            Text = headerText, FontSize = 12.5, FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Text2Brush, VerticalAlignment = VerticalAlignment.Center,
            Transitions = [Anim.Brush(TextBlock.ForegroundProperty, Motion.Micro)],
        };

        _chevron = new IconControl(Icons.ChevronDown, 14, 2)
        {
            Foreground = Palette.Text2Brush, VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = TransformOperations.Identity, Transitions = [Anim.Transform()],
        };
        // Bound to the label's Foreground so that header hover recolours the chevron too.
        _chevron.Bind(IconControl.ForegroundProperty, headerLabel.GetObservable(TextBlock.ForegroundProperty));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Background = Brushes.Transparent,   // whole strip hit-testable
            Cursor = new Cursor(StandardCursorType.Hand),
            Children = { headerLabel, _chevron },
        };
        header.PointerEntered += (_, _) => headerLabel.Foreground = Palette.TextBrush;
        header.PointerExited  += (_, _) => headerLabel.Foreground = Palette.Text2Brush;
        header.PointerPressed += (_, e) => { IsOpen = !IsOpen; e.Handled = true; };

        Control headerContent = header;
        if (headerTrailing is not null)
        {
            headerTrailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(headerTrailing, 1);
            headerContent = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { header, headerTrailing },
            };
        }

        // Clipping plus a Height of 0 hides the content while closed, and during the animation it
        // reveals the content progressively.
        _body = new Border
        {
            ClipToBounds = true, Height = 0, Child = content,
        };

        Content = new StackPanel
        {
            Spacing = 12,
            Children = { headerContent, _body },
        };

        if (initiallyOpen)
        {
            // Construct-time open: snap to final state without animating.
            _isOpen = true;
            _body.Height = double.NaN;
            _chevron.RenderTransform = TransformOperations.Parse("rotate(180deg)");
        }
    }

    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Setting the current value does nothing, so no animation or timer starts.
            if (_isOpen == value) return;
            _isOpen = value;
            _chevron.RenderTransform = value
                ? TransformOperations.Parse("rotate(180deg)")
                : TransformOperations.Identity;
            Animate(value);
        }
    }

    private void Animate(bool open)
    {
        // Measure the natural height first so the transition has a concrete target.
        double target;
        if (open)
        {
            // Measures at the body's current width so that wrapped content gets its real height;
            // before the first layout that width is 0, so the measure is unbounded.
            _inner.Measure(new Size(_body.Bounds.Width > 0 ? _body.Bounds.Width : double.PositiveInfinity,
                                    double.PositiveInfinity));
            target = _inner.DesiredSize.Height;
        }
        else target = 0;

        // An open body has automatic (NaN) height, so its rendered height is written back as an
        // explicit start value for the transition; closing a body 120 high then animates from 120
        // to 0 and stays at 0.
        var from = double.IsNaN(_body.Height) ? _body.Bounds.Height : _body.Height;
        _body.Height = from;
        _body.Transitions = [Anim.Double(Layoutable.HeightProperty, Duration)];
        // Opening from 0 to a measured 120 animates over 400 ms, after which the timer hands the
        // height back to automatic.
        _body.Height = target;

        var expectOpen = open;
        DispatcherTimer.RunOnce(() =>
        {
            if (_isOpen != expectOpen) return;  // toggled again mid-flight; let that one settle
            _body.Transitions = null;           // snap so later state changes don't animate
            if (expectOpen) _body.Height = double.NaN;  // re-flow with content at full width
        }, Duration);
    }
}
