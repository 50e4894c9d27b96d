/*
 * Builds the list of lens calibrations the wizard offers. Each `.npz` file in the calibration
 * folder becomes one model, and a model picks up its details from `calib_meta.json` when it has a
 * valid entry there. A file-less custom entry always comes last. Load lists the files, reads the
 * metadata, logs where the two disagree, reads each file's image size and sorts the models; Models
 * and TryGetById read that cached list. ResolvePath and GetCalibrationResolutionValue turn a model
 * or a path into a full path or a display string. Folder and metadata problems it catches are
 * logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Core.Runtime;
using Core.Utils.Interop;
using Core.Utils.Logging;
using GUI.Localization;

namespace GUI.Windows.Wizard;

internal static class StitchCalibration
{
    /// <summary>
    /// Id of the file-less entry that Load appends last; TryGetById with this value returns that
    /// entry.
    /// </summary>
    public const string CustomId = "custom";

    /// <summary>
    /// Looked up directly inside the calibration folder; its entries refer to `.npz` files by bare
    /// file name.
    /// </summary>
    private const string MetaFileName = "calib_meta.json";

    // A misspelled key must be visible in the log instead of silently
    // dropping the information, so every accepted key is listed here.
    private static readonly string[] EntryKeys = ["calib", "meta"];

    /// <summary>
    /// Keys allowed inside an entry's 'meta' object; any other key is only logged, and the entry is
    /// still used.
    /// </summary>
    private static readonly string[] MetaKeys = ["brand", "models", "type", "settings", "note", "keywords"];

    /// <summary>
    /// Load runs on the first read of Models and its result is cached from then on, so files added
    /// to the folder afterwards are not picked up.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<CalibrationModel>> _models = new(Load);

    public static IReadOnlyList<CalibrationModel> Models => _models.Value;

    /// <summary>
    /// A model's Id is its file name, so the match is exact and case-sensitive; returns null when
    /// nothing matches.
    /// </summary>
    public static CalibrationModel? TryGetById(string id)
        => Models.FirstOrDefault(model => model.Id == id);

    /// <summary>
    /// The custom entry has an empty FileName, so it yields an empty string rather than the bare
    /// folder path.
    /// </summary>
    public static string ResolvePath(CalibrationModel model)
        => model.FileName.Length > 0
               ? Path.Combine(EnvironmentResolver.CalibrationPath, model.FileName)
               : string.Empty;

    /// <summary>Opens the calibration file and reads its resolution value.</summary>
    /// <param name="calibrationPath">Path to the calibration file, either a <c>.json</c> or a <c>.npz</c> file.</param>
    /// <returns>The calibration resolution as a <c>WIDTHxHEIGHT</c> string, a dash when the file is missing, or the not-available text when it is unreadable.</returns>
    public static string GetCalibrationResolutionValue(string calibrationPath)
    {
        // A dash means there is no file at all, which the caller can tell apart from the
        // not-available text for an unreadable file.
        if (string.IsNullOrWhiteSpace(calibrationPath) || !File.Exists(calibrationPath))
            return "-";

        try
        {
            var extension = Path.GetExtension(calibrationPath);
            // The extension check ignores case, so ".JSON" and ".Npz" are handled too.
            if (extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(calibrationPath));
                var root = document.RootElement;

                if (root.TryGetProperty("resolution", out var resolution))
                {
                    if (resolution.ValueKind == JsonValueKind.String)
                        return resolution.GetString() ?? Strings.ValueNotAvailable;

                    if (resolution.ValueKind == JsonValueKind.Array)
                    {
                        // Elements are joined in stored order via ToString, so numbers and strings
                        // both work: [1920, 1080] gives "1920x1080". Extra elements are ignored,
                        // and fewer than two falls through to not-available.
                        var values = resolution.EnumerateArray()
                                               .Select(v => v.ToString())
                                               .Take(2)
                                               .ToArray();

                        if (values.Length == 2)
                            return values[0] + "x" + values[1];
                    }
                }
            }
            else if (extension.Equals(".npz", StringComparison.OrdinalIgnoreCase))
            {
                // Here the array is [height, width], so the order is swapped: [1080, 1920] gives
                // "1920x1080", and any dimension of zero or less gives not-available.
                var imageSize = NumpyParser.ReadInt32ArrayFromNpz(calibrationPath, "image_size.npy");
                if (imageSize.Data.Length >= 2)
                {
                    var height = imageSize.Data[0];
                    var width = imageSize.Data[1];
                    return height > 0 && width > 0 ? $"{width}x{height}" : Strings.ValueNotAvailable;
                }
            }
        }
        catch
        {
            // Any failure, such as malformed JSON or an unreadable archive, becomes the
            // not-available text instead of an exception.
            return Strings.ValueNotAvailable;
        }

        // Reached for other extensions, a missing or wrongly typed 'resolution', or an image size
        // with fewer than two values.
        return Strings.ValueNotAvailable;
    }

    private static IReadOnlyList<CalibrationModel> Load()
    {
        var directory = EnvironmentResolver.CalibrationPath;
        var files = ListFiles(directory);
        // named holds every file name that has a 'calib' entry, even if the entry was later
        // rejected. metadata holds only the valid entries, and it is null when the file could not
        // be read at all.
        var metadata = ReadMeta(Path.Combine(directory, MetaFileName), out var named);

        // Entries for files that are not in the folder are only logged; they never become models.
        foreach (var stale in named.Where(name => !files.Contains(name)))
            Logger.Log($"Calibrations: {MetaFileName} describes '{stale}', which is not in the calibration folder.");

        var models = new List<CalibrationModel>(files.Count);
        // Ordinal order only fixes the order of the log lines below; the final order comes from
        // the sort.
        foreach (var fileName in files.Order(StringComparer.Ordinal))
        {
            Meta? meta = null;
            metadata?.TryGetValue(fileName, out meta);
            // Logs only when the metadata file was read and never mentions this file. Rejected
            // entries were already logged in ReadMeta, and an unreadable metadata file was logged
            // once rather than once per file.
            if (metadata is not null && meta is null && !named.Contains(fileName))
                Logger.Log($"Calibrations: '{fileName}' has no entry in {MetaFileName}; it is listed by file name.");

            // An unreadable size gives 0x0. The sort below multiplies width by height as long, so
            // large sizes cannot overflow int.
            var (width, height) = ReadNpzSize(Path.Combine(directory, fileName));

            // File names come from an ordinal set, so Ids are unique. A file without metadata gets
            // empty text, empty arrays and the Unknown type.
            models.Add(new CalibrationModel(Id: fileName,
                                            FileName: fileName,
                                            Brand: meta?.Brand ?? string.Empty,
                                            Models: meta?.Models ?? [],
                                            Settings: meta?.Settings ?? [],
                                            Note: meta?.Note ?? string.Empty,
                                            Keywords: meta?.Keywords ?? [],
                                            Width: width,
                                            Height: height,
                                            Type: meta?.Type ?? CalibrationType.Unknown));
        }

        // Entries with meta come first, grouped by brand and camera; within a
        // camera the larger image comes first, then the type, then the file
        // name as the stable tie-breaker.
        var result = models.OrderBy(model => !model.HasMeta)
                           .ThenBy(model => model.Brand, StringComparer.OrdinalIgnoreCase)
                           .ThenBy(model => model.Camera, StringComparer.OrdinalIgnoreCase)
                           .ThenByDescending(model => (long)model.Width * model.Height)
                           .ThenBy(model => model.Type)
                           .ThenBy(model => model.FileName, StringComparer.Ordinal)
                           .ToList();

        // Added after sorting so the custom entry stays last whatever the sort keys say.
        result.Add(new CalibrationModel(Id: CustomId,
                                        FileName: string.Empty,
                                        Brand: string.Empty,
                                        Models: [],
                                        Settings: [],
                                        Note: string.Empty,
                                        Keywords: [],
                                        Width: 0,
                                        Height: 0,
                                        Type: CalibrationType.Unknown));
        return result;
    }

    /// <summary>
    /// Returns bare names of top-level `.npz` files only, and names that differ only in case stay
    /// distinct. A missing or unreadable folder is logged and gives an empty set, which leaves just
    /// the custom entry.
    /// </summary>
    private static HashSet<string> ListFiles(string directory)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // EnumerateFiles yields lazily, so errors raised partway through enumeration also land
            // in the catch below.
            foreach (var path in Directory.EnumerateFiles(directory, "*.npz"))
                names.Add(Path.GetFileName(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Log("Calibrations: could not list " + directory + ": " + ex.Message);
        }

        return names;
    }

    /// <summary><c>null</c> when the file cannot be read or parsed.</summary>
    private static Dictionary<string, Meta>? ReadMeta(string path, out HashSet<string> named)
    {
        var entries = new Dictionary<string, Meta>(StringComparer.Ordinal);
        // Assigned before the try so the out parameter is set even when parsing fails.
        named = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // The root must be an array; any other kind throws InvalidOperationException, which is
            // caught below and discards the whole file.
            foreach (var entry in document.RootElement.EnumerateArray())
            {
                // Non-object entries get an empty name, so they are logged and skipped like
                // entries without 'calib'.
                var fileName = entry.ValueKind == JsonValueKind.Object ? Text(entry, "calib") : string.Empty;
                if (fileName.Length == 0)
                {
                    Logger.Log($"Calibrations: an entry in {MetaFileName} has no 'calib' file name.");
                    continue;
                }

                // The first entry for a name wins; later duplicates are skipped before any of
                // their keys are checked.
                if (!named.Add(fileName))
                {
                    Logger.Log($"Calibrations: {MetaFileName} has more than one entry for '{fileName}'; the first one is used.");
                    continue;
                }

                LogUnknownKeys(entry, EntryKeys, fileName);
                // The name is already in named at this point, so Load does not log the file a
                // second time.
                if (!entry.TryGetProperty("meta", out var element) || element.ValueKind != JsonValueKind.Object)
                {
                    Logger.Log($"Calibrations: the {MetaFileName} entry for '{fileName}' has no 'meta' object.");
                    continue;
                }

                LogUnknownKeys(element, MetaKeys, fileName);
                var brand = Text(element, "brand");
                var models = TextList(element, "models");
                // Both are required, and 'models' must hold at least one non-blank string after
                // trimming.
                if (brand.Length == 0 || models.Length == 0)
                {
                    Logger.Log($"Calibrations: the {MetaFileName} entry for '{fileName}' needs 'brand' and 'models'.");
                    continue;
                }

                // Matching ignores case. An unrecognized type is logged but the entry is still
                // kept, with type Unknown, unlike a missing brand or models.
                var type = Text(element, "type").ToLowerInvariant() switch
                {
                    "fisheye" => CalibrationType.Fisheye,
                    "pinhole" => CalibrationType.Pinhole,
                    _ => CalibrationType.Unknown,
                };
                if (type == CalibrationType.Unknown)
                    Logger.Log($"Calibrations: the {MetaFileName} entry for '{fileName}' needs 'type' set to 'fisheye' or 'pinhole', not '{Text(element, "type")}'.");

                // Duplicates were filtered above, so this assignment never replaces an earlier
                // entry.
                entries[fileName] = new Meta(Brand: brand,
                                             Models: models,
                                             Type: type,
                                             Settings: TextPairs(element, "settings"),
                                             Note: Text(element, "note"),
                                             Keywords: TextList(element, "keywords"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // A missing file also lands here, because FileNotFoundException is an IOException.
            // Entries read so far are dropped, but names already in named stay and can still
            // produce stale-entry logs in Load.
            Logger.Log($"Calibrations: could not read {path}: {ex.Message}; every calibration is listed by file name.");
            return null;
        }

        return entries;
    }

    /// <summary>
    /// The key check is ordinal and case-sensitive; unknown keys are reported but never cause
    /// rejection.
    /// </summary>
    private static void LogUnknownKeys(JsonElement element, string[] known, string calib)
    {
        foreach (var property in element.EnumerateObject())
            if (!known.Contains(property.Name))
                Logger.Log($"Calibrations: unknown key '{property.Name}' in the {MetaFileName} entry for '{calib}'.");
    }

    /// <summary>
    /// A missing or non-string value gives empty text, and values are trimmed, so a whitespace-only
    /// value counts as missing.
    /// </summary>
    private static string Text(JsonElement element, string key)
        => element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
               ? value.GetString()!.Trim()
               : string.Empty;

    /// <summary>
    /// Non-string and blank items are dropped silently: ["A", 3, " "] gives ["A"].
    /// </summary>
    private static string[] TextList(JsonElement element, string key)
    {
        if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Array)
            return [];

        return value.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString()!.Trim())
                    .Where(item => item.Length > 0)
                    .ToArray();
    }

    /// <summary>
    /// Values are kept untrimmed and non-string values are dropped. Repeated property names become
    /// separate pairs in document order.
    /// </summary>
    private static KeyValuePair<string, string>[] TextPairs(JsonElement element, string key)
    {
        if (!element.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Object)
            return [];

        return value.EnumerateObject()
                    .Where(property => property.Value.ValueKind == JsonValueKind.String)
                    .Select(property => KeyValuePair.Create(property.Name, property.Value.GetString()!))
                    .ToArray();
    }

    /// <summary>The <c>image_size</c> array is <c>[height, width]</c>.</summary>
    private static (int Width, int Height) ReadNpzSize(string path)
    {
        // Both stay zero unless both stored values are positive.
        var width = 0;
        var height = 0;
        try
        {
            var imageSize = NumpyParser.ReadInt32ArrayFromNpz(path, "image_size.npy");
            if (imageSize.Data.Length >= 2 && imageSize.Data[0] > 0 && imageSize.Data[1] > 0)
            {
                height = imageSize.Data[0];
                width = imageSize.Data[1];
            }
        }
        catch
        {
            /* Undetectable size: the calibration is still listed, with a size of 0x0. */
        }

        return (width, height);
    }

    /// <summary>
    /// One validated metadata entry, with trimmed brand, models, note and keywords.
    /// </summary>
    private sealed record Meta(string Brand,
                               string[] Models,
                               CalibrationType Type,
                               KeyValuePair<string, string>[] Settings,
                               string Note,
                               string[] Keywords);
}
