using System;
using System.IO;
using System.Linq;
using Core.Runtime;
using Core.Utils.Logging;

namespace Core.ML;

/// <summary>
/// Per execution provider cache directories under <c>model_cache</c> in the persistent data folder.
/// Each directory is trimmed to a size cap by deleting its oldest files first.
/// </summary>
public static class EpCache
{
    // 1 GiB per provider.
    private const long MaxBytesPerProvider = 1L * 1024 * 1024 * 1024;

    /// <summary>
    /// Serialises trimming so that concurrent callers do not enumerate and delete the same files.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Null when persistent storage cannot be used; callers treat that as "no cache".</summary>
    public static string? DirectoryFor(string epName)
    {
        try
        {
            // For example, "CudaExecutionProvider" maps to model_cache/Cuda.
            var dir = Path.Combine(
                EnvironmentResolver.AutocamPersistentPath,
                "model_cache",
                epName.Replace("ExecutionProvider", "", StringComparison.Ordinal));
            Directory.CreateDirectory(dir);
            lock (Gate)
                Trim(dir);
            return dir;
        }
        catch (Exception ex)
        {
            // Any failure here, including from Trim, turns the cache off for this call instead of
            // propagating.
            Logger.Log($"[cache] execution provider cache disabled: {ex.Message}", logToErrorStream: true);
            return null;
        }
    }

    private static void Trim(string path)
    {
        var directory = new DirectoryInfo(path);
        // Recursive: files in subdirectories count toward the cap and can be deleted. Empty
        // directories are left in place.
        FileInfo[] files = [.. directory.GetFiles("*", SearchOption.AllDirectories)];
        var size = files.Sum(file => file.Length);
        if (size <= MaxBytesPerProvider)
        {
            return;
        }

        var removed = 0;
        // Oldest by last write time goes first. Deleting stops as soon as the total is at or under
        // 1 GiB, so for example 1.2 GiB loses only enough old files to drop about 0.2 GiB.
        foreach (var file in files.OrderBy(file => file.LastWriteTimeUtc))
        {
            size -= file.Length;
            if (file.IsReadOnly)
            {
                // Read-only files are made writable first so that Delete is not refused for that
                // reason.
                file.IsReadOnly = false;
            }

            file.Delete();
            removed++;

            if (size <= MaxBytesPerProvider)
            {
                break;
            }
        }

        Logger.Log(
            $"[cache] {Path.GetFileName(path)}: removed {removed} oldest file(s) to stay under {MaxBytesPerProvider / 1024 / 1024} MB",
            logToErrorStream: true);
    }
}
