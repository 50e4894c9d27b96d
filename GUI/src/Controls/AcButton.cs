/*
 * Builds a Button that takes its look from the theme's Button styles, chosen by a variant class
 * and an optional size class, with an optional path icon placed before or after the text. Brush
 * changes animate and the label follows the button's Foreground. After the template is applied, a
 * focus ring is attached to its PART_Chrome border when the template has one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Button - styled <c>Button</c> family. <paramref name="variant"/> picks the
/// class (<c>green</c>/<c>ghost</c>/<c>dark</c>/<c>darkRed</c>/<c>red</c>/<c>canary</c>/<c>power</c>);
/// <paramref name="size"/> adds a size class. Icons are path geometries, not font glyphs.
/// </summary>
public class AcButton : Button
{
    private readonly TextBlock _label;
    private readonly IconControl? _icon;

    /// <summary>
    /// Reuses Button's style key so that theme styles written for Button apply to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public AcButton(string text, Action? onClick = null, string variant = "green",
                    string? size = null, Geometry? icon = null, bool iconTrailing = false)
    {
        Classes.Add(variant);
        if (size is not null) Classes.Add(size);
        Transitions = [
            Anim.Brush(BackgroundProperty),
            Anim.Brush(ForegroundProperty),
            Anim.Brush(BorderBrushProperty),
        ];

        _label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        // Bound so that style and transition changes to the button's Foreground also recolour the
        // label.
        _label.Bind(TextBlock.ForegroundProperty, this.GetObservable(ForegroundProperty));

        if (icon is null)
        {
            Content = _label;
        }
        else
        {
            _icon = new IconControl(icon, 15, 2) { VerticalAlignment = VerticalAlignment.Center };
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Null or empty text gives an icon-only button.
            var hasLabel = !string.IsNullOrEmpty(text);
            if (iconTrailing)
            {
                if (hasLabel) panel.Children.Add(_label);
                panel.Children.Add(_icon);
            }
            else
            {
                panel.Children.Add(_icon);
                if (hasLabel) panel.Children.Add(_label);
            }
            Content = panel;
        }

        if (onClick is not null) Click += (_, _) => onClick();
    }

    public string Text
    {
        get => _label.Text ?? string.Empty;
        set => _label.Text = value;
    }

    public void AddTrailing(Control child)
    {
        // A label-only button has the bare TextBlock as Content, so Content is cleared first to
        // detach the label before it joins the new panel, because a control can have only one
        // parent.
        if (Content is not StackPanel panel)
        {
            Content = null;
            panel = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            panel.Children.Add(_label);
            Content = panel;
        }
        panel.Children.Add(child);
    }

    /// <summary>
    /// Write-only, and ignored on buttons built without an icon.
    /// </summary>
    public Geometry? Icon { set { if (_icon is not null) _icon.Data = value; } }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        var chrome = e.NameScope.Find<Border>("PART_Chrome");
        if (chrome is not null) FocusRing.Attach(this, chrome);
    }
}
