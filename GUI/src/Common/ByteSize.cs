using GUI.Localization;

namespace GUI.Common;

/// <summary>
/// Binary byte formatting plus memory/disk probes: values in MB
/// (1 048 576 bytes) below 1 GB, GB above.
/// </summary>
internal static class ByteSize
{
    /// <summary>
    /// Built from long literals so the product is never evaluated in 32-bit int, which would
    /// overflow at 2^31.
    /// </summary>
    private const long Gigabyte = 1L * 1024 * 1024 * 1024;

    /// <summary>MB below 1 GB, GB at or above — the unit <see cref="FormatValue"/> uses.</summary>
    public static string Unit(long bytes) =>
        bytes >= Gigabyte ? Strings.ProcessingUnitGigabytes : Strings.ProcessingUnitMegabytes;

    /// <summary>Just the number (MB/GB with one decimal), unit supplied by the caller.</summary>
    public static string FormatValue(long bytes)
    {
        // Exactly 1 073 741 824 bytes shows as "1.0" GB, whereas one byte less shows as "1024.0"
        // MB because F1 rounds 1023.999...
        return bytes >= Gigabyte
            ? (bytes / (1024.0 * 1024 * 1024)).ToString("F1", System.Globalization.CultureInfo.CurrentCulture)
            : (bytes / (1024.0 * 1024)).ToString("F1", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>One decimal plus unit suffix (MB below 1 GB, GB at/above).</summary>
    public static string Format(long bytes) => FormatValue(bytes) + " " + Unit(bytes);

    /// <summary>Memory available to the process as reported by the GC, or null when unavailable.</summary>
    public static long? TryGetTotalPhysicalBytes()
    {
        // GC reports zero or less when it has no figure; that is mapped to null rather than shown
        // as "0.0 MB".
        long total = System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return total > 0 ? total : null;
    }

    /// <summary>Free space on the volume hosting <paramref name="outputFilePath"/>, or null if the disk cannot be probed.</summary>
    public static long? TryGetAvailableBytes(string outputFilePath)
    {
        try
        {
            string full = System.IO.Path.GetFullPath(outputFilePath);
            if (System.OperatingSystem.IsWindows())
            {
                string? root = System.IO.Path.GetPathRoot(full);
                // UNC shares (root starting with \\) are not probed with DriveInfo, so they yield
                // null.
                return string.IsNullOrEmpty(root) || root.StartsWith(@"\\", System.StringComparison.Ordinal)
                    ? null
                    : new System.IO.DriveInfo(root).AvailableFreeSpace;
            }

            // Walk up to an existing ancestor and probe its filesystem.
            string? dir = System.IO.Path.GetDirectoryName(full);
            // Needed because the output folder may not exist yet before recording starts; probing
            // stops at the first ancestor that does.
            while (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
            {
                dir = System.IO.Path.GetDirectoryName(dir);
            }
            return string.IsNullOrEmpty(dir) ? null : new System.IO.DriveInfo(dir).AvailableFreeSpace;
        }
        catch (System.Exception ex) when (
            ex is System.IO.IOException or System.UnauthorizedAccessException or System.ArgumentException)
        {
            return null;
        }
    }
}
