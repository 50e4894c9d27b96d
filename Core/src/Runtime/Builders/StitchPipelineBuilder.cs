/*
 * Builds a processing graph that decodes two camera inputs and finds the ball across both of them.
 * It then steers a virtual camera over the stitched panorama and either renders, draws and encodes
 * an output video or only consumes the tracking results. BuildAsync reads the stitch maps, probes
 * both inputs, sets up decoder synchronization, then creates stages and connects their ports:
 * decode-left and decode-right feed detect, detect feeds track, and track feeds either a sink or
 * the chain camera, draw, encode. Optional branches add color matching into camera port 1, left
 * audio into encode port 1 and a preview tap on draw port 1. If any step throws, the partly built
 * pipeline and any draw elements not yet handed to the draw stage are disposed, and the exception
 * is rethrown.
 */
using System.Runtime.InteropServices;
using Core.Pipeline;
using Core.Pipeline.Stages;
using Core.Pipeline.Stages.Camera;
using Core.Pipeline.Stages.ColorMatch;
using Core.Pipeline.Stages.Consume;
using Core.Pipeline.Stages.Debug;
using Core.Pipeline.Stages.Draw;
using Core.Pipeline.Stages.Detect;
using Core.Pipeline.Stages.Produce;
using Core.Pipeline.Stages.Track;
using Core.Utils.Media;
using Core.Utils.Memory;

namespace Core.Runtime.Builders;

/// <summary>
/// Holds no instance state; its only field is a constant, and each build works on locals alone.
/// </summary>
internal static class StitchPipelineBuilder
{
    /// <summary>
    /// Multiplied by the source fps in AddColorMatchStage to give a fit interval in frames, so at
    /// 30 fps a fit runs every 30 frames unless the decoder buffer is smaller.
    /// </summary>
    private const double ColorMatchFitIntervalSeconds = 1.0;

    /// <summary>
    /// Expects StitchMapsPath, LeftInput and RightInput to be set, since they are dereferenced with
    /// the null-forgiving operator. Cancellation is checked before and after the slow awaited
    /// steps. A pipeline returned from here passes to the caller; on failure it is disposed here.
    /// </summary>
    internal static async Task<Pipeline.Pipeline> BuildAsync(
        PipelineOptions options,
        Action<string>? log,
        CancellationToken cancellationToken = default)
    {
        // With a no-op fallback, every later call can invoke logger directly, including the
        // per-stage loggers built from it.
        Action<string> logger = log ?? (_ => { });
        PipelineBuilderCommon.RegisterLog(logger);
        // A whitespace-only path counts as no output and selects detect/track-only mode, which is
        // reflected in the pipeline name.
        bool hasVideoOutput = !string.IsNullOrWhiteSpace(options.OutputPath);
        var pipeline = new Pipeline.Pipeline(hasVideoOutput ? "stitch-media" : "stitch-detect-track");
        // Holds draw elements only between their creation and the DrawStage constructor, so the
        // catch block can dispose them if the build fails in that gap.
        IReadOnlyList<DrawElement>? detachedDrawElements = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

        var (stitchMaps, mapWidth, mapHeight) = PipelineBuilderCommon.ReadStitchMaps(options.StitchMapsPath!);
        // The pinned copy keeps a fixed address for its whole lifetime. From here on, detect,
        // render and color match all receive this copy, not the array that was read from disk.
        var stitchMapsForPipeline = GC.AllocateArray<float>(stitchMaps.Length, pinned: true);
        Array.Copy(stitchMaps, stitchMapsForPipeline, stitchMaps.Length);
        stitchMaps = stitchMapsForPipeline;
        // Each probe gets its own log prefix so messages from the two inputs can be told apart.
        var (leftInfo, _) = await MediaTools.ProbeAsync(
            options.LeftInput!,
            log: message => logger($"[left reader] {message}"),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        var (rightInfo, _) = await MediaTools.ProbeAsync(
            options.RightInput!,
            log: message => logger($"[right reader] {message}"),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Both values stay null when sync is off, and every later use falls back with ?? to the
        // per-input fps.
        double? timestampToleranceSeconds = null;
        double? synchronizedOutputFps = null;
        var decodeOptions = new Dictionary<string, string>(StringComparer.Ordinal);
        if (options.EnableStitchTimestampSync)
        {
            // Both decoders are paired at the slower input's native rate.
            double slowerSourceFps = Math.Min(leftInfo.Fps, rightInfo.Fps);
            // Math.Min returns NaN if either rate is NaN, so this check also rejects an input
            // whose rate is unknown, besides zero and negative rates.
            if (!double.IsFinite(slowerSourceFps) || slowerSourceFps <= 0.0)
            {
                throw new InvalidOperationException("Timestamp synchronization requires positive frame rates for both stitch inputs.");
            }
            decodeOptions["use_ntp"] = "1";
            synchronizedOutputFps = slowerSourceFps;
            // The tolerance is 90% of one frame period at the slower rate. For inputs at 25 and 30
            // fps, the period is 1/25 = 0.04 s and the tolerance is 0.036 s.
            timestampToleranceSeconds = (1.0 / slowerSourceFps) * 0.9;
            // Computed here only for the log line. The decoders below call the same helper with
            // the same synchronized fps.
            int synchronizedFrameBufferWindowFrames = PipelineBuilderCommon.ResolveFrameBufferFrames(options, synchronizedOutputFps.Value);
            logger($"[builder] timestamp synchronization enabled; pairedFps={synchronizedOutputFps.Value:0.###}, tolerance={timestampToleranceSeconds.Value:0.###}s, frameBufferWindow={synchronizedFrameBufferWindowFrames} pairs for each decoder. Waiting for PRFT/NTP clock anchors before synchronized stitch output begins.");
        }

        // Two participants share this coordinator: the left decoder is participant 0 and the right
        // is participant 1. The barrier is also set for two readers.
        var decodeSyncCoordinator = new ProduceSyncCoordinator(
            2,
            options.DecodeProduceAheadWindow,
            timestampToleranceSeconds);
        decodeSyncCoordinator.ConfigureReaderOpenBarrier(2);
        // One dictionary feeds both PrepareInput calls, so it must be complete before them. If
        // either input is live, neither decoder gets this option.
        if (!leftInfo.IsLive && !rightInfo.IsLive)
        {
            // Only for seekable files, not for live sources.
            decodeOptions["output_corrupted_frames"] = "1";
        }

        var leftDecodeInput = MediaTools.PrepareInput(leftInfo.ActiveSources, decodeOptions, inputFormat: null, leftInfo.ActiveSourceDurations);
        var rightDecodeInput = MediaTools.PrepareInput(rightInfo.ActiveSources, decodeOptions, inputFormat: null, rightInfo.ActiveSourceDurations);
        var frameMetadataSet = new FrameMetadataSet();
        // Audio comes only from the left input, and only when audio is enabled and a video output
        // exists; the right decoder always disables audio.
        bool outputAudio = leftInfo.HasAudio && options.EnableAudio && hasVideoOutput;
        var leftSize = (leftInfo.Width, leftInfo.Height);
        var stitchedResolution = (mapWidth, mapHeight);
        var outputResolution = (options.OutputWidth, options.OutputHeight);
        // The field polygon is resolved in panorama coordinates (the stitch map size, not the
        // source size). It may be null, which the ?. carries through.
        var fieldPolygon = PipelineBuilderCommon.ResolveFieldPolygon(
            ProcessingMode.Stitch,
            options.FieldPolygonPoints,
            options.VideoSnapshotPath,
            options.KeypointDetectorModelPath,
            null,
            stitchedResolution,
            cancellationToken)?.ToArray();
        var (pitchDegrees, rollDegrees) = PipelineBuilderCommon.ResolveCameraOrientation(options, fieldPolygon, stitchedResolution);
        logger($"[builder] camera orientation resolved to pitch={pitchDegrees:0.##} roll={rollDegrees:0.##}");
        var (defaultMinZoomFactor, defaultMaxZoomFactor) = PipelineBuilderCommon.GetDefaultZoom(ProcessingMode.Stitch, stitchedResolution, options.Sport, true);
        // The `is > 0.0` pattern sends null, zero and negative options to the sport- and
        // resolution-based defaults.
        double zoomAtNearDistance = options.MinZoomFactor is > 0.0 ? options.MinZoomFactor.Value : defaultMinZoomFactor;
        double zoomAtFarDistance = options.MaxZoomFactor is > 0.0 ? options.MaxZoomFactor.Value : defaultMaxZoomFactor;
        var (fieldPointMapper, cameraFieldPoint, nearDistance, farDistance) = PipelineBuilderCommon.BuildFieldZoomInfrastructure(
            fieldPolygon,
            options.ZoomMinDistanceRatio,
            options.ZoomMaxDistanceRatio);

        // The detector is built with the left width and height for both channels, so the two
        // inputs must match exactly.
        if (leftInfo.Width != rightInfo.Width || leftInfo.Height != rightInfo.Height)
        {
            throw new InvalidOperationException(
                $"Left/right source dimensions must match. Left={leftInfo.Width}x{leftInfo.Height}, Right={rightInfo.Width}x{rightInfo.Height}.");
        }

        bool allowFrameDrop = options.AllowFrameDrop;
        if (allowFrameDrop)
        {
            logger("[builder] frame dropping enabled; coordinated across both decoders.");
        }

        // With sync on, this is the paired rate; otherwise it is the mean, so inputs at 25 and 30
        // fps give 27.5.
        double detectionFps = synchronizedOutputFps ?? (leftInfo.Fps + rightInfo.Fps) / 2.0;
        bool colorMatch = false;
        // colorMatch becomes true only when there is an output and the internal format is yuv420p
        // or nv12. It then drives the extra decoder outputs, the flag passed to the camera stage
        // and the added color-match stage.
        if (options.ColorMatch)
        {
            if (!hasVideoOutput)
            {
                logger("[builder] color matching has no effect without an output; skipping it.");
            }
            else if (options.InternalPixelFormat is not PixelFormat.yuv420p and not PixelFormat.nv12)
            {
                logger($"[builder] warning: color matching needs yuv420p or nv12 internal pixel format, got {options.InternalPixelFormat}; running without it.");
            }
            else
            {
                colorMatch = true;
            }
        }

        DetectStage detectStage;
        // A fixed view still gets a detect stage with two input channels, so the decode-to-detect
        // connections below keep ports 0 and 1.
        if (options.FixedViewTarget != null)
        {
            logger("[builder] fixed view: ball detection skipped (ball-model, execution-provider and buffer-seconds are ignored).");
            detectStage = new EmptyDetectStage("detect", inputFrameChannels: 2, log: CreateStageLogger(logger, "detect"));
            pipeline.AddStage(detectStage);
        }
        else
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Selects both the execution providers and the model path to load, passing the stitch
            // maps as the field mask at map size.
            var detectExecutionSelection = await PipelineBuilderCommon.DetermineOptimalOnnxExecutionProvidersAsync(
                options.BallDetectorModelPath,
                options.DetectExecutionProviders,
                leftSize,
                options.BallDetectorResizeWidth,
                frameDropTimestampToleranceMultiplier: 2,
                maxConsecutiveFrameDrops: 5,
                timingIntervalSeconds: 10,
                fieldMask: stitchMaps,
                fieldMaskWidth: mapWidth,
                fieldMaskHeight: mapHeight,
                cancellationToken: cancellationToken,
                sport: options.Sport).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var detectExecutionProviders = detectExecutionSelection.ExecutionProviders;
            var selectedDetectModelPath = detectExecutionSelection.ModelPath;
            // Turns the detect interval in seconds into a frame stride at detectionFps, as
            // reported in the log line below.
            int detectEveryNFrames = PipelineBuilderCommon.ComputeDetectEveryNFrames(detectionFps, options.DetectIntervalSeconds);

            logger(FormattableString.Invariant(
                $"[builder] detect interval configured to {options.DetectIntervalSeconds:0.###}s at fps={detectionFps:0.###}; detectEveryNFrames={detectEveryNFrames}."));
            // ownsInputFrame is false because the same decoded frames are later read by the track
            // sink or render stage through the decoder frame pools.
            detectStage = new YoloV6DetectStage(
                "detect",
                selectedDetectModelPath!,
                leftInfo.Width,
                leftInfo.Height,
                options.InternalPixelFormat,
                detectEveryNFrames,
                inputFrameChannels: 2,
                stitchMaps: stitchMaps,
                stitchMapWidth: mapWidth,
                stitchMapHeight: mapHeight,
                ownsInputFrame: false,
                resizeWidth: options.BallDetectorResizeWidth,
                fieldBoundsPolygons: PipelineBuilderCommon.BuildDetectionPolygons(fieldPolygon, options.Sport, mapHeight),
                confidenceThreshold: (float)options.DetectorConfidenceThreshold,
                executionProviders: detectExecutionProviders,
                verbose: options.DetectVerbose,
                timeExecution: options.DetectTimeExecution,
                log: CreateStageLogger(logger, "detect"));
            // The mock wraps the real detector under the same stage name "detect", so the
            // connections below need no change when dropout is simulated.
            if (options.EnableMockBallDropout)
            {
                detectStage = new MockDetectStage(
                    "detect",
                    inner: detectStage,
                    degradation: new RandomBallDropout(
                        options.MockBallDropoutMaxGapSeconds,
                        options.MockBallDropoutSeed),
                    log: CreateStageLogger(logger, "detect"));
            }
            pipeline.AddStage(detectStage);
        }

        // The buffer is sized at the paired rate when sync is on, otherwise at this input's own
        // rate. When color matching is on, one extra video output is added; AddColorMatchStage
        // reaches it as the last output index.
        var leftDecodeStage = new DecodeStage(
            "decode-left",
            leftInfo,
            leftDecodeInput,
            options.InternalPixelFormat,
            PipelineBuilderCommon.ResolveFrameBufferFrames(options, synchronizedOutputFps ?? leftInfo.Fps),
            options.FrameBufferWorkAheadCapacity,
            options.FrameStrideAlignment,
            disableAudio: !outputAudio,
            log: CreateStageLogger(logger, "decode-left"),
            loopTimeLower: options.LeftVideoStartTime,
            loopTimeUpper: options.LeftVideoEndTime,
            allowFrameDrop: allowFrameDrop,
            coordinator: decodeSyncCoordinator,
            participantId: 0,
            extraVideoOutputs: colorMatch ? 1 : 0);
        pipeline.AddStage(leftDecodeStage);

        // Mirrors the left decoder with participant id 1. Its audio is always disabled because
        // audio is taken only from the left.
        var rightDecodeStage = new DecodeStage(
            "decode-right",
            rightInfo,
            rightDecodeInput,
            options.InternalPixelFormat,
            PipelineBuilderCommon.ResolveFrameBufferFrames(options, synchronizedOutputFps ?? rightInfo.Fps),
            options.FrameBufferWorkAheadCapacity,
            options.FrameStrideAlignment,
            disableAudio: true,
            log: CreateStageLogger(logger, "decode-right"),
            loopTimeLower: options.RightVideoStartTime,
            loopTimeUpper: options.RightVideoEndTime,
            allowFrameDrop: allowFrameDrop,
            coordinator: decodeSyncCoordinator,
            participantId: 1,
            extraVideoOutputs: colorMatch ? 1 : 0);
        pipeline.AddStage(rightDecodeStage);

        // These pools are the shared source of decoded frames for the sink or camera stage. The
        // left pool's window size also sets the tracker window.
        var leftVideoFramePool = leftDecodeStage.GetFramePool();
        var rightVideoFramePool = rightDecodeStage.GetFramePool();

        var (cameraHorizontalFovDegrees, cameraVerticalFovDegrees) = PipelineBuilderCommon.ResolveCameraFov(
            options,
            ProcessingMode.Stitch,
            stitchedResolution);
        logger($"[builder] camera FOV resolved to hfov={cameraHorizontalFovDegrees:0.#}, vfov={cameraVerticalFovDegrees:0.#} degrees.");

        CameraClamp? cameraClamp = PipelineBuilderCommon.BuildCameraClamp(
            options,
            ProcessingMode.Stitch,
            outputResolution,
            stitchedResolution,
            fieldPolygon,
            pitchDegrees,
            rollDegrees);

        GenericTrackStage trackStage;
        if (options.FixedViewTarget is { } fixedViewTarget)
        {
            trackStage = new FixedTrackStage(
                "track",
                windowSize: leftVideoFramePool.WindowSize,
                roundedFps: (int)Math.Round(synchronizedOutputFps ?? (leftInfo.Fps + rightInfo.Fps) / 2.0),
                fixedViewTarget,
                zoomFactor: zoomAtNearDistance,
                metadataSet: frameMetadataSet,
                logTracking: options.LogTracking,
                trackingWidth: mapWidth,
                trackingHeight: mapHeight,
                cameraClamp: cameraClamp,
                log: CreateStageLogger(logger, "track"));
        }
        else
        {
            // Soccer and Other use the left/right tracker with explicit speed limits of 0.7 and
            // 0.4. The generic tracker passes 0.6 and 0.2 positionally, in the parameter slots
            // right after log.
            trackStage = options.Sport is Sport.Soccer or Sport.Other
                ? new LeftRightTrackStage(
                    "track",
                    windowSize: leftVideoFramePool.WindowSize,
                    roundedFps: (int)Math.Round(synchronizedOutputFps ?? (leftInfo.Fps + rightInfo.Fps) / 2.0),
                    cameraMovementSmoothingFactor: options.TrackSmoothingFactor,
                    zoomSmoothingFactor: 0.015,
                    NeutralX: 0.5,
                    NeutralY: 0.5,
                    fieldPointMapper: fieldPointMapper,
                    cameraFieldPoint: cameraFieldPoint,
                    nearDistance: nearDistance,
                    farDistance: farDistance,
                    zoomAtNearDistance: zoomAtNearDistance,
                    zoomAtFarDistance: zoomAtFarDistance,
                    metadataSet: frameMetadataSet,
                    logTracking: options.LogTracking,
                    trackingWidth: mapWidth,
                    trackingHeight: mapHeight,
                    log: CreateStageLogger(logger, "track"),
                    maxTargetSpeed: 0.7,
                    maxTargetAcceleration: 0.4,
                    fixedZoomFactor: zoomAtNearDistance,
                    cameraClamp: cameraClamp,
                    brakeDeceleration: 0.2)
                : new GenericTrackStage(
                    "track",
                    windowSize: leftVideoFramePool.WindowSize,
                    roundedFps: (int)Math.Round(synchronizedOutputFps ?? (leftInfo.Fps + rightInfo.Fps) / 2.0),
                    cameraMovementSmoothingFactor: options.TrackSmoothingFactor,
                    zoomSmoothingFactor: 0.015,
                    NeutralX: 0.5,
                    NeutralY: 0.5,
                    fieldPointMapper: fieldPointMapper,
                    cameraFieldPoint: cameraFieldPoint,
                    nearDistance: nearDistance,
                    farDistance: farDistance,
                    zoomAtNearDistance: zoomAtNearDistance,
                    zoomAtFarDistance: zoomAtFarDistance,
                    metadataSet: frameMetadataSet,
                    logTracking: options.LogTracking,
                    trackingWidth: mapWidth,
                    trackingHeight: mapHeight,
                    log: CreateStageLogger(logger, "track"),
                    0.6,
                    0.2,
                    cameraClamp: cameraClamp,
                    brakeDeceleration: 0.2);
        }

        pipeline.AddStage(trackStage);
        // Each decoder feeds its own detect input port, left on 0 and right on 1, with 16-slot
        // channels.
        pipeline
            .Connect("decode-left", 0, "detect", 0, PipelineBuilderCommon.CreateChannelOptions(16))
            .Connect("decode-right", 0, "detect", 1, PipelineBuilderCommon.CreateChannelOptions(16))
            .Connect("detect", 0, "track", 0, PipelineBuilderCommon.CreateChannelOptions(16));

        if (!hasVideoOutput)
        {
            logger("[builder] output path is empty; running detect/track-only mode and skipping render/encode.");
            // In detect/track-only mode, the sink is given both frame pools, since decoded frames
            // stay in those pools after tracking.
            var trackSink = new TrackSinkStage(
                "track-sink",
                [leftVideoFramePool, rightVideoFramePool],
                CreateStageLogger(logger, "track-sink"));
            pipeline.AddStage(trackSink);
            pipeline.Connect("track", 0, "track-sink", 0, PipelineBuilderCommon.CreateChannelOptions(16));
        }
        else
        {
        // The codec is chosen against the output resolution before any output directory is
        // created.
        var videoCodec = await PipelineBuilderCommon.DetermineOptimalVideoCodecAsync(
            options.VideoCodecName,
            outputResolution,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Network stream outputs have no local directory. For file paths, GetDirectoryName can
        // return null or an empty string, and in that case nothing is created.
        if (!MediaTools.IsNetworkStreamOutput(options.OutputPath!))
        {
            string? outputDirectory = Path.GetDirectoryName(Path.GetFullPath(options.OutputPath!));
            if (!string.IsNullOrEmpty(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }
        }
        logger($"[builder] Cyren render running on {options.RenderThreads} threads");
        // Samples both decoder pools through the pinned stitch maps straight into output-sized
        // frames, oriented by the resolved pitch, roll and FOV, across RenderThreads threads.
        var fusedStage = new FusedStitchRenderCameraStage(
            "camera",
            options.OutputWidth,
            options.OutputHeight,
            [leftVideoFramePool, rightVideoFramePool],
            stitchMaps,
            mapWidth,
            mapHeight,
            options.FrameStrideAlignment,
            outputPoolCapacity: 16,
            outputFormat: options.InternalPixelFormat,
            pitchDegrees: (float)pitchDegrees,
            rollDegrees: (float)rollDegrees,
            textureHorizontalFovDegrees: (float)cameraHorizontalFovDegrees,
            textureVerticalFovDegrees: (float)cameraVerticalFovDegrees,
            threadCount: options.RenderThreads,
            log: CreateStageLogger(logger, "camera"),
            colorMatch: colorMatch);
        pipeline.AddStage(fusedStage);

        // Added after the camera stage, so the "camera" stage that its output connects into
        // already exists.
        if (colorMatch)
        {
            AddColorMatchStage(
                pipeline,
                leftDecodeStage,
                rightDecodeStage,
                stitchMaps,
                mapWidth,
                mapHeight,
                detectionFps,
                logger,
                CreateStageLogger(logger, "color-match"));
        }

        // Stored in the outer variable first, so the catch block can still dispose these elements
        // if the DrawStage constructor throws.
        detachedDrawElements = PipelineBuilderCommon.BuildDrawElements(options);
        var drawContextFactory = PipelineBuilderCommon.BuildDrawContextFactory(options, frameMetadataSet);
        bool emitPreview = !string.IsNullOrWhiteSpace(options.PreviewFramePath);
        var drawStage = new DrawStage(
            "draw",
            detachedDrawElements,
            drawContextFactory,
            emitPreview,
            CreateStageLogger(logger, "draw"));
        // From here the draw stage holds the elements, and pipeline.Dispose covers them; clearing
        // the variable stops the catch block from disposing them a second time.
        detachedDrawElements = null;
        pipeline.AddStage(drawStage);

        string encodeOutputPath;
        Dictionary<string, string>? encodeOptions;
        // A live stream output without DirectStreaming goes through a relay, which supplies its
        // own encode path and options in place of the user's.
        if (MediaTools.IsLiveStream(options.OutputPath!) && !options.DirectStreaming)
        {
            (encodeOutputPath, encodeOptions) = PipelineBuilderCommon.AttachLiveRelay(
                pipeline,
                options.OutputPath!,
                options.EncodeOptions,
                logger);
        }
        else
        {
            encodeOutputPath = options.OutputPath!;
            encodeOptions = options.EncodeOptions;
        }

        // The keyframe interval is two seconds of frames: Convert.ToInt32 rounds 29.97 to 30,
        // which gives 60.
        var encodeStage = new EncodeStage(
            "encode",
            encodeOutputPath,
            options.OutputWidth,
            options.OutputHeight,
            synchronizedOutputFps ?? leftInfo.Fps,
            options.InternalPixelFormat,
            options.VideoBitrate,
            keyframeInterval: Convert.ToInt32(synchronizedOutputFps ?? leftInfo.Fps) * 2,
            outputAudio,
            videoCodec,
            encodeOptions,
            CreateStageLogger(logger, "encode"));
        pipeline.AddStage(encodeStage);

        // The render chain takes tracking output through camera and draw to encode, with 16-slot
        // channels.
        pipeline
            .Connect("track", 0, "camera", 0, PipelineBuilderCommon.CreateChannelOptions(16))
            .Connect("camera", 0, "draw", 0, PipelineBuilderCommon.CreateChannelOptions(16))
            .Connect("draw", 0, "encode", 0, PipelineBuilderCommon.CreateChannelOptions(16));

        // The preview tap reads draw's second output on a smaller 8-slot channel.
        if (emitPreview)
        {
            pipeline.AddStage(new PreviewTapStage(
                "preview-tap",
                options.PreviewFramePath!,
                CreateStageLogger(logger, "preview-tap")));
            pipeline.Connect("draw", 1, "preview-tap", 0, PipelineBuilderCommon.CreateChannelOptions(8));
        }

        // Audio goes from decode-left's second port to encode's second port. The larger 64-slot
        // channel is likely there so that audio packets can queue while video is rendered.
        if (outputAudio)
        {
            pipeline.Connect(
                "decode-left",
                1,
                "encode",
                1,
                PipelineBuilderCommon.CreateChannelOptions(64));
        }
        }

        // Progress telemetry is set in both modes. It counts frames leaving decode-left against a
        // total estimate trimmed by the start and end times, reports at detectionFps, and is
        // sampled once a second with smoothing 0.2.
        pipeline.ConfigureProgressTelemetry(new PipelineProgressTelemetryOptions(
            new PipelineProgressSourceConfig(
                StageName: "decode-left",
                OutputPort: 0,
                TotalFrames: MediaTools.GetEffectiveTotalFrameEstimate(
                    leftInfo,
                    options.LeftVideoStartTime,
                    options.LeftVideoEndTime),
                SourceFps: detectionFps),
            Interval: TimeSpan.FromSeconds(1.0),
            SmoothingAlpha: 0.2));

        // Pausing is allowed only when neither input is live and the output is not a live stream.
        pipeline.SetPausable(!leftInfo.IsLive && !rightInfo.IsLive && !MediaTools.IsLiveStream(options.OutputPath!));

        return pipeline;
        }
        catch
        {
            // The pipeline is disposed first. Then any draw elements that never reached DrawStage
            // are disposed, and errors from them are swallowed so that `throw;` rethrows the
            // original exception with its stack.
            pipeline.Dispose();
            if (detachedDrawElements is not null)
            {
                foreach (var element in detachedDrawElements)
                {
                    try
                    {
                        element.Dispose();
                    }
                    catch
                    {
                    }
                }
            }

            throw;
        }
    }

    /// <summary>
    /// Prefixes each message with the stage name, so "ready" from detect becomes "[detect] ready".
    /// </summary>
    private static Action<string> CreateStageLogger(Action<string> logger, string stageName)
    {
        return message => logger("[" + stageName + "] " + message);
    }

    /// <summary>
    /// Requires both decoders to have been built with one extra video output and the "camera" stage
    /// to be in the pipeline already, since it connects into camera input 1.
    /// </summary>
    private static void AddColorMatchStage(
        Pipeline.Pipeline pipeline,
        DecodeStage decodeLeft,
        DecodeStage decodeRight,
        float[] stitchMaps,
        int mapWidth,
        int mapHeight,
        double fps,
        Action<string> logger,
        Action<string>? stageLog)
    {
        var leftPool = decodeLeft.GetFramePool();
        var rightPool = decodeRight.GetFramePool();
        // The fit interval may not exceed the smaller decoder window, so the fit never waits on
        // more frames than either pool holds.
        int decodeBufferFrames = Math.Min(leftPool.WindowSize, rightPool.WindowSize);
        // At 27.5 fps this gives 28. At a rate below 0.5 fps the rounded value is 0, and Math.Max
        // raises it to 1.
        var fitInterval = Math.Max(1, (int)Math.Round(fps * ColorMatchFitIntervalSeconds));
        if (fitInterval > decodeBufferFrames)
        {
            logger($"[builder] color match fit interval {fitInterval} frames exceeds the {decodeBufferFrames}-frame buffer; using {decodeBufferFrames}.");
            // For example, at 30 fps with a 20-frame window, 30 is reduced to 20.
            fitInterval = decodeBufferFrames;
        }

        // The paired channel is grown by the fit interval on top of the larger decoder pool.
        var pairChannelCapacity = Math.Max(leftPool.Capacity, rightPool.Capacity) + fitInterval + 16;
        // With pool capacities 24 and 32 and a fit interval of 25, the capacity is 32 + 25 + 16 =
        // 73.
        logger($"[builder] color matching enabled; fit every {fitInterval} frames, channel capacity {pairChannelCapacity}.");

        pipeline.AddStage(new ColorMatchStage(
            "color-match",
            stitchMaps,
            mapWidth,
            mapHeight,
            fitInterval,
            stageLog));
        // OutputCount - 1 selects the extra video output each decoder added for color matching.
        // The paired result goes to camera input 1 on the enlarged channel.
        pipeline
            .Connect(
                "decode-left",
                decodeLeft.OutputCount - 1,
                "color-match",
                0,
                PipelineBuilderCommon.CreateChannelOptions(16))
            .Connect(
                "decode-right",
                decodeRight.OutputCount - 1,
                "color-match",
                1,
                PipelineBuilderCommon.CreateChannelOptions(16))
            .Connect(
                "color-match",
                0,
                "camera",
                1,
                PipelineBuilderCommon.CreateChannelOptions(pairChannelCapacity));
    }
}
