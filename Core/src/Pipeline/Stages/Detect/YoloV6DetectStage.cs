/*
 * Runs a YOLO v6 object detector as a detect stage over one frame stream, or over two streams
 * combined by a stitching detector. The constructor validates the settings, copies the
 * field-bounds polygons and execution-provider map, and builds the detector once.
 * RunInferenceAsync runs the detector only on every Nth frame set and returns empty, non-inferred
 * observations for the rest; for inferred sets the first result is taken as the main box. The
 * detector is disposed when the base loop signals completion.
 */
using Core.ML;
using Core.Utils.Logging;
using Core.Utils.Media;

namespace Core.Pipeline.Stages.Detect;

/// <summary>
/// YOLO v6 based detect stage.
/// </summary>
public sealed class YoloV6DetectStage : DetectStage, IDisposable
{
	private readonly string _modelPath;
	private readonly int _inputFrameWidth;
	private readonly int _inputFrameHeight;
	private readonly PixelFormat _inputPixelFormat;
	private readonly int _inputFrameChannels;
	private readonly int _detectEveryNFrames;
	private readonly int _resizeWidth;
	private readonly float _confidenceThreshold;
	private readonly List<List<(double, double)>>? _fieldBoundsPolygons;
	private readonly Dictionary<string, Dictionary<string, string>>? _executionProviders;
	private readonly bool _verbose;
	private readonly bool _timeExecution;
	/// <summary>
	/// Built in the constructor and set to null by Dispose, after which RunInferenceAsync throws.
	/// </summary>
	private YoloV6ObjectDetector? _detector;
	/// <summary>
	/// Counts every set reaching RunInferenceAsync, skipped ones included, to drive the every-N
	/// schedule.
	/// </summary>
	private long _seenFrames;

	/// <summary>
	/// Initializes stage.
	/// </summary>
	public YoloV6DetectStage(
		string name,
		string modelPath,
		int inputFrameWidth,
		int inputFrameHeight,
		PixelFormat inputPixelFormat,
		int detectEveryNFrames,
		int inputFrameChannels = 1,
		float[]? stitchMaps = null,
		int stitchMapWidth = 0,
		int stitchMapHeight = 0,
		bool ownsInputFrame = false,
		int resizeWidth = 1600,
		IReadOnlyList<IReadOnlyList<(double X, double Y)>>? fieldBoundsPolygons = null,
		float confidenceThreshold = 0.55f,
		Dictionary<string, Dictionary<string, string>>? executionProviders = null,
		bool verbose = false,
		bool timeExecution = false,
		Action<string>? log = null)
		: base(name, inputFrameChannels, ownsInputFrame, log)
	{
		if (string.IsNullOrWhiteSpace(modelPath))
		{
			throw new ArgumentException("Model path must not be empty.", nameof(modelPath));
		}
		if (inputFrameWidth <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(inputFrameWidth));
		}
		if (inputFrameHeight <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(inputFrameHeight));
		}
		if (detectEveryNFrames <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(detectEveryNFrames));
		}
		if (inputFrameChannels <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(inputFrameChannels));
		}
		// Only one or two channels are accepted; two channels need stitch maps with a positive
		// size.
		if (inputFrameChannels > 1)
		{
			if (inputFrameChannels != 2)
			{
				throw new NotSupportedException($"Stage '{name}' supports only 1 or 2 input channels, but got {inputFrameChannels}.");
			}
			if (stitchMaps is null)
			{
				throw new ArgumentNullException(nameof(stitchMaps), "Stitch maps are required for multi-input YOLO detection.");
			}
			if (stitchMapWidth <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(stitchMapWidth));
			}
			if (stitchMapHeight <= 0)
			{
				throw new ArgumentOutOfRangeException(nameof(stitchMapHeight));
			}
		}
		if (resizeWidth <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(resizeWidth));
		}
		_modelPath = modelPath;
		_inputFrameWidth = inputFrameWidth;
		_inputFrameHeight = inputFrameHeight;
		_inputPixelFormat = inputPixelFormat;
		_inputFrameChannels = inputFrameChannels;
		_detectEveryNFrames = detectEveryNFrames;
		_resizeWidth = resizeWidth;
		// Copies each polygon into a new list, so later edits to the caller's lists do not reach
		// the detector.
		_fieldBoundsPolygons = fieldBoundsPolygons?.Select(p => p.ToList()).ToList();
		_confidenceThreshold = confidenceThreshold;
		// Copies only the outer map; the inner per-provider dictionaries stay shared with the
		// caller.
		_executionProviders = executionProviders == null ? null : new Dictionary<string, Dictionary<string, string>>(executionProviders);
		_verbose = verbose;
		_timeExecution = timeExecution;
		_seenFrames = 0;
		// Two channels select the stitching detector, which also receives the stitch maps; one
		// channel selects the plain detector.
		_detector = _inputFrameChannels > 1
			? new YoloV6StitchingObjectDetector(
				_modelPath,
				_inputFrameWidth,
				_inputFrameHeight,
				stitchMaps!,
				stitchMapWidth,
				stitchMapHeight,
				_inputPixelFormat,
				_inputFrameChannels,
				_resizeWidth,
				_fieldBoundsPolygons,
				_confidenceThreshold,
				_executionProviders,
				_verbose,
				_timeExecution)
			: new YoloV6ObjectDetector(
				_modelPath,
				_inputFrameWidth,
				_inputFrameHeight,
				_inputPixelFormat,
				_inputFrameChannels,
				_resizeWidth,
				_fieldBoundsPolygons,
				_confidenceThreshold,
				_executionProviders,
				_verbose,
				_timeExecution);
	}

	/// <summary>
	/// Runs detection inference on one decoded frame.
	/// </summary>
	protected override ValueTask<DetectionObservation> RunInferenceAsync(IReadOnlyList<Frame> items, CancellationToken cancellationToken)
	{
		// Throws once Dispose has cleared the detector.
		ArgumentNullException.ThrowIfNull(_detector);
		ArgumentNullException.ThrowIfNull(items);

		if (items.Count == 0)
		{
			throw new InvalidOperationException($"Stage '{Name}' received an empty frame batch.");
		}

		// The set size must match the channel count the detector was built for.
		if (items.Count != _inputFrameChannels)
		{
			throw new InvalidOperationException($"Stage '{Name}' expected {_inputFrameChannels} frame(s), but got {items.Count}.");
		}

		var frame = items[0];

		// Post-increment means the first set is always inferred; with N = 3, counter values 0 and
		// 3 are inferred while 1 and 2 return Inferred false, which tells a skipped set apart from
		// an inferred set with no hits.
		if (_seenFrames++ % _detectEveryNFrames != 0)
		{
			return ValueTask.FromResult(new DetectionObservation(frame.FrameId, frame.Timestamp, false, 0, null));
		}

		// All channel frames go to the detector together; the observation's id and timestamp come
		// from the first frame.
		var results = _detector.RunOnFrames(items);
		if (results.Count == 0)
		{
			return ValueTask.FromResult(new DetectionObservation(frame.FrameId, frame.Timestamp, true, 0, null));
		}

		// Treats results[0] as the main box, so the order RunOnFrames returns decides which box is
		// kept.
		var bestBox = results[0];

		if (_verbose)
		{
			StageLog($"frameId={frame.FrameId} ball conf={bestBox.Confidence:F3} bbox=({bestBox.X1:F1}, {bestBox.Y1:F1}, {bestBox.X2:F1}, {bestBox.Y2:F1})");
		}

		// DetectionCount reports every returned result, not only the kept box.
		return ValueTask.FromResult(new DetectionObservation(frame.FrameId, frame.Timestamp, true, results.Count, bestBox));
	}

	/// <inheritdoc />
	protected override void OnTraceLaneAssigned(ChromeTraceLane? traceLane)
	{
		if (_detector is not null)
		{
			// A null lane is stored as the lane type's default value.
			_detector.TraceLane = traceLane ?? default;
		}
	}

	/// <inheritdoc />
	protected override ValueTask OnCompletedAsync(CancellationToken cancellationToken)
	{
		// Since the base calls this from a finally, the detector is released on normal end,
		// cancellation or failure.
		Dispose();
		return ValueTask.CompletedTask;
	}

	/// <summary>
	/// Disposes detector.
	/// </summary>
	public void Dispose()
	{
		// A second call does nothing because the field is cleared.
		_detector?.Dispose();
		_detector = null;
		GC.SuppressFinalize(this);
	}
}
