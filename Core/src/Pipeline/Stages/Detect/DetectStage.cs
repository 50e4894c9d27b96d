/*
 * Reads one frame from each of the stage's input channels in lockstep, checks that the set shares
 * one frame id, hands it to the subclass's RunInferenceAsync, and writes one observation per set
 * to the single output. A null read on any channel is the end marker: a null observation is
 * forwarded and the loop stops. OnStartedAsync runs before the first read, and OnCompletedAsync
 * runs in a finally, so it runs whether the loop ends normally, by cancellation or by an
 * exception. When the stage owns its input frames, every frame it read is disposed after its set
 * is handled.
 */
using System.Threading.Channels;
using Core.ML;
using Core.Utils.Media;

namespace Core.Pipeline.Stages.Detect;

/// <summary>
/// Base class for detection stages.
/// </summary>
public abstract class DetectStage : PipelineStage
{
	private readonly int _inputFrameChannels;
	private readonly bool _ownsInputFrame;

	/// <summary>
	/// Runs inside the base-constructor call, so a non-positive count is rejected before the base
	/// ever sees the port list; every port is typed Frame, one per channel.
	/// </summary>
	private static Type[] BuildInputTypes(int inputFrameChannels)
	{
		if (inputFrameChannels <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(inputFrameChannels), "Input frame channel count must be positive.");
		}

		var types = new Type[inputFrameChannels];
		for (var i = 0; i < types.Length; i++)
		{
			types[i] = typeof(Frame);
		}

		return types;
	}

	/// <summary>
	/// Executes inference for one decoded frame set.
	/// </summary>
	protected abstract ValueTask<DetectionObservation> RunInferenceAsync(IReadOnlyList<Frame> items, CancellationToken cancellationToken);

	/// <summary>
	/// Called before batch execution starts.
	/// </summary>
	protected virtual ValueTask OnStartedAsync(CancellationToken cancellationToken)
	{
		return ValueTask.CompletedTask;
	}

	/// <summary>
	/// Called before the final terminal signal marker is forwarded.
	/// </summary>
	protected virtual ValueTask OnCompletedAsync(CancellationToken cancellationToken)
	{
		return ValueTask.CompletedTask;
	}

	/// <summary>
	/// Initializes detection stage.
	/// </summary>
	protected DetectStage(string name, int inputFrameChannels = 1, bool ownsInputFrame = false, Action<string>? log = null)
		: base(name, BuildInputTypes(inputFrameChannels), [typeof(DetectionObservation)], log)
	{
		if (inputFrameChannels <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(inputFrameChannels), "Input frame channel count must be positive.");
		}

		_inputFrameChannels = inputFrameChannels;
		_ownsInputFrame = ownsInputFrame;
	}

	internal ValueTask<DetectionObservation> RunInferenceInternalAsync(IReadOnlyList<Frame> items, CancellationToken cancellationToken)
	{
		return RunInferenceAsync(items, cancellationToken);
	}

	/// <summary>
	/// Processes decoded frame streams into detection observations.
	/// </summary>
	protected override async ValueTask ExecuteAsync(CancellationToken cancellationToken)
	{
		// Reader i is bound to input port i once, so the loop below reads the channels in a fixed
		// order.
		var inputs = new ChannelReader<Frame>[_inputFrameChannels];
		for (var i = 0; i < _inputFrameChannels; i++)
		{
			inputs[i] = In<Frame>(i);
		}

		var detectionOutput = Out<DetectionObservation>(0);
		// batch holds the raw reads so the finally block can dispose and clear them; frameBatch is
		// the array handed to inference.
		var batch = new Frame[_inputFrameChannels];
		var frameBatch = new Frame[_inputFrameChannels];

		try
		{
			await OnStartedAsync(cancellationToken).ConfigureAwait(false);

			while (true)
			{
				cancellationToken.ThrowIfCancellationRequested();

				try
				{
					for (var inputIndex = 0; inputIndex < inputs.Length; inputIndex++)
					{
						// Each ReadAsync waits for its own channel, so one slow channel holds back
						// the whole set; a channel completed without a null marker makes ReadAsync
						// throw, which ends the stage through the outer finally.
						batch[inputIndex] = await inputs[inputIndex].ReadAsync(cancellationToken).ConfigureAwait(false);
					}

					var sawTerminal = false;
					for (var i = 0; i < batch.Length; i++)
					{
						// Any single channel reaching its end marker ends the stage, even if other
						// channels still hold frames.
						if (batch[i] is null)
						{
							sawTerminal = true;
							break;
						}
					}

					if (sawTerminal)
					{
						// Forwards the end marker so the next stage also sees end of stream.
						await detectionOutput.WriteAsync(null, cancellationToken).ConfigureAwait(false);
						break;
					}

					for (var i = 0; i < batch.Length; i++)
					{
						frameBatch[i] = batch[i];
					}

					// Example: channels delivering ids 7 and 7 pass; 7 and 8 throw and end the
					// stage.
					var expectedFrameId = frameBatch[0].FrameId;
					for (var i = 1; i < frameBatch.Length; i++)
					{
						if (frameBatch[i].FrameId != expectedFrameId)
						{
							throw new InvalidOperationException($"Stage '{Name}' input frame-id mismatch across channels.");
						}
					}

					DetectionObservation observation;
					// The trace span covers inference only, not the channel reads or the output
					// write.
					using (var frameTrace = BeginFrameTrace("detect.frame", expectedFrameId))
					{
						observation = await RunInferenceAsync(frameBatch, cancellationToken).ConfigureAwait(false);
					}
					// Subclasses must echo the id of the first input frame in their observation.
					if (observation.FrameId != expectedFrameId)
					{
						throw new InvalidOperationException(
							$"Stage '{Name}' produced mismatched detection frame id ({observation.FrameId}) for input frame id {expectedFrameId}.");
					}

					await detectionOutput.WriteAsync(observation, cancellationToken).ConfigureAwait(false);
				}
				finally
				{
					// Runs for every set, including the terminal and failing ones, so owned frames
					// are released before the next read.
					for (var i = 0; i < batch.Length; i++)
					{
						if (_ownsInputFrame)
						{
							batch[i]?.Dispose();
						}
						batch[i] = null!;
					}
				}
			}
		}
		finally
		{
			// Subclasses free their resources here on every exit path.
			await OnCompletedAsync(cancellationToken).ConfigureAwait(false);
		}
	}
}
