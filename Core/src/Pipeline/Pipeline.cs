/*
 * Assembles a graph of named stages joined by bounded channels and runs it once. Callers register
 * stages and side workers, connect typed output ports to input ports, and may attach progress
 * telemetry, a trace session and extra disposables, all before the first build. The build runs
 * lazily from RunAsync or the Stages property. It creates one channel per connection, binds the
 * writer to the source stage and the reader to the target, rejects any unconnected port and
 * freezes the worker list. RunAsync runs all workers concurrently, reports progress on a timer
 * when possible, and disposes the pipeline when it ends.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Core.Pipeline.Stages;
using Core.Pipeline.Stages.Produce;
using Core.Runtime;
using Core.Utils.Logging;
using Core.Utils.Media;

namespace Core.Pipeline;

public sealed class Pipeline : IDisposable
{
    private readonly string _name;
    /// <summary>
    /// Stage lookup by exact (ordinal) name; _stageOrder keeps the add order, which fixes worker
    /// order, trace lane numbers and disposal order.
    /// </summary>
    private readonly Dictionary<string, PipelineStage> _stages = new(StringComparer.Ordinal);
    private readonly List<PipelineStage> _stageOrder = [];
    private readonly List<IStageWorker> _sideWorkers = [];
    private readonly List<Connection> _connections = [];
    /// <summary>
    /// Each port may appear in at most one connection: Connect adds to these sets to reject a
    /// second use, and the progress monitor checks _connectedOutputs to confirm its source port is
    /// wired.
    /// </summary>
    private readonly HashSet<(string StageName, int InputPort)> _connectedInputs = [];
    private readonly HashSet<(string StageName, int OutputPort)> _connectedOutputs = [];
    private readonly object _buildLock = new();
    private readonly object _disposeLock = new();
    /// <summary>
    /// Template copied for every connection that does not supply its own options.
    /// </summary>
    private readonly BoundedChannelOptions _defaultChannelOptions;
    private readonly List<IDisposable> _registeredDisposables = [];

    /// <summary>
    /// Set once BuildInternal succeeds; from then on EnsureNotBuilt blocks every graph-changing
    /// call.
    /// </summary>
    private bool _isBuilt;
    private bool _disposed;
    /// <summary>
    /// Empty until the build; afterwards holds the stages in add order followed by the side
    /// workers.
    /// </summary>
    private IReadOnlyList<IStageWorker> _workers = [];
    private ChromeTraceSession? _traceSession;
    private PipelineProgressTelemetryOptions? _progressOptions;
    private PipelineProgressMonitor? _progressMonitor;
    private Action<ProcessingProgressUpdate>? _progressObserver;

    public Pipeline(string name, BoundedChannelOptions? defaultChannelOptions = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Pipeline name must not be empty.", nameof(name));
        }

        _name = name;
        // Cloned so that later changes to the caller's options object do not alter channels built
        // from it.
        _defaultChannelOptions = defaultChannelOptions is null
            ? CreateDefaultChannelOptions()
            : CloneChannelOptions(defaultChannelOptions);
    }

    public string Name => _name;

    /// <summary>
    /// Reading this builds the pipeline if needed, which freezes it against further AddStage,
    /// Connect and configuration calls.
    /// </summary>
    public IReadOnlyList<IStageWorker> Stages
    {
        get
        {
            EnsureBuilt();
            return _workers;
        }
    }

    /// <summary>
    /// Names must be unique under ordinal comparison, so differently cased names are distinct
    /// stages. The add order becomes the worker order and the trace lane order, and disposable
    /// stages are disposed in reverse of it.
    /// </summary>
    public Pipeline AddStage(PipelineStage stage)
    {
        ArgumentNullException.ThrowIfNull(stage);
        ThrowIfDisposed();
        EnsureNotBuilt();

        if (_stages.ContainsKey(stage.Name))
        {
            throw new InvalidOperationException($"Stage '{stage.Name}' is already registered.");
        }

        _stages[stage.Name] = stage;
        _stageOrder.Add(stage);
        return this;
    }

    /// <summary>
    /// Side workers run alongside the stages but take no part in connections or in the unbound-port
    /// check; they are started after all stages.
    /// </summary>
    public Pipeline RegisterWorker(IStageWorker worker)
    {
        ArgumentNullException.ThrowIfNull(worker);
        ThrowIfDisposed();
        EnsureNotBuilt();
        _sideWorkers.Add(worker);
        return this;
    }

    /// <summary>
    /// Checks run in this order: both names resolve, both ports are in range, the payload types are
    /// exactly equal (no base-type or interface match), then the output and the input are each
    /// marked as used. The options are copied so each connection owns its own instance.
    /// </summary>
    public Pipeline Connect(
        string fromStage,
        int fromOutputPort,
        string toStage,
        int toInputPort,
        BoundedChannelOptions? channelOptions = null)
    {
        ThrowIfDisposed();
        EnsureNotBuilt();

        var source = ResolveStage(fromStage);
        var target = ResolveStage(toStage);

        ValidatePort(fromOutputPort, source.OutputCount, nameof(fromOutputPort));
        ValidatePort(toInputPort, target.InputCount, nameof(toInputPort));

        var sourceType = source.OutputTypes[fromOutputPort];
        var targetType = target.InputTypes[toInputPort];

        if (sourceType != targetType)
        {
            throw new InvalidOperationException(
                $"Connection type mismatch: {source.Name}[out:{fromOutputPort}] is '{sourceType.Name}' but {target.Name}[in:{toInputPort}] expects '{targetType.Name}'.");
        }

        if (!_connectedOutputs.Add((source.Name, fromOutputPort)))
        {
            throw new InvalidOperationException($"Output port already connected: {source.Name}[out:{fromOutputPort}].");
        }

        if (!_connectedInputs.Add((target.Name, toInputPort)))
        {
            throw new InvalidOperationException($"Input port already connected: {target.Name}[in:{toInputPort}].");
        }

        var options = channelOptions is null
            ? CloneChannelOptions(_defaultChannelOptions)
            : CloneChannelOptions(channelOptions);

        _connections.Add(new Connection(
            source.Name,
            fromOutputPort,
            target.Name,
            toInputPort,
            sourceType,
            options));

        return this;
    }

    /// <summary>
    /// Whether the host may toggle playback at runtime (play/pause/resume).
    /// Defaults to false.
    /// </summary>
    public bool CanPause { get; private set; }

    /// <summary>
    /// Unlike the graph configuration, this may change after the build; it only gates
    /// SetPaused(true).
    /// </summary>
    public Pipeline SetPausable(bool canPause)
    {
        ThrowIfDisposed();
        CanPause = canPause;
        return this;
    }

    public Pipeline ConfigureProgressTelemetry(PipelineProgressTelemetryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ThrowIfDisposed();
        EnsureNotBuilt();
        _progressOptions = options;
        return this;
    }

    /// <summary>
    /// May be replaced at any time. The periodic loop only starts if an observer is already set
    /// when RunAsync begins, so an observer set later gets no periodic snapshots but still receives
    /// the final one.
    /// </summary>
    public Pipeline SetProgressObserver(Action<ProcessingProgressUpdate>? observer)
    {
        ThrowIfDisposed();
        _progressObserver = observer;
        return this;
    }

    /// <summary>
    /// Pausing is ignored when disposed or when CanPause is false, but resuming is forwarded
    /// whenever not disposed. Only ProduceStage coordinators are told. The progress stopwatch is
    /// stopped meanwhile, so paused time counts toward neither elapsed time nor per-frame timing.
    /// </summary>
    public void SetPaused(bool paused)
    {
        if (_disposed || (paused && !CanPause))
        {
            return;
        }

        foreach (var stage in _stageOrder)
        {
            if (stage is ProduceStage produce)
            {
                produce.Coordinator.SetPaused(paused);
            }
        }

        if (paused)
        {
            _progressMonitor?.Stop();
        }
        else
        {
            _progressMonitor?.Start();
        }
    }

    /// <summary>
    /// The session is also registered for disposal, so the pipeline disposes it at the end of
    /// RunAsync or in Dispose.
    /// </summary>
    public Pipeline SetTraceSession(ChromeTraceSession? traceSession)
    {
        ThrowIfDisposed();
        EnsureNotBuilt();
        _traceSession = traceSession;

        if (traceSession is not null)
        {
            RegisterDisposable(traceSession);
        }

        return this;
    }

    public Pipeline RegisterDisposable(IDisposable disposable)
    {
        ArgumentNullException.ThrowIfNull(disposable);
        ThrowIfDisposed();

        // Checked again under the lock so an item cannot be added after Dispose has drained the
        // list, where it would never be disposed.
        lock (_disposeLock)
        {
            ThrowIfDisposed();
            _registeredDisposables.Add(disposable);
        }

        return this;
    }

    /// <summary>
    /// Builds if needed, starts every worker on a token linked to the caller's, and waits for them.
    /// The first awaited worker that faults or is cancelled cancels the rest; all are awaited and
    /// its exception is rethrown. After a clean finish, a worker reporting incomplete output
    /// becomes an InvalidOperationException. The pipeline is always disposed at the end, so it
    /// cannot run again.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        EnsureBuilt();
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        var workers = _workers;
        var tasks = new Task[workers.Count];

        for (var i = 0; i < workers.Count; i++)
        {
            tasks[i] = workers[i].RunAsync(linkedCts.Token);
        }

        Task? progressTask = null;
        if (_progressMonitor is not null && _progressObserver is not null)
        {
            _progressMonitor.Start();
            // Sent right after the stopwatch starts so the observer sees zero progress before the
            // first interval elapses.
            EmitProgressSnapshot(finalSnapshot: false);
            progressTask = RunProgressLoopAsync(linkedCts.Token);
        }
        try
        {
            // Waiting with WhenAny rather than WhenAll surfaces a failure as soon as that worker
            // ends, not after slower workers finish.
            var remainingTasks = new HashSet<Task>(tasks);
            while (remainingTasks.Count > 0)
            {
                var completedTask = await Task.WhenAny(remainingTasks).ConfigureAwait(false);
                remainingTasks.Remove(completedTask);
                await completedTask.ConfigureAwait(false);
            }

            // Reached only after every worker completed normally; the first reporter with a
            // non-null message decides the error.
            foreach (var reporter in workers.OfType<IIncompleteOutputReporter>())
            {
                var error = reporter.IncompleteOutputError;
                if (error is not null)
                {
                    throw new InvalidOperationException(error);
                }
            }
        }
        catch
        {
            linkedCts.Cancel();
            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch
            {
                // Preserve the original failure as the main execution error.
            }

            throw;
        }
        finally
        {
            // Cancelling here also ends the progress loop, whose Task.Delay then throws
            // OperationCanceledException; the filter swallows only that expected cancellation.
            linkedCts.Cancel();
            if (progressTask is not null)
            {
                try
                {
                    await progressTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (linkedCts.IsCancellationRequested)
                {
                }
            }
            // Stops the stopwatch and reports the whole-run average, and runs before Dispose
            // releases the monitor.
            EmitProgressSnapshot(finalSnapshot: true);
            Dispose();
        }
    }

    /// <summary>
    /// Never returns normally; it ends only through the cancellation exception thrown from
    /// Task.Delay. The 2-second fallback matches the monitor's own default interval.
    /// </summary>
    private async Task RunProgressLoopAsync(CancellationToken cancellationToken)
    {
        var interval = _progressMonitor?.Interval ?? TimeSpan.FromSeconds(2);
        while (true)
        {
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            EmitProgressSnapshot(finalSnapshot: false);
        }
    }

    /// <summary>
    /// Does nothing unless both a monitor and an observer exist. For the final snapshot the
    /// stopwatch is stopped first so the elapsed time it reports is fixed.
    /// </summary>
    private void EmitProgressSnapshot(bool finalSnapshot)
    {
        if (_progressMonitor is null || _progressObserver is null)
        {
            return;
        }

        try
        {
            if (finalSnapshot)
            {
                _progressMonitor.Stop();
            }

            var update = _progressMonitor.BuildSnapshot(finalSnapshot);
            _progressObserver(update);
        }
        catch
        {
            // Telemetry delivery is best-effort and must never abort pipeline execution.
        }
    }

    /// <summary>
    /// Double-checked locking: the unlocked test skips the lock once built, and the test inside the
    /// lock stops two concurrent callers from building twice.
    /// </summary>
    private void EnsureBuilt()
    {
        ThrowIfDisposed();

        if (_isBuilt)
        {
            return;
        }

        lock (_buildLock)
        {
            if (_isBuilt)
            {
                return;
            }

            BuildInternal();
            _isBuilt = true;
        }
    }

    /// <summary>
    /// Requires at least one stage. The monitor is created and validated first, so a misconfigured
    /// progress source fails the build before any channel exists.
    /// </summary>
    private void BuildInternal()
    {
        if (_stageOrder.Count == 0)
        {
            throw new InvalidOperationException($"Pipeline '{_name}' has no stages.");
        }

        _progressMonitor = _progressOptions is null ? null : new PipelineProgressMonitor(_progressOptions);
        _progressMonitor?.ValidateConfiguration(_stages, _connectedOutputs);
        if (_progressMonitor is not null
            && _stages.TryGetValue(_progressMonitor.SourceStageName, out var progressSourceStage)
            && progressSourceStage is ProduceStage produceStage)
        {
            // Dropped-frame counts come only from a ProduceStage source; for any other stage type
            // no provider is set and snapshots report zero dropped frames.
            _progressMonitor.SetDroppedFramesProvider(() => produceStage.Coordinator.DroppedFrames);
        }

        foreach (var connection in _connections)
        {
            var sourceStage = _stages[connection.FromStage];
            var targetStage = _stages[connection.ToStage];

            // Channel<T> must be created for a Type known only at run time, so a generic factory
            // is invoked by reflection and the reader and writer come back as plain objects.
            var channelObject = CreateTypedChannel(connection.PayloadType, connection.Options);
            var readerObject = GetReader(channelObject);
            var writerObject = GetWriter(channelObject);

            // Only Frame connections can be observed, and WrapWriter returns the writer unchanged
            // unless this connection leaves the configured source stage and port, so only that
            // connection is counted.
            if (_progressMonitor is not null
                && connection.PayloadType == typeof(Core.Utils.Media.Frame)
                && writerObject is ChannelWriter<Core.Utils.Media.Frame> frameWriter)
            {
                writerObject = _progressMonitor.WrapWriter(connection.FromStage, connection.FromOutputPort, frameWriter);
            }

            // The source gets the possibly wrapping writer while the target gets the reader of the
            // same channel, so counting sees only what the source publishes.
            sourceStage.BindOutputPort(connection.FromOutputPort, connection.PayloadType, writerObject);
            targetStage.BindInputPort(connection.ToInputPort, connection.PayloadType, readerObject);
        }

        // Every declared port of every stage must have been bound above; any port without a
        // connection stops the build with an error naming it.
        foreach (var stage in _stageOrder)
        {
            for (var i = 0; i < stage.InputCount; i++)
            {
                if (!stage.IsInputBound(i))
                {
                    throw new InvalidOperationException(
                        $"Stage '{stage.Name}' input port {i} is not connected.");
                }
            }

            for (var i = 0; i < stage.OutputCount; i++)
            {
                if (!stage.IsOutputBound(i))
                {
                    throw new InvalidOperationException(
                        $"Stage '{stage.Name}' output port {i} is not connected.");
                }
            }
        }

        if (_traceSession is not null)
        {
            // Lane numbers start at 1 and follow the add order, so the first stage added gets lane
            // 1.
            for (var i = 0; i < _stageOrder.Count; i++)
            {
                var stage = _stageOrder[i];
                var stageLane = _traceSession.RegisterStageLane(stage.Name, i + 1);
                stage.SetTraceLane(stageLane);
            }
        }

        // Stages come first, then side workers; RunAsync starts them in this order.
        _workers = _stageOrder
            .Cast<IStageWorker>()
            .Concat(_sideWorkers)
            .ToArray();
    }

    /// <summary>
    /// Empty or whitespace names are rejected as bad arguments, while a well-formed but
    /// unregistered name raises InvalidOperationException.
    /// </summary>
    private PipelineStage ResolveStage(string name)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Stage name must not be empty.", nameof(name));
        }

        if (!_stages.TryGetValue(name, out var stage))
        {
            throw new InvalidOperationException($"Unknown stage '{name}'.");
        }

        return stage;
    }

    private void EnsureNotBuilt()
    {
        if (_isBuilt)
        {
            throw new InvalidOperationException($"Pipeline '{_name}' is already built/running and can no longer be modified.");
        }
    }

    /// <summary>
    /// Idempotent and guarded by _disposeLock. It collects the progress monitor, disposable stages
    /// in add order, disposable side workers, then registered disposables, and disposes them from
    /// the end backwards. Registered items such as a trace session go first and the monitor goes
    /// last. A failing Dispose is swallowed so the rest still run.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        lock (_disposeLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            var disposables = new List<IDisposable>(_registeredDisposables.Count + _stageOrder.Count + 1);

            if (_progressMonitor is not null)
            {
                disposables.Add(_progressMonitor);
                _progressMonitor = null;
            }

            for (var i = 0; i < _stageOrder.Count; i++)
            {
                if (_stageOrder[i] is IDisposable stageDisposable)
                {
                    disposables.Add(stageDisposable);
                }
            }

            for (var i = 0; i < _sideWorkers.Count; i++)
            {
                if (_sideWorkers[i] is IDisposable workerDisposable)
                {
                    disposables.Add(workerDisposable);
                }
            }

            disposables.AddRange(_registeredDisposables);
            _registeredDisposables.Clear();

            for (var i = disposables.Count - 1; i >= 0; i--)
            {
                try
                {
                    disposables[i].Dispose();
                }
                catch
                {
                }
            }
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(Pipeline), $"Pipeline '{_name}' has been disposed.");
        }
    }

    private static object CreateTypedChannel(Type payloadType, BoundedChannelOptions template)
    {
        // Cloned again, so the channel never shares the options instance stored on the connection.
        var options = CloneChannelOptions(template);
        var method = typeof(Pipeline)
            .GetMethod(nameof(CreateBoundedChannel), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            ?? throw new InvalidOperationException("Unable to resolve channel factory method.");

        // Closes the factory over the payload type; a Frame connection, for example, yields a
        // Channel<Frame>.
        var typed = method.MakeGenericMethod(payloadType);
        return typed.Invoke(null, [options])
            ?? throw new InvalidOperationException($"Failed to create channel for '{payloadType.Name}'.");
    }

    private static Channel<T> CreateBoundedChannel<T>(BoundedChannelOptions options)
    {
        return Channel.CreateBounded<T>(options);
    }

    private static object GetReader(object channel)
    {
        // Channel<byte> only supplies the property name to nameof; the lookup runs on the actual
        // closed channel type.
        var property = channel.GetType().GetProperty(nameof(Channel<byte>.Reader));
        return property?.GetValue(channel)
            ?? throw new InvalidOperationException("Unable to resolve channel reader.");
    }

    private static object GetWriter(object channel)
    {
        var property = channel.GetType().GetProperty(nameof(Channel<byte>.Writer));
        return property?.GetValue(channel)
            ?? throw new InvalidOperationException("Unable to resolve channel writer.");
    }

    private static BoundedChannelOptions CreateDefaultChannelOptions()
    {
        // With capacity 8 and FullMode Wait, a writer waits once 8 items are buffered, so slow
        // stages hold back fast ones. SingleReader and SingleWriter match the rule that each port
        // joins at most one connection.
        return new BoundedChannelOptions(8)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = false
        };
    }

    /// <summary>
    /// Copies the four settings this class uses into a new instance.
    /// </summary>
    private static BoundedChannelOptions CloneChannelOptions(BoundedChannelOptions source)
    {
        return new BoundedChannelOptions(source.Capacity)
        {
            FullMode = source.FullMode,
            SingleReader = source.SingleReader,
            SingleWriter = source.SingleWriter,
            AllowSynchronousContinuations = source.AllowSynchronousContinuations
        };
    }

    private static void ValidatePort(int port, int count, string paramName)
    {
        // Casting both to uint rejects negatives in the same test: port -1 becomes 4294967295,
        // which is not below any count.
        if ((uint)port >= (uint)count)
        {
            throw new ArgumentOutOfRangeException(paramName);
        }
    }

    /// <summary>
    /// Recorded at Connect time and turned into a channel only during the build; PayloadType is the
    /// type both ports share.
    /// </summary>
    private sealed record Connection(
        string FromStage,
        int FromOutputPort,
        string ToStage,
        int ToInputPort,
        Type PayloadType,
        BoundedChannelOptions Options);

    /// <summary>
    /// Forwards everything to the inner writer and calls the callback once per frame actually
    /// accepted: after a successful TryWrite, or after WriteAsync completes. A failed TryWrite, a
    /// cancelled or faulted WriteAsync, and null items are not counted.
    /// </summary>
    private sealed class ObservingFrameWriter : ChannelWriter<Frame>
    {
        private readonly ChannelWriter<Frame> _inner;
        private readonly Action _onFramePublished;

        public ObservingFrameWriter(ChannelWriter<Frame> inner, Action onFramePublished)
        {
            _inner = inner;
            _onFramePublished = onFramePublished;
        }

        public override bool TryComplete(Exception? error = null)
        {
            return _inner.TryComplete(error);
        }

        public override bool TryWrite(Frame item)
        {
            var wrote = _inner.TryWrite(item);
            if (wrote && item is not null)
            {
                _onFramePublished();
            }

            return wrote;
        }

        public override ValueTask<bool> WaitToWriteAsync(CancellationToken cancellationToken = default)
        {
            return _inner.WaitToWriteAsync(cancellationToken);
        }

        public override ValueTask WriteAsync(Frame item, CancellationToken cancellationToken = default)
        {
            return WriteObservedAsync(item, cancellationToken);
        }

        private async ValueTask WriteObservedAsync(Frame item, CancellationToken cancellationToken)
        {
            await _inner.WriteAsync(item, cancellationToken).ConfigureAwait(false);
            if (item is not null)
            {
                _onFramePublished();
            }
        }
    }

    /// <summary>
    /// Counts frames published on one configured stage output and turns the count and a stopwatch
    /// into progress snapshots. The counters are guarded by _gate because the counting callback
    /// runs on the producing stage while snapshots are built on the progress loop.
    /// </summary>
    private sealed class PipelineProgressMonitor : IDisposable
    {
        private readonly string _stageName;
        private readonly int _outputPort;
        private readonly long? _totalFrames;
        private readonly double? _sourceFps;
        private readonly TimeSpan _interval;
        private readonly double _smoothingAlpha;
        private readonly object _gate = new();
        private readonly Stopwatch _stopwatch = new();

        private long _processedFrames;
        private double _smoothedMillisecondsPerFrame;
        private bool _smoothingInitialized;
        private long _lastSnapshotFrames;
        private TimeSpan _lastSnapshotElapsed = TimeSpan.Zero;
        private Func<long>? _droppedFramesProvider;

        public PipelineProgressMonitor(PipelineProgressTelemetryOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            if (options.Source is null)
            {
                throw new ArgumentException("Progress source must be configured.", nameof(options));
            }

            if (string.IsNullOrWhiteSpace(options.Source.StageName))
            {
                throw new ArgumentException("StageName must not be empty.", nameof(options));
            }

            if (options.Source.OutputPort < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(options), "Output port must be non-negative.");
            }

            // The alpha weights the newest measurement: 1.0 uses it alone, and values near 0
            // change the average slowly.
            if (options.SmoothingAlpha <= 0.0 || options.SmoothingAlpha > 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(options), "Smoothing alpha must be in range (0, 1].");
            }

            _stageName = options.Source.StageName;
            _outputPort = options.Source.OutputPort;
            _totalFrames = options.Source.TotalFrames;
            _sourceFps = options.Source.SourceFps;
            // Defaults to 2 seconds when unset; the positivity check follows so that an explicit
            // zero or negative interval is rejected.
            _interval = options.Interval ?? TimeSpan.FromSeconds(2);
            _smoothingAlpha = options.SmoothingAlpha;

            if (_interval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(options), "Progress interval must be positive.");
            }
        }

        /// <summary>
        /// Called during the build, before channels exist. The source stage must be registered, the
        /// port must be in range, its output type must be exactly Frame, and the port must already
        /// be used by a connection.
        /// </summary>
        public void ValidateConfiguration(
            IReadOnlyDictionary<string, PipelineStage> stages,
            IReadOnlySet<(string StageName, int OutputPort)> connectedOutputs)
        {
            if (!stages.TryGetValue(_stageName, out var stage))
            {
                throw new InvalidOperationException(
                    $"Progress source stage '{_stageName}' is not registered in pipeline '{nameof(Pipeline)}'.");
            }

            if ((uint)_outputPort >= (uint)stage.OutputCount)
            {
                throw new InvalidOperationException(
                    $"Progress source port '{_stageName}[out:{_outputPort}]' is out of range. Stage output count is {stage.OutputCount}.");
            }

            if (stage.OutputTypes[_outputPort] != typeof(Frame))
            {
                throw new InvalidOperationException(
                    $"Progress source '{_stageName}[out:{_outputPort}]' must output Frame payloads.");
            }

            if (!connectedOutputs.Contains((_stageName, _outputPort)))
            {
                throw new InvalidOperationException(
                    $"Progress source '{_stageName}[out:{_outputPort}]' is not connected.");
            }
        }

        public TimeSpan Interval => _interval;

        public string SourceStageName => _stageName;

        public void SetDroppedFramesProvider(Func<long>? provider)
        {
            // The volatile write and read let BuildSnapshot pick up the provider without taking
            // _gate.
            Volatile.Write(ref _droppedFramesProvider, provider);
        }

        /// <summary>
        /// Start and Stop are idempotent, so repeated pause or resume calls neither reset nor
        /// double-start the timer; restarting resumes from the time already accumulated.
        /// </summary>
        public void Start()
        {
            lock (_gate)
            {
                if (!_stopwatch.IsRunning)
                {
                    _stopwatch.Start();
                }
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                if (_stopwatch.IsRunning)
                {
                    _stopwatch.Stop();
                }
            }
        }

        public ChannelWriter<Frame> WrapWriter(string stageName, int outputPort, ChannelWriter<Frame> writer)
        {
            if (!string.Equals(stageName, _stageName, StringComparison.Ordinal) || outputPort != _outputPort)
            {
                return writer;
            }

            return new ObservingFrameWriter(writer, () =>
            {
                lock (_gate)
                {
                    _processedFrames++;
                }
            });
        }

        /// <summary>
        /// Per-frame time is an exponential moving average updated only when frames arrived since
        /// the last snapshot. Example with alpha 0.3 and a previous 40 ms: 50 new frames over 1500
        /// ms give 30 ms, so the new average is 0.3×30 + 0.7×40 = 37 ms. The first measurement is
        /// taken as is.
        /// </summary>
        public ProcessingProgressUpdate BuildSnapshot(bool finalSnapshot)
        {
            lock (_gate)
            {
                var elapsed = _stopwatch.Elapsed;
                var processed = _processedFrames;

                var framesDelta = processed - _lastSnapshotFrames;
                // With no new frames the average and the last-snapshot marks stay put, so the next
                // delta spans the whole gap.
                if (framesDelta > 0)
                {
                    var timeDelta = elapsed - _lastSnapshotElapsed;
                    var instantaneousMsPerFrame = timeDelta.TotalMilliseconds / framesDelta;
                    var nextSmoothed = _smoothingInitialized
                        ? (_smoothingAlpha * instantaneousMsPerFrame) + ((1.0 - _smoothingAlpha) * _smoothedMillisecondsPerFrame)
                        : instantaneousMsPerFrame;

                    _smoothedMillisecondsPerFrame = nextSmoothed;
                    _smoothingInitialized = true;
                    _lastSnapshotFrames = processed;
                    _lastSnapshotElapsed = elapsed;
                }

                var eta = default(TimeSpan?);
                // Needs a known total, unfinished work and a positive average: with 1000 total,
                // 400 processed and 37 ms per frame, 600 × 37 ms gives 22.2 seconds.
                if (_totalFrames.HasValue && processed < _totalFrames.Value && _smoothedMillisecondsPerFrame > 0.0)
                {
                    var remaining = _totalFrames.Value - processed;
                    eta = TimeSpan.FromMilliseconds(remaining * _smoothedMillisecondsPerFrame);
                }

                var dropped = Volatile.Read(ref _droppedFramesProvider)?.Invoke() ?? 0L;

                // The final snapshot reports the plain whole-run average instead, e.g. 20 s over
                // 500 frames gives 40 ms; with zero frames it keeps the smoothed value.
                var msPerFrame = finalSnapshot && processed > 0
                    ? elapsed.TotalMilliseconds / processed
                    : _smoothedMillisecondsPerFrame;

                return new ProcessingProgressUpdate(
                    ProcessingRunStatus.Running,
                    processed,
                    dropped,
                    _totalFrames,
                    msPerFrame,
                    elapsed,
                    eta,
                    _sourceFps);
            }
        }

        public void Dispose()
        {
        }
    }
}
