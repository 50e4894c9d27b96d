using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Simple;

namespace GUI;

/// <summary>
/// Avalonia application class. It applies a fixed name and the simple theme.
/// </summary>
public class App : Application
{
    public override void Initialize()
    {
        // Set the application name explicitly rather than deriving it from
        // the assembly name.
        Name = "Autocam";
        // SimpleTheme is the only style added here, so controls rely on it for their default look.
        Styles.Add(new SimpleTheme());
        // The palette is dark, so the base theme's own parts (tooltips, scroll bars) follow it.
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
    }
}
