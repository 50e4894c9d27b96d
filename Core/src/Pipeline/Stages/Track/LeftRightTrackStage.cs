using Core.Pipeline.Stages.Detect;
using Core.Utils.Geometry;
using Core.Utils.Memory;

namespace Core.Pipeline.Stages.Track;

/// <summary>
/// Three-zone tracker. Watches where on the field the ball is and either follows the ball
/// in the middle or locks the camera's crop left or right, with a fixed zoom - transitioning
/// between zones with hysteresis so the picture doesn't flicker when the ball hovers near a boundary.
/// </summary>
public sealed class LeftRightTrackStage : GenericTrackStage {
	/// <summary>
	/// 105 by 68 metres.
	/// </summary>
	static readonly PlayingField Field = new(105, 68);

	public enum FieldZone { Left, Middle, Right }

	public FieldZone CurrentZone { get; private set; } = FieldZone.Middle;

	// Hysteresis thresholds: the ball has to cross Enter to switch into a side, and drop
	// below Exit before returning to the middle. Measured in metres from the centre line.
	readonly double _zoneEnterX;
	readonly double _zoneExitX;
	readonly (double u, double v) _leftTargetUv;
	readonly (double u, double v) _rightTargetUv;
	readonly int _trackingWidth;
	readonly int _trackingHeight;
	readonly double _fixedZoomFactor;

	public LeftRightTrackStage(
		string name,
		int windowSize,
		int roundedFps,
		double cameraMovementSmoothingFactor = 0.025,
		double zoomSmoothingFactor = 0.015,
		double NeutralX = 0.5,
		double NeutralY = 0.5,
		PointMapper? fieldPointMapper = null,
		(double x, double y) cameraFieldPoint = default,
		double nearDistance = 20,
		double farDistance = 55,
		double zoomAtNearDistance = 1.2,
		double zoomAtFarDistance = 2.0,
		FrameMetadataSet? metadataSet = null,
		bool logTracking = false,
		int trackingWidth = 0,
		int trackingHeight = 0,
		Action<string>? log = null,
		double maxTargetSpeed = 0.7,
		double maxTargetAcceleration = 0.4,
		double fixedZoomFactor = 1.5,
		CameraClamp? cameraClamp = null,
		double brakeDeceleration = 0.2)
		: base(
			name,
			windowSize,
			roundedFps,
			cameraMovementSmoothingFactor,
			zoomSmoothingFactor,
			NeutralX,
			NeutralY,
			fieldPointMapper,
			cameraFieldPoint,
			nearDistance,
			farDistance,
			zoomAtNearDistance,
			zoomAtFarDistance,
			metadataSet,
			logTracking,
			trackingWidth,
			trackingHeight,
			log,
			maxTargetSpeed,
			maxTargetAcceleration,
			cameraClamp,
			brakeDeceleration) {
		_trackingWidth = trackingWidth;
		_trackingHeight = trackingHeight;
		_fixedZoomFactor = fixedZoomFactor;

		double halfLength = Field.HalfLength;
		// Enter is a quarter of the half length and exit a sixth, about 13.1 m and 8.75 m on this
		// field, leaving a gap where the zone does not change.
		_zoneEnterX = halfLength / 4.0;
		_zoneExitX = halfLength / 6.0;

		// Side views aim at 40% of the full length from the centre, 42 m on this field.
		double sideX = 2.0 * (2.0 * halfLength) / 5.0;
		double halfWidth = Field.Width / 2.0;
		_leftTargetUv = MapFieldPointToUv((-sideX, halfWidth), (NeutralX, NeutralY));
		_rightTargetUv = MapFieldPointToUv((sideX, halfWidth), (NeutralX, NeutralY));
	}

	protected override ValueTask<TrackParameters> TrackAsync(
		DetectionObservation observation, CancellationToken cancellationToken) {
		cancellationToken.ThrowIfCancellationRequested();

		// Without a mapper or tracking size no zone can be found, so the stage acts as the generic
		// follower.
		if (!_canMapBallToField || _trackingWidth <= 0 || _trackingHeight <= 0) {
			return base.TrackAsync(observation, cancellationToken);
		}

		long anchorFrameId = observation.FrameId;
		long oldestWindowFrameId = SubtractFrameIds(anchorFrameId, _windowSize - 1);

		PruneMetadata(oldestWindowFrameId);

		List<DetectionObservation> cameraWindowDetections = CollectDetections(oldestWindowFrameId, anchorFrameId);

		// Unlike the generic stage, the zone uses only the camera window, not the one-second
		// range.
		if (TryGetWeightedBallLocation(cameraWindowDetections, BumpWeight(oldestWindowFrameId, anchorFrameId, 1.9, 1.0), out double ballX, out double ballY)) {
			var mapped = TryMapBallToField((ballX, ballY));
			if (double.IsFinite(mapped.x) && double.IsFinite(mapped.y))
				_lastKnownBallLocation = mapped;
		}

		// Hysteresis: the ball has to cross Enter to switch into a side, and only drop back
		// below Exit before returning to the middle. Without this the camera flickers
		// whenever the ball sits right on the centre line.
		double ballFieldX = _lastKnownBallLocation.x;
		if (double.IsFinite(ballFieldX)) {
			// Sign of the current side: -1 left, 1 right, 0 middle.
			int insideZone = CurrentZone == FieldZone.Left ? -1 : CurrentZone == FieldZone.Right ? 1 : 0;
			if (ballFieldX < -_zoneEnterX) {
				CurrentZone = FieldZone.Left;
			}
			else if (ballFieldX > _zoneEnterX) {
				CurrentZone = FieldZone.Right;
			}
			else if (Math.Abs(ballFieldX) < _zoneExitX || ballFieldX * insideZone < 0) {
				CurrentZone = FieldZone.Middle;
			}
		}

		(double u, double v) zoneTarget = CurrentZone switch {
			FieldZone.Left => _leftTargetUv,
			FieldZone.Right => _rightTargetUv,
			_ => CalculateCameraTarget(cameraWindowDetections, oldestWindowFrameId, anchorFrameId)
		};

		(double targetX, double targetY) = AdvanceCameraTarget(zoneTarget.u, zoneTarget.v, _fixedZoomFactor);
		// The zoom is fixed here, so the distance is only reported.
		double ballDistance = GeometryTools.Distance(_cameraFieldPoint, _lastKnownBallLocation);
		double timestampSeconds = ResolveOutputTimestamp(oldestWindowFrameId);

		return ValueTask.FromResult(new TrackParameters(
			oldestWindowFrameId,
			timestampSeconds,
			targetX,
			targetY,
			_fixedZoomFactor,
			ballDistance,
			_lastKnownBallLocation,
			Zone: CurrentZone.ToString()));
	}

	// Maps a field point back into UV once at construction.
	// Falls back to the caller-supplied UV point when the mapper isn't ready.
	(double u, double v) MapFieldPointToUv((double x, double y) fieldPoint, (double u, double v) fallback) {
		if (!_canMapBallToField || _trackingWidth <= 0 || _trackingHeight <= 0) {
			return fallback;
		}
		var inverse = _fieldPointMapper.InverseTransformPoint(fieldPoint);
		if (!double.IsFinite(inverse.Item1) || !double.IsFinite(inverse.Item2)) {
			return fallback;
		}
		// Mapper output is in pixels; dividing by the tracking size gives the 0..1 UV used for
		// targets.
		return (inverse.Item1 / _trackingWidth, inverse.Item2 / _trackingHeight);
	}
}
