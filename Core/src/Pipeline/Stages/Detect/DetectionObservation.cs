using Core.ML;

namespace Core.Pipeline.Stages.Detect;

/// <summary>
/// Detection observation for one input frame.
/// </summary>
/// <param name="FrameId">Frame identifier.</param>
/// <param name="TimestampSeconds">Frame timestamp in seconds.</param>
/// <param name="Inferred">Whether the frame went through inference.</param>
/// <param name="DetectionCount">Total detections surviving post-processing.</param>
/// <param name="BestBox">Main detection box.</param>
public sealed record DetectionObservation(
	long FrameId,
	double TimestampSeconds,
	bool Inferred,
	int DetectionCount,
	DetectionBox? BestBox
);
