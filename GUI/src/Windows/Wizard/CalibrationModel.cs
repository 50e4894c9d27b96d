/*
 * Turns one calibration entry's metadata into display text for the wizard. Label joins Camera and
 * Title, and Title prefers a Resolution setting over the pixel Size, then appends Aspect. Settings
 * are looked up by key, ignoring case, and empty parts are dropped when joining, so missing values
 * leave no stray separators.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GUI.Localization;

namespace GUI.Windows.Wizard;

internal sealed record CalibrationModel(
    string Id,
    string FileName,
    string Brand,
    IReadOnlyList<string> Models,
    IReadOnlyList<KeyValuePair<string, string>> Settings,
    string Note,
    IReadOnlyList<string> Keywords,
    int Width,
    int Height,
    CalibrationType Type)
{
    private const string ResolutionKey = "Resolution";
    private const string AspectKey = "Aspect";

    public bool IsCustom => Id == "custom";

    public bool HasMeta => Brand.Length > 0;

    public string Camera => HasMeta ? Brand + " " + ModelNames : FileName;

    public string TypeName => Type switch
    {
        CalibrationType.Fisheye => Strings.CalibTypeFisheye,
        CalibrationType.Pinhole => Strings.CalibTypePinhole,

        _ => string.Empty,
    };

    public string Size => Width > 0 && Height > 0 ? $"{Width}x{Height}" : string.Empty;

    public string Aspect => Setting(AspectKey);

    public string Title
    {
        get
        {
            if (IsCustom)
                return Strings.CalibCustomFile;

            if (!HasMeta)
                return FileName;

            string resolution = Setting(ResolutionKey);
            return Join(" ", resolution.Length > 0 ? resolution : Size, Aspect);
        }
    }

    /// <summary>
    /// Size and Aspect come first. The Resolution and Aspect settings are skipped so that Aspect is
    /// not listed twice, and blank entries are removed.
    /// </summary>
    public IReadOnlyList<string> Details =>
    [
        .. new[] { Size, Aspect }
            .Concat(Settings
                .Where(setting => !IsKey(setting.Key, ResolutionKey) &&
                    !IsKey(setting.Key, AspectKey))
                .Select(setting => setting.Key + " " + setting.Value))
            .Where(detail => detail.Length > 0),
    ];

    public string Label => HasMeta ? Join(" - ", Camera, Title) : Title;

    public string SetupKey
    {
        get
        {
            const char separator = '\n';
            // Width, Height, Note, Keywords and FileName are not part of the key, so entries that
            // differ only in those produce the same key.
            List<string> parts = [Brand, .. Models, .. Settings.Select(setting =>
                setting.Key + "=" + setting.Value)];

            return string.Join(separator, parts);
        }
    }

    private string ModelNames
    {
        get
        {
            if (Models.Count > 1)
            {
                // For example, "Hero 5", "Hero 6" and "Hero 7" give split 5, prefix "Hero " and
                // numbers 5, 6 and 7. Each number minus its index is 5, so the result is "Hero
                // 5-7". A gap, or a model without the prefix (which becomes -1), falls back to
                // joining with slashes.
                int split = Models[0].LastIndexOf(' ') + 1;
                string prefix = Models[0][..split];
                List<int> numbers = [.. Models.Select(model => model.StartsWith(prefix, StringComparison.Ordinal) &&
                    int.TryParse(model.AsSpan(split), out int number) ? number : -1)];

                if (numbers[0] >= 0 && numbers.Select((number, index) => number - index).All(diff => diff == numbers[0]))
                    return $"{prefix}{numbers[0]}-{numbers[^1]}";
            }

            return string.Join("/", Models);
        }
    }

    private string Setting(string key) =>
        Settings.FirstOrDefault(setting => IsKey(setting.Key, key)).Value ?? string.Empty;

    private static bool IsKey(string key, string name) =>
        key.Equals(name, StringComparison.OrdinalIgnoreCase);

    private static string Join(string separator, params string[] parts) =>
        string.Join(separator, parts.Where(part => part.Length > 0));
}
