/*
 * Maps processing outcomes to process exit codes and defines the records used to request a run,
 * report its progress and receive its log, progress and error notifications. The request's mode is
 * stored on its options rather than on the request itself.
 */
using System;
using Core.Utils.Media;

namespace Core.Runtime;

public static class ExitCode
{
    public const int Success = 0;
    public const int Failed = 1;
    public const int UsageError = 2;
    public const int Canceled = 3;
    public const int Refused = 4;
    public const int Limited = 5;

    /// <summary>
    /// Any status not matched here, however named, maps to 1; FromStatus never returns UsageError.
    /// </summary>
    public static int FromStatus(ProcessingRunStatus status) => status switch
    {
        ProcessingRunStatus.Succeeded => Success,
        ProcessingRunStatus.Canceled => Canceled,
        ProcessingRunStatus.Refused => Refused,
        ProcessingRunStatus.Limited => Limited,
        _ => Failed
    };
}

public sealed record ProcessingProgressUpdate(
    ProcessingRunStatus Status,
    long DecodedFrames,
    long DroppedFrames,
    long? TotalFrames,
    double MillisecondsPerFrame,
    TimeSpan Elapsed,
    TimeSpan? Eta,
    double? SourceFps = null);

public sealed record ProcessingStartRequest
{
    public PipelineOptions Options { get; set; } = PipelineOptions.CreateBasic();
    public ProcessingMode Mode
    {
        get => Options.Mode;
        // Setting Mode rewrites the current Options with mode defaults, so in an initializer that
        // sets both, Options must be set before Mode.
        set => Options.ApplyModeDefaults(value, preserveExplicitValues: false);
    }

    public static ProcessingStartRequest CreateDefault()
    {
        return new ProcessingStartRequest
        {
            Options = PipelineOptions.CreateBasic()
        };
    }

    public string Describe()
    {
        return Options.Describe();
    }
}

public sealed record ProcessingCallbacks
{
    /// <summary>
    /// Every callback may be null.
    /// </summary>
    public Action<string>? OnLog { get; init; }
    public Action<ProcessingProgressUpdate>? OnProgress { get; init; }
    public Action<Exception>? OnError { get; init; }
}
