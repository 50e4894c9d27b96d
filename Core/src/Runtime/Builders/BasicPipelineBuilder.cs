/*
 * Builds a processing pipeline from the options. It probes the input, then works out the field
 * polygon, camera orientation, zoom, field of view and camera clamp, and adds named stages wired
 * port to port with Connect. Frames always flow from decode to detect to track. From there they go
 * either to a track sink or, when an output path is set, through camera render, draw and encode,
 * with an optional preview tap and an audio link from decode to encode. The decoder's frame pool
 * is handed to the track, sink and render stages, and one FrameMetadataSet is given to the tracker
 * and to the draw context factory. If any step throws, the partly built pipeline and any draw
 * elements not yet handed to DrawStage are disposed before the exception is rethrown.
 */
using System.Diagnostics;
using Core.Pipeline;
using Core.Pipeline.Stages.Camera;
using Core.Pipeline.Stages.Consume;
using Core.Pipeline.Stages.Debug;
using Core.Pipeline.Stages.Detect;
using Core.Pipeline.Stages.Draw;
using Core.Pipeline.Stages.Produce;
using Core.Pipeline.Stages.Track;
using Core.Utils.Geometry;
using Core.Utils.Media;
using Core.Utils.Memory;
namespace Core.Runtime.Builders;

internal static class BasicPipelineBuilder
{
    /// <summary>
    /// Returns a fully wired pipeline that the caller owns. Cancellation is checked before probing,
    /// around each awaited helper and before creating the output directory, so a cancelled build
    /// ends in the catch block and disposes what was made.
    /// </summary>
    internal static async Task<Pipeline.Pipeline> BuildAsync(PipelineOptions options, Action<string>? log, CancellationToken cancellationToken = default)
    {
        // A null log becomes a no-op, so every logger call and every WithPrefix closure can run
        // without null checks.
        var logger = log ?? (_ => { });
        // Registered before any PipelineBuilderCommon helper is called below.
        PipelineBuilderCommon.RegisterLog(logger);
        // A blank output path such as "   " counts as no output, which selects the "basic-track"
        // name and the track-only branch further down.
        var hasVideoOutput = !string.IsNullOrWhiteSpace(options.OutputPath);
        var pipeline = new Pipeline.Pipeline(hasVideoOutput ? "basic-media" : "basic-track");
        IReadOnlyList<DrawElement>? detachedDrawElements = null; // ownership of this list will be transferred to DrawStage if we reach the creation of that stage. If we fail before creating DrawStage, we must dispose these draw elements.
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Detection is needed only when fewer than three polygon points are given and there is
            // no snapshot path. For example, two points and no snapshot gives true, while four
            // points gives false. The flag goes to the probe, whose firstFrameBytes are later
            // passed to polygon resolution.
            var needsFieldDetection = (options.FieldPolygonPoints == null || options.FieldPolygonPoints.Count <= 2)
                && string.IsNullOrWhiteSpace(options.VideoSnapshotPath);
            var (sourceInfo, firstFrameBytes) = await MediaTools.ProbeAsync(
                options.Input,
                null,
                null,
                needsFieldDetection,
                false,
                m => logger("[probe] " + m),
                cancellationToken);
            // Decoder input is built from the active sources and durations reported by the probe,
            // not from options.Input directly.
            var decodeInput = MediaTools.PrepareInput(sourceInfo.ActiveSources, sourceDurations: sourceInfo.ActiveSourceDurations);
            var frameMetadataSet = new FrameMetadataSet();
            
            // This one flag drives the decoder's disableAudio, the encoder's includeAudioStream
            // and the decode port 1 to encode port 1 link, so the three stay consistent.
            var outputAudio = sourceInfo.HasAudio && options.EnableAudio && hasVideoOutput;

            // Keep original input orientation for preprocessing and overlays.
            var inputResolution = (Width: sourceInfo.Width, Height: sourceInfo.Height);
            // Output size comes straight from options and feeds the camera clamp and the codec
            // choice.
            var outputResolution = (Width: options.OutputWidth, Height: options.OutputHeight);
            // The null-conditional keeps a null result as null, so later helpers may receive no
            // polygon. Otherwise the points are copied into an array.
            ValueTuple<double, double>[]? fieldPolygon = PipelineBuilderCommon
                .ResolveFieldPolygon(
                    ProcessingMode.Basic,
                    options.FieldPolygonPoints,
                    options.VideoSnapshotPath,
                    options.KeypointDetectorModelPath,
                    firstFrameBytes,
                    inputResolution,
                    cancellationToken)?
                .ToArray();
            // The same pitch and roll values feed both the camera clamp and the render stage.
            var (pitchDegrees, rollDegrees) = PipelineBuilderCommon.ResolveCameraOrientation(options, fieldPolygon, inputResolution);
            logger($"[builder] camera orientation resolved to pitch={pitchDegrees:0.##} roll={rollDegrees:0.##}");

            var (defaultZoomAtNearDistance, defaultZoomAtFarDistance) = PipelineBuilderCommon.GetDefaultZoom(ProcessingMode.Basic, inputResolution, options.Sport, true);
            // An override wins only when it has a value greater than zero, so null, 0 or a
            // negative value falls back to the default. For example, MinZoomFactor = 0 uses
            // defaultZoomAtNearDistance.
            var zoomAtNearDistance = options.MinZoomFactor is > 0 ? options.MinZoomFactor.Value : defaultZoomAtNearDistance;
            var zoomAtFarDistance = options.MaxZoomFactor is > 0 ? options.MaxZoomFactor.Value : defaultZoomAtFarDistance;

            // These four values are passed only to the left-right and generic trackers; the
            // fixed-view tracker does not take them.
            var (fieldPointMapper, cameraFieldPoint, nearDistance, farDistance) =
                PipelineBuilderCommon.BuildFieldZoomInfrastructure(
                    fieldPolygon,
                    options.ZoomMinDistanceRatio,
                    options.ZoomMaxDistanceRatio);

            // This flag reaches only the decode stage, and here it is also logged.
            var allowFrameDrop = options.AllowFrameDrop;
            if (allowFrameDrop)
                logger("[builder] frame dropping enabled.");

            // Fixed-view mode renders a constant camera target, so neither
            // ball detection nor its work-ahead/EP pooling is needed.
            var fixedViewTarget = options.FixedViewTarget;
            // Each branch registers its stage under the name "detect" because the Connect calls
            // below address it by that name.
            DetectStage detectStage;
            if (fixedViewTarget.HasValue)
            {
                logger("[builder] fixed view: ball detection skipped (ball-model, execution-provider and buffer-seconds are ignored).");
                // A single input channel keeps the decode-to-detect-to-track wiring the same as in
                // the detection path.
                detectStage = new EmptyDetectStage("detect", inputFrameChannels: 1, log: WithPrefix("detect"));
                pipeline.AddStage(detectStage);
            }
            else
            {
                cancellationToken.ThrowIfCancellationRequested();
                var epTimer = Stopwatch.StartNew();
                // The selection supplies both the model path and the execution providers used
                // below. The call is timed only for the log line.
                var selection = await PipelineBuilderCommon.DetermineOptimalOnnxExecutionProvidersAsync(
                    options.BallDetectorModelPath,
                    options.DetectExecutionProviders,
                    inputResolution,
                    options.BallDetectorResizeWidth,
                    1, 5, 10, null, 0, 0,
                    cancellationToken,
                    options.Sport).ConfigureAwait(false);
                epTimer.Stop();
                // This check is repeated after the await so that a cancellation that arrived
                // during selection stops the build before any detector is created.
                cancellationToken.ThrowIfCancellationRequested();

                var eps = selection.ExecutionProviders;
                // A null or empty provider map is logged as "CPU(default)".
                var epLabel = eps is { Count: > 0 } ? string.Join(", ", eps.Keys) : "CPU(default)";
                logger($"[builder] DetermineOptimalOnnxExecutionProvidersAsync took {epTimer.ElapsedMilliseconds} ms. Selected EPs: {epLabel}");

                var detectEveryNFrames = PipelineBuilderCommon.ComputeDetectEveryNFrames(sourceInfo.Fps, options.DetectIntervalSeconds);
                logger($"[builder] detect interval configured to {options.DetectIntervalSeconds:0.###}s at fps={sourceInfo.Fps:0.###}; detectEveryNFrames={detectEveryNFrames}.");

                // Uses selection.ModelPath rather than options.BallDetectorModelPath. Detection
                // polygons are derived from the field polygon, sport and source height, and the
                // confidence threshold is narrowed to float.
                detectStage = new YoloV6DetectStage(
                    "detect",
                    selection.ModelPath,
                    sourceInfo.Width,
                    sourceInfo.Height,
                    options.InternalPixelFormat,
                    detectEveryNFrames,
                    1,
                    null,
                    0,
                    0,
                    false,
                    options.BallDetectorResizeWidth,
                    PipelineBuilderCommon.BuildDetectionPolygons(fieldPolygon, options.Sport, sourceInfo.Height),
                    (float)options.DetectorConfidenceThreshold,
                    eps,
                    options.DetectVerbose,
                    options.DetectTimeExecution,
                    WithPrefix("detect"));
                if (options.EnableMockBallDropout)
                {
                    // The mock wrapper owns the YOLO stage and takes its place under the same
                    // name, so only the wrapper is added.
                    detectStage = new MockDetectStage(
                        "detect",
                        detectStage,
                        new RandomBallDropout(options.MockBallDropoutMaxGapSeconds, options.MockBallDropoutSeed),
                        log: WithPrefix("detect"));
                }
                // The stage is added after the optional wrapping, so exactly one stage named
                // "detect" is registered.
                pipeline.AddStage(detectStage);
            }

            // Playback is bounded by VideoStartTime and VideoEndTime. Audio decoding is turned off
            // whenever outputAudio is false, including in track-only runs.
            var decodeStage = new DecodeStage("decode",
                    sourceInfo,
                    decodeInput,
                    requestedPixelFormat: options.InternalPixelFormat,
                    frameBufferFrames: PipelineBuilderCommon.ResolveFrameBufferFrames(options, sourceInfo.Fps),
                    videoWorkAheadCapacity: options.FrameBufferWorkAheadCapacity,
                    frameStrideAlignment: options.FrameStrideAlignment,
                    log: WithPrefix("decode"),
                    loopTimeLower: options.VideoStartTime,
                    loopTimeUpper: options.VideoEndTime,
                    disableAudio: !outputAudio,
                    allowFrameDrop: allowFrameDrop
                );
            pipeline.AddStage(decodeStage);

            // This pool's WindowSize sizes every tracker variant, and the pool itself is handed to
            // the track sink or the render stage.
            var videoFramePool = decodeStage.GetFramePool();

            // Field of view is used only by the render stage, but it is resolved and logged in
            // both branches.
            var (cameraHorizontalFovDegrees, cameraVerticalFovDegrees) = PipelineBuilderCommon.ResolveCameraFov(options, ProcessingMode.Basic, inputResolution);
            logger($"[builder] camera FOV resolved to hfov={cameraHorizontalFovDegrees:0.#}, vfov={cameraVerticalFovDegrees:0.#} degrees.");

            // All three tracker variants receive this one clamp, built from both resolutions, the
            // polygon and the resolved orientation.
            var cameraClamp = PipelineBuilderCommon.BuildCameraClamp(options, ProcessingMode.Basic, outputResolution, inputResolution, fieldPolygon, pitchDegrees, rollDegrees);
            // Fixed view ignores sport and smoothing and always uses the near-distance zoom; soccer
            // and other sports get left-right tracking with tighter smoothing bounds than the generic
            // tracker.
            GenericTrackStage trackStage = fixedViewTarget.HasValue
                ? new FixedTrackStage(
                    name: "track",
                    windowSize: videoFramePool.WindowSize,
                    roundedFps: (int)Math.Round(sourceInfo.Fps),
                    fixedTarget: fixedViewTarget.Value,
                    zoomFactor: zoomAtNearDistance,
                    metadataSet: frameMetadataSet,
                    logTracking: options.LogTracking,
                    trackingWidth: sourceInfo.Width,
                    trackingHeight: sourceInfo.Height,
                    cameraClamp: cameraClamp,
                    log: WithPrefix("track"))
                : options.Sport switch
                {
                    Sport.Soccer or Sport.Other =>
                        new LeftRightTrackStage(
                            name: "track",
                            windowSize: videoFramePool.WindowSize,
                            roundedFps: (int)Math.Round(sourceInfo.Fps),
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
                            trackingWidth: sourceInfo.Width,
                            trackingHeight: sourceInfo.Height,
                            log: WithPrefix("track"),
                            maxTargetSpeed: 0.70,
                            maxTargetAcceleration: 0.40,
                            fixedZoomFactor: zoomAtNearDistance,
                            cameraClamp: cameraClamp,
                            brakeDeceleration: 0.2),
                    _ =>
                        new GenericTrackStage(
                            name: "track",
                            windowSize: videoFramePool.WindowSize,
                            roundedFps: (int)Math.Round(sourceInfo.Fps),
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
                            trackingWidth: sourceInfo.Width,
                            trackingHeight: sourceInfo.Height,
                            log: WithPrefix("track"),
                            maxTargetSpeed: 0.6,
                            maxTargetAcceleration: 0.2,
                            cameraClamp: cameraClamp,
                            brakeDeceleration: 0.2)
                };

            // All three tracker types are used through the GenericTrackStage variable and
            // registered as "track".
            pipeline.AddStage(trackStage);
            // These two links exist in both modes; the output side is attached to "track"
            // afterwards.
            pipeline.Connect("decode", 0, "detect", 0, PipelineBuilderCommon.CreateChannelOptions())
                .Connect("detect", 0, "track", 0, PipelineBuilderCommon.CreateChannelOptions());

            if (!hasVideoOutput)
            {
                logger("[builder] output path is empty; running detect/track-only mode and skipping render/encode.");
                // In track-only mode, the sink is the only downstream stage given the decoder's
                // frame pool.
                var trackSinkStage = new TrackSinkStage(
                    "track-sink",
                    [videoFramePool],
                    WithPrefix("track-sink"));
                pipeline.AddStage(trackSinkStage);
                pipeline.Connect("track", 0, "track-sink", 0, PipelineBuilderCommon.CreateChannelOptions());
            }
            else
            {
            // Cancellation is checked here before any filesystem side effect.
            cancellationToken.ThrowIfCancellationRequested();
            // Ensure output directory exists before encoding
            if (!MediaTools.IsNetworkStreamOutput(options.OutputPath))
            {
                // GetFullPath makes relative paths yield a directory. A null or empty directory,
                // as for a root path, is skipped, and network stream outputs never touch the
                // filesystem.
                var outDir = Path.GetDirectoryName(Path.GetFullPath(options.OutputPath));
                if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
            }

            // Determine optimal video codec based on resolution and hardware capabilities
            var sw = Stopwatch.StartNew();
            // The codec is chosen from the requested name and the output resolution, after the
            // directory exists.
            var encodeCodecName = await PipelineBuilderCommon.DetermineOptimalVideoCodecAsync(options.VideoCodecName, outputResolution, cancellationToken).ConfigureAwait(false);
            sw.Stop();
            cancellationToken.ThrowIfCancellationRequested();
            logger($"[builder] DetermineOptimalVideoCodecAsync took {sw.ElapsedMilliseconds} ms. Selected: {encodeCodecName}");
            logger($"[builder] Cyren render running on {options.RenderThreads} threads");

            // Registered as "camera", which is the name the Connect chain below uses for the
            // render stage.
            var renderStage = new RenderCameraStage("camera",
                options.OutputWidth,
                options.OutputHeight,
                [videoFramePool],
                strideAlignment: options.FrameStrideAlignment,
                outputPoolCapacity: 16,
                outputFormat: options.InternalPixelFormat,
                pitchDegrees: (float)pitchDegrees,
                rollDegrees: (float)rollDegrees,
                textureHorizontalFovDegrees: (float)cameraHorizontalFovDegrees,
                textureVerticalFovDegrees: (float)cameraVerticalFovDegrees,
                threadCount: options.RenderThreads,
                log: WithPrefix("camera"));

            pipeline.AddStage(renderStage);

            detachedDrawElements = PipelineBuilderCommon.BuildDrawElements(options);
            // The context factory gets the same frameMetadataSet the tracker was built with.
            var drawContextFactory = PipelineBuilderCommon.BuildDrawContextFactory(options, frameMetadataSet);
            // This flag is passed to DrawStage and also decides whether a preview-tap stage is
            // attached to draw output port 1.
            bool usePreviewTap = !string.IsNullOrWhiteSpace(options.PreviewFramePath);
            var drawStage = new DrawStage(
                "draw",
                detachedDrawElements,
                drawContextFactory,
                usePreviewTap,
                log: WithPrefix("draw"));
            detachedDrawElements = null; // ownership transferred to DrawStage, even if DrawStage creation fails
            pipeline.AddStage(drawStage);

            string encodePath;
            Dictionary<string, string> encodeOptions;
            // Live outputs go through AttachLiveRelay, which receives the pipeline itself and
            // returns the path and options the encoder should use instead of the originals.
            if (MediaTools.IsLiveStream(options.OutputPath) && !options.DirectStreaming)
            {
                // Live outputs go through a relay unless direct streaming is requested.
                (encodePath, encodeOptions) = PipelineBuilderCommon.AttachLiveRelay(
                    pipeline, options.OutputPath, options.EncodeOptions, logger);
            }
            else
            {
                encodePath = options.OutputPath;
                encodeOptions = options.EncodeOptions;
            }

            // The keyframe interval is the rounded fps times two. For example, 29.97 fps rounds to
            // 30, giving 60 frames, and 25 fps gives 50.
            var encodeStage = new EncodeStage(
                name: "encode",
                outputPath: encodePath,
                outWidth: options.OutputWidth,
                outHeight: options.OutputHeight,
                fps: sourceInfo.Fps,
                internalFormat: options.InternalPixelFormat,
                videoBitrate: options.VideoBitrate,
                keyframeInterval: Convert.ToInt32(sourceInfo.Fps) * 2,
                includeAudioStream: outputAudio,
                videoCodecName: encodeCodecName,
                encodeOptions: encodeOptions,
                log: WithPrefix("encode"));

            pipeline.AddStage(encodeStage);

            // This completes the render path: track to camera to draw to encode, all on port 0.
            pipeline.Connect("track", 0, "camera", 0, PipelineBuilderCommon.CreateChannelOptions())
                .Connect("camera", 0, "draw", 0, PipelineBuilderCommon.CreateChannelOptions())
                .Connect("draw", 0, "encode", 0, PipelineBuilderCommon.CreateChannelOptions());

            if (usePreviewTap)
            {
                pipeline.AddStage(new PreviewTapStage(
                    "preview-tap",
                    options.PreviewFramePath!,
                    WithPrefix("preview-tap")));
                // The preview link uses draw's second output port with a smaller buffer of 8.
                pipeline.Connect("draw", 1, "preview-tap", 0, PipelineBuilderCommon.CreateChannelOptions(capacity: 8));
            }

            if (outputAudio)
            {
                // Audio travels on decode port 1 to encode port 1 with a larger buffer of 64.
                pipeline.Connect("decode", 1, "encode", 1, PipelineBuilderCommon.CreateChannelOptions(capacity: 64));
            }
            } // end else (video output)

            // Progress is measured on decode port 0 against a frame estimate limited to the start
            // and end window, reported once a second and smoothed with alpha 0.2.
            pipeline.ConfigureProgressTelemetry(new PipelineProgressTelemetryOptions(
                Source: new PipelineProgressSourceConfig(
                    StageName: "decode",
                    OutputPort: 0,
                    TotalFrames: MediaTools.GetEffectiveTotalFrameEstimate(sourceInfo, options.VideoStartTime, options.VideoEndTime),
                    SourceFps: sourceInfo.Fps),
                Interval: TimeSpan.FromSeconds(1),
                SmoothingAlpha: 0.2));
            // Pausing is allowed only when neither the input nor the output is live.
            pipeline.SetPausable(!sourceInfo.IsLive && !MediaTools.IsLiveStream(options.OutputPath));
            return pipeline;
        }
        catch
        {
            // Disposing the pipeline releases every stage added before the failure.
            pipeline.Dispose();
            if (detachedDrawElements is not null)
            {
                // DrawStage takes ownership once it is created. Keep releasing
                // the caller's source elements when setup fails earlier.
                foreach (var element in detachedDrawElements)
                {
                    // Each element is disposed in its own try block, so one failing dispose does
                    // not skip the rest, and the bare throw below rethrows the original exception
                    // with its stack.
                    try { element.Dispose(); }
                    catch
                    {
                        // Best-effort native cleanup during setup failure.
                    }
                }
            }
            throw;
        }

        // Tags stage log lines. For example, WithPrefix("decode") turns "started" into "[decode]
        // started".
        Action<string> WithPrefix(string stageName)
        {
            return msg => logger("[" + stageName + "] " + msg);
        }
    }

}
