/*
 * Checks a per-platform update signal for a newer version, downloads the payload with a progress
 * display and a SHA-256 check, then either starts an installer helper for an in-place update or,
 * on macOS without an in-place target, mounts the disk image in Finder. CheckForUpdatesAsync
 * drives the flow: CheckForUpdateAvailabilityAsync picks the signal URL through
 * GetUpdateSignalUrl, parses the signal text and compares versions with CompareVersions. The user
 * is asked through an IUpdaterUI, the download goes into a work directory from UpdateApplier, and
 * on success logging is shut down and the process exits. ConsoleUpdater is the terminal IUpdaterUI
 * and draws a 50-cell text progress bar.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;

namespace Core.Utils.Update
{
    /// <summary>
    /// Update availability signal returned by server, that contains metadata about the newest version
    /// </summary>
    public readonly record struct UpdateCheckResult(
        bool IsUpdateAvailable,
        string LatestVersion,
        string DownloadUrl,
        string Sha256);

    /// <summary>
    /// Autocam Auto-Updater
    /// </summary>
    public static class AutoUpdater
    {
        /// <summary>
        /// Each signal URL begins with SIGNAL_BASE_URL, because the base-URL override in
        /// CheckForUpdateAvailabilityAsync cuts exactly SIGNAL_BASE_URL.Length characters off the
        /// front; a new constant must keep that prefix.
        /// </summary>
        private const string WIN_X86_64_SIGNAL = "https://cdn.vendor.example/autocam/win/x86_64.update_signal.txt";
        private const string MAC_ARM64_SIGNAL = "https://cdn.vendor.example/autocam/osx/arm64.update_signal.txt";
        private const string MAC_X86_64_SIGNAL = "https://cdn.vendor.example/autocam/osx/x86_64.update_signal.txt";
        private const string LNX_X86_64_SIGNAL = "https://cdn.vendor.example/autocam/lnx/x86_64.update_signal.txt";
        // A set UPDATE_SIGNAL_BASE_URL replaces this base of the signal URLs (e.g. a local update server).
        private const string SIGNAL_BASE_URL = "https://cdn.vendor.example/autocam";

        /// <summary>
        /// Checks if newer Autocam version is available through update signal endpoint
        /// </summary>
        public static async Task<bool> CheckForUpdatesAsync(
            string currentVersion,
            IUpdaterUI ui,
            bool relaunch = true,
            CancellationToken ct = default,
            Action<string>? log = null)
        {
            // The availability check returns default on any network or parse failure, so an
            // unreachable server is handled the same as being up to date.
            UpdateCheckResult updateCheck = await CheckForUpdateAvailabilityAsync(currentVersion, ct, log).ConfigureAwait(false);
            // A default result has IsUpdateAvailable false and null strings, so this one test
            // covers no update, a failed check and a blank version or link.
            if (!updateCheck.IsUpdateAvailable || string.IsNullOrWhiteSpace(updateCheck.LatestVersion) || string.IsNullOrWhiteSpace(updateCheck.DownloadUrl))
            {
                log?.Invoke("* latest version is already installed");
                // True means nothing needs the user's attention; false is returned only where the
                // UI was told to show a failure or a download notice.
                return true;
            }

            string newVersion = updateCheck.LatestVersion;
            string dwnLink = updateCheck.DownloadUrl;

            // Find update target
            string? target = UpdateApplier.FindInPlaceTarget(out string? whyNotInPlace);
            // The reason is only logged here; it is shown to the user only when no in-place
            // install is possible on a non-macOS platform.
            if (whyNotInPlace != null)
            {
                log?.Invoke("* in-place update unavailable: " + whyNotInPlace);
            }
            // Windows always counts as in place, even with a null target, and PrepareAsync then
            // receives that null target.
            bool inPlace = Core.Runtime.EnvironmentResolver.IsWindows || target != null;

            // Can't be updated in place -> let the user download it
            if (!inPlace && !Core.Runtime.EnvironmentResolver.IsMacOS)
            {
                // Only non-Windows, non-macOS platforms without a target end here; macOS without a
                // target falls through to the disk-image path.
                log?.Invoke("* update " + newVersion + " is available but cannot be installed in place; download it from " + dwnLink);
                ui.OfferDownload($"Autocam {newVersion} is available, but it cannot update itself: {whyNotInPlace}. Download it from {dwnLink}", dwnLink);
                return false;
            }

            // Confirm if the user wants to update - if yes -> download, close, install, relaunch
            string confirmMessage = !inPlace
                ? $"New Autocam version {newVersion} is available. " +
                    "Confirming will download it, close the app and open the new version in Finder; drag it into Applications to replace this one.\n\n" +
                    "Do you want to download the update?"
                : relaunch
                    ? $"New Autocam version {newVersion} is available. " +
                    "Confirming will download it, close the app, install the new version and reopen Autocam.\n\n" +
                    "Do you want to update now?"
                    : $"New Autocam version {newVersion} is available. " +
                    "Confirming will download it, exit and install the new version.\n\n" +
                    "Do you want to update now?";

            // The message has three variants: macOS drag-to-Applications, in-place with relaunch
            // and in-place without relaunch. Declining returns true because it is not a failure.
            if (!await ui.ConfirmAsync(confirmMessage, "New version available!"))
            {
                return true;
            }

            // Abort when another Autocam instance is open
            string? liveRoot = target ?? UpdateApplier.RunningInstanceRoot;
            // This check runs after confirmation but before anything is downloaded, so aborting
            // leaves no files behind.
            if (liveRoot != null && UpdateApplier.OtherInstanceRunning(liveRoot))
            {
                log?.Invoke("* update not started: another Autocam process is running from this install");
                ui.Failed("Another Autocam window or processing run is still open. Close it or let it finish, then update again.");
                return false;
            }

            // The payload is written inside this work directory; the error paths below delete only
            // the payload file, not the directory.
            string workDir = UpdateApplier.CreateWorkDir();
            string payloadFile = Path.Combine(workDir, UpdateApplier.PayloadFileName);
            // The linked source is handed to the progress UI, so the UI can cancel the download
            // without cancelling the caller's token, while cancelling the caller's token still
            // stops it.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            UpdateApplier.Helper? helper = null;
            bool helperStarted = false;

            // store changes to temp directory
            try
            {
                string phase1Message = inPlace && relaunch
                    ? "Please wait for the download to finish. Autocam will restart with the new version."
                    : "Please wait for the download to finish. The app will close and the installation will start.";

                // The download returns the SHA-256 of the bytes actually written to payloadFile.
                string actualSha256 = await DownloadWithProgressAsync(dwnLink, payloadFile, ui, phase1Message, linkedCts);
                // Sha256 is null when the signal had only two lines, and then the check is
                // skipped; the comparison ignores case because the computed hash is lower-case
                // hex.
                if (updateCheck.Sha256 != null && !string.Equals(actualSha256, updateCheck.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("checksum mismatch: expected " + updateCheck.Sha256 + ", got " + actualSha256);
                }

                // In-place update: prepare the installer helper
                if (inPlace)
                {
                    // Only an in-place update builds a helper; leaving helper null selects the
                    // disk-image branch below.
                    helper = await UpdateApplier.PrepareAsync(workDir, payloadFile, target, newVersion, relaunch, log, linkedCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the progress UI or the caller, including during PrepareAsync,
                // is not reported as a failure; only the payload file is removed.
                log?.Invoke("* update cancelled");
                TryDelete(payloadFile);
                return true;
            }
            catch (Exception ex)
            {
                // Any other error lands here, including a checksum mismatch or a failed HTTP
                // status, and Autocam is left unchanged.
                log?.Invoke("* update failed: " + ex.Message);

                TryDelete(payloadFile);
                ui.Failed("The update could not be installed. Autocam was not changed.");
                return false;
            }

            // When the helper has a start marker, the UI switches to the Installing message
            // instead of the download-complete notice.
            if (helper?.StartMarker == null)
            {
                ui.ProgressDone();
            }

            // Phase 2: close -> install -> relaunch
            // Case in-place update -> start the helper
            // else -> mount the dmg
            try
            {
                if (helper != null)
                {
                    log?.Invoke("* installing update " + newVersion + ", log: " + helper.LogPath);
                    // helperStarted is set right after the launch so that any later failure knows
                    // the installer may already be working with the payload.
                    Core.Utils.Process.ProcessRunner.StartDetached(helper.Executable, helper.Args);
                    helperStarted = true;

                    // Wait until the installer has started
                    if (helper.StartMarker != null)
                    {
                        ui.Installing("Starting the installer. This can take a minute while Windows checks the downloaded file.");
                        // A cancellation while waiting is an Exception too, so it reaches the
                        // catch below with helperStarted true and is reported as "may still be
                        // running".
                        await UpdateApplier.WaitForInstallerStartAsync(helper.StartMarker, linkedCts.Token);
                        log?.Invoke("* the installer is running");
                    }
                }
                else
                {
                    // Replacement = mount .dmg + drag Autocam into /Applications
                    string volume = "Autocam_" + Guid.NewGuid().ToString("N");
                    // The GUID in the volume name keeps the mount point from colliding with an
                    // existing volume.
                    string mountPoint = "/Volumes/" + volume;
                    // The steps are chained with &&, so the payload is removed only after the
                    // image is mounted and opened in Finder.
                    string command =
                        $"hdiutil attach \"{payloadFile}\" -mountpoint \"{mountPoint}\" -nobrowse -quiet && open \"{mountPoint}\" && rm \"{payloadFile}\"";

                    // A nonzero exit code from the shell is turned into an exception so it shares
                    // the failure path below.
                    int rc = await Core.Utils.Process.ProcessRunner.RunAsync(
                        "/bin/bash", "-lc \"" + command + "\"", log: null);
                    if (rc != 0)
                    {
                        throw new InvalidOperationException($"opening the update image failed ({rc})");
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Invoke("* update failed: " + ex.Message);
                // Once the helper is running, the payload and stage are left in place because the
                // installer may still be using them.
                if (helperStarted)
                {
                    ui.Failed("The installer was started but did not report back. It may still be running; let it finish before updating again.");
                    return false;
                }
                TryDelete(payloadFile);
                // DiscardStage receives null when no helper was prepared, which is the macOS
                // disk-image case.
                UpdateApplier.DiscardStage(helper?.Stage);
                ui.Failed("The update could not be installed. Autocam was not changed.");
                return false;
            }

            // On success this method never returns normally: logs are flushed and the process
            // exits with code 0.
            await Core.Utils.Logging.Logger.ShutdownAsync();
            System.Environment.Exit(0);
            return true; // unreachable
        }

        /// <summary>
        /// Removes traces of in-place updates that could not clean themselves up.
        /// </summary>
        public static Task CleanupLeftoversAsync()
            => UpdateApplier.CleanupLeftoversAsync();

        /// <summary>Returns the message of the last failed update, if any</summary>
        public static string? TakeLastUpdateFailure() => UpdateApplier.TakeFailure();

        private static void TryDelete(string path)
        {
            // This is best effort; a missing file or a failed delete is ignored.
            try { File.Delete(path); } catch { /* nothing to report */ }
        }

        /// <summary>
        /// Asks the update signal endpoint for the newest available version of Autocam
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdateAvailabilityAsync(
            string currentVersion,
            CancellationToken ct = default, Action<string>? log = null)
        {
            // With the override set, a trailing slash is trimmed from it and the part of the
            // signal URL after the default base is appended, for example
            // "/win/x86_64.update_signal.txt".
            string? url = GetUpdateSignalUrl();
            string? baseUrl = Environment.GetEnvironmentVariable("UPDATE_SIGNAL_BASE_URL");
            if (url != null && !string.IsNullOrWhiteSpace(baseUrl))
            {
                url = baseUrl.TrimEnd('/') + url[SIGNAL_BASE_URL.Length..];
            }

            // An unsupported operating system gives a null URL and is treated as no update.
            if (string.IsNullOrWhiteSpace(url))
            {
                return default;
            }

            string[] updateSignalData;
            string latestVersion, downloadUrl;
            string? sha256;

            try
            {
                // The 5-second timeout limits how long the check can wait; a timeout throws and
                // returns default via the catch.
                using var http = new HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(5),
                };
                // The signal text is a version line, a download URL line and an optional SHA-256
                // line; blank lines are dropped and each line is trimmed later, which also removes
                // a trailing '\r'.
                updateSignalData = (await http.GetStringAsync(url, ct).ConfigureAwait(false))
                                        .Trim()
                                        .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception ex)
            {
                log?.Invoke("* exception in GET(update_signal): " + ex.Message);

                return default;
            }

            // A signal with fewer than two lines gives no usable link, so it is treated as no
            // update.
            if (updateSignalData.Length < 2)
            {
                return default;
            }

            latestVersion = updateSignalData[0].Trim();
            downloadUrl = updateSignalData[1].Trim();
            // sha256 can be null although the record field is non-nullable; the ! only silences
            // the warning, and CheckForUpdatesAsync tests for null.
            sha256 = updateSignalData.Length > 2 ? updateSignalData[2].Trim() : null;

            // An equal or older remote version returns default, so only a strictly newer one is
            // offered.
            return CompareVersions(latestVersion, currentVersion) <= 0
                ? default
                : new UpdateCheckResult(true, latestVersion, downloadUrl, sha256!);
        }

        /// <summary>
        /// Returns the update signal URL for the operating system the process is running on
        /// </summary>
        private static string? GetUpdateSignalUrl()
        { 
            // Windows and Linux always use the x86_64 signal whatever the architecture; only macOS
            // picks a signal by architecture.
            if (Core.Runtime.EnvironmentResolver.IsWindows)
            {
                return WIN_X86_64_SIGNAL;
            }

            if (Core.Runtime.EnvironmentResolver.IsLinux)
            {
                return LNX_X86_64_SIGNAL;
            }

            if (Core.Runtime.EnvironmentResolver.IsMacOS)
            {
                if (Core.Runtime.EnvironmentResolver.Arch == Architecture.Arm64)
                {
                    return MAC_ARM64_SIGNAL;
                }
                else
                {
                    return MAC_X86_64_SIGNAL;
                }
            }

            return null;
        }

        /// <summary>
        /// compares to versions in MAJOR.MINOR.PATCH notation
        /// </summary>
        private static int CompareVersions(string remote, string local)
        {
            // Parts are compared left to right, and missing or non-numeric parts count as 0:
            // "1.10" vs "1.9.0" gives 1 because 10 > 9, "1.2" vs "1.2.0" gives 0, and "1.2.0-beta"
            // reads its last part as 0.
            string[] remoteParts = remote.Split('.');
            string[] localParts = local.Split('.');
            for (int i = 0; i < Math.Max(remoteParts.Length, localParts.Length); i++)
            {
                int remoteNum = i < remoteParts.Length && int.TryParse(remoteParts[i], out int r) ? r : 0;
                int localNum = i < localParts.Length && int.TryParse(localParts[i], out int l) ? l : 0;
                if (remoteNum != localNum)
                {
                    // The parts differ here, so >= acts as >; the result is 1 for a newer remote
                    // and -1 for an older one.
                    return remoteNum >= localNum ? 1 : -1;
                }
            }
            return 0;
        }

        // Downloads url to destPath while reporting progress on ui
        // Returns the SHA-256 of the downloaded file, in the lower-case hex notation the update signal uses
        private static async Task<string> DownloadWithProgressAsync(string url, string destPath, IUpdaterUI ui, string message, CancellationTokenSource cts)
        {
            // The timeout is infinite because a large payload could exceed HttpClient's default
            // 100 seconds; only the token stops the download.
            using var http = new HttpClient
            {
                Timeout = Timeout.InfiniteTimeSpan
            };

            // ResponseHeadersRead streams the body instead of buffering it, and the status is
            // checked before the destination file is created.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            resp.EnsureSuccessStatusCode();

            // Without a Content-Length the bar is still drawn but never advances.
            long total = resp.Content.Headers.ContentLength ?? -1L;
            bool canReport = total > 0;

            await using var src = await resp.Content.ReadAsStreamAsync(cts.Token);
            // FileMode.Create overwrites any earlier payload with the same name.
            await using var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

            var buffer = new byte[1 << 20]; // bytes for 1 MB buffer
            long read = 0;
            int lastPct = 0;

            ui.ProgressStart("Download in progress", message, cts);

            while (true)
            {
                int n = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), cts.Token);
                if (n <= 0)
                {
                    break;
                }

                await dst.WriteAsync(buffer.AsMemory(0, n), cts.Token);
                // The same bytes that were written are hashed, so the hash matches the file
                // without reading it back.
                hash.AppendData(buffer, 0, n);

                read += n;
                if (canReport)
                {
                    // Cast from long to int 
                    int pct = (total > 0) ? (int)((100L * read) / total) : 0;
                    if (pct != lastPct)
                    {
                        ui.ProgressUpdate(pct);
                        lastPct = pct;
                    }
                }
                
            }

            // The result is 64 lower-case hex characters.
            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }
    }

    /// <summary>
    /// CLI updater used for running Autocam from terminal
    /// </summary>
    public sealed class ConsoleUpdater : IUpdaterUI
    {
        /// <summary>
        /// Confirms that the user wants to update
        /// </summary>
        public Task<bool> ConfirmAsync(string message, string title)
        {
            Console.WriteLine("\n" + title);
            // The default is no: any key other than Y, or any line other than "y", declines.
            Console.WriteLine(message + " [y/N]");
            // Without a terminal the answer is read as a line
            var yes = Console.IsInputRedirected
                ? string.Equals(Console.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase)
                : Console.ReadKey().Key == ConsoleKey.Y;
            // This ends the line after the echoed key or the typed answer.
            Console.WriteLine();
            return Task.FromResult(yes);
        }
        /// <summary>
        /// Initialises the progressbar
        /// </summary>
        public void ProgressStart(string title, string message,  CancellationTokenSource cts)
        {
            Console.WriteLine(title + " - " + message);
            Console.Write("[");
            // The bar has 50 cells, so each cell stands for 2 percent.
            for (int i = 0; i < 50; i++)
            {
                Console.Write(" ");
            }
            Console.Write("] 0%");
        }
        /// <summary>
        /// Updates progressbar with percentages
        /// </summary>
        public void ProgressUpdate(int percent)
        {
            // Redrawing needs cursor positioning, which only makes sense on a real console, so
            // redirected output gets no progress updates.
            if (Console.IsOutputRedirected)
            {
                return;
            }
            // The bar is redrawn in place at column 0 of the current line; for example 53% gives
            // 26 filled cells.
            Console.SetCursorPosition(0, Console.CursorTop);
            Console.Write("[");
            int filledLength = percent / 2;
            for (int i = 0; i < 50; i++)
            {
                if (i < filledLength)
                    Console.Write("=");
                else
                    Console.Write(" ");
            }
            Console.Write($"] {percent}%");
        }
        /// <summary>
        /// function called on completion of the progress bar
        /// </summary>
        public void ProgressDone()
        {
            // The leading newline moves past the progress bar line.
            Console.WriteLine("\nDownload complete. Starting the update process.");
        }
        /// <summary>
        /// Function called on failure to update in CLI mode
        /// </summary>
        public void Failed(string message)
        {
            Console.WriteLine("\n" + message);
        }
        /// <summary>
        /// Prints a notice when the update cannot be installed in place
        /// </summary>
        public void OfferDownload(string message, string url)
        {
            // The url is not printed separately because CheckForUpdatesAsync already puts the link
            // into the message.
            Console.WriteLine("\n" + message);
        }

        public void Installing(string message)
        {
            // This shows the wait message while the installer helper starts.
            Console.WriteLine(message);
        }
    }
}
