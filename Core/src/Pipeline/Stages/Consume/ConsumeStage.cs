namespace Core.Pipeline.Stages.Consume;

/// <summary>
/// Base class for terminal pipeline stages.
/// </summary>
public abstract class ConsumeStage : PipelineStage
{
	/// <summary>
	/// Initializes a consume stage.
	/// </summary>
	/// <param name="name">Logical stage name.</param>
	/// <param name="inputTypes">Accepted input payload types.</param>
	/// <param name="log">Optional leaf-log sink.</param>
	protected ConsumeStage(string name, IReadOnlyList<Type> inputTypes, Action<string>? log = null)
		: base(name, inputTypes, Array.Empty<Type>(), log)
	{
	}
}
