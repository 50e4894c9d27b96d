/*
 * Base for pipeline stages that produce frames and audio samples and take no inputs. When
 * execution starts, the stage sorts its output ports into a video writer array and an audio writer
 * array. It then runs the derived ExecuteProduceAsync, which publishes through WriteVideoToAll and
 * WriteAudioToAll and paces itself through helpers that forward to a ProduceSyncCoordinator.
 * Several producer stages can share one coordinator, each under its own participant id; a stage
 * given none gets a private single-participant coordinator. Every write blocks the calling thread
 * until the channel accepts the item.
 */
using System.Threading.Channels;
using Core.Utils.Memory;
using Core.Utils.Media;

namespace Core.Pipeline.Stages.Produce;

public abstract class ProduceStage : PipelineStage
{
    /// <summary>
    /// Empty until BindOutputWriters runs at the start of ExecuteAsync.
    /// </summary>
    private ChannelWriter<Frame>[] _videoOutputs = Array.Empty<ChannelWriter<Frame>>();
    private ChannelWriter<AudioSample>[] _audioOutputs = Array.Empty<ChannelWriter<AudioSample>>();
    private readonly ProduceSyncCoordinator _coordinator;
    protected readonly int _participantId;

    protected ProduceStage(
        string name,
        IReadOnlyList<Type> outputTypes,
        Action<string>? log = null,
        ProduceSyncCoordinator? coordinator = null,
        int participantId = 0)
        : base(name, Array.Empty<Type>(), outputTypes, log)
    {
        // A private coordinator has exactly one participant, so only id 0 can be valid for it.
        if (coordinator is null)
        {
            if (participantId != 0)
            {
                throw new ArgumentOutOfRangeException(nameof(participantId), "Auto-created coordinator supports only participantId=0.");
            }

            _coordinator = new ProduceSyncCoordinator(participantCount: 1, aheadWindow: 4);
            _participantId = 0;
            return;
        }

        // The unsigned cast turns a negative id into a huge value, so one comparison rejects both
        // negative ids and ids at or above the count.
        if ((uint)participantId >= (uint)coordinator.ParticipantCount)
        {
            throw new ArgumentOutOfRangeException(nameof(participantId));
        }

        _coordinator = coordinator;
        _participantId = participantId;
    }

    protected sealed override ValueTask ExecuteAsync(CancellationToken cancellationToken)
    {
        // Writers must be bound before the derived body runs, because the write helpers and output
        // counts read the arrays that this call fills.
        BindOutputWriters();
        return ExecuteProduceAsync(cancellationToken);
    }

    protected int VideoOutputCount => _videoOutputs.Length;

    protected int AudioOutputCount => _audioOutputs.Length;

    protected bool IsStopRequested => _coordinator.IsStopRequested;

    internal ProduceSyncCoordinator Coordinator => _coordinator;

    protected bool RequestStopProducing(string reason = "requested")
    {
        return _coordinator.RequestStopAll(reason);
    }

    protected FrameDecision DecideVideoAction(long frameKey, double timestampSeconds, CancellationToken cancellationToken)
    {
        return _coordinator.Decide(_participantId, frameKey, timestampSeconds, cancellationToken);
    }

    protected void SignalProduceEos()
    {
        _coordinator.SignalEos(_participantId);
    }

    protected bool RequestDropNext()
    {
        return _coordinator.RequestDropNext();
    }

    protected void SignalReaderOpenFailed(Exception error)
    {
        _coordinator.SignalReaderOpenFailed(error);
    }

    protected void SignalReaderOpenedAndWait(CancellationToken cancellationToken)
    {
        _coordinator.SignalReaderOpenedAndWait(cancellationToken);
    }

    protected void WriteVideoToAll(Frame? frame, CancellationToken cancellationToken)
    {
        // A null frame skips this check and is written to every output as it is, with no retain.
        if (frame is not null && _videoOutputs.Length == 0)
        {
            throw new InvalidOperationException($"Stage '{Name}' tried to publish a video frame, but no Frame outputs are configured.");
        }

        // Retain is called with the number of outputs, one share for each consumer, before any
        // write starts.
        if (frame is PooledFrame pooled && _videoOutputs.Length > 0)
        {
            pooled.Retain(_videoOutputs.Length);
        }

        var delivered = 0;
        try
        {
            foreach (var output in _videoOutputs)
            {
                WriteBlocking(output, frame, cancellationToken);
                delivered++;
            }
        }
        catch
        {
            // Dispose runs once for each output that never got the frame. For example, with 3
            // outputs and a failure on the second write, delivered is 1, so Dispose runs twice.
            if (frame is PooledFrame remaining)
            {
                for (var i = delivered; i < _videoOutputs.Length; i++)
                {
                    remaining.Dispose();
                }
            }

            throw;
        }
    }

    protected void WriteAudioToAll(AudioSample? sample, CancellationToken cancellationToken)
    {
        if (sample is not null && _audioOutputs.Length == 0)
        {
            throw new InvalidOperationException($"Stage '{Name}' tried to publish an audio sample, but no AudioSample outputs are configured.");
        }

        // Null is kept for the end-of-stream sentinel, so a real sample must carry data.
        if (sample is not null && sample.Data is null)
        {
            throw new InvalidOperationException($"Stage '{Name}' produced AudioSample with null Data. Use null sample as audio EOS sentinel.");
        }

        // Unlike video, audio gets no reference handling: the same sample object goes to each
        // audio output in turn.
        foreach (var output in _audioOutputs)
        {
            WriteBlocking(output, sample, cancellationToken);
        }
    }

    private void BindOutputWriters()
    {
        var videoWriters = new List<ChannelWriter<Frame>>();
        var audioWriters = new List<ChannelWriter<AudioSample>>();

        // Ports are scanned in order, so each array keeps its ports' relative order. Any port type
        // other than Frame or AudioSample fails the whole bind.
        for (var i = 0; i < OutputCount; i++)
        {
            var outputType = OutputTypes[i];
            if (outputType == typeof(Frame))
            {
                videoWriters.Add(Out<Frame>(i));
                continue;
            }

            if (outputType == typeof(AudioSample))
            {
                audioWriters.Add(Out<AudioSample>(i));
                continue;
            }

            throw new InvalidOperationException($"Produce stage '{Name}' has unsupported output type '{outputType.Name}' on port {i}. Supported: Frame, AudioSample.");
        }

        _videoOutputs = videoWriters.ToArray();
        _audioOutputs = audioWriters.ToArray();
    }

    private static void WriteBlocking<T>(ChannelWriter<T> writer, T item, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (writer.TryWrite(item))
            {
                return;
            }

            // Blocks synchronously on the async wait. A false result means the channel was
            // completed for writing and is reported as ChannelClosedException. A true result loops
            // back to TryWrite, since the free space may already be taken again.
            var waitToWrite = writer.WaitToWriteAsync(cancellationToken).AsTask();
            if (!waitToWrite.GetAwaiter().GetResult())
            {
                throw new ChannelClosedException();
            }
        }
    }

    /// <summary>
    /// Runs only after the output writers are bound.
    /// </summary>
    protected abstract ValueTask ExecuteProduceAsync(CancellationToken cancellationToken);
}
