using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// A labelled 48-px text row: an optional field label above a carve row holding the input and any
/// trailing actions. Every change of <see cref="Text"/>, typed or set from code, raises both the
/// callback and <see cref="TextChanged"/>.
/// </summary>
public class AcTextField : UserControl
{
    private readonly TextBox _box;
    private readonly StackPanel _trailing;
    private readonly RowChrome _chrome;

    public event EventHandler<string>? TextChanged;

    public AcTextField(string? label = null, string? placeholder = null, Action<string>? onChanged = null,
        bool isPassword = false)
    {
        _box = new TextBox
        {
            PlaceholderText = placeholder,
            PlaceholderForeground = Palette.Text3Brush,
            FontFamily = Typography.Inter,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0),
            MinWidth = 160,
        };
        _box.Classes.Add("ac-input");
        if (isPassword) _box.PasswordChar = '•';
        // The property change, not TextBox.TextChanged (posted later), so callers see a set from
        // code synchronously.
        _box.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty) return;
            onChanged?.Invoke(Text);
            TextChanged?.Invoke(this, Text);
        };

        _trailing = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (isPassword) _trailing.Children.Add(BuildReveal());

        var row = Carve.CreateRow();
        row.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { _box.Col(0), _trailing.Col(1) },
        };
        _chrome = Carve.Wire(row, this, Palette.GreenDarkBrush);

        var stack = new StackPanel { Spacing = 8 };
        if (label is not null) stack.Children.Add(AcText.Make(label, Typography.FieldLabel));
        stack.Children.Add(row);
        Content = stack;
    }

    public string Text
    {
        get => _box.Text ?? string.Empty;
        set => _box.Text = value;
    }

    /// <summary>An attach-style button at the right end of the row.</summary>
    public void AddTrailingAction(string label, Action onClick) =>
        _trailing.Children.Add(new AcButton(label, onClick, "attach"));

    public void FocusInput() => _box.Focus();

    /// <summary>The "you changed this" cue: scroll the row into view and flash it.</summary>
    public void Flash()
    {
        this.BringIntoView();
        _chrome.Flash();
    }

    /// <summary>Eye / eye-off toggle for <see cref="TextBox.RevealPassword"/>.</summary>
    private Border BuildReveal()
    {
        var icon = new IconControl(Icons.Eye, 17, 1.8)
        {
            Foreground = Palette.Text3Brush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var toggle = new Border
        {
            Width = 34, Height = 34, CornerRadius = Metrics.RadiusSmall,
            Margin = new Thickness(0, 0, 7, 0),
            Background = Palette.ClearBrush,
            Cursor = new Cursor(StandardCursorType.Hand),
            Transitions = [Anim.Brush(Border.BackgroundProperty, Motion.Micro)],
            Child = icon,
        };
        ToolTip.SetTip(toggle, Strings.RevealPassword);
        toggle.PointerEntered += (_, _) => toggle.Background = Palette.SurfaceHighBrush;
        toggle.PointerExited += (_, _) => toggle.Background = Palette.ClearBrush;
        toggle.PointerPressed += (_, e) =>
        {
            _box.RevealPassword = !_box.RevealPassword;
            icon.Data = _box.RevealPassword ? Icons.EyeOff : Icons.Eye;
            e.Handled = true;
        };
        return toggle;
    }
}
