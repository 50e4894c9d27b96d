using System.Text.Json;
using Core.Runtime;
using Core.Utils.Logging;

namespace Core.Utils;

// The desktop GUI's small per-user settings: the language it started in, the favourite
// calibrations, the folder it writes the video into and when the hardware was last logged.
// They live in their own JSON file; an older gui_prefs.json is still read when there is no
// app_state.json yet.
public static class AppState
{
    // Serialises reads and writes of the state file within this process.
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(EnvironmentResolver.AutocamPersistentPath, "app_state.json");
    private static string LegacyFilePath => Path.Combine(EnvironmentResolver.AutocamPersistentPath, "gui_prefs.json");

    public static State Load()
    {
        lock (Gate) return Read();
    }

    private static State Read()
    {
        // The legacy file is read only while app_state.json is absent; the first save writes
        // app_state.json, so the legacy file is never read again.
        var path = File.Exists(FilePath) ? FilePath : LegacyFilePath;
        try
        {
            if (!File.Exists(path)) return new State();
            // A file holding the JSON literal null deserialises to null and falls back to
            // defaults, as a missing file does.
            return JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new State();
        }
        catch (Exception e)
        {
            Logger.Log($"App state: could not read {path}: {e.Message}", logToErrorStream: true);
            return new State();
        }
    }

    public static void SaveLocale(string locale) => Update(current => current with { Locale = locale });
    public static void SaveFavouriteCalibrations(IEnumerable<string> ids) => Update(current => current with { FavouriteCalibrations = ids.ToArray() });
    public static void SaveOutputFolder(string folder) => Update(current => current with { OutputFolder = folder });
    public static void SaveHardwareLoggedAt(DateTime utc) => Update(current => current with { HardwareLoggedAt = utc });

    // The write is best-effort: a failure logs and changes nothing.
    private static void Update(Func<State, State> change)
    {
        try
        {
            // Read, change and write happen under one lock, so two saves in this process cannot
            // lose each other's field.
            lock (Gate)
            {
                var tmp = FilePath + ".tmp";
                // Writing to a temporary file and moving it over the real one means a crash
                // mid-write never leaves a truncated app_state.json.
                File.WriteAllText(tmp, JsonSerializer.Serialize(change(Read())));
                File.Move(tmp, FilePath, overwrite: true);
            }
        }
        catch (Exception e)
        {
            Logger.Log($"App state: could not write {FilePath}: {e.Message}", logToErrorStream: true);
        }
    }

    public sealed record State(string? Locale = null, string[]? FavouriteCalibrations = null, string? OutputFolder = null, DateTime? HardwareLoggedAt = null);
}
