/*
 * Loads a saved settings file into the shared options, marks every key the load reports as changed
 * in the global dirty set, and works out which wizard steps count as done from those keys. Apply
 * is the common entry point. DoneSteps reads only the result's dirty keys. RestoreSession chains
 * the two at startup with advanced keys refused, and turns a missing file or any exception into
 * empty results.
 */
using System;
using System.Collections.Generic;
using Core.Runtime;
using Core.Utils.Logging;
using GUI.Common;

namespace GUI.Windows.Wizard;

internal static class PresetLoad
{
    public static PipelineSettingsLoadResult Apply(string path, bool acceptAdvanced = true)
    {
        // The shared Options object is handed to the loader as the target. The result reports the
        // keys that changed (DirtyKeys) and the keys that were skipped (IgnoredKeys).
        var result = PipelineSettings.LoadGuiSettingsConfig(path, GlobalVariableHolder.Options, acceptAdvanced);
        foreach (var key in result.DirtyKeys)
        {
            PipelineSettings.MarkDirty(GlobalVariableHolder.DirtySettingsKeys, key);
        }

        // The mode is read from Options after the load, so the seeded polygon is tied to the mode
        // that came with it.
        if (result.DirtyKeys.Contains("field-polygon"))
        {
            GlobalVariableHolder.SeededPolygonMode = GlobalVariableHolder.Options.Mode;
        }

        return result;
    }

    public static HashSet<int> DoneSteps(PipelineSettingsLoadResult result)
    {
        // Step 1 is always counted. Step 4 is added for any zoom or view key, and step 5 for any
        // output key. For example, dirty keys {"max-zoom", "video-bitrate"} give {1, 4, 5}.
        var done = new HashSet<int> { 1 };
        if (result.DirtyKeys.Contains("min-zoom")
            || result.DirtyKeys.Contains("max-zoom")
            || result.DirtyKeys.Contains("fixed-view"))
        {
            done.Add(4);
        }

        if (result.DirtyKeys.Contains("output")
            || result.DirtyKeys.Contains("output-resolution")
            || result.DirtyKeys.Contains("video-encoder")
            || result.DirtyKeys.Contains("video-bitrate"))
        {
            done.Add(5);
        }

        return done;
    }

    /// <summary>
    /// Startup path — replays the last session saved at <see cref="PresetStore.SessionPath"/>.
    /// Advanced tunings are ignored: every launch starts from the defaults.
    /// </summary>
    public static (IReadOnlyCollection<int> Done, IReadOnlyList<string> Ignored) RestoreSession()
    {
        try
        {
            // A missing session file returns empty results without logging anything.
            if (!System.IO.File.Exists(PresetStore.SessionPath))
            {
                return (Array.Empty<int>(), Array.Empty<string>());
            }

            var result = Apply(PresetStore.SessionPath, acceptAdvanced: false);
            return (DoneSteps(result), result.IgnoredKeys);
        }
        catch (Exception ex)
        {
            // A load failure is logged and then handled like an absent session, so the caller
            // still gets empty collections and can carry on.
            Logger.Log($"Presets: could not restore the last session: {ex.Message}", true);
            return (Array.Empty<int>(), Array.Empty<string>());
        }
    }
}
