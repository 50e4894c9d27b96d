using Core.Pipeline.Stages.Detect;
using Core.Utils.Logging;
using Core.Utils.Media;

namespace Core.Pipeline.Stages.Debug;

/// <summary>
/// Debug wrapper that delegates to a real <see cref="DetectStage"/> and applies a
/// <see cref="IDetectionDegradation"/> to its output before forwarding downstream.
/// Native pipeline shape is preserved — the inner stage does its own inference and
/// timing instrumentation, then this wrapper edits the result.
/// </summary>
public sealed class MockDetectStage : DetectStage, IDisposable
{
	private readonly DetectStage _inner;
	private readonly IDetectionDegradation _degradation;

	/// <summary>
	/// Initializes the wrapper around an existing detect stage.
	/// </summary>
	/// <param name="name">Logical stage name.</param>
	/// <param name="inner">Inner detect stage. Owned by this wrapper — disposed when the wrapper completes.</param>
	/// <param name="degradation">Degradation policy applied to each observation.</param>
	/// <param name="ownsInputFrame">Forwarded to the base class for channel-clone disposal.</param>
	/// <param name="log">Optional log sink.</param>
	public MockDetectStage(
		string name,
		DetectStage inner,
		IDetectionDegradation degradation,
		bool ownsInputFrame = false,
		Action<string>? log = null)
		: base(name, inner?.InputCount ?? 1, ownsInputFrame, log)
	{
		// The base call above already read inner with a null-safe fallback of one input. This
		// check then throws for a null inner.
		_inner = inner ?? throw new ArgumentNullException(nameof(inner));
		_degradation = degradation ?? throw new ArgumentNullException(nameof(degradation));
	}

	/// <inheritdoc />
	protected override async ValueTask<DetectionObservation> RunInferenceAsync(IReadOnlyList<Frame> items, CancellationToken cancellationToken)
	{
		// Calls the inner stage's inference directly. Its own read loop never runs, so this
		// wrapper supplies the frames and writes the output.
		var observation = await _inner.RunInferenceInternalAsync(items, cancellationToken).ConfigureAwait(false);
		return _degradation.Apply(observation);
	}

	protected override void OnTraceLaneAssigned(ChromeTraceLane? traceLane)
	{
		// Trace events from the inner detector go to this wrapper's trace lane.
		_inner.SetTraceLane(traceLane);
	}

	protected override ValueTask OnCompletedAsync(CancellationToken cancellationToken)
	{
		// Disposes the inner stage when this wrapper finishes, because the wrapper owns it.
		Dispose();
		return ValueTask.CompletedTask;
	}

	/// <summary>Disposes the inner stage if it owns disposable resources.</summary>
	public void Dispose()
	{
		(_inner as IDisposable)?.Dispose();
		GC.SuppressFinalize(this);
	}
}
