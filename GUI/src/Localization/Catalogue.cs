using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Core.Utils.Logging;

namespace GUI.Localization;

/// <summary>
/// Runtime translation catalogue for the desktop UI.
///
/// Localization model: the English string IS the message id, exactly as in any
/// gettext workflow. Call sites keep passing their own English, whole-sentence
/// strings straight to MessageBox, ToastService and status messages — nothing
/// extracts them ahead of time. <see cref="Get(string,string)"/> looks the
/// English up as the key and falls back to that same English when a locale has
/// no entry for it, so an untranslated locale degrades to English and a new
/// English string still displays.
///
/// <para>Overlay routing is per-feature: a string localises only when the
/// overlay has a non-empty value for it.</para>
/// </summary>
public static class Catalogue
{
    public const string DefaultLocale = "en-GB";

    /// <summary>No-translation baseline: every string renders as <c>[[English]]</c>.</summary>
    public const string PseudoLocale = "qps-ploc";

    // Order matters for the picker: en-GB first, then the eight European languages.
    private static readonly string[] Supported =
    {
        "en-GB", "de-DE", "hr-HR", "it-IT", "es-ES", "fr-FR", "pl-PL", "pt-PT", "el-GR",
        // Second tranche, including the non-Latin scripts.
        "bg-BG", "ru-RU", "hu-HU", "zh-Hans", "ar", "ro-RO", "he-IL"
    };

    private static Dictionary<string, string> _overlay = new();
    private static bool _pseudo;
    private static string _locale = DefaultLocale;

    /// <summary>The locale passed to <see cref="Init"/> after system-locale resolution.</summary>
    public static string ActiveLocale => _locale;

    /// <summary>
    /// English plus every supported locale whose overlay ships on disk, for the
    /// language picker to enumerate. qps-ploc is excluded: it is a finder, not a
    /// language a user picks.
    /// </summary>
    public static IReadOnlyList<string> AvailableLocales()
    {
        var available = new List<string> { DefaultLocale };
        foreach (string tag in Supported)
        {
            // The default locale is already first in the list, so it is skipped here to avoid a
            // duplicate entry.
            if (tag != DefaultLocale && File.Exists(OverlayPath(tag)))
            {
                available.Add(tag);
            }
        }
        return available;
    }

    /// <summary>
    /// False until a real translation overlay is present — on a clean checkout it is
    /// false (nothing localises; every string shows its English). The first non-English
    /// locale overlay flips it.
    /// </summary>
    public static bool HasTranslations()
    {
        foreach (string tag in Supported)
        {
            if (tag != DefaultLocale && File.Exists(OverlayPath(tag)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolve and load the locale. <paramref name="preferred"/> is the persisted
    /// user choice (a BCP-47 tag, or <see cref="PseudoLocale"/>); when null or
    /// unknown the OS locale is matched. Anything unsupported resolves to
    /// <see cref="DefaultLocale"/>, so English needs no overlay and no I/O.
    /// </summary>
    public static void Init(string? preferred)
    {
        _locale = Resolve(preferred);
        _pseudo = _locale == PseudoLocale;

        // Returning here leaves _overlay as it was; the pseudo and English paths rely on it
        // holding no entries.
        if (_pseudo || _locale == DefaultLocale)
        {
            // English fallback *is* the neutral culture's string; PseudoLocale
            // wraps every string at lookup time.
            return;
        }

        string path = OverlayPath(_locale);
        try
        {
            // A JSON "null" document deserialises to null, which is replaced by an empty map so
            // Get never dereferences null.
            _overlay = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                       ?? new Dictionary<string, string>();
        }
        catch (Exception ex)
        {
            // A broken overlay must never stop the UI from starting — degrade to English.
            Logger.Log($"Localization: falling back to {DefaultLocale}, could not load {path}: {ex.Message}", true);
            // Any read or parse failure leaves an empty overlay, so every lookup returns its
            // English.
            _overlay = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Message id defaults to its English text — the gettext convention — so
    /// untranslated strings need no extraction step and no key registry.
    /// A string localises only when the overlay has a non-empty value for it.
    /// </summary>
    public static string Get(string key, string english)
    {
        // A key present with an empty or null value counts as untranslated, so a half-filled
        // overlay shows English for the gaps instead of blank text.
        string resolved = _overlay.TryGetValue(key, out string? translated) && !string.IsNullOrEmpty(translated)
            ? translated
            : english;
        // Pseudo wrapping applies after the fallback, so every string, translated or not, shows
        // its brackets: "Save" renders as "[[Save]]".
        return _pseudo ? "[[" + resolved + "]]" : resolved;
    }

    /// <summary>
    /// For an English template that carries <c>{0}</c> placeholders; the args are
    /// inserted unchanged, so only use it for values that need no localising.
    /// </summary>
    public static string Get(string key, string english, params object[] args)
    {
        string template = Get(key, english);
        // Formatting happens after translation, so a translator may reorder the placeholders; a
        // template whose placeholder count exceeds the args throws FormatException.
        return string.Format(CultureInfo.CurrentCulture, template, args);
    }

    /// <summary>
    /// Display name of a locale for the picker — its endonym (e.g. "Deutsch", "Ελληνικά"),
    /// so each language reads in itself regardless of the current UI locale. The pseudo
    /// locale is a debugging finder, not a language, so it gets a labelled marker.
    /// </summary>
    public static string DisplayName(string locale)
    {
        if (locale == PseudoLocale)
        {
            return "Pseudo (untranslated finder)";
        }

        try
        {
            // NativeName yields the endonym; an unknown tag throws and the raw tag is shown
            // instead.
            return CultureInfo.GetCultureInfo(locale).NativeName;
        }
        catch (CultureNotFoundException)
        {
            return locale;
        }
    }

    /// <summary>
    /// Overlays are read from beside the executable, so a locale becomes available only by shipping
    /// its file there.
    /// </summary>
    private static string OverlayPath(string locale)
        => Path.Combine(AppContext.BaseDirectory, "Localization", "locales", $"{locale}.json");

    private static string Resolve(string? preferred)
    {
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            // The pseudo tag is absent from Supported, so it must be caught here or Match would
            // reduce it to "qps" and find nothing.
            if (preferred == PseudoLocale)
            {
                return PseudoLocale;
            }

            string? exact = Match(preferred);
            if (exact != null)
            {
                return exact;
            }
        }

        // A saved choice that matches nothing falls through to the OS locale rather than straight
        // to English.
        return Match(CultureInfo.CurrentUICulture.Name) ?? DefaultLocale;
    }

    private static string? Match(string tag)
    {
        foreach (string supported in Supported)
        {
            // An exact match wins first, so a supported regional tag never falls through to a
            // different region of the same language.
            if (string.Equals(supported, tag, StringComparison.OrdinalIgnoreCase))
            {
                return supported;
            }
        }

        // Region-agnostic: fall back to the first supported locale of the same language.
        int dash = tag.IndexOf('-');
        // "de-AT" yields "de" and so resolves to "de-DE"; "zh-Hant-TW" yields "zh" and resolves to
        // "zh-Hans", the only Chinese entry.
        string language = dash < 0 ? tag : tag[..dash];
        foreach (string supported in Supported)
        {
            int supportedDash = supported.IndexOf('-');
            string supportedLanguage = supportedDash < 0 ? supported : supported[..supportedDash];
            if (string.Equals(supportedLanguage, language, StringComparison.OrdinalIgnoreCase))
            {
                return supported;
            }
        }

        return null;
    }
}
