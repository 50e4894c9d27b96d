/*
 * Produces camera parameters aimed at one configured point with a constant zoom, using each
 * detection observation only for its frame id. The fixed target becomes the base stage's neutral
 * position, and each call reports on a frame behind the observed one.
 */
using Core.Pipeline.Stages.Detect;
using Core.Utils.Memory;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Pipeline.Stages.Track;

public sealed class FixedTrackStage : GenericTrackStage
{
    private readonly double _zoomFactor;

    public FixedTrackStage(string name, int windowSize, int roundedFps, (double X, double Y) fixedTarget, double zoomFactor,
        FrameMetadataSet? metadataSet = null, bool logTracking = false, int trackingWidth = 0, int trackingHeight = 0,
        CameraClamp? cameraClamp = null, Action<string>? log = null)
        : base(name, windowSize, roundedFps, NeutralX: fixedTarget.X, NeutralY: fixedTarget.Y, metadataSet: metadataSet,
            logTracking: logTracking, trackingWidth: trackingWidth, trackingHeight: trackingHeight, log: log, cameraClamp: cameraClamp)
    {
        _zoomFactor = zoomFactor;
    }

    protected override ValueTask<TrackParameters> TrackAsync(
        DetectionObservation observation,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Parameters refer to the frame windowSize-1 before the observed one, and that id drives
        // both metadata pruning and the output timestamp.
        var frameId = SubtractFrameIds(observation.FrameId, _windowSize - 1);
        PruneMetadata(frameId);
        // The neutral point and zoom are the same on every call; the base stage's
        // AdvanceCameraTarget turns them into this frame's x and y.
        var (x, y) = AdvanceCameraTarget(_neutralX, _neutralY, _zoomFactor);
        return ValueTask.FromResult(new TrackParameters(
            frameId, ResolveOutputTimestamp(frameId), x, y, _zoomFactor,
            double.NaN, (double.NaN, double.NaN), null));
    }
}
