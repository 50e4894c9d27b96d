using Core.ML;
using Core.Runtime.Builders;
using Core.Utils.Logging;
using Core.Utils.Media;
using Nornevia;
using Once.UserBase;

namespace Core.Runtime;

/// <summary>
/// Runs one processing request for the front ends: validation, the licence limit, pipeline build,
/// run and status; also the runtime set-up both front ends share.
/// </summary>
public sealed class CoreRunner
{
    // Without a valid licence each input is processed up to this many seconds after its start.
    private const double LimitedSeconds = 600;

    private static readonly object InitGate = new();
    private static bool _initialized;
    // The licence file lives in the persistent folder; the shared one of the maker's other products is the fallback.
    private static readonly Lazy<Manager> _userBaseManager = new(() => new Manager(EnvironmentResolver.AutocamPersistentPath, EnvironmentResolver.OncePersistentPath));

    private readonly object _gate = new();
    private Pipeline.Pipeline? _pipeline;
    private bool _paused;

    public static Manager UserBaseManager => _userBaseManager.Value;

    /// <summary>
    /// Points the native libraries and tools at their folder and routes their logging; later
    /// calls do nothing.
    /// </summary>
    public static void InitializeRuntime()
    {
        lock (InitGate)
        {
            if (_initialized)
            {
                return;
            }

            NativeLibraryLoader.ConfigurePath(EnvironmentResolver.NorneviaPath);
            FFmpegUtils.Configure(EnvironmentResolver.FFmpegPath);
            ImageConverter.ConfigureLogging(s => Logger.Log(s, true));
            OnnxModel.EnsureOrtLoggingConfigured();
            // Registration must start before the first ONNX Runtime call.
            if (OperatingSystem.IsWindows())
            {
                WindowsMlRuntime.BeginRegistration(s => Logger.Log(s, true));
            }
            _initialized = true;
        }
    }

    public async Task<ProcessingRunStatus> RunAsync(ProcessingStartRequest request, ProcessingCallbacks callbacks, CancellationToken ct)
    {
        var log = callbacks.OnLog;
        Pipeline.Pipeline? pipeline = null;
        try
        {
            InitializeRuntime();
            PipelineSettingsValidator.ValidateForRun(request);
            var (options, cut) = await ApplyLicenceLimitAsync(request.Options, log, ct);
            request = request with { Options = options };
            pipeline = await (options.Mode == ProcessingMode.Stitch
                ? StitchPipelineBuilder.BuildAsync(options, log, ct)
                : BasicPipelineBuilder.BuildAsync(options, log, ct));
            // Both must be set before the run, because the pipeline builds itself when it starts.
            pipeline.SetTraceSession(ChromeTraceSession.CreateFromRequest(request, log))
                .SetProgressObserver(u => callbacks.OnProgress?.Invoke(Volatile.Read(ref _paused) && pipeline.CanPause ? u with { Status = ProcessingRunStatus.Paused } : u));
            lock (_gate)
            {
                _pipeline = pipeline;
                // A pause that came before the pipeline existed applies now.
                if (_paused)
                {
                    pipeline.SetPaused(true);
                }
            }
            await pipeline.RunAsync(ct);
            return cut ? ProcessingRunStatus.Limited : ProcessingRunStatus.Succeeded;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return ProcessingRunStatus.Canceled;
        }
        catch (Exception ex)
        {
            callbacks.OnError?.Invoke(ex);
            return ProcessingRunStatus.Failed;
        }
        finally
        {
            lock (_gate)
            {
                _pipeline = null;
            }
            // The pipeline disposes itself after a run; this covers a failure before it.
            pipeline?.Dispose();
        }
    }

    /// <summary>Ignored while the pipeline cannot pause (live input or output).</summary>
    public void Pause() => SetPaused(true);

    public void Resume() => SetPaused(false);

    private void SetPaused(bool paused)
    {
        lock (_gate)
        {
            Volatile.Write(ref _paused, paused);
            _pipeline?.SetPaused(paused);
        }
    }

    /// <summary>
    /// With no licence, or an ended or expired one, each input ends at most ten minutes after its
    /// start; the flag tells whether that cut anything off.
    /// </summary>
    private static async Task<(PipelineOptions Options, bool Cut)> ApplyLicenceLimitAsync(PipelineOptions options, Action<string>? log, CancellationToken ct)
    {
        var manager = UserBaseManager;
        await LicenceFlow.CheckAndRefreshAsync(manager, log, cancellationToken: ct);
        if (manager.LicenceProductName != "" && !manager.IsLicenceEnded && !manager.IsLicenceExpired)
        {
            return (options, false);
        }

        log?.Invoke("[licence] no valid licence: processing is limited to the first 10 minutes of video");
        if (options.Mode == ProcessingMode.Stitch)
        {
            var (leftEnd, leftCut) = await CapAsync(options.LeftInput, options.LeftVideoStartTime, options.LeftVideoEndTime, ct);
            var (rightEnd, rightCut) = await CapAsync(options.RightInput, options.RightVideoStartTime, options.RightVideoEndTime, ct);
            return (options with { LeftVideoEndTime = leftEnd, RightVideoEndTime = rightEnd }, leftCut || rightCut);
        }

        var (end, cut) = await CapAsync(options.Input, options.VideoStartTime, options.VideoEndTime, ct);
        return (options with { VideoEndTime = end }, cut);
    }

    // A live input has no end of its own, so capping it always cuts.
    private static async Task<(double End, bool Cut)> CapAsync(IReadOnlyList<string> input, double? start, double? end, CancellationToken ct)
    {
        var cap = (start ?? 0) + LimitedSeconds;
        if (end <= cap)
        {
            return (end.Value, false);
        }

        var length = input.Any(MediaTools.IsLiveStream)
            ? double.PositiveInfinity
            : (await MediaTools.ProbeAsync(input, null, null!, false, false, null, ct)).Info.DurationSeconds;
        return (cap, Math.Min(end ?? double.PositiveInfinity, length) > cap);
    }
}
