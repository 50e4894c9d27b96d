/*
 * Probes one or more video sources through FrameReader and turns what they report into a single
 * MediaInfo, optionally with a BGRA snapshot frame. Callers sort paths with SortSources, then call
 * ProbeAsync, which runs Probe on a worker thread. Probe calls ProbeSource for each source, which
 * runs PrepareInput, OpenReader, ReadMediaInfo and ValidateCandidateMediaInfo in that order. With
 * several sources, failed opens and, if asked, lower resolutions are recorded as ExcludedSource
 * entries. AggregateMediaInfo then merges the sources that remain. PrepareInput also builds the
 * FFmpeg input that a later read of the same sources uses, including a concat list file when there
 * are several sources.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Core.Runtime;
using Nornevia;

namespace Core.Utils.Media;

public static class MediaTools
{
    /// <summary>
    /// Finds every run of digits so NaturalSort can zero-pad them to the same width.
    /// </summary>
    private static readonly Regex DigitsPattern = new(@"\d+", RegexOptions.Compiled);
    /// <summary>
    /// Matches a bare file name of "gx" plus six digits in any case, such as GX010042; SortSources
    /// splits such names into chapter and recording fields.
    /// </summary>
    private static readonly Regex GoProPattern = new(@"^gx\d{6}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Input schemes that count as live streams. Unlike NetworkStreamOutputPrefixes, http and https
    /// are absent, so an HTTP input is not treated as live.
    /// </summary>
    private static readonly string[] LiveStreamPrefixes =
    [
        "rtsp://",
        "rtsps://",
        "rtmp://",
        "rtmps://",
        "srt://",
        "udp://",
        "tcp://"
    ];

    /// <summary>
    /// Output schemes that count as network targets; StreamKeyCandidate returns null for any output
    /// that does not start with one of these.
    /// </summary>
    private static readonly string[] NetworkStreamOutputPrefixes =
    [
        "rtsp://",
        "rtsps://",
        "rtmp://",
        "rtmps://",
        "srt://",
        "udp://",
        "tcp://",
        "http://",
        "https://"
    ];

    // Extract snapshot thumbnail at [x] seconds to ensure it has a valid image
    private const double SnapshotSeekSeconds = 240;

    /// <summary>
    /// Everything FrameReader.Open needs. InputOptions is null rather than empty when PrepareInput
    /// has no options to pass.
    /// </summary>
    public sealed record PreparedInput(
        string Source,
        Dictionary<string, string>? InputOptions,
        string InputFormat);

    public static bool IsLiveStream(string? source)
    {
        if (string.IsNullOrEmpty(source))
            return false;

        foreach (var prefix in LiveStreamPrefixes)
        {
            if (source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Only rtsp and rtsps count; null, empty or whitespace gives false.
    /// </summary>
    public static bool IsRtspStream(string? source) =>
        !string.IsNullOrWhiteSpace(source) &&
        (source.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
         source.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase));

    public static bool IsNetworkStreamOutput(string? output)
    {
        if (string.IsNullOrEmpty(output))
            return false;

        foreach (var prefix in NetworkStreamOutputPrefixes)
        {
            if (output.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public static string? StreamKeyCandidate(string? output)
    {
        if (string.IsNullOrEmpty(output) || !IsNetworkStreamOutput(output))
            return null;

        var schemeSeparatorIndex = output.IndexOf("://", StringComparison.Ordinal);
        if (schemeSeparatorIndex < 0)
            return null;

        var authorityStart = schemeSeparatorIndex + "://".Length;
        var firstPathSeparatorIndex = output.IndexOf('/', authorityStart);
        var lastPathSeparatorIndex = output.LastIndexOf('/');
        if (firstPathSeparatorIndex < 0 || lastPathSeparatorIndex <= firstPathSeparatorIndex || lastPathSeparatorIndex == output.Length - 1)
            return null;

        return output[(lastPathSeparatorIndex + 1)..];
    }

    /// <summary>
    /// Estimates how many frames fall inside an optional loop window [lower, upper] in seconds.
    /// Example: with 3000 frames over 120 s, lower 30 and upper null, upper becomes 120 and ratio =
    /// 90/120 = 0.75, which gives 2250. The result is rounded up and capped at TotalFrames.
    /// </summary>
    public static long? GetEffectiveTotalFrameEstimate(
        MediaInfo mediaInfo,
        double? loopTimeLower,
        double? loopTimeUpper)
    {
        // An unknown or non-positive frame count cannot be scaled.
        if (mediaInfo.TotalFrames is null or <= 0)
            return null;

        if (loopTimeLower is null && loopTimeUpper is null)
            return mediaInfo.TotalFrames;

        // With no usable duration, the window cannot become a ratio, so the full count is returned
        // unchanged.
        if (mediaInfo.DurationSeconds <= 0)
            return mediaInfo.TotalFrames;

        // Bounds outside the clip are clamped into [0, duration], so a negative lower bound acts
        // as 0.
        var lower = Math.Clamp(
            loopTimeLower ?? 0.0,
            0,
            mediaInfo.DurationSeconds);
        var upper = Math.Clamp(
            loopTimeUpper ?? mediaInfo.DurationSeconds,
            0,
            mediaInfo.DurationSeconds);

        // A window that is empty or reversed after clamping gives zero frames rather than null.
        if (upper <= lower)
            return 0;

        var ratio = (upper - lower) / mediaInfo.DurationSeconds;
        return (long)Math.Clamp(
            Math.Ceiling(mediaInfo.TotalFrames.Value * ratio),
            0,
            mediaInfo.TotalFrames.Value);
    }

    /// <summary>
    /// Orders source paths by file name without the extension, using digit-aware comparison. The
    /// input is copied to an array, so a lazy enumerable is read only once.
    /// </summary>
    public static IReadOnlyList<string> SortSources(IEnumerable<string> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        var sourceArray = sources.ToArray();
        if (sourceArray.Length <= 1)
            return sourceArray;

        // The GoPro ordering is used only when every name matches. A single name that does not
        // match sends the whole list to the plain natural sort.
        if (sourceArray.All(path =>
        {
            var name = Path.GetFileNameWithoutExtension(path);
            return GoProPattern.IsMatch(name);
        }))
        {
            // Builds the sort key as recording number, then chapter. Example: GX010042 gives
            // chapter "01" and recording "0042", so the key is "004201". All chapters of recording
            // 42 therefore sort together, in chapter order.
            return [.. NaturalSort(sourceArray, path =>
            {
                var name = Path.GetFileNameWithoutExtension(path);
                var chapterString = name.Substring(2, 2);
                var recordingString = name.Substring(4, 4);
                return recordingString + chapterString;
            })];
        }

        return [.. NaturalSort(sourceArray, Path.GetFileNameWithoutExtension)];
    }

    /// <summary>
    /// Runs the synchronous Probe on the thread pool. Cancellation is checked only before and after
    /// the probe, so a probe that has started runs to the end.
    /// </summary>
    public static Task<(MediaInfo Info, byte[]? Snapshot)> ProbeAsync(
        IReadOnlyList<string> sources,
        Dictionary<string, string>? inputOptions = null,
        string? inputFormat = null,
        bool captureSnapshot = false,
        bool filterByHighestResolution = false,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = Probe(
                sources,
                inputOptions,
                inputFormat,
                captureSnapshot,
                filterByHighestResolution,
                log);
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }, cancellationToken);
    }

    private static (MediaInfo Info, byte[]? Snapshot) Probe(
        IReadOnlyList<string> sources,
        Dictionary<string, string>? inputOptions,
        string inputFormat,
        bool captureSnapshot,
        bool filterByHighestResolution,
        Action<string>? log)
    {
        // A no-op logger lets the rest of the method call log without null checks.
        log ??= _ => { };
        ValidateSources(sources, nameof(sources));
        var stopwatch = Stopwatch.StartNew();
        var excludedSources = new List<ExcludedSource>();

        (MediaInfo info, byte[]? snapshot)? result = null;

        // One source is not wrapped in try/catch, so its open or validation failure reaches the
        // caller. With several sources, a failure only excludes that source.
        if (sources.Count == 1)
        {
            var single = ProbeAndCloseSource(
                sources[0],
                inputOptions,
                inputFormat,
                captureSnapshot,
                log);
            result = (single.Info, single.Snapshot);
        }
        else
        {
            var candidates = new List<(string Source, MediaInfo Info)>(sources.Count);
            // The snapshot is taken from the middle source. Example: five sources give index 2. If
            // that source fails to open, no snapshot is produced.
            var snapshotIndex = captureSnapshot ? sources.Count / 2 : -1;
            byte[]? snapshot = null;
            MediaInfo snapshotInfo = default;

            for (var i = 0; i < sources.Count; i++)
            {
                var source = sources[i];
                try
                {
                    var candidate = ProbeAndCloseSource(
                        source,
                        inputOptions,
                        inputFormat,
                        i == snapshotIndex,
                        log);
                    candidates.Add((candidate.Source, candidate.Info));

                    if (i == snapshotIndex)
                    {
                        snapshot = candidate.Snapshot;
                        snapshotInfo = candidate.Info;
                    }
                }
                catch (Exception ex)
                {
                    // Failed opens are recorded with 0x0 as their resolution, because none was
                    // read.
                    excludedSources.Add(new ExcludedSource(
                        source,
                        SourceExclusionReason.OpenFailed,
                        0,
                        0,
                        ex.Message));

                    log($"[Warning] Skipping source '{source}': {ex.Message}");
                    continue;
                }
            }

            if (candidates.Count == 0)
                throw new InvalidOperationException("MediaTools failed to open any valid source.");

            IReadOnlyList<(string Source, MediaInfo Info)> selectedCandidates;
            if (filterByHighestResolution)
            {
                // Picks the largest pixel area, breaking ties by width and then height. The area
                // is computed as long so it cannot overflow int.
                var targetResolution = candidates
                    .OrderByDescending(candidate =>
                        (long)candidate.Info.Width * candidate.Info.Height)
                    .ThenByDescending(candidate => candidate.Info.Width)
                    .ThenByDescending(candidate => candidate.Info.Height)
                    .First()
                    .Info;

                var highestResolutionCandidates =
                    new List<(string Source, MediaInfo Info)>(candidates.Count);
                foreach (var candidate in candidates)
                {
                    // Only an exact width and height match is kept. A source with the same area
                    // but a different shape is excluded as LowerResolution.
                    if (candidate.Info.Width == targetResolution.Width &&
                        candidate.Info.Height == targetResolution.Height)
                    {
                        highestResolutionCandidates.Add(candidate);
                        continue;
                    }

                    var message =
                        $"selected highest resolution is {targetResolution.Width}x{targetResolution.Height}, " +
                        $"but this source is {candidate.Info.Width}x{candidate.Info.Height}";
                    excludedSources.Add(new ExcludedSource(
                        candidate.Source,
                        SourceExclusionReason.LowerResolution,
                        candidate.Info.Width,
                        candidate.Info.Height,
                        message));
                    log($"[Warning] Skipping source '{candidate.Source}': {message}");
                }

                selectedCandidates = highestResolutionCandidates;
            }
            else
            {
                selectedCandidates = candidates;
            }

            // The aggregate takes its width and height from the first selected candidate. The
            // snapshot is re-taken when its source's size differs from that, so its byte layout
            // matches the aggregate size.
            var aggregate = AggregateMediaInfo(selectedCandidates, excludedSources);
            if (snapshot != null &&
                (snapshotInfo.Width != aggregate.Width || snapshotInfo.Height != aggregate.Height))
            {
                // The first reader is already closed by ProbeAndCloseSource, so the source is
                // opened again. The finally block closes this second reader even if the capture
                // throws.
                var reopened = ProbeSource(
                    sources[snapshotIndex],
                    inputOptions,
                    inputFormat,
                    log);
                try
                {
                    // Copies the snapshot source's info but with the aggregate size, so
                    // CaptureSnapshot requests frames and checks their byte length at that size.
                    var cropInfo = snapshotInfo with
                    {
                        Width = aggregate.Width,
                        Height = aggregate.Height
                    };
                    snapshot = CaptureSnapshot(
                        reopened.Reader,
                        cropInfo,
                        Math.Min(cropInfo.DurationSeconds, SnapshotSeekSeconds),
                        log);
                }
                finally
                {
                    CloseReader(reopened.Reader);
                }
            }

            result = (aggregate, snapshot);
        }

        // result is always set by this point, because the multi-source branch either assigns it or
        // throws.
        stopwatch.Stop();
        log($"Probe completed in {stopwatch.ElapsedMilliseconds} ms. " +
            $"inputs={sources.Count}, selected={result.Value.info.ActiveSources.Count}, " +
            $"skipped={excludedSources.Count}, resolution={result.Value.info.Width}x{result.Value.info.Height}, " +
            $"fps={result.Value.info.Fps:0.##}, codec={result.Value.info.VideoCodec}, " +
            $"duration={result.Value.info.DurationSeconds:0.##}, frames={result.Value.info.TotalFrames}");

        return result.Value;
    }

    /// <summary>
    /// Tolerates a null or already closed reader, so it can run in finally blocks after any
    /// failure.
    /// </summary>
    private static void CloseReader(FrameReader reader)
    {
        if (reader is not null && reader.IsOpen())
            reader.Close();
    }

    /// <summary>
    /// Asks the reader for a BGRA frame and accepts it only if it holds at least width * height * 4
    /// bytes. Example: 1920x1080 needs 8,294,400 bytes.
    /// </summary>
    private static byte[]? CaptureSnapshot(
        FrameReader reader,
        MediaInfo info,
        double startSeconds,
        Action<string> log)
    {
        var width = info.Width;
        var height = info.Height;
        var expectedBytes = (long)width * height * 4;
        // Live or timeless sources cannot seek, so one frame is read at the current position (seek
        // null), with no retries.
        if (info.IsLive || !double.IsFinite(info.DurationSeconds) || info.DurationSeconds <= 0)
        {
            var (frame, _) = reader.GetFrame(height, width, "bgra", null, log);
            return frame is { Length: { } length } && length >= expectedBytes ? frame : null;
        }

        // Retries at earlier times until a full frame arrives. Times above 20 s are halved, and at
        // 20 s or below the next try is 0. Example: 240, 120, 60, 30, 15, then 0, after which it
        // gives up with null.
        var seek = startSeconds;
        while (true)
        {
            log($"Frame extraction try at {seek:0.###}s");
            var (frame, _) = reader.GetFrame(height, width, "bgra", seek, log);

            if (frame is { Length: { } length } && length >= expectedBytes)
                return frame;

            if (seek <= 0.0)
                return null;

            seek = seek <= 20.0 ? 0.0 : seek * 0.5;
        }
    }

    /// <summary>
    /// Turns the source list into one FrameReader input. A single source is used as given; several
    /// are written to a temporary concat list. Caller options are copied, so the caller's
    /// dictionary is never modified.
    /// </summary>
    public static PreparedInput PrepareInput(
        IReadOnlyList<string> sources,
        Dictionary<string, string>? inputOptions = null,
        string? inputFormat = null,
        IReadOnlyList<double>? sourceDurations = null)
    {
        ValidateSources(sources, nameof(sources));
        var source = string.Empty;
        var options = inputOptions is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(inputOptions, StringComparer.Ordinal);

        if (sources.Count > 1)
        {
            var partsPath = Path.Combine(
                EnvironmentResolver.TempPath,
                $"framereader_inputs_{Guid.NewGuid():N}.txt");
            // Per-source durations are passed on only when there is one per source and all are
            // positive; otherwise the list file is written without them.
            var durations = sourceDurations is not null &&
                sourceDurations.Count == sources.Count &&
                sourceDurations.All(d => d > 0)
                    ? sourceDurations
                    : null;
            // The parts-file task is waited on synchronously. A non-blank return value is an error
            // message and is thrown as is.
            var failure = FFmpegUtils.CreatePartsFileAsync(
                sources,
                partsPath,
                durations: durations).GetAwaiter().GetResult();
            if (!string.IsNullOrWhiteSpace(failure))
                throw new InvalidOperationException(failure);
            source = partsPath;
        }
        else
        {
            source = sources[0];
        }

        // Any .txt source, including a single one given directly, is read as a concat list. TryAdd
        // keeps values the caller already set.
        if (source.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            options.TryAdd("safe", "0");
            options.TryAdd("protocol_whitelist", "file,http,https,tcp,tls,crypto");
            return new PreparedInput(source, options, "concat");
        }

        // RTSP defaults are added only where the caller has not set them, and inputFormat is
        // passed through unchanged.
        if (new[] { "rtsp://", "rtsps://" }.Any(prefix =>
            source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            options.TryAdd("rtsp_flags", "prefer_tcp");
            options.TryAdd("timeout", "10000000");
            options.TryAdd("rw_timeout", "10000000");
        }

        // An empty option set becomes null; OpenReader turns null back into an empty dictionary.
        return new PreparedInput(
            source,
            options.Count == 0 ? null : options,
            inputFormat);
    }

    /// <summary>
    /// Returns an open reader that the caller owns and must close. If reading or validating info
    /// fails, the reader is closed here before the exception is rethrown.
    /// </summary>
    private static (MediaInfo Info, FrameReader Reader) ProbeSource(
        string source,
        Dictionary<string, string>? inputOptions,
        string inputFormat,
        Action<string> log)
    {
        var input = PrepareInput([source], inputOptions, inputFormat);
        FrameReader? reader = null;
        try
        {
            reader = OpenReader(input, log);
            var mediaInfo = ReadMediaInfo(reader, [source]);
            ValidateCandidateMediaInfo(source, mediaInfo);
            return (mediaInfo, reader);
        }
        catch
        {
            if (reader is not null && reader.IsOpen())
                reader.Close();
            throw;
        }
    }

    private static (string Source, MediaInfo Info, byte[]? Snapshot) ProbeAndCloseSource(
        string source,
        Dictionary<string, string>? inputOptions,
        string inputFormat,
        bool captureSnapshot,
        Action<string> log)
    {
        // Probing runs with a silent logger, so only snapshot attempts reach the caller's log.
        var (mediaInfo, reader) = ProbeSource(source, inputOptions, inputFormat, _ => { });
        try
        {
            var snapshot = captureSnapshot
                ? CaptureSnapshot(
                    reader,
                    mediaInfo,
                    Math.Min(mediaInfo.DurationSeconds, SnapshotSeekSeconds),
                    log)
                : null;
            return (source, mediaInfo, snapshot);
        }
        finally
        {
            CloseReader(reader);
        }
    }

    /// <summary>
    /// Null options and format become an empty dictionary and an empty string before Open is
    /// called. A false result from Open throws MediaOpenException, so the reader returned is always
    /// one that opened.
    /// </summary>
    public static FrameReader OpenReader(
        PreparedInput input,
        Action<string>? log)
    {
        ArgumentNullException.ThrowIfNull(input);

        var reader = new FrameReader();
        var opened = reader.Open(
            input.Source,
            input.InputOptions ?? new Dictionary<string, string>(),
            input.InputFormat ?? string.Empty,
            log);

        if (!opened)
        {
            throw new MediaOpenException(
                input.Source,
                $"Could not open input '{input.Source}'. It may be unavailable, in use, or in an unsupported format.");
        }

        return reader;
    }

    private static MediaInfo ReadMediaInfo(
        FrameReader reader,
        IReadOnlyList<string> activeSources)
    {
        // GetResolution returns height first, so the tuple is unpacked in that order.
        var (rawHeight, rawWidth) = reader.GetResolution();
        var rawFps = reader.GetFps();
        // Any frame rate outside [1, 250) is replaced by 25. Example: 0 or 1000 both become 25,
        // while 29.97 is kept.
        var fps = rawFps >= 1d && rawFps < 250d ? rawFps : 25d;
        var durationSeconds = reader.GetDuration();

        return new MediaInfo(
            Width: rawWidth,
            Height: rawHeight,
            Fps: fps,
            VideoCodec: reader.GetVideoCodec(),
            HasAudio: reader.HasAudio(),
            DurationSeconds: durationSeconds,
            TotalFrames: NormalizeFrameCount(reader.GetFrameCount()),
            ActiveSources: activeSources,
            ActiveSourceDurations: [durationSeconds],
            ExcludedSources: [],
            IsLive: activeSources.Any(IsLiveStream));
    }

    /// <summary>
    /// Merges per-source info into one item. Size and codec come from the first candidate;
    /// durations and frame counts are summed; audio and live are true if any candidate has them.
    /// </summary>
    private static MediaInfo AggregateMediaInfo(
        IReadOnlyList<(string Source, MediaInfo Info)> candidates,
        IReadOnlyList<ExcludedSource> excluded)
    {
        if (candidates.Count == 0)
            throw new ArgumentException("At least one selected candidate is required.", nameof(candidates));

        var template = candidates[0].Info;
        var activeSources = candidates.Select(candidate => candidate.Source).ToArray();
        var totalDuration = candidates.Sum(candidate => candidate.Info.DurationSeconds);
        // When all durations are positive, the frame rate is weighted by duration. Example: 10 s
        // at 30 and 20 s at 60 give (300 + 1200) / 30 = 50. Otherwise it is a plain average.
        var fps = candidates.All(candidate => candidate.Info.DurationSeconds > 0)
            ? candidates.Sum(candidate => candidate.Info.Fps * candidate.Info.DurationSeconds) / candidates.Sum(candidate => candidate.Info.DurationSeconds)
            : candidates.Average(candidate => candidate.Info.Fps);
        long? totalFrames = null;
        // The total is left null unless every candidate reports a positive count, so a partial sum
        // is never reported as exact.
        if (candidates.All(candidate => candidate.Info.TotalFrames is > 0))
            totalFrames = candidates.Sum(candidate => candidate.Info.TotalFrames!.Value);

        return new MediaInfo(
            Width: template.Width,
            Height: template.Height,
            Fps: fps,
            VideoCodec: template.VideoCodec,
            HasAudio: candidates.Any(candidate => candidate.Info.HasAudio),
            DurationSeconds: totalDuration,
            TotalFrames: totalFrames,
            ActiveSources: activeSources,
            ActiveSourceDurations: candidates.Select(candidate => candidate.Info.DurationSeconds).ToArray(),
            ExcludedSources: excluded,
            IsLive: candidates.Any(candidate => candidate.Info.IsLive));
    }

    /// <summary>
    /// FrameReader reports an unknown count as zero or below; that is turned into null.
    /// </summary>
    private static long? NormalizeFrameCount(long frameCount) =>
        frameCount > 0 ? frameCount : null;

    /// <summary>
    /// Rejects sources whose size or frame rate cannot be used to size frame buffers. Rejected
    /// sources throw, and Probe counts a throw as OpenFailed when there are several sources.
    /// </summary>
    private static void ValidateCandidateMediaInfo(string source, MediaInfo mediaInfo)
    {
        if (mediaInfo.Width <= 0 || mediaInfo.Height <= 0)
        {
            throw new InvalidOperationException(
                $"Source '{source}' reported invalid resolution {mediaInfo.Width}x{mediaInfo.Height}.");
        }

        if (mediaInfo.Fps <= 0)
            throw new InvalidOperationException($"Source '{source}' reported invalid FPS {mediaInfo.Fps:0.###}.");
    }

    /// <summary>
    /// Rejects a null list, an empty list, and any blank entry, naming the index of the first blank
    /// one found.
    /// </summary>
    private static void ValidateSources(IReadOnlyList<string> sources, string argumentName)
    {
        ArgumentNullException.ThrowIfNull(sources);
        if (sources.Count == 0)
            throw new ArgumentException("At least one source must be provided.", argumentName);

        for (var index = 0; index < sources.Count; index++)
        {
            if (string.IsNullOrWhiteSpace(sources[index]))
                throw new ArgumentException($"Source at index {index} must not be empty.", argumentName);
        }
    }

    /// <summary>
    /// Pads every digit run in each key to the length of the longest run found in any key, so
    /// numbers compare by value. Example: "clip2" and "clip10" become "clip02" and "clip10". When
    /// no key has digits, max is 0 and keys are left as they are.
    /// </summary>
    private static IOrderedEnumerable<string> NaturalSort(IEnumerable<string> source, Func<string, string> selector)
    {
        var max = source.SelectMany(item => DigitsPattern
                .Matches(selector(item))
                .Select(match => (int?)match.Value.Length))
            .Max()
            .GetValueOrDefault();

        return source.OrderBy(item => DigitsPattern.Replace(
            selector(item),
            match => match.Value.PadLeft(max, '0')));
    }
}
