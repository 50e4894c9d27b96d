using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Core.Pipeline.Stages.Debug;

/// <summary>
/// Pass-through debug stage that introduces fixed per-item latency.
/// </summary>
public sealed class DelayPassThroughStage<T> : PipelineStage
{
	private readonly TimeSpan _delay;

	/// <summary>
	/// Initializes delay pass-through stage.
	/// </summary>
	public DelayPassThroughStage(string name, TimeSpan? delay = null)
		: base(name, [typeof(T)], [typeof(T)])
	{
		// A null delay falls back to 10 ms per item.
		_delay = delay ?? TimeSpan.FromMilliseconds(10);
	}

	/// <summary>
	/// Copies values with per-item delay.
	/// </summary>
	protected override async ValueTask ExecuteAsync(CancellationToken cancellationToken)
	{
		var input = In<T>(0);
		var output = Out<T>(0);

		await foreach (var item in input.ReadAllAsync(cancellationToken).ConfigureAwait(false))
		{
			// The delay is applied per item in sequence, so throughput is capped at about one item
			// per delay period. At 10 ms that is roughly 100 items per second.
			await Task.Delay(_delay, cancellationToken).ConfigureAwait(false);
			// Items, including a null terminal marker, are forwarded unchanged and in order.
			await output.WriteAsync(item, cancellationToken).ConfigureAwait(false);
		}
	}
}
