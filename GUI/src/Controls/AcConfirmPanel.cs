using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Confirm-in-place panel. The destructive step swaps this panel into the
/// actions slot instead of firing immediately; Cancel/confirm report the answer through the callback.
/// </summary>
public class AcConfirmPanel : StackPanel
{
    private static readonly TextStyleToken MessageStyle = new(
        Size: 13.5, Weight: FontWeight.Normal, Foreground: Palette.Text2Brush);

    public AcConfirmPanel(string message, string confirmLabel, string cancelLabel,
                          Action<bool> onAnswer)
    {
        Spacing = 16;
        var msg = AcText.Make(message, MessageStyle);
        msg.TextWrapping = TextWrapping.Wrap;
        Children.Add(msg);

        Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new AcButton(cancelLabel, () => onAnswer(false), variant: "dark"),
                new AcButton(confirmLabel, () => onAnswer(true), variant: "red"),
            },
        });
    }
}
