/*
 * Base for graph stages: the pipeline binds each numbered input and output port to a channel
 * reader or writer, and RunAsync runs the stage's ExecuteAsync body on a dedicated long-running
 * thread. However the body ends, every bound output is then completed, with the body's exception
 * when it failed, so downstream stages see their input end.
 */
using System.Threading.Channels;
using Core.Utils.Logging;

namespace Core.Pipeline.Stages;

/// <summary>
/// Base of every graph stage: typed input and output ports bound to channels by the pipeline, and
/// a body that runs on its own long-running thread (the decode loop blocks for the whole source).
/// </summary>
public abstract class PipelineStage : IStageWorker
{
    /// <summary>
    /// Each slot holds a ChannelReader&lt;T&gt; or ChannelWriter&lt;T&gt; of its port's payload
    /// type; In and Out cast it back on use.
    /// </summary>
    private readonly object?[] _inputs;
    private readonly object?[] _outputs;
    private readonly Action<string>? _log;

    protected PipelineStage(string name, IReadOnlyList<Type> inputTypes, IReadOnlyList<Type> outputTypes, Action<string>? log = null)
    {
        Name = name;
        InputTypes = inputTypes;
        OutputTypes = outputTypes;
        _inputs = new object?[inputTypes.Count];
        _outputs = new object?[outputTypes.Count];
        _log = log;
    }

    public string Name { get; }
    public IReadOnlyList<Type> InputTypes { get; }
    public IReadOnlyList<Type> OutputTypes { get; }
    public int InputCount => InputTypes.Count;
    public int OutputCount => OutputTypes.Count;

    /// <summary>Never null: the default lane records nothing.</summary>
    protected ChromeTraceLane TraceLane { get; private set; }

    internal void BindOutputPort(int port, Type payloadType, object writer) => _outputs[port] = writer;

    internal void BindInputPort(int port, Type payloadType, object reader) => _inputs[port] = reader;

    internal bool IsInputBound(int port) => _inputs[port] is not null;

    internal bool IsOutputBound(int port) => _outputs[port] is not null;

    public void SetTraceLane(ChromeTraceLane? lane)
    {
        TraceLane = lane ?? default;
        OnTraceLaneAssigned(lane);
    }

    protected virtual void OnTraceLaneAssigned(ChromeTraceLane? traceLane)
    {
    }

    protected TraceScope BeginFrameTrace(string name, long frameId) => TraceLane.BeginScope(name, frameId);

    protected void StageLog(string message) => _log?.Invoke(message);

    /// <summary>
    /// The cast throws if T differs from the bound channel's type; an unbound port yields null.
    /// </summary>
    protected ChannelReader<T> In<T>(int port = 0) => (ChannelReader<T>)_inputs[port]!;

    protected ChannelWriter<T> Out<T>(int port = 0) => (ChannelWriter<T>)_outputs[port]!;

    protected abstract ValueTask ExecuteAsync(CancellationToken cancellationToken);

    /// <summary>Completes every bound output; also the cleanup hook, run for stages without outputs too.</summary>
    protected virtual void CompleteOutputs(Exception? completionError)
    {
        foreach (var writer in _outputs)
        {
            // Reflection calls TryComplete(Exception) because the writer's generic type is not
            // known here; a null error completes normally, otherwise readers see the fault.
            writer?.GetType().GetMethod(nameof(ChannelWriter<int>.TryComplete), [typeof(Exception)])?.Invoke(writer, [completionError]);
        }
    }

    /// <summary>
    /// StartNew gets CancellationToken.None so the body always starts and outputs always complete;
    /// Unwrap returns the async body's task rather than that of its start.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken) =>
        Task.Factory.StartNew(() => RunCoreAsync(cancellationToken), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

    private async Task RunCoreAsync(CancellationToken cancellationToken)
    {
        Exception? error = null;
        try
        {
            await ExecuteAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            error = ex;
            throw;
        }
        finally
        {
            // A failure while completing is swallowed so it cannot replace the body's exception.
            try { CompleteOutputs(error); } catch { }
        }
    }
}
