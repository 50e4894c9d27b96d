using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using Core.Pipeline.Stages.Detect;
using Core.Utils.Memory;

namespace Core.Pipeline.Stages.Track;

/// <summary>
/// Turns detection observations into one TrackParameters per source frame. Only real detections go
/// through TrackAsync; the frames between them are filled in by interpolation.
/// </summary>
public abstract class TrackStage : PipelineStage
{
    protected readonly double _neutralX;
    protected readonly double _neutralY;
    protected readonly int    _windowSize;
    protected readonly int    _fps;

    private readonly bool _logTracking;
    private readonly int  _sourceWidth;
    private readonly int  _sourceHeight;

    protected TrackStage(
        string name, int windowSize, int fps,
        double NeutralX = 0.5, double NeutralY = 0.5,
        FrameMetadataSet? metadataSet = null,
        bool logTracking = false, int sourceWidth = 0, int sourceHeight = 0,
        Action<string>? log = null
    ) : base(name, [typeof(DetectionObservation)], [typeof(TrackParameters)], log)
    {
        // Both values are later used as counts or divisors, so zero or negative values are
        // rejected before any state is set.
        if (windowSize <= 0) throw new ArgumentOutOfRangeException(nameof(windowSize), "Window size must be positive.");
        if (fps        <= 0) throw new ArgumentOutOfRangeException(nameof(fps), "FPS must be positive.");

        _neutralX    = NeutralX;
        _neutralY    = NeutralY;
        _windowSize  = windowSize;
        _fps         = fps;
        MetadataSet  = metadataSet ?? new FrameMetadataSet();
        _logTracking  = logTracking;
        _sourceWidth  = sourceWidth;
        _sourceHeight = sourceHeight;
    }

    protected FrameMetadataSet MetadataSet { get; }

    protected abstract ValueTask<TrackParameters> TrackAsync(DetectionObservation observation, CancellationToken cancellationToken);

    protected override async ValueTask ExecuteAsync(CancellationToken cancellationToken)
    {
        var inputReader = In<DetectionObservation>(0);
        var outputWriter = Out<TrackParameters>(0);

        // Source frame id of the last observation we processed; track parameters are emitted for
        // every source frame between consecutive detection keyframes (see detection hold below).
        long lastReceivedAnchorId = -1;
        // When a SyncStage (or anything upstream) drops a batch downstream, the matching TrackParameters
        // for those source ids never arrives. Recording them here lets us drop the orphaned frame-ids on
        // the way through so downstream stages don't hang waiting for params that will never come.
        var droppedSourceFrameIds = new HashSet<long>();
        // Source frames that were dropped *before* the current observation arrived - i.e. the
        // detection keyframes that were never observed. Refilled on every observation; after
        // TrackAsync(obs) returns, it is consumed below: each missed frame gets track parameters
        // interpolated between the last emitted pair and the current one.
        var missedSourceFrameIds = new List<long>();
        // The most recent track parameters actually emitted downstream (real or synthesized).
        // Interpolation endpoint across a detection gap; initialized from the first observation.
        TrackParameters? lastEmittedTrackParameters = null;

        await foreach (DetectionObservation observation in inputReader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // A null observation marks end of stream. It is forwarded as a null write so
            // downstream stages also see end of stream, and the stage then returns without reading
            // further.
            if (observation == null)
            {
                await outputWriter.WriteAsync(null!, cancellationToken).ConfigureAwait(false);
                return;
            }

            missedSourceFrameIds.Clear();
            // The first observation has no predecessor, so it opens no gap and nothing is
            // interpolated before it.
            if (lastReceivedAnchorId >= 0)
            {
                // Every source id strictly between the previous anchor and this one counts as
                // missed, so it is recorded both for this gap and in the drop set. With anchors 10
                // and 14 the ids are 11, 12 and 13.
                for (long missed = lastReceivedAnchorId + 1; missed < observation.FrameId; missed++)
                {
                    droppedSourceFrameIds.Add(missed);
                    missedSourceFrameIds.Add(missed);
                }
            }
            // The anchor follows the received frame id even when that id is not greater than the
            // previous one. In that case the loop above adds nothing.
            lastReceivedAnchorId = observation.FrameId;

            MetadataSet.Insert(observation.FrameId, observation: observation);

            long traceStart = TraceLane.IsEnabled ? Stopwatch.GetTimestamp() : 0;
            TrackParameters trackParameters = await TrackAsync(observation, cancellationToken).ConfigureAwait(false);
            // traceStart stays 0 when tracing is off, so a non-zero value means a span was started
            // and must be closed.
            if (traceStart > 0) TraceLane.AddCompleteEvent("track.frame", trackParameters.FrameId, traceStart, Stopwatch.GetTimestamp());
            MetadataSet.Insert(trackParameters.FrameId, trackParameters: trackParameters);

            LogTracking(trackParameters);

            // Detection keyframes are sparse (one real frame per DetectionWindowSize source frames).
            // Synthesize track parameters for every source frame in between by interpolating between
            // the last emitted parameters and the current (real) ones. TrackAsync is intentionally
            // not called for these gap frames: detection hasn't run, so the smoother and zoom policy
            // must not advance on made-up input - the output is a lerp of two real states instead.
            if (missedSourceFrameIds.Count > 0 && lastEmittedTrackParameters != null)
            {
                TrackParameters prev = lastEmittedTrackParameters;
                TrackParameters next = trackParameters;
                // There is one more step than there are missed frames, so t never reaches 0 or 1.
                // With 3 missed frames t takes 0.25, 0.5 and 0.75, and neither real endpoint is
                // repeated.
                int steps = missedSourceFrameIds.Count + 1;
                for (int i = 0; i < missedSourceFrameIds.Count; i++)
                {
                    // Each synthesized id is shifted back by windowSize - 1 from the missed id.
                    // With windowSize 4 and missed id 13 the synthesized id is 10. The drop-set
                    // lookup below uses this shifted id, not the missed id.
                    long synthesizedId = missedSourceFrameIds[i] - _windowSize + 1;

                    // If a downstream stage already dropped this frame-id there's nothing to fill in
                    // for - skip rather than create a torn output timeline.
                    if (droppedSourceFrameIds.Remove(synthesizedId)) continue;

                    // Equal time steps between the previous emitted parameters and the current ones.
                    double t = (i + 1) / (double)steps;
                    var catchup = InterpolateTrackParameters(prev, next, t, synthesizedId);
                    MetadataSet.Insert(synthesizedId, trackParameters: catchup);
                    await outputWriter.WriteAsync(catchup, cancellationToken).ConfigureAwait(false);
                    // This only has an effect inside the loop; the assignment after the loop
                    // overwrites it with the real parameters.
                    lastEmittedTrackParameters = catchup;
                }
            }
            // The real parameters become the next interpolation endpoint even when the forward
            // below is skipped as dropped.
            lastEmittedTrackParameters = trackParameters;

            // Forward unless this frame-id was previously swept up as "dropped" by a downstream
            // stage. In that case the chain has already agreed to drop this frame everywhere and
            // forwarding it would create a torn output timeline (some params reach the consumer,
            // others don't).
            if (!droppedSourceFrameIds.Remove(trackParameters.FrameId))
            {
                await outputWriter.WriteAsync(trackParameters, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private void LogTracking(TrackParameters t)
    {
        // Negative frame ids are not logged. Pixel coordinates come out as 0 when the source size
        // was left at its default of 0.
        if (!_logTracking || t.FrameId < 0)
            return;

        StageLog($"frameId={t.FrameId} timestampSeconds={t.TimestampSeconds.ToString("0.###", CultureInfo.InvariantCulture)} " +
                  $"cameraU={t.TargetX.ToString("0.###", CultureInfo.InvariantCulture)} cameraV={t.TargetY.ToString("0.###", CultureInfo.InvariantCulture)} " +
                  $"cameraX={(t.TargetX * _sourceWidth).ToString("0.#", CultureInfo.InvariantCulture)} cameraY={(t.TargetY * _sourceHeight).ToString("0.#", CultureInfo.InvariantCulture)}");
    }

    // Linearly interpolates two track parameter states (t in 0..1, 1 = `b` meaning `b` itself).
    // Discrete state (zone) is taken from `b` - the sample the output is moving toward.
    private static TrackParameters InterpolateTrackParameters(
        TrackParameters a, TrackParameters b, double t, long frameId)
    {
        // When f is 0 the result is x, and when f is 1 it is y.
        static double Mix(double x, double y, double f) => x + (y - x) * f;
        return new TrackParameters(
            frameId,
            Mix(a.TimestampSeconds, b.TimestampSeconds, t),
            Mix(a.TargetX,          b.TargetX,          t),
            Mix(a.TargetY,          b.TargetY,          t),
            Mix(a.ZoomFactor,       b.ZoomFactor,       t),
            Mix(a.BallDistance,     b.BallDistance,     t),
            (Mix(a.BallLocation.Item1, b.BallLocation.Item1, t),
             Mix(a.BallLocation.Item2, b.BallLocation.Item2, t)),
            b.Zone);
    }
}
