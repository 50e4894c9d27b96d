using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Core.ML;
using Core.Pipeline.Stages;
using Core.Pipeline.Stages.Consume;
using Core.Pipeline.Stages.Draw;
using Core.Pipeline.Stages.Track;
using Core.Utils.Geometry;
using Core.Utils.Interop;
using Core.Utils.Memory;
using Nornevia;
using SkiaSharp;

namespace Core.Runtime.Builders;

/// <summary>
/// Helpers shared by the basic and stitch builders. Public because the GUI sizes its RAM estimate
/// with <see cref="ResolveFrameBufferFrames"/>.
/// </summary>
public static class PipelineBuilderCommon
{
    /// <summary>Default model file names under <see cref="EnvironmentResolver.OnnxModelsPath"/>.</summary>
    public const string DefaultBallModelName = "ball_detector.onnx";
    public const string DefaultKeypointModelName = "keypoint_detector.onnx";

    private static Action<string> _log = _ => { };

    public static void RegisterLog(Action<string> log) => _log = log;

    public static BoundedChannelOptions CreateChannelOptions(int capacity = 16) => new(capacity)
    {
        FullMode = BoundedChannelFullMode.Wait,
        SingleReader = true,
        SingleWriter = true,
        AllowSynchronousContinuations = false
    };

    /// <summary>The pool window (track lag) in frames: FrameBufferSeconds at the given rate, at least 1.</summary>
    public static int ResolveFrameBufferFrames(PipelineOptions options, double fps) =>
        Math.Max(1, (int)Math.Round(options.FrameBufferSeconds * fps));

    /// <summary>Reads the stitch maps: wh.npy holds [w, h], maps.npy w*h*5 floats.</summary>
    public static (float[] maps, int mapWidth, int mapHeight) ReadStitchMaps(string path)
    {
        var wh = NumpyParser.ReadInt32ArrayFromNpz(path, "wh.npy").Data;
        return (NumpyParser.ReadFloatArrayFromNpz(path, "maps.npy").Data, wh[0], wh[1]);
    }

    /// <summary>
    /// The field polygon in pixels of <paramref name="resolution"/>: three or more given points as
    /// they are, else the keypoint model on the snapshot image or the BGRA first frame; null when
    /// neither is available.
    /// </summary>
    public static unsafe IEnumerable<(double X, double Y)>? ResolveFieldPolygon(ProcessingMode mode, IReadOnlyList<(double X, double Y)>? points,
        string? snapshotPath, string? keypointModelPath, byte[]? firstFrameBgra, (int Width, int Height) resolution, CancellationToken cancellationToken)
    {
        if (points is { Count: >= 3 })
            return points;

        using var decoded = string.IsNullOrWhiteSpace(snapshotPath) ? null : SKBitmap.Decode(snapshotPath);
        using var image = decoded?.Copy(SKColorType.Rgba8888) ?? (firstFrameBgra is null ? null : ToRgba(firstFrameBgra, resolution));
        if (image is null)
            return null;

        cancellationToken.ThrowIfCancellationRequested();
        var modelPath = string.IsNullOrWhiteSpace(keypointModelPath) ? Path.Combine(EnvironmentResolver.OnnxModelsPath, DefaultKeypointModelName) : keypointModelPath;
        using var detector = new KeypointDetector(modelPath);
        var (keypoints, _, confidence) = detector.Run((byte*)image.GetPixels(), image.Height, image.Width, image.RowBytes);
        if (keypoints is null)
            return null;

        _log($"[builder] {mode} field polygon: {keypoints.GetLength(0)} keypoints detected (mean confidence {confidence:0.##}).");
        return Enumerable.Range(0, keypoints.GetLength(0)).Select(i => (keypoints[i, 0] * (double)resolution.Width, keypoints[i, 1] * (double)resolution.Height)).ToArray();

        static SKBitmap ToRgba(byte[] bgra, (int Width, int Height) size)
        {
            var handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            try
            {
                using var source = new SKBitmap();
                source.InstallPixels(new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul), handle.AddrOfPinnedObject(), size.Width * 4);
                return source.Copy(SKColorType.Rgba8888);
            }
            finally
            {
                handle.Free();
            }
        }
    }

    /// <summary>
    /// The manual pitch and roll when set, else with auto alignment the tilt that levels the marked
    /// field (polygon in pixels of <paramref name="resolution"/>), else level.
    /// </summary>
    public static (double pitch, double roll) ResolveCameraOrientation(PipelineOptions options, (double X, double Y)[]? polygon,
        (int Width, int Height) resolution)
    {
        var (pitch, roll) = options.EnableAutoCameraAlignment ? EstimateCameraTilt(options, polygon, resolution) : (0, 0);
        return (options.CameraPitchDegrees ?? pitch, options.CameraRollDegrees ?? roll);
    }

    /// <summary>
    /// Texture rays as the renderer reads them (CameraClamp): texture = Rx(roll)·Rz(-pitch param)·world.
    /// Each field line spans a plane with the camera; the touchlines' planes meet in their
    /// direction, the cross lines' (i, 9 - i) in theirs, and the two give the field's up, which is
    /// (sin p, cos p cos roll, cos p sin roll) with p = -pitch. Degenerate or implausible → level.
    /// </summary>
    private static (double pitch, double roll) EstimateCameraTilt(PipelineOptions options, (double X, double Y)[]? polygon, (int Width, int Height) size)
    {
        if (polygon is not { Length: 10 } || size.Width <= 0 || size.Height <= 0)
            return (0, 0);
        var (hfov, vfov) = ResolveCameraFov(options, options.Mode, size);
        var hfovRad = hfov * Math.PI / 180;
        var vfovRad = vfov > 0 ? vfov * Math.PI / 180 : hfovRad * size.Height / size.Width;
        var t = polygon.Select(p => (hfovRad * (0.5 - p.X / size.Width), (1 - p.Y / size.Height) * vfovRad - vfovRad / 2))
            .Select(p => new Vector3((float)Math.Cos(p.Item1), (float)p.Item2, (float)Math.Sin(p.Item1))).ToArray();
        var lines = Enumerable.Range(0, 5).Select(i => Vector3.Cross(t[i], t[9 - i])).ToArray();
        var up = Vector3.Normalize(Vector3.Cross(Vector3.Cross(PairSum(t[..5]), PairSum(t[5..])), PairSum(lines)));
        up = up.Y < 0 ? -up : up;
        var (pitch, roll) = (-Math.Asin(up.X) * 180 / Math.PI, Math.Atan2(up.Z, up.Y) * 180 / Math.PI);
        return Math.Abs(pitch) <= 60 && Math.Abs(roll) <= 30 ? (pitch, roll) : (0, 0);

        // Sum of the ordered pairs' cross products: the common normal of vectors in one plane.
        static Vector3 PairSum(Vector3[] v) =>
            v.SelectMany((x, i) => v.Skip(i + 1).Select(y => Vector3.Cross(x, y))).Aggregate(Vector3.Zero, (s, c) => s + c);
    }

    /// <summary>Zoom at the near and far distance; the track stages' defaults.</summary>
    public static (double zoomNear, double zoomFar) GetDefaultZoom(ProcessingMode mode, (int Width, int Height) resolution, Sport sport, bool variableZoom) => (1.2, 2.0);

    /// <summary>
    /// Maps image pixels to field metres through the 10-point polygon, with near/far zoom distances
    /// as ratios of the camera-to-far-corner distance; without a polygon the track-stage defaults.
    /// </summary>
    public static (PointMapper? mapper, (double x, double y) cameraFieldPoint, double near, double far) BuildFieldZoomInfrastructure(
        (double X, double Y)[]? polygon, double minRatio, double maxRatio)
    {
        var field = new PlayingField();
        var mapper = new MultiHomographyPointMapper();
        var error = polygon is null ? "no polygon" : mapper.LearnMapping(polygon.Select(p => (p.X, p.Y)).ToArray(), field.PolygonPoints);
        if (!string.IsNullOrEmpty(error))
        {
            _log($"[builder] field mapping unavailable ({error}); zoom follows default distances.");
            return (null, default, 20, 55);
        }

        return (mapper, field.CameraReferencePoint, minRatio * field.CameraToFarCornerDistance, maxRatio * field.CameraToFarCornerDistance);
    }

    /// <summary>
    /// Stand-in for the provider benchmark: ONNX Runtime on the CPU with the requested model, or the
    /// default ball model.
    /// </summary>
    public static Task<(string? ModelPath, Dictionary<string, Dictionary<string, string>>? ExecutionProviders)> DetermineOptimalOnnxExecutionProvidersAsync(string? modelPath,
        Dictionary<string, Dictionary<string, string>>? requested, (int Width, int Height) resolution, int resizeWidth,
        int frameDropTimestampToleranceMultiplier, int maxConsecutiveFrameDrops, int timingIntervalSeconds, float[]? fieldMask,
        int fieldMaskWidth, int fieldMaskHeight, CancellationToken cancellationToken, Sport sport) =>
        Task.FromResult<(string?, Dictionary<string, Dictionary<string, string>>?)>(
            (string.IsNullOrWhiteSpace(modelPath) ? Path.Combine(EnvironmentResolver.OnnxModelsPath, DefaultBallModelName) : modelPath, null));

    public static int ComputeDetectEveryNFrames(double fps, double seconds) => Math.Max(1, (int)Math.Round(fps * seconds));

    /// <summary>The regions in which the detector keeps balls: the field polygon, when there is one.</summary>
    public static IReadOnlyList<IReadOnlyList<(double X, double Y)>>? BuildDetectionPolygons((double X, double Y)[]? polygon, Sport sport, int frameHeight) =>
        polygon is { Length: > 3 } ? [polygon] : null;

    /// <summary>Texture FOV; a vertical 0 lets the renderer derive it.</summary>
    public static (double hfov, double vfov) ResolveCameraFov(PipelineOptions options, ProcessingMode mode, (int Width, int Height) resolution) =>
        (options.CameraTextureHorizontalFovDegrees ?? 180, options.CameraTextureVerticalFovDegrees ?? 0);

    public static CameraClamp? BuildCameraClamp(PipelineOptions options, ProcessingMode mode, (int Width, int Height) output,
        (int Width, int Height) texture, (double X, double Y)[]? polygon, double pitch, double roll)
    {
        var (hfov, vfov) = ResolveCameraFov(options, mode, texture);
        return new CameraClamp(output.Width, output.Height, texture.Width, texture.Height, (float)hfov, (float)vfov, (float)pitch, (float)roll,
            FieldPoints: polygon?.Select(p => (p.X / texture.Width, p.Y / texture.Height)).ToArray());
    }

    /// <summary>The requested encoder when it works here, else the first working one (hardware first).</summary>
    public static async Task<string> DetermineOptimalVideoCodecAsync(string? requested, (int Width, int Height) output, CancellationToken cancellationToken)
    {
        var available = await FFmpegUtils.GetAvailableVideoEncodersAsync(output, cancellationToken, _log).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(requested) && available.ContainsValue(requested))
            return requested;
        if (!string.IsNullOrWhiteSpace(requested))
            _log($"[builder] requested encoder '{requested}' is not available; choosing automatically.");
        return available.Values.FirstOrDefault() ?? "mpeg4";
    }

    /// <summary>Overlays: the watermark (on by default), the icon, and the debug overlays. The caller owns the list.</summary>
    public static IReadOnlyList<DrawElement> BuildDrawElements(PipelineOptions options)
    {
        var elements = new List<DrawElement>();
        try
        {
            if (options.EnableWatermark)
                elements.Add(DrawImage.CreateInCorner(string.IsNullOrWhiteSpace(options.WatermarkPath) ? EnvironmentResolver.OnceWatermarkPath : options.WatermarkPath,
                    options.OutputWidth, options.OutputHeight, DrawImageCorner.BottomRight));
            if (!string.IsNullOrWhiteSpace(options.IconPath))
                elements.Add(DrawImage.CreateInCorner(options.IconPath, options.OutputWidth, options.OutputHeight, DrawImageCorner.TopLeft,
                    normalizedWidth: (float)options.IconNormalizedWidth));
            if (options.EnableDebugDrawOverlay)
                elements.AddRange([new DrawInfoText(), new DrawDetection(), new DrawPolygon()]);
            return elements;
        }
        catch
        {
            elements.ForEach(e => e.Dispose());
            throw;
        }
    }

    public static IDrawContextFactory BuildDrawContextFactory(PipelineOptions options, FrameMetadataSet metadataSet) =>
        options.EnableDebugDrawOverlay ? new DebugOverlayContextFactory(metadataSet) : new DefaultDrawContextFactory();

    /// <summary>
    /// Relays a live output through local HLS: the encoder writes a playlist into a temp folder,
    /// a loopback server serves it and an ffmpeg worker pushes it to the live target.
    /// </summary>
    public static (string encodePath, Dictionary<string, string> encodeOptions) AttachLiveRelay(Pipeline.Pipeline pipeline, string outputPath,
        Dictionary<string, string>? encodeOptions, Action<string> log)
    {
        var relay = new HlsRelay(outputPath, log);
        pipeline.RegisterWorker(relay);
        log($"[builder] live output relayed through {relay.PlaylistUrl}.");
        return (relay.PlaylistPath, new Dictionary<string, string>(encodeOptions ?? []));
    }

    private sealed class HlsRelay : IStageWorker, IDisposable
    {
        private readonly string _folder = Path.Combine(EnvironmentResolver.TempPath, $"hls_relay_{Guid.NewGuid():N}");
        private readonly string _outputPath;
        private readonly Action<string> _log;
        private readonly LocalHlsHttpServer _server;

        public HlsRelay(string outputPath, Action<string> log)
        {
            _outputPath = outputPath;
            _log = log;
            Directory.CreateDirectory(_folder);
            _server = new LocalHlsHttpServer(_folder, log);
            _server.Start();
        }

        public string Name => "live-relay";
        public string PlaylistPath => Path.Combine(_folder, "live.m3u8");
        public string PlaylistUrl => _server.BaseUrl + "/live.m3u8";

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!File.Exists(PlaylistPath))
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);

            var format = _outputPath.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase) ? "flv"
                : _outputPath.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase) ? "rtsp" : "mpegts";
            using var process = Process.Start(new ProcessStartInfo(FFmpegUtils.FFmpegPath,
                ["-hide_banner", "-loglevel", "error", "-live_start_index", "0", "-i", PlaylistUrl, "-c", "copy", "-f", format, _outputPath])
            { RedirectStandardError = true })!;
            process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _log("[live-relay] " + e.Data); };
            process.BeginErrorReadLine();
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                process.Kill(true);
                throw;
            }

            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Live relay to '{_outputPath}' ended with exit code {process.ExitCode}.");
        }

        public void Dispose()
        {
            _server.Dispose();
            try { Directory.Delete(_folder, true); } catch { }
        }
    }
}
