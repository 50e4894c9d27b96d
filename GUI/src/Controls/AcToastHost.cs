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
/// Toast layer: stacks short messages at the bottom centre, above the footer. Toasts fade out
/// after a few seconds unless long-lived, which stay until clicked or closed. The host has no
/// background, so the page behind stays usable. Call on the UI thread.
/// </summary>
public class AcToastHost : Panel
{
    private const int MaxToasts = 4;
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(4.5);
    private static readonly TransformOperations Hidden = TransformOperations.Parse("translateY(12px)");

    private readonly StackPanel _stack = new()
    {
        Spacing = 10,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom,
        // Clears the 84-px footer.
        Margin = new Thickness(0, 0, 0, 100),
    };

    public AcToastHost() => Children.Add(_stack);

    public void Show(string message, Color? accent = null, bool longLived = false)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        if (accent is { } color)
            grid.Children.Add(new Border
            {
                Width = 3, CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(color),
            }.Col(0));
        grid.Children.Add(new TextBlock
        {
            Text = message, FontSize = 13, Foreground = Palette.TextBrush,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 520,
            VerticalAlignment = VerticalAlignment.Center,
        }.Col(1));
        if (longLived)
            grid.Children.Add(new IconControl(Icons.X, 12, 2)
            {
                Foreground = Palette.Text3Brush,
                VerticalAlignment = VerticalAlignment.Center,
            }.Col(2));

        var toast = new Border
        {
            Background = Palette.BgHeaderBrush,
            BorderBrush = Palette.SurfaceHighBrush,
            BorderThickness = Metrics.Hairline,
            CornerRadius = Metrics.RadiusControl,
            BoxShadow = Shadows.Toast,
            Padding = new Thickness(14, 12),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Opacity = 0,
            RenderTransform = Hidden,
            Transitions = [Anim.Double(OpacityProperty), Anim.Transform(Motion.Standard, Motion.EaseSpring)],
            Child = grid,
        };
        toast.PointerPressed += (_, e) => { Dismiss(toast); e.Handled = true; };
        _stack.Children.Add(toast);
        // The oldest toasts go first once the stack is full.
        while (_stack.Children.Count > MaxToasts)
            _stack.Children.RemoveAt(0);

        // Posted, so the toast renders once hidden and the fade-in plays.
        Dispatcher.UIThread.Post(() =>
        {
            toast.Opacity = 1;
            toast.RenderTransform = TransformOperations.Identity;
        });
        if (!longLived)
            DispatcherTimer.RunOnce(() => Dismiss(toast), Lifetime);
    }

    private void Dismiss(Border toast)
    {
        if (!_stack.Children.Contains(toast)) return;
        toast.Opacity = 0;
        toast.RenderTransform = Hidden;
        DispatcherTimer.RunOnce(() => _stack.Children.Remove(toast), Motion.Standard);
    }
}
