using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;

using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Radial progress gauge: <see cref="Progress"/> (0..1) is drawn as an
/// arc that runs clockwise from 12 o'clock over a full grey track.
/// <see cref="Progress"/> is animated with a 400 ms transition.
/// </summary>
public sealed class AcCountRing : Control
{
    /// <summary>
    /// Size is the fixed control width and height; Radius plus half of Thickness (19 + 2.5) fits
    /// inside half of Size (23).
    /// </summary>
    private const double Size = 46, Radius = 19, Thickness = 5;

    public static readonly StyledProperty<double> ProgressProperty =
        AvaloniaProperty.Register<AcCountRing, double>(nameof(Progress));

    /// <summary>
    /// Brush the filled arc draws with. The flasher drives it and it
    /// falls back to the steady green.
    /// </summary>
    public static readonly StyledProperty<IBrush> AccentProperty =
        AvaloniaProperty.Register<AcCountRing, IBrush>(
            nameof(Accent), Palette.GreenBrush);

    static AcCountRing()
        => AffectsRender<AcCountRing>(ProgressProperty, AccentProperty);

    private readonly Flasher _flasher;

    public AcCountRing()
    {
        Width = Size;
        Height = Size;
        // Setting Progress animates toward the target over 400 ms, so Render sees the in-between
        // values.
        Transitions = [new DoubleTransition
        {
            Property = ProgressProperty,
            Duration = TimeSpan.FromMilliseconds(400),
            Easing = Motion.EaseStandard,
        }];
        // A null brush from the flasher restores the steady green, so the accent never stays on a
        // flash colour.
        _flasher = new Flasher(brush => Accent = brush ?? Palette.GreenBrush);
    }

    public double Progress
    {
        get => GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    public IBrush Accent
    {
        get => GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    /// <summary>
    /// Brings the ring into view and starts the accent flash.
    /// </summary>
    public void Flash()
    {
        this.BringIntoView();
        _flasher.Start();
    }

    public override void Render(DrawingContext context)
    {
        var center = new Point(Size / 2, Size / 2);
        context.DrawEllipse(null, new Pen(Palette.InputUncheckedBrush, Thickness), center, Radius, Radius);

        double fraction = Math.Clamp(Progress, 0, 1);
        if (fraction <= 0) return;
        var pen = new Pen(Accent, Thickness, lineCap: PenLineCap.Round);
        // Above 0.999 the ring is drawn as a full ellipse, because an arc whose end equals its
        // start would draw nothing.
        if (fraction >= 0.999)
        {
            context.DrawEllipse(null, pen, center, Radius, Radius);
            return;
        }
        // Worked example: at Progress 0.25 the sweep is π/2, so the end point is (23+19, 23),
        // which is 3 o'clock.
        double sweep = fraction * 2 * Math.PI;  // clockwise from 12 o'clock.
        var start = new Point(center.X, center.Y - Radius);
        var end = new Point(center.X + Radius * Math.Sin(sweep),
            center.Y - Radius * Math.Cos(sweep));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(start, isFilled: false);
            // The large-arc flag has to be set past the half; without it, 0.75 would draw the
            // short 90° arc the other way round.
            ctx.ArcTo(end, new Size(Radius, Radius), 0, fraction > 0.5,
                SweepDirection.Clockwise);
            ctx.EndFigure(false);
        }
        context.DrawGeometry(null, pen, geo);
    }
}
