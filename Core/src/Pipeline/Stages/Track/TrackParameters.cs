/*
 * Holds one tracking step's output: frame, timestamp, aim, zoom, ball data and zone.
 */
namespace Core.Pipeline.Stages.Track {
	public sealed record TrackParameters(long FrameId, double TimestampSeconds, double TargetX, double TargetY, double ZoomFactor, double BallDistance, (double x, double y) BallLocation, string? Zone);
}
