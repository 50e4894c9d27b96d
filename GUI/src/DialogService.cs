/*
 * Wraps one window's Avalonia storage provider to show open-file, save-file and folder pickers and
 * hand back local paths. It also offers a static filter that sorts paths by extension. Init must
 * be given a window first; when no top level can be found for it, each picker method returns an
 * empty array or empty string instead of showing a dialog. A cancelled dialog yields the same
 * empty values, so callers check for emptiness rather than null.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GUI.Localization;

namespace GUI;

public class DialogService
{
    /// <summary>
    /// Each extension is listed in lower and upper case; SplitByPattern ignores case, so each pair
    /// collapses to one entry in its set.
    /// </summary>
    public static readonly string[] SUPPORTED_VIDEO_INPUT_FORMATS = { "*.avi", "*.AVI", "*.mp4", "*.MP4", "*.mkv", "*.MKV", "*.mov", "*.MOV", "*.3gp", "*.3GP", "*.flv", "*.FLV", "*.mpg", "*.MPG", "*.mxf", "*.MXF", "*.mts", "*.MTS", "*.dav", "*.DAV", "*.m3u8", "*.M3U8" };
    public static readonly string[] SUPPORTED_VIDEO_SAVE_FORMATS = { "*.mkv", "*.mp4", "*.avi", "*.mpg" };
    public static readonly string[] SUPPORTED_CONFIG_FORMATS = { "*.json", "*.JSON" };
    public static readonly string[] SUPPORTED_LOGO_FORMATS = { "*.png", "*.jpg", "*.jpeg" };

    private Window? ViewHolder;

    public void Init(Window window) => ViewHolder = window;

    public async Task<string[]> SelectFilesFromLocalFilesystem(string title, string[] patterns, bool allowMultiple = false)
    {
        TopLevel? topLevel = TopLevel.GetTopLevel(ViewHolder);
        if (topLevel == null)
        {
            return Array.Empty<string>();
        }

        FilePickerOpenOptions pickerOptions = new()
        {
            Title = title,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType(Strings.FilePickerFiles) { Patterns = patterns }
            },
            AllowMultiple = allowMultiple
        };

        IReadOnlyList<IStorageFile> result = await topLevel.StorageProvider.OpenFilePickerAsync(pickerOptions);
        // A cancelled or empty selection returns an empty array rather than null.
        if (result == null || result.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Only local filesystem paths are returned, one per picked file, in picker order.
        return result.Select(f => f.Path.LocalPath).ToArray();
    }

    public async Task<string> ShowSaveToLocalFileDialog(string title, string[] patterns, string defaultFileName, string defaultExtension, string? startFolder = null)
    {
        var topLevel = TopLevel.GetTopLevel(ViewHolder);
        if (topLevel == null)
        {
            return string.Empty;
        }

        FilePickerSaveOptions saveOptions = new()
        {
            Title = title,
            FileTypeChoices = patterns.Select(t => new FilePickerFileType(t) { Patterns = new[] { t } }).ToList(),
            SuggestedFileName = defaultFileName,
            DefaultExtension = defaultExtension
        };

        // The start folder is applied only when it names an existing directory; otherwise the
        // picker opens in the platform's default location.
        if (!string.IsNullOrWhiteSpace(startFolder) && Directory.Exists(startFolder))
        {
            saveOptions.SuggestedStartLocation = await topLevel.StorageProvider.TryGetFolderFromPathAsync(startFolder);
        }

        var result = await topLevel.StorageProvider.SaveFilePickerAsync(saveOptions);
        if (result == null)
        {
            return string.Empty;
        }

        return result.Path.LocalPath;
    }

    public async Task<string> ShowFolderBrowserDialog(string title)
    {
        // The result can become null when TryGetLocalPath finds no local path; the return
        // coalesces that to an empty string.
        string? result = string.Empty;
        var topLevel = TopLevel.GetTopLevel(ViewHolder);
        if (topLevel != null)
        {
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = title
            });

            if (folders != null && folders.Count > 0)
            {
                // Only the first picked folder is used.
                result = folders[0].TryGetLocalPath();
            }
        }

        return result ?? string.Empty;
    }

    public static (List<string> accepted, List<string> rejected) SplitByPattern(IReadOnlyList<string> paths, string[] patterns)
    {
        // Stripping the leading star turns "*.mp4" into ".mp4", matching Path.GetExtension output,
        // so "clip.MP4" gives ".MP4" and is accepted because the set ignores case.
        HashSet<string> set = patterns.Select(p => p.TrimStart('*')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<string> accepted = new(), rejected = new();
        // Paths with an unlisted extension or none at all go to rejected; each list keeps input
        // order.
        foreach (string path in paths)
        {
            (set.Contains(Path.GetExtension(path)) ? accepted : rejected).Add(path);
        }
        return (accepted, rejected);
    }
}
