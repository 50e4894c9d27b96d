/*
 * PipelineOptions holds every setting for a video processing run, either a single-input basic run
 * or a two-input stitch run. The constructor fills shared defaults. CreateBasic, CreateStitch or
 * ApplyModeDefaults then sets Mode and picks the ball detector resize width that goes with it. A
 * width the caller has already changed is kept when the mode switches. Describe flattens the
 * settings into one comma-separated key=value line, using culture-invariant number formatting and
 * explicit markers for null and empty values.
 */
using Core.Utils.Media;
using System.Globalization;

namespace Core.Runtime;

public sealed record PipelineOptions
{
    /// <summary>
    /// Default ball detector resize width for every mode other than Stitch.
    /// GetBallDetectorResizeWidthDefault falls back to this value.
    /// </summary>
    private const int BasicBallDetectorResizeWidth = 1600;
    /// <summary>
    /// Smaller default resize width used only in Stitch mode.
    /// </summary>
    private const int StitchBallDetectorResizeWidth = 1024;

    /// <summary>
    /// Mode is not assigned here, so it keeps the enum's default value until ApplyModeDefaults
    /// runs. The resize width starts at the basic default, so for any starting mode other than
    /// Stitch it counts as unchanged. VideoCodecName, EncodeOptions, WatermarkPath, IconPath and
    /// the other properties not set here start as null, and Describe prints those as "&lt;null&gt;"
    /// or "&lt;empty&gt;".
    /// </summary>
    public PipelineOptions()
    {
        this.Input = Array.Empty<string>();
        this.LeftInput = Array.Empty<string>();
        this.RightInput = Array.Empty<string>();
        this.StitchMapsPath = string.Empty;
        this.DecodeProduceAheadWindow = 4;
        this.ColorMatch = true;
        this.OutputPath = string.Empty;
        this.OutputWidth = 1920;
        this.OutputHeight = 1080;
        this.VideoBitrate = 8_000_000;
        this.EnableAudio = true;
        this.ZoomMinDistanceRatio = 0.33d;
        this.ZoomMaxDistanceRatio = 0.9d;
        this.TrackSmoothingFactor = 0.025d;
        this.DetectIntervalSeconds = 0.2d;
        this.DetectorConfidenceThreshold = 0.55d;
        this.BallDetectorModelPath = string.Empty;
        this.MockBallDropoutMaxGapSeconds = 5d;
        this.InternalPixelFormat = PixelFormat.yuv420p;
        this.FrameBufferSeconds = 3d;
        this.FrameBufferWorkAheadCapacity = 8;
        this.FrameStrideAlignment = 1;
        this.EnableAutoCameraAlignment = true;
        this.RenderThreads = DefaultRenderThreads;
        this.EnableWatermark = true;
        this.IconNormalizedWidth = 0.1d;
        this.BallDetectorResizeWidth = BasicBallDetectorResizeWidth;
    }

    /// <summary>
    /// Uses three quarters of the logical processors, with integer division, clamped to 4..8. For
    /// example, 2 cores gives 1, raised to 4; 6 cores gives 18/4 = 4; 16 cores gives 12, capped at
    /// 8.
    /// </summary>
    public static int DefaultRenderThreads => Math.Clamp(Environment.ProcessorCount * 3 / 4, 4, 8);
    /// <summary>
    /// The setter is private, so the mode can only change through ApplyModeDefaults, which keeps
    /// the resize width in step with it.
    /// </summary>
    public ProcessingMode Mode { get; private set; }
    public IReadOnlyList<string> Input { get; set; }
    public double? VideoStartTime { get; set; }
    public double? VideoEndTime { get; set; }
    public IReadOnlyList<string> LeftInput { get; set; }
    public IReadOnlyList<string> RightInput { get; set; }
    public double? LeftVideoStartTime { get; set; }
    public double? LeftVideoEndTime { get; set; }
    public double? RightVideoStartTime { get; set; }
    public double? RightVideoEndTime { get; set; }
    public string StitchMapsPath { get; set; }
    public int DecodeProduceAheadWindow { get; set; }
    public bool EnableStitchTimestampSync { get; set; }
    public bool ColorMatch { get; set; }
    public string OutputPath { get; set; }
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public int VideoBitrate { get; set; }
    public string VideoCodecName { get; set; }
    public Dictionary<string, string> EncodeOptions { get; set; }
    public bool DirectStreaming { get; set; }
    public bool EnableAudio { get; set; }
    public double? MinZoomFactor { get; set; }
    public double? MaxZoomFactor { get; set; }
    public double ZoomMinDistanceRatio { get; set; }
    public double ZoomMaxDistanceRatio { get; set; }
    public double TrackSmoothingFactor { get; set; }
    public bool LogTracking { get; set; }
    public double DetectIntervalSeconds { get; set; }
    public double DetectorConfidenceThreshold { get; set; }
    public string BallDetectorModelPath { get; set; }
    public Dictionary<string, Dictionary<string, string>> DetectExecutionProviders { get; set; }
    public bool DetectVerbose { get; set; }
    public bool DetectTimeExecution { get; set; }
    public bool EnableMockBallDropout { get; set; }
    public double MockBallDropoutMaxGapSeconds { get; set; }
    public int? MockBallDropoutSeed { get; set; }
    public PixelFormat InternalPixelFormat { get; set; }
    public double FrameBufferSeconds { get; set; }
    public int FrameBufferWorkAheadCapacity { get; set; }
    public int FrameStrideAlignment { get; set; }
    public bool AllowFrameDrop { get; set; }
    public double? CameraTextureHorizontalFovDegrees { get; set; }
    public double? CameraTextureVerticalFovDegrees { get; set; }
    public double? CameraPitchDegrees { get; set; }
    public double? CameraRollDegrees { get; set; }
    public bool EnableAutoCameraAlignment { get; set; }
    public int RenderThreads { get; set; }
    public bool EnableWatermark { get; set; }
    public string WatermarkPath { get; set; }
    public string IconPath { get; set; }
    public double IconNormalizedWidth { get; set; }
    public string VideoSnapshotPath { get; set; }
    public string PreviewFramePath { get; set; }
    public string KeypointDetectorModelPath { get; set; }
    public bool EnableChromeTrace { get; set; }
    public bool EnableDebugDrawOverlay { get; set; }
    public IReadOnlyList<(double X, double Y)> FieldPolygonPoints { get; set; }
    public (double X, double Y)? FixedViewTarget { get; set; }

    /// <summary>
    /// ApplyModeDefaults treats a value equal to the current mode's default as never set by the
    /// caller.
    /// </summary>
    public int BallDetectorResizeWidth { get; set; }

    public Sport Sport { get; set; }

    /// <summary>
    /// Passing preserveExplicitValues false forces the basic resize width, whatever the constructor
    /// left.
    /// </summary>
    public static PipelineOptions CreateBasic()
    {
        var options = new PipelineOptions();
        options.ApplyModeDefaults(ProcessingMode.Basic, preserveExplicitValues: false);
        return options;
    }

    /// <summary>
    /// Same as CreateBasic, but it forces Stitch mode and its 1024 resize width.
    /// </summary>
    public static PipelineOptions CreateStitch()
    {
        var options = new PipelineOptions();
        options.ApplyModeDefaults(ProcessingMode.Stitch, preserveExplicitValues: false);
        return options;
    }

    /// <summary>
    /// Switches mode and moves the resize width to the new mode's default only when it still holds
    /// the old mode's default, or when preservation is off. For example, Basic at 1600 switched to
    /// Stitch becomes 1024. Basic at 1280 stays 1280. A caller who deliberately set 1600 in Basic
    /// cannot be told apart from the default, so that value is replaced too.
    /// </summary>
    public void ApplyModeDefaults(ProcessingMode mode, bool preserveExplicitValues = true)
    {
        // The old default must be read from this.Mode before the assignment below overwrites it.
        // Otherwise the comparison would test against the new mode's default.
        var oldDefault = GetBallDetectorResizeWidthDefault(this.Mode);
        var newDefault = GetBallDetectorResizeWidthDefault(mode);
        var replaceBallDetectorResizeWidth = !preserveExplicitValues || this.BallDetectorResizeWidth == oldDefault;

        this.Mode = mode;
        if (replaceBallDetectorResizeWidth)
        {
            this.BallDetectorResizeWidth = newDefault;
        }
    }

    /// <summary>
    /// Builds the mode-specific fields first, then appends the shared fields in a fixed order, all
    /// joined by commas. An unrecognised mode prints only its mode value.
    /// </summary>
    public string Describe()
    {
        string[] modePart = this.Mode switch
        {
            ProcessingMode.Basic =>
            [
                "mode=basic",
                $"input={FormatList(this.Input)}",
                $"videoStartTime={FormatNullableDouble(this.VideoStartTime)}",
                $"videoEndTime={FormatNullableDouble(this.VideoEndTime)}",
            ],
            ProcessingMode.Stitch =>
            [
                "mode=stitch",
                $"leftInput={FormatList(this.LeftInput)}",
                $"rightInput={FormatList(this.RightInput)}",
                $"leftVideoStartTime={FormatNullableDouble(this.LeftVideoStartTime)}",
                $"leftVideoEndTime={FormatNullableDouble(this.LeftVideoEndTime)}",
                $"rightVideoStartTime={FormatNullableDouble(this.RightVideoStartTime)}",
                $"rightVideoEndTime={FormatNullableDouble(this.RightVideoEndTime)}",
                $"stitchMapsPath={FormatString(this.StitchMapsPath)}",
                $"decodeProduceAheadWindow={this.DecodeProduceAheadWindow}",
                $"enableStitchTimestampSync={this.EnableStitchTimestampSync}",
                $"colorMatch={this.ColorMatch}",
            ],
            _ => [$"mode={this.Mode}"],
        };

        // Concat keeps the mode part ahead of the shared part. List and map formatters use ';' and
        // '|' inside values so they do not clash with this ',' separator.
        return string.Join(",",
            modePart.Concat(
            [
                $"ballDetectorResizeWidth={this.BallDetectorResizeWidth}",
                $"outputPath={FormatString(this.OutputPath)}",
                $"outputWidth={this.OutputWidth}",
                $"outputHeight={this.OutputHeight}",
                $"videoBitrate={this.VideoBitrate}",
                $"videoCodecName={FormatString(this.VideoCodecName)}",
                $"encodeOptions={FormatEncodeOptions(this.EncodeOptions)}",
                $"directStreaming={this.DirectStreaming}",
                $"enableAudio={this.EnableAudio}",
                $"minZoomFactor={FormatNullableDouble(this.MinZoomFactor)}",
                $"maxZoomFactor={FormatNullableDouble(this.MaxZoomFactor)}",
                $"zoomMinDistanceRatio={FormatDouble(this.ZoomMinDistanceRatio)}",
                $"zoomMaxDistanceRatio={FormatDouble(this.ZoomMaxDistanceRatio)}",
                $"trackSmoothingFactor={FormatDouble(this.TrackSmoothingFactor)}",
                $"logTracking={this.LogTracking}",
                $"detectIntervalSeconds={FormatDouble(this.DetectIntervalSeconds)}",
                $"detectorConfidenceThreshold={FormatDouble(this.DetectorConfidenceThreshold)}",
                $"ballDetectorModelPath={FormatString(this.BallDetectorModelPath)}",
                $"detectExecutionProviders={FormatExecutionProviders(this.DetectExecutionProviders)}",
                $"detectVerbose={this.DetectVerbose}",
                $"detectTimeExecution={this.DetectTimeExecution}",
                $"internalPixelFormat={this.InternalPixelFormat}",
                $"frameBufferSeconds={FormatDouble(this.FrameBufferSeconds)}",
                $"frameBufferWorkAheadCapacity={this.FrameBufferWorkAheadCapacity}",
                $"frameStrideAlignment={this.FrameStrideAlignment}",
                $"allowFrameDrop={this.AllowFrameDrop}",
                $"cameraTextureHorizontalFovDegrees={FormatNullableDouble(this.CameraTextureHorizontalFovDegrees)}",
                $"cameraTextureVerticalFovDegrees={FormatNullableDouble(this.CameraTextureVerticalFovDegrees)}",
                $"cameraPitchDegrees={FormatNullableDouble(this.CameraPitchDegrees)}",
                $"cameraRollDegrees={FormatNullableDouble(this.CameraRollDegrees)}",
                $"enableAutoCameraAlignment={this.EnableAutoCameraAlignment}",
                $"renderThreads={this.RenderThreads}",
                $"iconPath={FormatString(this.IconPath)}",
                $"iconNormalizedWidth={FormatDouble(this.IconNormalizedWidth)}",
                $"videoSnapshotPath={FormatString(this.VideoSnapshotPath)}",
                $"previewFramePath={FormatString(this.PreviewFramePath)}",
                $"keypointDetectorModelPath={FormatString(this.KeypointDetectorModelPath)}",
                $"enableChromeTrace={this.EnableChromeTrace}",
                $"enableDebugDrawOverlay={this.EnableDebugDrawOverlay}",
                $"fieldPolygonPoints={FormatFieldPolygon(this.FieldPolygonPoints)}",
                $"fixedViewTarget={FormatFieldPolygon(this.FixedViewTarget is { } fixedPoint ? new[] { fixedPoint } : null)}",
            ]));
    }

    /// <summary>
    /// Any mode other than Stitch, including unknown values, maps to the basic width.
    /// </summary>
    private static int GetBallDetectorResizeWidthDefault(ProcessingMode mode)
    {
        return mode switch
        {
            ProcessingMode.Stitch => StitchBallDetectorResizeWidth,
            _ => BasicBallDetectorResizeWidth,
        };
    }

    /// <summary>
    /// Null, empty and whitespace-only strings all render as "&lt;empty&gt;", so the three cases
    /// cannot be told apart in the output.
    /// </summary>
    private static string FormatString(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "<empty>" : value;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator on every locale. "0.###" keeps at most
    /// three decimals and drops trailing zeros, so 0.025 gives "0.025", 5 gives "5" and 0.33333
    /// gives "0.333".
    /// </summary>
    private static string FormatDouble(double value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A missing value prints "&lt;null&gt;", unlike a missing string, which prints
    /// "&lt;empty&gt;".
    /// </summary>
    private static string FormatNullableDouble(double? value)
    {
        return value.HasValue ? FormatDouble(value.Value) : "<null>";
    }

    /// <summary>
    /// A null list prints "&lt;null&gt;" and an empty one prints "[]". Items pass through
    /// FormatString, so a blank entry shows as "&lt;empty&gt;" inside the brackets.
    /// </summary>
    private static string FormatList(IReadOnlyList<string> values)
    {
        if (values is null)
        {
            return "<null>";
        }

        return values.Count == 0 ? "[]" : $"[{string.Join(";", values.Select(FormatString))}]";
    }

    /// <summary>
    /// Keys are sorted with ordinal comparison so the output does not depend on dictionary order.
    /// For example, b=2 and a=1 render as "{a=1;b=2}". The tripled braces produce literal braces
    /// around the interpolated text.
    /// </summary>
    private static string FormatEncodeOptions(Dictionary<string, string> options)
    {
        if (options is null)
        {
            return "<null>";
        }

        return options.Count == 0
            ? "{}"
            : $"{{{string.Join(";", options.OrderBy(kvp => kvp.Key, StringComparer.Ordinal).Select(kvp => $"{kvp.Key}={kvp.Value}"))}}}";
    }

    /// <summary>
    /// Both levels are sorted by ordinal key. Inner settings are joined with '|' and outer entries
    /// with ';'. For example, provider p with settings k=1 and j=2 renders as "{p={j=2|k=1}}". A
    /// provider with null or empty settings renders as "p={}".
    /// </summary>
    private static string FormatExecutionProviders(Dictionary<string, Dictionary<string, string>> providers)
    {
        if (providers is null)
        {
            return "<null>";
        }

        return providers.Count == 0
            ? "{}"
            : $"{{{string.Join(";", providers.OrderBy(kvp => kvp.Key, StringComparer.Ordinal).Select(kvp =>
            {
                var settings = kvp.Value;
                if (settings is null || settings.Count == 0)
                {
                    return $"{kvp.Key}={{}}";
                }

                var settingsString = string.Join("|", settings.OrderBy(setting => setting.Key, StringComparer.Ordinal).Select(setting => $"{setting.Key}={setting.Value}"));
                return $"{kvp.Key}={{{settingsString}}}";
            }))}}}";
    }

    /// <summary>
    /// Each point prints as "(X,Y)" through FormatDouble and points are separated by ';'.
    /// FixedViewTarget reuses this by wrapping its single point in a one-element array, or passing
    /// null when unset, which prints "&lt;null&gt;".
    /// </summary>
    private static string FormatFieldPolygon(IReadOnlyList<(double X, double Y)> points)
    {
        if (points is null)
        {
            return "<null>";
        }

        return points.Count == 0
            ? "[]"
            : $"[{string.Join(";", points.Select(point => $"({FormatDouble(point.X)},{FormatDouble(point.Y)})"))}]";
    }
}
