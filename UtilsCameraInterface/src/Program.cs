/*
 * Runs an interactive console session against a single camera. It discovers ONVIF cameras and lets
 * the user pick one or type an IP address, then connects with a Reolink client and turns recording
 * off for the rest of the run. With recording off it takes a live snapshot, searches recordings in
 * a time window and lets the user pick files. For the picked files it writes an FFmpeg parts list,
 * saves a thumbnail per file and downloads them with console progress. A shared cancellation
 * source ties Ctrl+C to every awaited call, and the outer finally turns recording back on if this
 * run turned it off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utils.CameraInterface.Providers.Onvif;
using Utils.CameraInterface.Core;
using Utils.CameraInterface.Providers.Reolink;
using Nornevia;
using System.Diagnostics;
using Utils.CameraInterface.Utils;

namespace Utils.CameraInterface;

internal class Program
{
    /// <summary>
    /// Treats a non-null string as an error: it prints the string to stderr and returns true. Every
    /// client call in this file returns null on success, so each call site can write `if
    /// (ErrorOccurred(...)) return;`.
    /// </summary>
    private static bool ErrorOccurred(string? errString)
    {
        if (errString != null)
        {
            Console.Error.WriteLine(errString);
            return true;
        }

        return false;
    }

    private static async Task Main()
    {
        Console.WriteLine("--- Reolink Video Downloader CLI ---");

        FFmpegUtils.Configure(@"ffmpeg");

        ICameraDiscovery discovery = new OnvifDiscoveryService();

        var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive after Ctrl+C, so cancellation reaches the
        // awaited calls through cts and the finally block below still gets to restore recording.
        Console.CancelKeyPress += (s, e) =>
        {
            Console.WriteLine("Cancellation requested...");
            e.Cancel = true;
            cts.Cancel();
        };

        Console.WriteLine("Discovering ONVIF cameras (2s timeout)...");
        var discovered = new List<Core.Models.DiscoveredCamera>();
        int cnt = 0;
        try
        {
            // Cancelling here returns before any camera setting has changed, so there is nothing
            // to restore.
            await foreach (var c in discovery.DiscoverAsync(2, cts.Token))
            {
                discovered.Add(c);
                // The printed number is the list index that the selection prompt below expects.
                Console.WriteLine($"{cnt++}: {c.IpAddress}  {c.Manufacturer} {c.Model}");
            }
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("Camera discovery cancelled.");
            return;
        }

        string ip;

        if (discovered.Any())
        {
            Console.Write("Select camera index [0]: ");
            // Empty, non-numeric or out-of-range input falls back to the first camera; for
            // example, "7" with three cameras found selects index 0.
            if (!int.TryParse(Console.ReadLine(), out var idx) || idx < 0 || idx >= discovered.Count)
                idx = 0;
            ip = discovered[idx].IpAddress;
        }
        else
        {
            Console.Write("No cameras found. Enter Camera IP Address: ");
            // The null-forgiving operator only silences the compiler; a null from ReadLine is
            // still caught by the IsNullOrWhiteSpace check.
            ip = Console.ReadLine()!;
            if (string.IsNullOrWhiteSpace(ip))
            {
                Console.WriteLine("IP Address cannot be empty.");
                return;
            }
        }

        Console.Write("Enter Username [admin]: ");
        string? user = Console.ReadLine();
        user = string.IsNullOrWhiteSpace(user) ? "admin" : user;

        Console.Write("Enter Password: ");
        // Reads the password with masked echo and returns an empty string if the user presses
        // Enter at once, which triggers the fallback below.
        string? pass = ConsoleUtils.ReadPassword();
        if (string.IsNullOrEmpty(pass))
        {
            Console.WriteLine("\nUsing default password for testing.");
            pass = "<default-password>";
        }
        else
        {
            Console.WriteLine();
        }

        // Every other ReolinkClient call returns a "not connected" error until ConnectAsync has
        // succeeded.
        ICameraClient camera = new ReolinkClient();
        bool restoreRecording = false;

        try
        {
            Console.WriteLine($"Connecting to {ip}...");
            if (ErrorOccurred(await camera.ConnectAsync(ip, user, pass!, cts.Token)))
            {
                return;
            }

            Console.WriteLine("Connected.");

            Console.Write("Start (yyyy-MM-dd HH:mm): ");
            DateTime start = DateTime.Parse("2025-06-11 16:01");
            Console.Write("End   (yyyy-MM-dd HH:mm): ");
            DateTime end = DateTime.Parse("2025-07-11 17:00");

            // The current recording state is read before recording is switched off, so the
            // original state can be put back at the end.
            var (recordingEnabled, errIsRecording) = await camera.IsRecordingEnabledAsync(cts.Token);

            if (ErrorOccurred(errIsRecording))
            {
                return;
            }

            Console.WriteLine($"Recording enabled: {recordingEnabled}");

            var (liveStreamUrl, errLiveStreamUrl) = await camera.GetLiveStreamUrlAsync(cts.Token);

            if (ErrorOccurred(errLiveStreamUrl))
            {
                return;
            }

            Console.WriteLine("Camera's live stream URL: " + liveStreamUrl);

            if (ErrorOccurred(await camera.SetRecordingEnabledAsync(false, cts.Token)))
            {
                return;
            }
            // This is set only after the disable call succeeded. The finally block therefore
            // re-enables recording only when it was on before and this run actually turned it off.
            restoreRecording = recordingEnabled;

            var snapWatch = System.Diagnostics.Stopwatch.StartNew();

            var (snapshotData, errSnap) = await camera.TakeLiveSnapshotAsync(cts.Token);

            if (ErrorOccurred(errSnap))
            {
                return;
            }

            snapWatch.Stop();
            Console.WriteLine($"Time to take live snapshot: {snapWatch.ElapsedMilliseconds} ms");
            // The snapshot bytes are only measured here; nothing writes them to disk.
            if (snapshotData != null && snapshotData.Length > 0)
            {
                Console.WriteLine($"Snapshot size: {snapshotData.Length} bytes.");
            }

            Console.WriteLine($"\nSearching from {start} to {end}...");
            var (files, errSearch) = await camera.SearchAsync(start, end, cts.Token);

            if (ErrorOccurred(errSearch))
            {
                return;
            }

            if (!files.Any())
            {
                Console.WriteLine("No recordings found.");
                return;
            }

            Console.WriteLine("Found recordings:");
            for (int i = 0; i < files.Count; i++)
            {
                var f = files[i];
                // Sizes are in decimal megabytes; for example, 2,500,000 bytes prints as 2.5 MB.
                Console.WriteLine($"{i}: ({f.StartTime:yyyy-MM-dd}) {f.StartTime:HH:mm:ss} -> {f.EndTime:HH:mm:ss}  [{f.SizeBytes / 1_000_000.0:F1} MB]");
            }

            Console.Write("Enter indices to download (comma-sep, or 'all'): ");
            var sel = Console.ReadLine();
            IList<int> indices;
            // The answer "all" is trimmed and matched case-insensitively, and selects every index
            // in order.
            if (sel?.Trim().Equals("all", StringComparison.OrdinalIgnoreCase) == true)
            {
                indices = Enumerable.Range(0, files.Count).ToList();
            }
            else
            {
                // Non-numeric entries map to -1 and are dropped along with out-of-range ones, then
                // duplicates go. For example, "1, 3,x,3,9" with five files gives [1, 3].
                indices = sel!.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s.Trim(), out var v) ? v : -1)
                    .Where(i => i >= 0 && i < files.Count)
                    .Distinct()
                    .ToList();
            }

            var selected = indices.Select(i => files[i]).ToList();

            if (!selected.Any())
            {
                Console.WriteLine("No valid selections or no files selected.");
                return;
            }

            // Downloads go to a "Downloads" folder next to the current working directory, not
            // inside it.
            string destDir = Path.Join(Directory.GetCurrentDirectory(), "..", "Downloads");

            if (!Directory.Exists(destDir))
            {
                Console.WriteLine($"Directory '{destDir}' does not exist. Creating...");
                Directory.CreateDirectory(destDir!);
            }

            // All URLs are resolved before anything is written, so one failing file aborts the run
            // before parts.txt exists.
            List<string> urls = new List<string>();
            foreach (var file in selected)
            {
                var (url, err) = await camera.GetVideoUrlAsync(file);

                if (ErrorOccurred(err))
                {
                    return;
                }
                urls.Add(url!);
            }

            if (ErrorOccurred(await FFmpegUtils.CreatePartsFileAsync(urls, Path.Combine(destDir, "parts.txt"), cts.Token)))
            {
                return;
            }

            Console.WriteLine($"Created parts.txt in {destDir}");

            var watch = System.Diagnostics.Stopwatch.StartNew();

            // The semaphore allows at most two thumbnail extractions at once. The loop waits
            // before starting each task, so it stalls while two are running.
            var semaphore = new SemaphoreSlim(2);
            var tasks = new List<Task>();
            foreach (var file in selected)
            {
                await semaphore.WaitAsync();

                var task = Task.Run(async () =>
                {
                    try
                    {
                        string thumbPath = Path.Combine(destDir, Path.GetFileNameWithoutExtension(file.Name) + ".jpg");
                        if (ErrorOccurred(await camera.SaveVideoSnapshotAsync(file, thumbPath, cts.Token)))
                        {
                            return;
                        }
                    }
                    finally
                    {
                        // The release sits in finally so a failed or throwing extraction still
                        // frees its slot; otherwise the loop above could wait forever.
                        semaphore.Release();
                    }
                });
                tasks.Add(task);
            }

            // If any task threw, WhenAll rethrows here and the outer catch blocks handle it. Error
            // strings from single files only print and do not stop the others.
            await Task.WhenAll(tasks);

            watch.Stop();
            Console.WriteLine($"Time to save snapshots: {watch.ElapsedMilliseconds} ms");

            Console.WriteLine($"Downloading {selected.Count} files to {destDir}...");

            var progress = new Progress<Core.Models.ProgressInfo>(info =>
            {
                // The leading \r redraws the same console line, and the trailing spaces clear
                // leftover characters from a longer earlier line.
                Console.Write($"\rProgress: {info.BytesCompleted / 1_000_000.0:F1}/{info.TotalBytes / 1_000_000.0:F1} MB ({info.PercentageBytes:F0}%) | Files: {info.FilesCompleted}/{info.TotalFiles}, Failed: {info.FilesFailed}          ");
                // A newline is written once every file has finished or failed. The TotalFiles
                // check stops an empty report from triggering it.
                if (info.FilesCompleted + info.FilesFailed == info.TotalFiles && info.TotalFiles > 0)
                    Console.WriteLine();
            });

            var downloadWatch = System.Diagnostics.Stopwatch.StartNew();

            if (ErrorOccurred(await camera.DownloadAsync(selected, destDir, progress, cts.Token)))
            {
                return;
            }

            downloadWatch.Stop();
            Console.WriteLine($"Total download time: {downloadWatch.ElapsedMilliseconds / 1000.0:F1} s");
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("\nOperation was cancelled by the user or system.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"\nThis should not happen! An unexpected error occurred: {ex}");
        }
        finally
        {
            // CancellationToken.None is used because cts may already be cancelled by Ctrl+C, and
            // the restore call must still go through.
            if (restoreRecording)
            {
                ErrorOccurred(await camera.SetRecordingEnabledAsync(true, CancellationToken.None));
            }
            // The source is disposed only after the restore call, which is the last code that
            // could still use it.
            cts.Dispose();
        }

        Console.WriteLine("Finished.");
    }
}
