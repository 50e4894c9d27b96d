using Core.Runtime;
using Core.Utils.Logging;

namespace Core.Utils;

// Deletes files in the Autocam temp folder that are older than MaxAge, then removes the
// old directories that this leaves empty.
public static class TempSweeper
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    public static Task SweepStaleAsync() => Task.Run(SweepStale);

    private static void SweepStale()
    {
        var root = EnvironmentResolver.TempPath;
        int files = 0;
        long bytes = 0;
        try
        {
            var cutoff = DateTime.UtcNow - MaxAge;
            // Directories are collected before any file is deleted, so their age reflects the
            // sweep's start; deleting files inside a directory updates its write time and would
            // otherwise exclude it.
            var deepFirst = Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                .Where(d => Directory.GetLastWriteTimeUtc(d) < cutoff)
                .OrderByDescending(d => d.Length)
                .ToList();

            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTimeUtc >= cutoff) continue; // still in use or recent
                    var length = info.Length;
                    info.Delete();
                    files++;
                    bytes += length;
                }
                catch { } // in use or access denied: a later sweep reaches it
            }

            foreach (var dir in deepFirst)
            {
                try
                {
                    // Only empty directories go; a stale directory still holding a recent file
                    // stays.
                    if (Directory.EnumerateFileSystemEntries(dir).Any()) continue;
                    Directory.Delete(dir);
                }
                catch { }
            }
        }
        catch { }

        if (files > 0)
            Logger.Log($"[temp] swept {files} files ({bytes / (1024 * 1024)} MB) older than {MaxAge.Days}d from '{root}'.", logToErrorStream: true);
    }
}
