using Core.ML;
using Core.Utils.Media;

namespace Core.Pipeline.Stages.Detect;

/// <summary>
/// Detect stage that always emits an empty detection observation.
/// </summary>
public sealed class EmptyDetectStage : DetectStage
{
	/// <summary>
	/// Initializes empty detect stage.
	/// </summary>
	public EmptyDetectStage(string name, int inputFrameChannels = 1, Action<string>? log = null)
		: base(name, inputFrameChannels, ownsInputFrame: false, log)
	{
	}

	/// <summary>
	/// Converts one frame set into one empty observation.
	/// </summary>
	protected override ValueTask<DetectionObservation> RunInferenceAsync(IReadOnlyList<Frame> items, CancellationToken cancellationToken)
	{
		// Only the first frame supplies the id and timestamp. The base class has already checked
		// that every input shares the frame id.
		var frame = items[0];
		// Inferred is false here, so consumers can tell this frame from one that was inferred and
		// simply had no detections.
		return ValueTask.FromResult(new DetectionObservation(frame.FrameId, frame.Timestamp, false, 0, null));
	}
}
