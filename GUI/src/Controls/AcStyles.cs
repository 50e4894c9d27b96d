/*
 * Builds an Avalonia style set in code: a Button control theme whose template is a named Border
 * wrapping a ContentPresenter, plus selector styles for button colour variants, sizes and states,
 * and for TextBox controls with the "ac-input" class. The constructor registers the theme in
 * Resources, then adds the button styles, then the input styles. The order of Add calls matters,
 * because a later matching style overrides an earlier one that sets the same property. Colours,
 * sizes and shadows come from Palette, Metrics and Shadows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GUI.Theme;

namespace GUI.Controls;

/// <summary>
/// Shared control templates and styles, built in code to match the
/// mockup's button and text-input appearance.
/// </summary>
public sealed class AcStyles : Styles
{
    /// <summary>
    /// Shared instance, created when the type is first initialised; the constructor stays public,
    /// so each new AcStyles() builds a separate copy of every theme and style.
    /// </summary>
    public static AcStyles Instance { get; } = new();
    public AcStyles()
    {
        // Keying the resource by typeof(Button) lets Buttons in scope of these styles find this
        // ControlTheme as their default theme through resource lookup, replacing the desktop
        // theme's button template.
        Resources[typeof(Button)] = BuildButtonTheme();

        AddButtonStyles();
        AddInputStyles();
    }

    /// <summary>
    /// The template delegate runs once for each templated Button and builds a fresh Border and
    /// presenter for it; parent is that Button and scope is its template name scope.
    /// </summary>
    private static ControlTheme BuildButtonTheme()
    {
        // Button control theme.
        return new ControlTheme(typeof(Button))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>((parent, scope) =>
                {
                    // Registering the presenter in the name scope under PART_ContentPresenter lets
                    // it be looked up by that name; content is always centred both ways inside the
                    // chrome.
                    var presenter = new ContentPresenter
                    {
                        Name = "PART_ContentPresenter",
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        VerticalContentAlignment = VerticalAlignment.Center,
                    }.RegisterInNameScope(scope);
                    // Binding to the Button's observables, rather than copying values once, makes
                    // later changes to Content, ContentTemplate or Padding reach the presenter.
                    presenter.Bind(
                        ContentPresenter.ContentProperty,
                        parent.GetObservable(Button.ContentProperty));
                    presenter.Bind(
                        ContentPresenter.ContentTemplateProperty,
                        parent.GetObservable(Button.ContentTemplateProperty));
                    presenter.Bind(
                        ContentPresenter.PaddingProperty,
                        parent.GetObservable(TemplatedControl.PaddingProperty));

                    // This Border is the template root, and the only Border in the template, so
                    // the green shadow style's Template().OfType<Border>() selector lands here.
                    var chrome = new Border
                    {
                        Name = "PART_Chrome",
                        Child = presenter,
                    }.RegisterInNameScope(scope);
                    // These four bindings carry the values set by the Button styles below onto the
                    // visible Border; without them, Background, BorderBrush, BorderThickness and
                    // CornerRadius setters would change nothing on screen.
                    chrome.Bind(
                        Border.BackgroundProperty,
                        parent.GetObservable(TemplatedControl.BackgroundProperty));
                    chrome.Bind(
                        Border.BorderBrushProperty,
                        parent.GetObservable(TemplatedControl.BorderBrushProperty));
                    chrome.Bind(
                        Border.BorderThicknessProperty,
                        parent.GetObservable(TemplatedControl.BorderThicknessProperty));
                    chrome.Bind(
                        Border.CornerRadiusProperty,
                        parent.GetObservable(TemplatedControl.CornerRadiusProperty));

                    return chrome;
                })),
            }
        };
    }

    private void AddButtonStyles()
    {
        // Base look for every Button; variant and size classes added later override only the
        // properties they name. Padding Thickness(20, 0) gives 20 left and right and 0 top and
        // bottom, so text stays vertically centred in the fixed height.
        var baseStyle = new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, Metrics.ButtonHeight),
                new Setter(TemplatedControl.CornerRadiusProperty, Metrics.RadiusControl),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 13.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.BackgroundProperty, Palette.ClearBrush),
                new Setter(TemplatedControl.ForegroundProperty, Palette.Text2Brush),
                new Setter(TemplatedControl.BorderThicknessProperty, Metrics.Hairline),
                new Setter(TemplatedControl.BorderBrushProperty, Palette.ClearBrush),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        };

        Add(baseStyle);

        // A button with class "green" keeps the base height, padding and font, and swaps
        // background and foreground.
        var green = new Style(x => x.OfType<Button>().Class("green"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Palette.GreenButtonBrush),
                new Setter(TemplatedControl.ForegroundProperty, Palette.TextBrush),
            }
        };
        Add(green);

        // Added after the plain green style, so on pointer-over only the background changes to
        // GreenDarkBrush, while the foreground stays TextBrush.
        var greenHover = new Style(x => x.OfType<Button>().Class("green").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Palette.GreenDarkBrush),
            }
        };
        Add(greenHover);

        // Template() reaches into the button's template, so the box shadow is set on the
        // PART_Chrome Border rather than on the Button.
        var gShadow = new Style(x =>
                x.OfType<Button>().Class("green").Template().OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BoxShadowProperty, Shadows.Button),
            }
        };
        Add(gShadow);

        // Ghost keeps the base clear background and adds a visible border; its hover style fills
        // the background and brightens text and border.
        var ghost = new Style(x => x.OfType<Button>().Class("ghost"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Palette.SurfaceHighBrush),
                new Setter(TemplatedControl.ForegroundProperty, Palette.Text2Brush),
            }
        };
        Add(ghost);

        var ghostHover = new Style(x => x.OfType<Button>().Class("ghost").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Palette.SurfaceBrush),
                new Setter(TemplatedControl.ForegroundProperty, Palette.TextBrush),
                new Setter(TemplatedControl.BorderBrushProperty, Palette.Text3Brush),
            }
        };
        Add(ghostHover);

        var dark = new Style(x => x.OfType<Button>().Class("dark"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Palette.SurfaceHighBrush),
                new Setter(TemplatedControl.ForegroundProperty, Palette.Text2Brush),
            }
        };
        Add(dark);

        var darkHover = new Style(x => x.OfType<Button>().Class("dark").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Palette.InputBgBrush),
                new Setter(TemplatedControl.ForegroundProperty, Palette.TextBrush),
            }
        };
        Add(darkHover);

        // Red and amber set only border and text colour, so at rest the background stays the base
        // ClearBrush, and hover adds the translucent tint.
        var red = new Style(x => x.OfType<Button>().Class("red"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Palette.RedBrush),
                new Setter(TemplatedControl.ForegroundProperty, Palette.RedBrush),
            }
        };
        Add(red);

        var redHover = new Style(x => x.OfType<Button>().Class("red").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Palette.RedA12Brush),
            }
        };
        Add(redHover);

        var amber = new Style(x => x.OfType<Button>().Class("amber"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, Palette.AmberBrush),
                new Setter(TemplatedControl.ForegroundProperty, Palette.AmberBrush),
            }
        };
        Add(amber);

        var amberHover = new Style(x => x.OfType<Button>().Class("amber").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Palette.AmberA12Brush),
            }
        };
        Add(amberHover);

        // Attach button
        var attach = new Style(x => x.OfType<Button>().Class("attach"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(3)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(24, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, Metrics.RadiusChip),
                new Setter(TemplatedControl.BackgroundProperty, Palette.Text3Brush),
                new Setter(TemplatedControl.ForegroundProperty, Palette.CarveBrush),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
            }
        };
        Add(attach);

        var attachHover = new Style(x => x.OfType<Button>().Class("attach").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Palette.TextInputBrush),
            }
        };
        Add(attachHover);

        // Size modifiers
        var sm = new Style(x => x.OfType<Button>().Class("sm"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, Metrics.ButtonHeightSmall),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(TemplatedControl.CornerRadiusProperty, Metrics.RadiusSmall),
            }
        };
        Add(sm);

        var xl = new Style(x => x.OfType<Button>().Class("xl"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, Metrics.ButtonHeightLarge),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(26, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
            }
        };
        Add(xl);

        // Interactive states
        var pressed = new Style(x => x.OfType<Button>().Class(":pressed"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.9),
            }
        };
        Add(pressed);

        // Added last, so when both states match, 0.45 overrides the 0.9 pressed value.
        var disabled = new Style(x => x.OfType<Button>().Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.45),
            }
        };
        Add(disabled);
    }

    /// <summary>
    /// Styles only TextBoxes that opt in with the "ac-input" class; their background, border,
    /// padding, minimum height and focus adorner are cleared so the surrounding layout supplies the
    /// visible field.
    /// </summary>
    private void AddInputStyles()
    {
        // Strip inherited TextBox chrome.
        var textBoxBase = new Style(x => x.OfType<TextBox>().Class("ac-input"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.ForegroundProperty, Palette.TextInputBrush),
                new Setter(TemplatedControl.FontSizeProperty, 13.5),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinHeightProperty, 0.0),
                new Setter(Control.FocusAdornerProperty, null),
            }
        };
        Add(textBoxBase);

        // Kill desktop theme hover / focus accent fills on the inner border.
        foreach (var state in new[] { "", ":pointerover", ":focus", ":disabled" })
        {
            // The selector lambda captures s.
            var s = state;
            var style = new Style(x =>
            {
                Selector sel = x.OfType<TextBox>().Class("ac-input");
                // The empty entry adds no pseudo-class, giving the plain ac-input selector;
                // ":focus", for example, yields TextBox.ac-input:focus with the template Border
                // step appended.
                if (s.Length > 0) sel = sel.Class(s);
                // Matches every Border inside the TextBox template, whichever theme supplied it,
                // not just a named part.
                return sel.Template().OfType<Border>();
            })
            {
                // Every state gets the same transparent background and border brush, so hover,
                // focus and disabled show no accent fill.
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                }
            };
            Add(style);
        }
    }
}
