using Core.Pipeline.Stages.Detect;

namespace Core.Pipeline.Stages.Debug;

/// <summary>
/// After each kept ball detection, suppresses subsequent detections for a
/// uniformly random duration less than <see cref="_maxGapSeconds"/>. Models the
/// realistic "ball occluded behind a player for a few frames" failure mode rather
/// than independent per-frame noise.
/// </summary>
/// <remarks>
/// State is held per stage instance. Pipeline execution is single-threaded across
/// the stage's <c>ExecuteAsync</c> loop, so no synchronization is needed.
/// </remarks>
public sealed class RandomBallDropout : IDetectionDegradation
{
	private readonly Random _rng;
	private readonly double _maxGapSeconds;
	private double _suppressUntil = double.NegativeInfinity;

	/// <summary>
	/// Initializes the dropout policy.
	/// </summary>
	/// <param name="maxGapSeconds">
	/// Upper bound (exclusive) on the duration of each drop window, in seconds.
	/// Each drop samples a duration uniformly in [0, maxGapSeconds).
	/// </param>
	/// <param name="seed">Optional deterministic RNG seed for tests.</param>
	public RandomBallDropout(double maxGapSeconds, int? seed = null)
	{
		if (maxGapSeconds < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(maxGapSeconds));
		}

		_maxGapSeconds = maxGapSeconds;
		_rng = seed is { } s ? new Random(s) : new Random();
	}

	/// <inheritdoc />
	public DetectionObservation Apply(DetectionObservation observation)
	{
		// Frames without a box pass through unchanged and neither start nor extend a drop window.
		if (observation.BestBox is null)
		{
			return observation;
		}

		// Inside a drop window the box is removed and the count is zeroed. Inferred and the
		// timestamp are kept, and the window is not extended.
		if (observation.TimestampSeconds < _suppressUntil)
		{
			return observation with { BestBox = null, DetectionCount = 0 };
		}

		// A kept detection opens a new window. For example, a box at t = 10.0 s with maxGap 0.5
		// and a draw of 0.4 drops boxes until 10.2 s. A maxGap of 0 never drops anything.
		_suppressUntil = observation.TimestampSeconds + _rng.NextDouble() * _maxGapSeconds;

		return observation;
	}
}
