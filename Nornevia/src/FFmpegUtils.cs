using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Nornevia;

public static class FFmpegUtils
{
    private static string? _ffmpegPath;
    private static readonly string[] LiveStreamPrefixes =
    [
        "rtsp://", "rtsps://", "rtmp://", "rtmps://", "srt://", "udp://", "tcp://"
    ];

    private static bool IsLiveStream(string source)
    {
        foreach (string prefix in LiveStreamPrefixes)
        {
            if (source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The configured path to the FFmpeg executable. Throws if <see cref="Configure"/> has not been
    /// called yet (FFmpegUtils ships no bundled binary; the host injects the path).
    /// </summary>
    public static string FFmpegPath =>
        _ffmpegPath ?? throw new InvalidOperationException(
            $"{nameof(FFmpegUtils)} is not configured. Call {nameof(FFmpegUtils)}.{nameof(Configure)}(ffmpegPath) during initialization.");

    /// <summary>
    /// Configures the path to the FFmpeg executable. Must be called before any other member of this
    /// class — typically during host startup composition or test module initialization. The given
    /// path is resolved to an absolute one. Configuring the same path again is a harmless no-op;
    /// configuring a different path throws <see cref="InvalidOperationException"/> (the rejected
    /// path never becomes the active one).
    /// </summary>
    public static void Configure(string ffmpegPath)
    {
        if (string.IsNullOrWhiteSpace(ffmpegPath))
            throw new ArgumentException("FFmpeg path must not be empty.", nameof(ffmpegPath));
        var resolvedPath = Path.GetFullPath(ffmpegPath);
        // The first valid call wins. Later calls are compared ordinally against the resolved
        // absolute path, so a relative and an absolute spelling of the same file count as equal.
        if (_ffmpegPath == null) {
            _ffmpegPath = resolvedPath;
            return;
        }
        if (!string.Equals(_ffmpegPath, resolvedPath, StringComparison.Ordinal)) {
            throw new InvalidOperationException(
                $"{nameof(FFmpegUtils)} is already configured and cannot be reconfigured to {resolvedPath}.");
        }
    }

    public static readonly Dictionary<string, string> AllVideoEncoders = new()
    {
        { "H.264 NVIDIA", "h264_nvenc" },
        { "HEVC NVIDIA", "hevc_nvenc" },
        { "AV1 NVIDIA", "av1_nvenc" },
        { "H.264 AMD", "h264_amf" },
        { "HEVC AMD", "hevc_amf" },
        { "H.264 Intel", "h264_qsv" },
        { "HEVC Intel", "hevc_qsv" },
        { "AV1 Intel", "av1_qsv" },
        { "H.264 Apple", "h264_videotoolbox" },
        { "HEVC Apple", "hevc_videotoolbox" },
        { "H.264 VAAPI", "h264_vaapi" },
        { "HEVC VAAPI", "hevc_vaapi" },
        { "H.264 Software", "libx264" },
        { "HEVC Software", "libx265" },
        { "H.264 Windows", "h264_mf" },
        { "HEVC Windows", "hevc_mf" },
        { "MPEG-4", "mpeg4" }
    };

    /// <summary>
    /// The lazy task runs detection with the default 720p probe and no log. A faulted or cancelled
    /// task stays cached for the lifetime of the process.
    /// </summary>
    private static readonly System.Lazy<Task<Dictionary<string, string>>> detectedEncoders = new(() => GetAvailableVideoEncodersAsync());
    /// <summary>Detected once per process; cheap after the first call.</summary>
    public static Task<Dictionary<string, string>> DetectedEncodersAsync => detectedEncoders.Value;

    /// <summary>
    /// Returns a map of encoder friendly names to FFmpeg codec names that are available in the
    /// configured FFmpeg build on this machine. Each candidate is probed by encoding one synthetic
    /// frame.
    /// </summary>
    public static async Task<Dictionary<string, string>> GetAvailableVideoEncodersAsync(
        (int Width, int Height)? videoResolution = null,
        CancellationToken cancellationToken = default,
        Action<string>? log = null)
    {
        // A local with the same name shadows the static lazy field inside this method.
        Dictionary<string, string> detectedEncoders = [];
        foreach (KeyValuePair<string, string> encoder in AllVideoEncoders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Probes run one after another in dictionary order. With the 5 s timeout, a run where
            // every probe hangs takes up to 17 × 5 = 85 s.
            if (await CheckEncoderAsync(FFmpegPath, encoder.Value, videoResolution ?? (1280, 720), cancellationToken, log)
                .ConfigureAwait(false))
                detectedEncoders[encoder.Key] = encoder.Value;
        }

        return detectedEncoders;
    }
    // The probe encodes a tiny synthetic frame — no input, no network. A hanging probe must not
    // stall the whole detection scan, so on timeout the encoder is treated as unavailable.
    private static readonly TimeSpan EncoderProbeTimeout = TimeSpan.FromSeconds(5);

    private static async Task<bool> CheckEncoderAsync(
        string ffmpegPath,
        string encoder,
        (int Width, int Height) videoResolution,
        CancellationToken cancellationToken = default,
        Action<string>? log = null)
    {
        using CancellationTokenSource probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        probeCts.CancelAfter(EncoderProbeTimeout);
        try
        {
            // A synthetic frame through the real encoder proves it initializes — codec names do
            // compile in while the card refuses to open a context.
            string commandArgs = $"-f lavfi -i nullsrc=s={videoResolution.Width}x{videoResolution.Height} -c:v {encoder} -frames:v 1 -f null -";
            int exitCode = await RunProcessAsync(ffmpegPath, commandArgs, probeCts.Token).ConfigureAwait(false);
            return exitCode == 0;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // the caller cancelled — that propagates, unlike the probe's own timeout below.
        }
        catch (OperationCanceledException)
        {
            log?.Invoke($"[ffmpeg] encoder probe for {encoder} timed out after {EncoderProbeTimeout.TotalSeconds:0}s; treating it as unavailable.");
            return false;
        }
        catch
        {
            return false; // unable to run ffmpeg or use the encoder
        }
    }

    /// <summary>
    /// Writes the file FFmpeg's concat demuxer consumes to list one history video per line as
    /// "file 'url'". An existing file at the output path is overwritten.
    /// </summary>
    /// <param name="urls">URL of every segment to include in the parts file in playback order.</param>
    /// <param name="outputFilePath">The path to the output file.</param>
    /// <param name="durations">Optional per-url durations in seconds (same order and length as
    /// <paramref name="urls"/>, all positive). Given, each entry also gets a per-url "duration"
    /// line, so the concat demuxer places file boundaries at the given durations instead of the
    /// probed ones.</param>
    /// <returns>The error message, or null when no error occurred.</returns>
    public static async Task<string?> CreatePartsFileAsync(IEnumerable<string> urls, string outputFilePath, CancellationToken cancellationToken = default, IReadOnlyList<double>? durations = null)
    {
        if (urls == null)
            return $"Argument error in {nameof(CreatePartsFileAsync)}: URLs is null.";
        if (string.IsNullOrWhiteSpace(outputFilePath))
            return $"Argument error in {nameof(CreatePartsFileAsync)}: {nameof(outputFilePath)} is null.";
        // Without BOM UTF8 encoding
        UTF8Encoding encoding = new(false);
        List<string> lines = [];
        int urlIndex = 0;
        foreach (string url in urls)
        {
            if (string.IsNullOrWhiteSpace(url)) continue;
            // Inside a single-quoted concat entry a quote can't be escaped directly, so each '
            // becomes '\'' (close the quote, add an escaped quote, reopen). For example, it's.mp4
            // is written as file 'it'\''s.mp4'. The demuxer resolves relative entries against the
            // list's folder, so relative paths are written absolute; URLs are kept as they are.
            string fixedUrl = (url.Contains("://") ? url : Path.GetFullPath(url)).Replace("'", "'\\''");
            lines.Add($"file '{fixedUrl}'");
            if (durations != null) {
                // urlIndex counts only the URLs that were written, because blank ones are skipped
                // above. So durations must line up with the non-blank URLs, not with the raw
                // sequence.
                if (urlIndex >= durations.Count || durations[urlIndex] <= 0)
                    return $"Argument error in {nameof(CreatePartsFileAsync)}: {nameof(durations)} must hold one positive value per url.";
                // F6 with the invariant culture always gives a dot decimal separator and six
                // places, e.g. 2.5 becomes "2.500000". A comma decimal would not parse as a
                // duration.
                lines.Add("duration " + durations[urlIndex].ToString("F6", CultureInfo.InvariantCulture));
            }
            urlIndex++;
        }
        // This catches a durations list that is longer than the written URLs. A list that is too
        // short is already rejected inside the loop.
        if (durations != null && durations.Count != urlIndex)
            return $"Argument error in {nameof(CreatePartsFileAsync)}: {nameof(durations)} must hold one positive value per url.";
        await File.WriteAllLinesAsync(outputFilePath, lines, encoding, cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return null;
    }

    /// <summary>
    /// Saves a snapshot of a video file at a specific time to a single image file.
    /// </summary>
    /// <returns>The error message, or null when no error occurred.</returns>
    public static async Task<string?> SaveVideoSnapshotAsync(string source, string outputImagePath, double seekTime = 0, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(source))
            return $"Argument error in {nameof(SaveVideoSnapshotAsync)}: url is null.";
        if (string.IsNullOrWhiteSpace(outputImagePath))
            return $"Argument error in {nameof(SaveVideoSnapshotAsync)}: {nameof(outputImagePath)} is null.";
        if (Path.GetDirectoryName(outputImagePath) is { Length: > 0 } outputImageDirectory)
            Directory.CreateDirectory(outputImageDirectory);
        NumberFormatInfo format = new() { NumberDecimalSeparator = "." };
        // Zero means no -ss option at all. The custom NumberFormatInfo forces a dot separator
        // whatever the current culture.
        string seek = seekTime != 0 ? "-ss " + seekTime.ToString(format) : string.Empty;
        // This check is case-sensitive and also matches rtsps. IsLiveStream below ignores case.
        string preInput = source.StartsWith("rtsp") ? "-rtsp_flags prefer_tcp" : string.Empty;
        // For live streams, take the first keyframe and pass frames through without rate conversion.
        bool isLiveStream = IsLiveStream(source);
        // select=key keeps only keyframes, so the single output frame is a complete picture rather
        // than one decoded from a partial group of frames.
        string postInput = isLiveStream ? "-vf select=key -fps_mode passthrough" : string.Empty;
        ProcessStartInfo startInfo = new()
        {
            FileName = FFmpegPath,
            RedirectStandardError = true,
            RedirectStandardOutput = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Exactly one video frame (-frames:v 1).
        string[] arguments =
        [
            "-hide_banner", "-y",
            .. preInput.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            .. seek.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            "-i", source,
            .. postInput.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            "-frames:v", "1", outputImagePath
        ];
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using Process process = new()
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        StringBuilder errorOutput = new();
        // Read the error output asynchronously. Otherwise, if FFmpeg writes output to the error
        // stream then after filling up the output buffer it will wait until its output is read.
        process.ErrorDataReceived += new DataReceivedEventHandler((_, args) =>
        {
            if (args.Data != null)
                errorOutput.AppendLine(args.Data);
        });
        if (!process.Start())
            return $"Error in {nameof(SaveVideoSnapshotAsync)}: Failed to start FFmpeg process.";
        process.BeginErrorReadLine();
        using CancellationTokenSource waitCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (isLiveStream)
            waitCts.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            await process.WaitForExitAsync(waitCts.Token).ConfigureAwait(false);
            // This turns the caller's cancellation into a throw even if FFmpeg happened to exit at
            // the same moment.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (TaskCanceledException)
        {
            await TryKillProcessAsync(process).ConfigureAwait(false);
            // Clean up the partial output file.
            if (File.Exists(outputImagePath)) {
                try { File.Delete(outputImagePath); } catch { }
            }
            // On caller cancellation execution falls through, and the killed process's exit code
            // then produces the failure message below.
            if (!cancellationToken.IsCancellationRequested)
                return $"Error in {nameof(SaveVideoSnapshotAsync)}: FFmpeg timed out taking a snapshot from {source}.";
        }
        // A zero exit code without an output file is also treated as failure.
        if (process.ExitCode != 0 || !File.Exists(outputImagePath))
        {
            return $"Error in {nameof(SaveVideoSnapshotAsync)}: FFmpeg failed to save snapshot from {source}. Exit Code: {process.ExitCode}. FFmpeg log:\n{errorOutput}.";
        }
        return null;
    }

    /// <summary>
    /// Starts an asynchronous FFmpeg process that combines media files listed in the specified parts file and
    /// outputs the result to the given file path. Reports byte-level progress in real time.
    /// </summary>
    /// <returns>The error message, or null when no error occurred.</returns>
    public static async Task<string?> DownloadAndCombineAsync(string partsFilePath, string outputFilePath, IProgress<long>? ffmpegByteProgress = null, IProgress<string>? ffmpegLogProgress = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(partsFilePath))
            return $"Argument error in {nameof(DownloadAndCombineAsync)}: {nameof(partsFilePath)} is null.";
        if (string.IsNullOrWhiteSpace(outputFilePath))
            return $"Argument error in {nameof(DownloadAndCombineAsync)}: {nameof(outputFilePath)} is null.";
        if (Path.GetDirectoryName(outputFilePath) is { Length: > 0 } outputFileDirectory)
            Directory.CreateDirectory(outputFileDirectory);
        // FFmpeg writes `-progress` key=value lines to this file periodically.
        string tempProgressFilePath = Path.GetTempFileName();
        // The initial zero lets the receiver show a started state before FFmpeg produces any
        // progress.
        ffmpegByteProgress?.Report(0L);
        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = FFmpegPath,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // -progress writes key=value lines (total_size=N, out_time=HH:MM:SS.μ, …) about
            // the run, separate from the log stderr already carries.
            string[] arguments =
            [
                "-hide_banner", "-loglevel", "error",
                "-f", "concat", "-safe", "0", "-protocol_whitelist", "file,http,https,tcp,tls", "-i", partsFilePath,
                "-progress", tempProgressFilePath,
                "-c", "copy", "-y", outputFilePath
            ];
            foreach (string argument in arguments)
                startInfo.ArgumentList.Add(argument);
            using Process process = new()
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            StringBuilder errorMessages = new();
            process.ErrorDataReceived += (_, args) =>
            {
                if (args.Data != null)
                {
                    ffmpegLogProgress?.Report(args.Data);
                    errorMessages.AppendLine(args.Data);
                }
            };

            if (!process.Start())
                return $"Error in {nameof(DownloadAndCombineAsync)}: Failed to start FFmpeg process.";

            process.BeginErrorReadLine();

            // Background task to monitor the progress file and report progress
            Task progressMonitoringTask = Task.Run(async () =>
            {
                long lastReportedBytes = 0;
                long streamReadPosition = 0;

                // The loop stops once FFmpeg exits or the caller cancels. Whatever was flushed
                // afterwards is picked up by the final read below.
                while (!process.HasExited && !cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        if (!File.Exists(tempProgressFilePath)) {
                            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                            cancellationToken.ThrowIfCancellationRequested();
                            continue;
                        }
                        using (FileStream fs = new(tempProgressFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            if (fs.Length > streamReadPosition) {
                                fs.Seek(streamReadPosition, SeekOrigin.Begin);
                                using StreamReader reader = new(fs);
                                string content = await reader.ReadToEndAsync().ConfigureAwait(false);
                                cancellationToken.ThrowIfCancellationRequested();
                                // The position is taken after ReadToEndAsync, so the next pass
                                // reads only bytes appended since then. The reader buffers to the
                                // end of the stream, so fs.Position is at or past the end of the
                                // content just read.
                                streamReadPosition = fs.Position;
                                if (!string.IsNullOrEmpty(content))
                                {
                                    long currentBytes = ParseBytesFromFFmpegProgress(content);
                                    // Progress only moves forward. A zero, meaning no total_size
                                    // line was found in this chunk, or a smaller value is never
                                    // reported.
                                    if (currentBytes > 0 && currentBytes > lastReportedBytes)
                                    {
                                        ffmpegByteProgress?.Report(currentBytes);
                                        lastReportedBytes = currentBytes;
                                    }
                                }
                            }
                        }
                        await Task.Delay(500, cancellationToken).ConfigureAwait(false); // Check every half second
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    catch (IOException) { }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex) { ffmpegLogProgress?.Report("Progress monitor error: " + ex.Message); break; }
                }

                // Final read to capture last progress
                if (File.Exists(tempProgressFilePath))
                {
                    try
                    {
                        string finalContent = await File.ReadAllTextAsync(tempProgressFilePath, cancellationToken).ConfigureAwait(false);
                        cancellationToken.ThrowIfCancellationRequested();
                        long finalBytes = ParseBytesFromFFmpegProgress(finalContent);
                        // The final read parses the whole file rather than only the new tail.
                        // Because the parse takes the last total_size line, the result still
                        // matches the most recent block.
                        if (finalBytes > lastReportedBytes)
                            ffmpegByteProgress?.Report(finalBytes);
                    }
                    catch (IOException) { }
                }
            }, cancellationToken);

            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                // The output is deleted after the kill so that a half-written file is not left
                // looking like a finished result.
                await TryKillProcessAsync(process).ConfigureAwait(false);
                if (File.Exists(outputFilePath)) {
                    try { File.Delete(outputFilePath); } catch { }
                }
                // Cancellation propagates to the caller as an exception instead of being returned
                // as an error string.
                throw;
            }
            finally
            {
                // The monitor is always awaited, even on cancel, so it finishes before the finally
                // below deletes the progress file. The monitor only breaks out on cancellation or
                // other exceptions, so awaiting it does not replace the OperationCanceledException
                // being rethrown.
                await progressMonitoringTask.ConfigureAwait(false);
            }

            if (process.ExitCode != 0)
                return $"Error in {nameof(DownloadAndCombineAsync)}: FFmpeg process failed. Exit Code: {process.ExitCode}. Errors: {errorMessages}";
        }
        finally
        {
            if (File.Exists(tempProgressFilePath))
            {
                try { File.Delete(tempProgressFilePath); } catch { }
            }
        }

        return null;
    }

    private static async Task<int> RunProcessAsync(string executable, string args, CancellationToken cancellationToken = default)
    {
        ProcessStartInfo startInfo = new()
        {
            FileName = executable,
            Arguments = args,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using Process process = new() { StartInfo = startInfo };
        // Returning -1 makes a probe that cannot start count as a nonzero exit, so the encoder is
        // unavailable.
        if (!process.Start())
            return -1;
        // Drain output asynchronously to prevent pipe deadlocks.
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await TryKillProcessAsync(process).ConfigureAwait(false);
            throw;
        }
        return process.ExitCode;
    }

    private static long ParseBytesFromFFmpegProgress(string progressContent)
    {
        long bytes = 0;
        // Splitting on both \r and \n with RemoveEmptyEntries handles LF and CRLF output alike.
        string[] lines = progressContent.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        string? totalSizeLine = null;
        // Search backwards because total_size is near the end of the flushed progress buffer
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            if (lines[i].StartsWith("total_size="))
            {
                totalSizeLine = lines[i];
                break;
            }
        }
        if (totalSizeLine != null)
        {
            string[] parts = totalSizeLine.Split('=');
            // A line like "total_size=N/A" fails TryParse and leaves bytes at zero.
            if (parts.Length == 2)
            {
                if (long.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
                    bytes = parsed;
            }
        }
        return bytes;
    }

    /// <summary>Kills the whole FFmpeg process tree and waits up to the grace period for it to exit.</summary>
    private static async Task TryKillProcessAsync(Process process)
    {
        try
        {
            // A process that has already exited is left alone. All exceptions are swallowed
            // because the process can exit between the check and Kill.
            if (!process.HasExited)
            {
                // Kill the entire process tree so that no child process keeps the output pipes open.
                process.Kill(entireProcessTree: true);
                using CancellationTokenSource killCts = new(KillGracePeriod);
                // The wait is capped at the grace period. Its cancellation is swallowed by the
                // catch, so the call returns even if the tree has not yet exited.
                await process.WaitForExitAsync(killCts.Token).ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>The grace period for a child process to exit after it has been killed.</summary>
    private static readonly TimeSpan KillGracePeriod = TimeSpan.FromSeconds(5);
}
