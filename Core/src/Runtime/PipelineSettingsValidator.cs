/*
 * Checks pipeline settings in two stages: raw config documents are screened for unknown keys and
 * for values given to presence-only flags, then turned into PipelineOptions and checked for ranges
 * and paths. Config checking (ValidateConfig) accepts missing inputs and tests every video
 * interval and path list that is present. Run checking (ValidateForRun) branches on the mode and
 * requires the inputs that mode needs. Both paths share ValidateCommon, whose two flags decide
 * whether the output settings are checked only when an output path is set, and whether the
 * watermark file must exist on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Core.Runtime;

public static class PipelineSettingsValidator
{
    /// <summary>
    /// Reports all offending keys in one exception rather than stopping at the first, sorted
    /// case-insensitively so the message is stable, and prefixes each with "--". Unknown keys are
    /// rejected before presence-only keys, so a document with both kinds only reports the unknown
    /// ones.
    /// </summary>
    public static void ValidateKnownKeys(PipelineSettingsDocument document, PipelineSettingsConfigScope scope, string source)
    {
        var knownKeys = PipelineSettings.GetKnownKeys(scope);
        var unknownKeys = document.Keys
            .Where(key => !knownKeys.Contains(key))
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (unknownKeys.Length != 0)
        {
            var prefixedKeys = string.Join(", ", unknownKeys.Select(flag => "--" + flag));
            throw new PipelineConfigException($"Unknown {source} argument(s): {prefixedKeys}.");
        }
        // An entry whose second item is non-null carries a value; for a presence-only key that is
        // an error. Distinct collapses keys that repeat in differing case into one mention.
        var presenceOnlyKeysWithValue = document.GetEntries()
            .Where(entry => entry.Item2 is not null && PipelineSettings.IsPresenceOnlyKey(entry.Item1))
            .Select(entry => entry.Item1)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (presenceOnlyKeysWithValue.Length != 0)
        {
            var prefixedKeys = string.Join(", ", presenceOnlyKeysWithValue.Select(flag => "--" + flag));
            throw new PipelineConfigException($"Flag(s) {prefixedKeys} do not accept values. Use the flag by itself.");
        }
    }

    public static void ValidateConfig(PipelineSettingsDocument document, PipelineSettingsConfigScope scope)
    {
        ValidateKnownKeys(document, scope, "config");
        // Config files are checked without requiring inputs, with the mode falling back to Basic when the
        // document names none.
        const bool requireInputs = false;
        // Builds options from the document before range checks, so key errors surface as
        // PipelineConfigException while range errors surface as argument exceptions from the
        // overload below.
        ValidateConfig(PipelineSettings.BuildOptions(PipelineSettings.ResolveMode(document, ProcessingMode.Basic), document, requireInputs));
    }

    public static void ValidateConfig(PipelineOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Passing false for checkOutputOnlyWhenSet means output width, height and bitrate are
        // checked even when no output path is set; passing false for checkWatermarkFile skips the
        // on-disk existence check.
        ValidateCommon(options, checkOutputOnlyWhenSet: false, checkWatermarkFile: false);
        // All three interval pairs are checked here because the mode of a config may not be final;
        // run checking only tests the pairs the mode uses.
        ValidateVideoInterval(options.VideoStartTime, options.VideoEndTime, nameof(options.VideoStartTime), nameof(options.VideoEndTime));
        ValidateVideoInterval(options.LeftVideoStartTime, options.LeftVideoEndTime, nameof(options.LeftVideoStartTime), nameof(options.LeftVideoEndTime));
        ValidateVideoInterval(options.RightVideoStartTime, options.RightVideoEndTime, nameof(options.RightVideoStartTime), nameof(options.RightVideoEndTime));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.DecodeProduceAheadWindow, nameof(options.DecodeProduceAheadWindow));
        ValidatePathListIfPresent(options.Input, nameof(options.Input));
        ValidatePathListIfPresent(options.LeftInput, nameof(options.LeftInput));
        ValidatePathListIfPresent(options.RightInput, nameof(options.RightInput));
        ValidatePathIfPresent(options.StitchMapsPath, nameof(options.StitchMapsPath));
        ValidatePathIfPresent(options.OutputPath, nameof(options.OutputPath));
    }

    public static void ValidateForRun(ProcessingStartRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var options = request.Options;
        ArgumentNullException.ThrowIfNull(options);
        // The mode is read from the options, not from a separate field, so it always matches what
        // ProcessingStartRequest.Mode reports.
        switch (options.Mode)
        {
            case ProcessingMode.Basic:
                ValidateBasicForRun(options);
                break;
            case ProcessingMode.Stitch:
                ValidateStitchForRun(options);
                break;
            default:
                throw new NotSupportedException($"Unsupported processing mode '{options.Mode}'.");
        }
    }

    private static void ValidateBasicForRun(PipelineOptions options)
    {
        // Rejected before any other check, so a basic run with timestamp sync fails on this even
        // when other settings are also invalid.
        if (options.EnableStitchTimestampSync)
        {
            throw new ArgumentException("Timestamp stream synchronization is valid only for stitch mode.", nameof(options.EnableStitchTimestampSync));
        }
        ValidateCommon(options, checkOutputOnlyWhenSet: true, checkWatermarkFile: true);
        RequirePathList(options.Input, nameof(options.Input));
        ValidateVideoInterval(options.VideoStartTime, options.VideoEndTime, nameof(options.VideoStartTime), nameof(options.VideoEndTime));
    }

    private static void ValidateStitchForRun(PipelineOptions options)
    {
        ValidateCommon(options, checkOutputOnlyWhenSet: true, checkWatermarkFile: true);
        RequirePathList(options.LeftInput, nameof(options.LeftInput));
        RequirePathList(options.RightInput, nameof(options.RightInput));
        RequirePath(options.StitchMapsPath, nameof(options.StitchMapsPath));
        ValidateVideoInterval(options.LeftVideoStartTime, options.LeftVideoEndTime, nameof(options.LeftVideoStartTime), nameof(options.LeftVideoEndTime));
        ValidateVideoInterval(options.RightVideoStartTime, options.RightVideoEndTime, nameof(options.RightVideoStartTime), nameof(options.RightVideoEndTime));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.DecodeProduceAheadWindow, nameof(options.DecodeProduceAheadWindow));
        // The count checks come first so that, through short-circuiting, the [0] lookups only run
        // on single-element lists; for example, two left inputs fail the count test without either
        // being inspected as a stream.
        if (options.EnableStitchTimestampSync &&
            (options.LeftInput.Count != 1 || options.RightInput.Count != 1 ||
             !Core.Utils.Media.MediaTools.IsRtspStream(options.LeftInput[0]) || !Core.Utils.Media.MediaTools.IsRtspStream(options.RightInput[0])))
        {
            throw new ArgumentException("Timestamp stream synchronization requires one RTSP/RTSPS source for each stitch input.", nameof(options.EnableStitchTimestampSync));
        }
    }

    private static void ValidateCommon(PipelineOptions options, bool checkOutputOnlyWhenSet, bool checkWatermarkFile)
    {
        // With checkOutputOnlyWhenSet true and a blank OutputPath, width, height and bitrate are
        // not checked at all; with it false the block always runs.
        if (!checkOutputOnlyWhenSet || !string.IsNullOrWhiteSpace(options.OutputPath))
        {
            if (!string.IsNullOrWhiteSpace(options.OutputPath))
            {
                RequirePath(options.OutputPath, nameof(options.OutputPath));
            }
            ValidateOutputGeometry(options.OutputWidth, options.OutputHeight);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.VideoBitrate, nameof(options.VideoBitrate));
        }

        // Only run checks enforce this pairing; config checks pass a preview path with no output.
        if (checkOutputOnlyWhenSet && !string.IsNullOrWhiteSpace(options.PreviewFramePath) && string.IsNullOrWhiteSpace(options.OutputPath))
        {
            throw new ArgumentException("The preview frame tap requires an output destination.", nameof(options.PreviewFramePath));
        }

        if (checkWatermarkFile && options.EnableWatermark)
        {
            // The existence check runs only when the resolved path is non-blank, so a watermark
            // enabled with no path anywhere passes here.
            var effectiveWatermarkPath = ResolveEffectiveWatermarkPath(options);
            if (!string.IsNullOrWhiteSpace(effectiveWatermarkPath) && !File.Exists(effectiveWatermarkPath))
            {
                throw new ArgumentException($"Watermark image '{effectiveWatermarkPath}' does not exist.", nameof(options.WatermarkPath));
            }
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.DetectIntervalSeconds, nameof(options.DetectIntervalSeconds));
        // Confidence must lie in the half-open range (0, 1]: 0 is rejected, 1 is accepted.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.DetectorConfidenceThreshold, 0, nameof(options.DetectorConfidenceThreshold));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.DetectorConfidenceThreshold, 1, nameof(options.DetectorConfidenceThreshold));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.BallDetectorResizeWidth, nameof(options.BallDetectorResizeWidth));
        // Resize width must lie in 1..8192.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.BallDetectorResizeWidth, 8_192, nameof(options.BallDetectorResizeWidth));
        ArgumentOutOfRangeException.ThrowIfNegative(options.TrackSmoothingFactor, nameof(options.TrackSmoothingFactor));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.IconNormalizedWidth, nameof(options.IconNormalizedWidth));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.IconNormalizedWidth, 1, nameof(options.IconNormalizedWidth));
        // Matches only when a target is set; each ratio must lie in 0..1, so (0.5, 1.2) is
        // rejected because v exceeds 1.
        if (options.FixedViewTarget is var (uRatio, vRatio) && (uRatio is < 0 or > 1 || vRatio is < 0 or > 1))
        {
            throw new ArgumentException("Fixed view target must be normalized: u and v in 0..1.");
        }
        // Both zoom factors are nullable; a null bound skips its own sign check and the ordering
        // check below.
        if (options.MinZoomFactor is < 0)
        {
            throw new ArgumentException("Minimum zoom factor must not be negative.");
        }
        if (options.MaxZoomFactor is < 0)
        {
            throw new ArgumentException("Maximum zoom factor must not be negative.");
        }
        if (options.MinZoomFactor is not null &&
            options.MaxZoomFactor is not null &&
            options.MinZoomFactor > options.MaxZoomFactor)
        {
            throw new ArgumentException("Minimum zoom factor must be less than or equal to maximum zoom factor.");
        }
        ArgumentOutOfRangeException.ThrowIfNegative(options.ZoomMinDistanceRatio, nameof(options.ZoomMinDistanceRatio));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.ZoomMinDistanceRatio, 1d, nameof(options.ZoomMinDistanceRatio));
        ArgumentOutOfRangeException.ThrowIfNegative(options.ZoomMaxDistanceRatio, nameof(options.ZoomMaxDistanceRatio));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.ZoomMaxDistanceRatio, 1d, nameof(options.ZoomMaxDistanceRatio));
        // Both ratios already lie in 0..1 here; the pair must also be ordered, so min 0.6 with max
        // 0.4 fails.
        if (options.ZoomMinDistanceRatio > options.ZoomMaxDistanceRatio)
        {
            throw new ArgumentException("Zoom minimum distance ratio must be less than or equal to zoom maximum distance ratio.");
        }
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.FrameBufferSeconds, nameof(options.FrameBufferSeconds));
        ArgumentOutOfRangeException.ThrowIfNegative(options.FrameBufferWorkAheadCapacity, nameof(options.FrameBufferWorkAheadCapacity));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.FrameStrideAlignment, nameof(options.FrameStrideAlignment));
        ArgumentOutOfRangeException.ThrowIfNegative(options.RenderThreads, nameof(options.RenderThreads));
        if (options.CameraTextureHorizontalFovDegrees is { } textureHorizontalFov)
        {
            // Horizontal field of view must lie in (0, 220]; zero is rejected.
            ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(textureHorizontalFov, 0, nameof(options.CameraTextureHorizontalFovDegrees));
            ArgumentOutOfRangeException.ThrowIfGreaterThan(textureHorizontalFov, 220, nameof(options.CameraTextureHorizontalFovDegrees));
        }
        if (options.CameraTextureVerticalFovDegrees is { } textureVerticalFov)
        {
            // Vertical field of view must lie in 0..160, so unlike the horizontal value zero is
            // accepted.
            ArgumentOutOfRangeException.ThrowIfNegative(textureVerticalFov, nameof(options.CameraTextureVerticalFovDegrees));
            ArgumentOutOfRangeException.ThrowIfGreaterThan(textureVerticalFov, 160, nameof(options.CameraTextureVerticalFovDegrees));
        }
        if (options.CameraPitchDegrees is { } cameraPitch)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(cameraPitch, -60, nameof(options.CameraPitchDegrees));
            ArgumentOutOfRangeException.ThrowIfGreaterThan(cameraPitch, 60, nameof(options.CameraPitchDegrees));
        }
        if (options.CameraRollDegrees is { } cameraRoll)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(cameraRoll, -30, nameof(options.CameraRollDegrees));
            ArgumentOutOfRangeException.ThrowIfGreaterThan(cameraRoll, 30, nameof(options.CameraRollDegrees));
        }
    }

    /// <summary>
    /// An explicit non-blank WatermarkPath wins; otherwise the value comes from
    /// EnvironmentResolver.OnceWatermarkPath, which may itself be blank.
    /// </summary>
    private static string ResolveEffectiveWatermarkPath(PipelineOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.WatermarkPath))
        {
            return EnvironmentResolver.OnceWatermarkPath;
        }
        return options.WatermarkPath;
    }

    private static void ValidateVideoInterval(double? start, double? end, string startName, string endName)
    {
        // Finiteness is checked before the sign checks because NaN is not negative and would pass
        // them.
        if (start.HasValue && !double.IsFinite(start.Value))
        {
            throw new ArgumentOutOfRangeException(startName, start.Value, "Start time must be finite.");
        }
        if (end.HasValue && !double.IsFinite(end.Value))
        {
            throw new ArgumentOutOfRangeException(endName, end.Value, "End time must be finite.");
        }
        // A missing bound is treated as 0 for the sign check, so it never fails there.
        ArgumentOutOfRangeException.ThrowIfNegative(start ?? 0, startName);
        ArgumentOutOfRangeException.ThrowIfNegative(end ?? 0, endName);
        // Ordering applies only when both bounds are set: start 10 with end 5 throws, start 5 with
        // no end passes.
        if (start.HasValue && end.HasValue && start.Value > end.Value)
        {
            throw new ArgumentException($"'{startName}' must be less than or equal to '{endName}'.");
        }
    }

    private static void ValidateOutputGeometry(int width, int height)
    {
        // No name is passed, so the exception's parameter name comes from the argument expression,
        // giving "width" or "height".
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
    }

    private static void ValidatePathListIfPresent(IReadOnlyList<string>? values, string name)
    {
        // Null and empty lists are both treated as absent here, while RequirePathList rejects
        // both.
        if (values is null || values.Count == 0)
        {
            return;
        }
        RequirePathList(values, name);
    }

    private static void ValidatePathIfPresent(string? value, string name)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            RequirePath(value, name);
        }
    }

    private static void RequirePathList(IReadOnlyList<string>? values, string name)
    {
        if (values is null || values.Count == 0)
        {
            throw new ArgumentException($"At least one input path must be provided for '{name}'.", name);
        }
        // The whole list is scanned and the first blank entry is reported with its index; for
        // ["a", " ", ""] the error names index 1.
        for (var index = 0; index < values.Count; index++)
        {
            if (string.IsNullOrWhiteSpace(values[index]))
            {
                throw new ArgumentException($"Input path at index {index} in '{name}' must not be empty.", name);
            }
        }
    }

    private static void RequirePath(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"Path '{name}' must not be empty.", name);
        }
    }
}
