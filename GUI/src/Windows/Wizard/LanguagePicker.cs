/*
 * A header button labelled with the active locale's short code opens a modal listing every
 * available locale, with the active one styled dark and checked. Choosing an entry closes the
 * modal; only a different locale is saved to the locale preferences, followed by a toast of the
 * restart hint, so the running UI keeps its current language.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GUI.Controls;
using GUI.Localization;
using GUI.Theme;

namespace GUI.Windows.Wizard;

/// <summary>Header button that opens a list of UI languages; the choice applies after a
/// restart.</summary>
public sealed class LanguagePicker : AcButton
{
    private static readonly TextStyleToken HintStyle = new(12, FontWeight.Normal, Palette.Text3Brush);
    private readonly IWizardHost _host;

    public LanguagePicker(IWizardHost host) : base(ShortCode(Catalogue.ActiveLocale), null, "ghost", "sm", Icons.Globe)
    {
        _host = host;
        Click += (_, _) => Open();
    }

    private void Open()
    {
        StackPanel content = new() { Spacing = 4 };
        content.Width = 300;
        foreach (string locale in Catalogue.AvailableLocales())
        {
            bool selected = locale == Catalogue.ActiveLocale;
            // Each button's lambda captures its own foreach variable, so it chooses that row's
            // locale.
            content.Children.Add(new AcButton(Catalogue.DisplayName(locale), () => Choose(locale), selected ? "dark" : "ghost",
                icon: selected ? Icons.Check : null)
            { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left });
        }
        TextBlock hint = AcText.Make(Strings.LanguageRestartHint, HintStyle);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(2, 12, 2, 0);
        content.Children.Add(hint);
        _host.ShowModal(content, Strings.LanguageTitle, dismissible: true);
    }

    private void Choose(string locale)
    {
        _host.CloseModal();
        // Re-picking the active locale only closes the modal: nothing is saved and no toast
        // appears.
        if (locale == Catalogue.ActiveLocale) return;
        LocalePrefs.Save(locale);
        _host.ShowToast(Strings.LanguageRestartHint);
    }

    private static string ShortCode(string locale)
    {
        // The pseudo-locale gets a fixed code instead of the "QPS" the dash rule below would give.
        if (locale == "qps-ploc") return "PSD";
        // Keeps the part before the first dash, uppercased: "pt-BR" gives "PT", and "en" with no
        // dash gives "EN".
        int dash = locale.IndexOf('-');
        return (dash < 0 ? locale : locale[..dash]).ToUpperInvariant();
    }
}
