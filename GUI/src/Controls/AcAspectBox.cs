/*
 * Measures its single child at a fixed width-to-height ratio, 16:9 by default. Measure takes the
 * largest box of that ratio that fits the available space, or builds one from MinHeight when the
 * height is unbounded, then measures the child at exactly that size; changing Aspect re-runs
 * measure.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using GUI.Theme;

namespace GUI.Controls;

public sealed class AcAspectBox : Decorator
{
    public static readonly StyledProperty<double> AspectProperty =
        AvaloniaProperty.Register<AcAspectBox, double>(nameof(Aspect), 16.0 / 9.0);

    static AcAspectBox() => AffectsMeasure<AcAspectBox>(AspectProperty);

    public double Aspect { get => GetValue(AspectProperty); set => SetValue(AspectProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        // A zero, negative or NaN ratio falls back to 16:9.
        var aspect = Aspect > 0 ? Aspect : 16.0 / 9.0;
        double width, height;
        if (double.IsInfinity(availableSize.Height))
        {
            height = MinHeight;
            width  = height * aspect;
        }
        else
        {
            // Width-first fit: derive the height from the width, then bring the height back
            // if it overshot the available space.
            width  = double.IsInfinity(availableSize.Width) ? availableSize.Height * aspect : availableSize.Width;
            height = width / aspect;
            // Example at 16:9: 1600x600 first gives height 900, which is too tall, so the box
            // becomes 600 high by about 1066.7 wide.
            if (height > availableSize.Height)
            {
                height = availableSize.Height;
                width  = height * aspect;
            }
        }
        var size = new Size(width, height);
        Child?.Measure(size);
        return size;
    }
}
