using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Core.Runtime;
using Core.Utils.Logging;
using Core.Utils.Media;

namespace GUI.Common;

/// <summary>
/// Reads and writes named presets — one JSON file each, in the same session-settings format the
/// worker already understands — under <c>Autocam/presets</c>. A preset stores only the keys the
/// operator had arranged; the rest still track their defaults and any source they briefed, so a
/// preset made for one recording can safely be reused on another.
/// </summary>
internal static class PresetStore
{
    /// <summary>
    /// Preset files are found by this extension; a file with any other extension in the directory
    /// is not listed.
    /// </summary>
    private const string Extension = ".json";
    /// <summary>
    /// Longer names are cut to this many characters, so two long names sharing their first 64
    /// characters resolve to the same file.
    /// </summary>
    private const int MaxNameLength = 64;

    private static string Directory => Path.Combine(EnvironmentResolver.AutocamPersistentPath, "presets");

    /// <summary>The session file the app restores on launch.</summary>
    public static string SessionPath => Path.Combine(EnvironmentResolver.AutocamPersistentPath, "last_session.json");

    /// <summary>
    /// Mode and Sport are null when the file cannot be read or lacks a recognisable value, so the
    /// picker must cope with either missing.
    /// </summary>
    internal sealed record Entry(string Name, string Path, DateTime ModifiedUtc, ProcessingMode? Mode, Sport? Sport);

    /// <summary>
    /// Lists presets newest first by last write time; a missing directory or any failure gives an
    /// empty list, never an exception.
    /// </summary>
    public static IReadOnlyList<Entry> List()
    {
        try
        {
            if (!System.IO.Directory.Exists(Directory))
            {
                return Array.Empty<Entry>();
            }

            var entries = new List<Entry>();
            // Describe reads each file, so one unreadable preset still appears with a null mode
            // and sport rather than hiding the others.
            entries.AddRange(System.IO.Directory.EnumerateFiles(Directory, "*" + Extension)
                .Select(Describe)
                .OrderByDescending(entry => entry.ModifiedUtc));
            return entries;
        }
        catch (Exception exception)
        {
            Logger.Log($"Presets: could not list {Directory}: {exception.Message}", logToErrorStream: true);
            return Array.Empty<Entry>();
        }
    }

    public static bool Exists(string name)
    {
        // False both for an unusable name and for a usable name with no file yet.
        return TryResolve(name, out var path) && File.Exists(path);
    }

    /// <summary>
    /// Saves the current configuration as preset <paramref name="name"/>. Only keys the operator
    /// had arranged are written — the source-bound keys are left out, exactly as the run
    /// configuration and the session file leave them out.
    /// </summary>
    public static string? Save(
        string name,
        PipelineOptions options,
        ISet<string> dirtyKeys,
        IReadOnlyCollection<string> advancedKeys)
    {
        // An unusable name returns null and nothing is written; a write failure is not caught here
        // and reaches the caller.
        if (!TryResolve(name, out var path))
        {
            return null;
        }

        // Created on the first save, since List treats a missing directory as empty rather than
        // creating it.
        System.IO.Directory.CreateDirectory(Directory);
        Write(path, options, dirtyKeys, advancedKeys);
        return path;
    }

    /// <summary>Rewrites the session file from the current state — on launch and after most changes.</summary>
    public static void SaveSession(PipelineOptions options, ISet<string> dirtyKeys)
    {
        try
        {
            var kept = new HashSet<string>(dirtyKeys, StringComparer.OrdinalIgnoreCase);
            // The session file never keeps the field polygon, even when the operator arranged it;
            // presets are not subject to this rule.
            kept.Remove("field-polygon");
            Write(SessionPath, options, kept, Array.Empty<string>());
        }
        catch (Exception exception)
        {
            Logger.Log($"Presets: could not write the session file: {exception.Message}", logToErrorStream: true);
        }
    }

    /// <summary>
    /// Writes <paramref name="path"/> in the session format (also the run-configuration format —
    /// the worker accepts the session envelope).
    /// </summary>
    public static void Write(
        string path,
        PipelineOptions options,
        ISet<string> dirtyKeys,
        IReadOnlyCollection<string> advancedKeys)
    {
        // A copy, so the caller's dirty set is never changed by the removals below.
        var kept = new HashSet<string>(dirtyKeys, StringComparer.OrdinalIgnoreCase);
        kept.Remove("video-snapshot");
        kept.Remove("stitch-maps");
        // Keys bound to the source are dropped so the file can be applied to another recording.
        kept.ExceptWith(PipelineSettings.SourceBoundKeys);

        var advanced = new HashSet<string>(advancedKeys, StringComparer.OrdinalIgnoreCase);
        // A key is kept only if the GUI controls it or the caller passed it as advanced; the
        // session passes none, so it keeps GUI keys only.
        kept.RemoveWhere(key => !PipelineSettings.IsGuiControlledKey(key) && !advanced.Contains(key));

        // The output destination is not gathered from the GUI, so it is written only when it is a
        // stream. A saved preset must not carry a previous file path along.
        if (!MediaTools.IsNetworkStreamOutput(options.OutputPath))
        {
            kept.Remove("output");
        }

        // The options hold the run's resolved output *path*, with the stream key appended ("output/testabc").
        // Writing that would make a later run append the key again, giving "output/testabc/testabc".
        // A preset saves the destination without the key.
        var resolvedOutput = options.OutputPath;
        // The remembered stream key is trusted only when the path really ends with it; otherwise a
        // candidate is derived from the path itself.
        var streamKey = GlobalVariableHolder.OutputStreamKey;
        if (string.IsNullOrEmpty(streamKey) ||
            !resolvedOutput.EndsWith("/" + streamKey, StringComparison.Ordinal))
        {
            streamKey = MediaTools.StreamKeyCandidate(resolvedOutput);
        }

        if (!string.IsNullOrEmpty(streamKey) &&
            resolvedOutput.EndsWith("/" + streamKey, StringComparison.Ordinal))
        {
            options.OutputPath = resolvedOutput[..^(streamKey.Length + 1)];
        }

        try
        {
            PipelineSettings.SaveGuiSettingsConfig(path, options, kept);
        }
        finally
        {
            // Restored in finally, so the caller's options hold the resolved path again even when
            // saving throws.
            options.OutputPath = resolvedOutput;
        }
    }

    /// <summary>Deletes the preset file. Returns false when it could not be removed.</summary>
    public static bool Delete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so deleting an already-removed preset
            // still returns true.
            File.Delete(path);
            return true;
        }
        catch (Exception exception)
        {
            Logger.Log($"Presets: could not delete {path}: {exception.Message}", logToErrorStream: true);
            return false;
        }
    }

    /// <summary>Renames a preset, replacing any preset of the new name; fails when the new name is unusable.</summary>
    public static bool Rename(string path, string name)
    {
        if (!TryResolve(name, out var destination))
        {
            return false;
        }

        try
        {
            // overwrite: true replaces an existing preset of the new name without asking; callers
            // that want a warning must check Exists first.
            File.Move(path, destination, overwrite: true);
            return true;
        }
        catch (Exception exception)
        {
            Logger.Log($"Presets: could not rename {path}: {exception.Message}", logToErrorStream: true);
            return false;
        }
    }

    /// <summary>Makes a typed name safe as a file-name stem on every platform the GUI runs on.</summary>
    public static string Sanitize(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters become '_' rather than being dropped, so "a/b" gives "a_b"; trimming
        // runs first, so a name of only spaces gives an empty stem.
        var stem = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // The cut comes after sanitising, so the 64 characters are counted on the final stem.
        return stem.Length <= MaxNameLength ? stem : stem[..MaxNameLength];
    }

    /// <summary>
    /// Resolves a typed name to its preset path. The sanitized name becomes a file stem directly,
    /// so it must not be able to climb out of the presets directory (for example by being "." or
    /// ".."); such a name is refused rather than guessed at.
    /// </summary>
    private static bool TryResolve(string name, out string path)
    {
        path = string.Empty;
        var stem = Sanitize(name);
        // Refuses empty stems and stems of dots only, such as "." or "...", which would not name a
        // file inside the directory.
        if (stem.Length == 0 || stem.TrimStart('.').Length == 0)
        {
            return false;
        }

        var candidate = Path.GetFullPath(Path.Combine(Directory, stem + Extension));
        // A second check after normalisation: the full path must sit directly in the presets
        // directory, not above or below it.
        if (Path.GetDirectoryName(candidate) != Path.GetFullPath(Directory))
        {
            return false;
        }

        path = candidate;
        return true;
    }

    private static Entry Describe(string path)
    {
        var (mode, sport) = ReadSummary(path);
        return new Entry(
            System.IO.Path.GetFileNameWithoutExtension(path),
            path,
            File.GetLastWriteTimeUtc(path),
            mode,
            sport);
    }

    /// <summary>The mode and sport a preset was saved for, for the picker; either may be absent.</summary>
    private static (ProcessingMode? Mode, Sport? Sport) ReadSummary(string path)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return (
                Read<ProcessingMode>(document, "mode"),
                Read<Sport>(document, "sport"));
        }
        catch (Exception exception)
        {
            Logger.Log($"Presets: could not summarise {path}: {exception.Message}", logToErrorStream: true);
            // default gives (null, null), the same result as a file missing both keys.
            return default;
        }
    }

    private static T? Read<T>(JsonDocument document, string key) where T : struct, Enum
    {
        // Only a JSON string is parsed, case-insensitively; a number or an unknown name yields
        // null instead of throwing.
        return document.RootElement.TryGetProperty(key, out var element) &&
               element.ValueKind == JsonValueKind.String &&
               Enum.TryParse(element.GetString(), ignoreCase: true, out T value)
            ? value
            : null;
    }
}
