/*
 * Hands files, URLs and folders to the operating system's shell or file manager. Every public
 * method returns false instead of throwing and logs the failure to the error stream. File paths
 * pass through LogRedactor.Scrub before they are logged, while URLs are logged as given.
 * TryRevealInFolder first tries a platform command that selects the file through TryStartReveal,
 * and if that is not possible it opens the containing folder through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using Core.Utils.Logging;

namespace GUI.Common;

/// <summary>Hands paths to the operating system's own application for them.</summary>
internal static class ShellLauncher
{
    public static bool TryOpen(string? path)
    {
        // A blank or missing path returns false before any process is started, so the shell is
        // only ever given an existing file to open with its associated application.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception)
        {
            Logger.Log($"Opening '{LogRedactor.Scrub(path)}' failed: {exception.Message}", logToErrorStream: true);
            return false;
        }
    }

    public static bool TryOpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception)
        {
            Logger.Log($"Opening '{url}' failed: {exception.Message}", logToErrorStream: true);
            return false;
        }
    }

    /// <summary>
    /// Shows a file in the operating system's own file manager. Falls back to opening the
    /// containing folder where the platform cannot select a file.
    /// </summary>
    public static bool TryRevealInFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var directory = Path.GetDirectoryName(path);
        // Selection is attempted only for an existing file. If the file is gone, the platform has
        // no reveal command, or the command fails, control falls through to opening the directory
        // computed above.
        if (File.Exists(path) && TryStartReveal(path))
        {
            return true;
        }

        // A bare file name has an empty directory part, and a folder that no longer exists cannot
        // be opened, so both return false.
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception)
        {
            Logger.Log($"Revealing '{LogRedactor.Scrub(path)}' failed: {exception.Message}", logToErrorStream: true);
            return false;
        }
    }

    private static bool TryStartReveal(string path)
    {
        // Shell execution is off here because a named program is started with its own arguments
        // rather than a document being opened.
        var startInfo = new ProcessStartInfo { UseShellExecute = false };
        if (OperatingSystem.IsMacOS())
        {
            startInfo.FileName = "open";
            startInfo.ArgumentList.Add("-R");
            startInfo.ArgumentList.Add(path);
        }
        else if (OperatingSystem.IsWindows())
        {
            startInfo.FileName = "explorer.exe";
            // Explorer gets one raw argument string of the form /select,"path" rather than
            // separate ArgumentList entries.
            startInfo.Arguments = $"/select,\"{path}\"";
        }
        else
        {
            // Returning false makes TryRevealInFolder open the containing folder instead.
            return false;
        }

        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch (Exception exception)
        {
            Logger.Log($"Revealing '{LogRedactor.Scrub(path)}' failed: {exception.Message}", logToErrorStream: true);
            return false;
        }
    }
}
