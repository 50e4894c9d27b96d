/*
 * Turns ball detections stored in the shared metadata set into a camera aim and zoom for each
 * frame. TrackAsync prunes old metadata and averages normalized ball centres over the window with
 * a bump weight to get a raw aim. Separately, it averages pixel ball positions within one
 * fps-count of the oldest window frame, maps them to the field and keeps the last finite result.
 * The distance from the camera field point to that location drives a smoothed zoom, and the zoom
 * scales the speed, acceleration and braking limits on the smoothed aim. Aim, velocity and zoom
 * persist between calls, so each result depends on every earlier call.
 */
using Core.Pipeline.Stages.Detect;
using Core.Utils.Geometry;
using Core.Utils.Memory;

namespace Core.Pipeline.Stages.Track;

/// <summary>
/// Tracks play independent of any specific sport. Follows a weighted ball position within the
/// tracking window, zooms based on ball-to-camera distance, and limits the camera's speed,
/// acceleration and bounds.
/// </summary>
public class GenericTrackStage : TrackStage {
	protected readonly double _smoothingFactor;
	readonly double _zoomSmoothingFactor;
	readonly double _maxTargetSpeed;
	readonly double _maxTargetAcceleration;
	readonly double _brakeDeceleration;
	readonly double _trackingAspect;
	readonly CameraClamp _cameraClamp;
	/// <summary>
	/// Smoothed aim and its velocity in normalized units, written only by ApplyTargetMotionLimit
	/// and carried across frames.
	/// </summary>
	double _smoothedTargetX;
	double _smoothedTargetY;
	double _targetVelocityX;
	double _targetVelocityY;

	protected readonly PointMapper _fieldPointMapper;
	protected readonly (double x, double y) _cameraFieldPoint;
	/// <summary>
	/// Stays (NaN, NaN) until a ball position first maps to a finite field point, then keeps the
	/// last good value.
	/// </summary>
	protected (double x, double y) _lastKnownBallLocation = (double.NaN, double.NaN);
	double _smoothedZoomFactor;
	readonly double _nearDistance;
	readonly double _farDistance;
	readonly double _zoomAtNearDistance;
	readonly double _zoomAtFarDistance;
	/// <summary>
	/// When false, TryMapBallToField always yields NaN, so no ball location is ever recorded and
	/// the zoom stays at its starting 1.0.
	/// </summary>
	protected readonly bool _canMapBallToField;

	public GenericTrackStage(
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
		double maxTargetSpeed = 0.6,
		double maxTargetAcceleration = 0.2,
		CameraClamp? cameraClamp = null,
		double brakeDeceleration = 0.2)
		: base(name, windowSize, roundedFps, NeutralX, NeutralY, metadataSet, logTracking, trackingWidth, trackingHeight, log) {
		// The per-frame blend weight is scaled by 20/_fps, so it equals the given value at 20 fps;
		// for example, 0.025 at 40 fps becomes 0.0125.
		_smoothingFactor = Math.Clamp(cameraMovementSmoothingFactor * (20.0 / _fps), 0.0, 0.999);
		_zoomSmoothingFactor = Math.Clamp(zoomSmoothingFactor * (20.0 / _fps), 0.0, 0.999);
		_maxTargetSpeed = Math.Max(0, maxTargetSpeed);
		_maxTargetAcceleration = Math.Max(0, maxTargetAcceleration);
		_brakeDeceleration = Math.Max(0, brakeDeceleration);
		// A null clamp is tolerated: ApplyTargetMotionLimit then falls back to unit bounds.
		_cameraClamp = cameraClamp!;
		// Horizontal limits are divided by this; for example, 1920x1080 gives about 1.778, so a
		// speed cap of 0.6 becomes about 0.3375 on X.
		_trackingAspect = trackingWidth > 0 && trackingHeight > 0 ? (double)trackingWidth / trackingHeight : 1.0;
		_smoothedTargetX = NeutralX;
		_smoothedTargetY = NeutralY;
		_smoothedZoomFactor = 1.0;

		_fieldPointMapper = fieldPointMapper!;
		_canMapBallToField = _fieldPointMapper != null && _fieldPointMapper.IsLearned();
		_cameraFieldPoint = cameraFieldPoint;
		_nearDistance = nearDistance;
		_farDistance = farDistance;
		_zoomAtNearDistance = zoomAtNearDistance;
		_zoomAtFarDistance = zoomAtFarDistance;
	}

	protected override ValueTask<TrackParameters> TrackAsync(
		DetectionObservation observation, CancellationToken cancellationToken) {
		cancellationToken.ThrowIfCancellationRequested();

		long newestWindowFrameId = observation.FrameId;
		// The window covers _windowSize frames ending at the current frame, and the output
		// describes the oldest of them, so results lag by _windowSize - 1 frames.
		long oldestWindowFrameId = SubtractFrameIds(newestWindowFrameId, _windowSize - 1);
		int oneSecondFrameCount = _fps;

		// Pruning keeps _fps + 40 frames before the window, which covers the look-around window
		// reaching _fps frames before the oldest frame.
		PruneMetadata(oldestWindowFrameId);

		List<DetectionObservation> cameraWindowDetections = CollectDetections(oldestWindowFrameId, newestWindowFrameId);
		(double x, double y) cameraTarget = CalculateCameraTarget(
			cameraWindowDetections,
			oldestWindowFrameId,
			newestWindowFrameId);

		// This spans 2 * _fps + 1 frames centred on the oldest window frame, so it includes frames
		// before the camera window.
		List<DetectionObservation> oneSecondAheadWindowDetections = CollectDetections(
			SubtractFrameIds(oldestWindowFrameId, oneSecondFrameCount),
			AddFrameIds(oldestWindowFrameId, oneSecondFrameCount));

		// RadiusWeight peaks at radius + 1 on the oldest frame and drops by one per frame; at 25
		// fps that is 26 at the centre and 1 at either edge.
		if (TryGetWeightedBallLocation(oneSecondAheadWindowDetections, RadiusWeight(oldestWindowFrameId, oneSecondFrameCount), out double oneSecondAheadBallX, out double oneSecondAheadBallY)) {
			(double x, double y) imageBallLocation = (oneSecondAheadBallX, oneSecondAheadBallY);
			(double x, double y) mappedBallLocation = TryMapBallToField(imageBallLocation);
			// If mapping fails, the previous location is kept rather than cleared.
			if (double.IsFinite(mappedBallLocation.x) && double.IsFinite(mappedBallLocation.y)) {
				_lastKnownBallLocation = mappedBallLocation;
			}
		}

		// The zoom is computed first because AdvanceCameraTarget scales its motion limits by it.
		double zoomFactor = CalculateZoomFactor(_lastKnownBallLocation, out double ballDistance);
		(double x, double y) target = AdvanceCameraTarget(cameraTarget.x, cameraTarget.y, zoomFactor);
		double targetX = target.x;
		double targetY = target.y;
		double timestampSeconds = ResolveOutputTimestamp(oldestWindowFrameId);

		return ValueTask.FromResult(new TrackParameters(
			oldestWindowFrameId,
			timestampSeconds,
			targetX,
			targetY,
			zoomFactor,
			ballDistance,
			_lastKnownBallLocation,
			Zone: null));
	}

	protected void PruneMetadata(long oldestWindowFrameId) {
		MetadataSet.DeleteOlderThan(SubtractFrameIds(oldestWindowFrameId, _fps + 40));
	}

	protected (double targetX, double targetY) CalculateCameraTarget(
		IReadOnlyList<DetectionObservation> detections,
		long oldestWindowFrameId,
		long anchorFrameId) {
		// With no positively weighted detection, the current smoothed aim becomes the target, so
		// the camera settles while its velocity decays.
		return TryGetWeightedBallCenter(
			detections,
			BumpWeight(oldestWindowFrameId, anchorFrameId, 1.9, 1.0),
			false,
			out double targetX,
			out double targetY)
			? (targetX, targetY)
			: (_smoothedTargetX, _smoothedTargetY);
	}

	protected (double targetX, double targetY) AdvanceCameraTarget(double targetX, double targetY, double zoomFactor) {
		double alpha = _smoothingFactor;
		double smoothedTargetX = alpha * targetX + (1.0 - alpha) * _smoothedTargetX;
		double smoothedTargetY = alpha * targetY + (1.0 - alpha) * _smoothedTargetY;
		// The caller receives the motion-limited position, not the blended value.
		ApplyTargetMotionLimit(smoothedTargetX, smoothedTargetY, zoomFactor);
		return (_smoothedTargetX, _smoothedTargetY);
	}

	double CalculateZoomFactor((double x, double y) ballLocation, out double ballDistance) {
		ballDistance = GeometryTools.Distance(_cameraFieldPoint, ballLocation);
		// The distance is NaN while no location has been mapped, because the location starts as
		// (NaN, NaN), so check finiteness rather than relying on a sentinel.
		if (double.IsNaN(ballDistance) || double.IsInfinity(ballDistance)) {
			ballDistance = double.NaN;
			return _smoothedZoomFactor;
		}

		// With defaults 20/55 and 1.2/2.0, a distance of 37.5 normalizes to 0.5 and gives 1.6;
		// distances under 20 give 1.2.
		double target = ComputeZoomFromDistance(ballDistance);

		if (double.IsNaN(target) || double.IsInfinity(target)) {
			return _smoothedZoomFactor;
		}

		// This is an exponential moving average, so a jump in distance changes the zoom gradually.
		_smoothedZoomFactor = _zoomSmoothingFactor * target + (1.0 - _zoomSmoothingFactor) * _smoothedZoomFactor;
		return _smoothedZoomFactor;
	}

	void ApplyTargetMotionLimit(double targetX, double targetY, double zoomFactor) {
		double limitDeltaSeconds = 1.0 / _fps;
		// Zooms below 1 count as 1, so limits only tighten when zoomed in; zoom 2 halves speed,
		// acceleration and braking.
		double clampedZoom = Math.Max(1.0, zoomFactor);
		double maxSpeed = _maxTargetSpeed / clampedZoom;
		double maxAcceleration = _maxTargetAcceleration / clampedZoom;
		double brakeDecel = _brakeDeceleration / clampedZoom;
		// The bounds can depend on zoom and the current aim, and default to the full unit square.
		var (minX, maxX, minY, maxY) = _cameraClamp?.Bounds(zoomFactor, _smoothedTargetX, _smoothedTargetY)
			?? (0.0, 1.0, 0.0, 1.0);

		// The desired velocity closes the whole gap in one frame, capped by the zoom-scaled speed.
		double velocityX = Math.Clamp((targetX - _smoothedTargetX) / limitDeltaSeconds, -maxSpeed / _trackingAspect, maxSpeed / _trackingAspect);
		double velocityY = Math.Clamp((targetY - _smoothedTargetY) / limitDeltaSeconds, -maxSpeed, maxSpeed);
		// Acceleration is applied as a per-frame change in velocity.
		_targetVelocityX = MoveTowards(_targetVelocityX, velocityX, maxAcceleration * limitDeltaSeconds / _trackingAspect);
		_targetVelocityY = MoveTowards(_targetVelocityY, velocityY, maxAcceleration * limitDeltaSeconds);
		// Brake caps speed toward a bound at sqrt(2 * decel * remaining), so the aim can stop at
		// the edge; decel 0.2 with 0.1 remaining caps it at 0.2.
		_targetVelocityX = Brake(_targetVelocityX, _smoothedTargetX, minX, maxX, brakeDecel / _trackingAspect);
		_targetVelocityY = Brake(_targetVelocityY, _smoothedTargetY, minY, maxY, brakeDecel);
		// This final clamp keeps the aim inside the bounds even if braking was not enough.
		_smoothedTargetX = Math.Clamp(_smoothedTargetX + _targetVelocityX * limitDeltaSeconds, minX, maxX);
		_smoothedTargetY = Math.Clamp(_smoothedTargetY + _targetVelocityY * limitDeltaSeconds, minY, maxY);
	}

	static double MoveTowards(double current, double target, double maxDelta) =>
		current + Math.Clamp(target - current, -maxDelta, maxDelta);

	static double Brake(double velocity, double position, double min, double max, double decel) =>
		velocity > 0 ? Math.Min(velocity, Math.Sqrt(2 * decel * Math.Max(0, max - position)))
			: velocity < 0 ? Math.Max(velocity, -Math.Sqrt(2 * decel * Math.Max(0, position - min)))
			: velocity;

	protected (double x, double y) TryMapBallToField((double x, double y) imageBallLocation) {
		if (!_canMapBallToField) {
			return (double.NaN, double.NaN);
		}

		var transformed = _fieldPointMapper.TransformPoint(imageBallLocation);

		// Non-finite results collapse to (NaN, NaN), so callers only need a finiteness test.
		return double.IsFinite(transformed.Item1) && double.IsFinite(transformed.Item2)
			? transformed
			: (double.NaN, double.NaN);
	}

	double ComputeZoomFromDistance(double distance) {
		// A degenerate distance range leaves the zoom unchanged.
		if (_farDistance <= _nearDistance) {
			return _smoothedZoomFactor;
		}

		double normalized = (Math.Clamp(distance, _nearDistance, _farDistance) - _nearDistance) / (_farDistance - _nearDistance);
		return _zoomAtNearDistance + (_zoomAtFarDistance - _zoomAtNearDistance) * normalized;
	}

	/// <summary>
	/// Only detections whose pixel centre maps to a finite field point count, so this always fails
	/// while mapping is unavailable.
	/// </summary>
	protected bool TryGetWeightedBallLocation(IReadOnlyList<DetectionObservation> detections, Func<long, double> weightOf, out double x, out double y) =>
		TryGetWeightedBallCenter(
			detections.Where(detection => detection.BestBox is { } box && double.IsFinite(TryMapBallToField((box.CenterX, box.CenterY)).x)).ToList(),
			weightOf,
			pixels: true,
			out x,
			out y);

	/// <summary>
	/// The pixels flag selects CenterX/CenterY or CenterU/CenterV. Non-positive weights are
	/// skipped, and the method returns false with (0, 0) if no weight remains.
	/// </summary>
	protected static bool TryGetWeightedBallCenter(IReadOnlyList<DetectionObservation> detections, Func<long, double> weightOf, bool pixels, out double x, out double y) {
		double weightedX = 0.0;
		double weightedY = 0.0;
		double totalWeight = 0.0;
		foreach (var detection in detections) {
			if (detection.BestBox is not { } b) {
				continue;
			}

			double weight = weightOf(detection.FrameId);
			if (weight <= 0) {
				continue;
			}

			weightedX += (pixels ? b.CenterX : b.CenterU) * weight;
			weightedY += (pixels ? b.CenterY : b.CenterV) * weight;
			totalWeight += weight;
		}

		if (totalWeight <= 0.0) {
			x = 0.0;
			y = 0.0;
			return false;
		}

		x = weightedX / totalWeight;
		y = weightedY / totalWeight;
		return true;
	}

	protected List<DetectionObservation> CollectDetections(long startFrameIdInclusive, long endFrameIdInclusive) {
		// A reversed range yields an empty list.
		if (startFrameIdInclusive > endFrameIdInclusive) {
			return [];
		}

		// Metadata entries without a detection observation are dropped by OfType.
		return MetadataSet.CollectRange(startFrameIdInclusive, endFrameIdInclusive)
			.Select(m => m.DetectionObservation)
			.OfType<DetectionObservation>()
			.ToList();
	}

	protected double ResolveOutputTimestamp(long outputFrameId) {
		if (MetadataSet.TryGet(outputFrameId, out var metadata) &&
			!double.IsNaN(metadata.TimestampSeconds) &&
			!double.IsInfinity(metadata.TimestampSeconds)) {
			return metadata.TimestampSeconds;
		}

		// NaN marks a frame with no stored or finite timestamp.
		return double.NaN;
	}

	protected static long AddFrameIds(long frameId, int count) {
		long delta = count;
		// The result saturates at long.MaxValue instead of overflowing.
		return frameId <= long.MaxValue - delta ? checked(frameId + delta) : long.MaxValue;
	}

	protected static long SubtractFrameIds(long frameId, int count) {
		long delta = count;
		return frameId >= long.MinValue + delta ? checked(frameId - delta) : long.MinValue;
	}

	/// <summary>
	/// The newest frame gets 1 and each older frame gets one more; for newest 100, frame 98 gets 3.
	/// </summary>
	protected static Func<long, double> RampWeight(long newestFrameId) => frameId => newestFrameId - frameId + 1.0;
	/// <summary>
	/// Frames farther than radiusFrames away get non-positive weights, which
	/// TryGetWeightedBallCenter skips.
	/// </summary>
	protected static Func<long, double> RadiusWeight(long centerFrameId, int radiusFrames) => frameId => radiusFrames + 1.0 - Math.Abs(frameId - centerFrameId);

	protected static Func<long, double> SkewedTriangleWeight(long oldestFrameId, long newestFrameId, double peakFraction) {
		// The span is at least 1 to avoid dividing by zero.
		double span = Math.Max(1L, newestFrameId - oldestFrameId);

		return frameId => {
			double elapsedFraction = (frameId - oldestFrameId) / span;
			if (elapsedFraction is < 0.0 or > 1.0) {
				return 0.0;
			}

			// The phase rises linearly from 0 at the oldest frame to 1 at peakFraction and falls
			// back to 0 at the newest, so weights range from 0.05 to 1.
			double trianglePhase = elapsedFraction <= peakFraction
				? elapsedFraction / peakFraction
				: (1.0 - elapsedFraction) / (1.0 - peakFraction);
			return 0.05 + 0.95 * trianglePhase;
		};
	}

	protected static Func<long, double> BumpWeight(long oldestFrameId, long newestFrameId, double a = 1.9, double b = 1.0) {
		double span = Math.Max(1L, newestFrameId - oldestFrameId);
		// x^a(1-x)^b peaks at a/(a+b), which is about 0.655 for 1.9/1.0; dividing by that peak
		// scales the maximum to 1, so weights run from 0.05 to 1.
		double peakFraction = a / (a + b);
		double peak = Math.Pow(peakFraction, a) * Math.Pow(1.0 - peakFraction, b);

		return frameId => {
			double elapsedFraction = (frameId - oldestFrameId) / span;
			if (elapsedFraction is < 0.0 or > 1.0) {
				return 0.0;
			}

			return 0.05 + 0.95 * Math.Pow(elapsedFraction, a) * Math.Pow(1.0 - elapsedFraction, b) / peak;
		};
	}
}
