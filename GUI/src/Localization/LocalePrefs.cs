using Core.Utils;

namespace GUI.Localization;

/// <summary>
/// Persistence for the user's locale choice in AppState.
/// </summary>
internal static class LocalePrefs
{
    /// <summary>
    /// Returns null when no choice is stored, which Init treats as "use the OS locale".
    /// </summary>
    public static string? Load() => AppState.Load().Locale;

    public static void Save(string? locale) => AppState.SaveLocale(locale);
}
