/*
 * Immutable records configuring progress telemetry: which stage and output port to watch, optional
 * frame total and rate, plus reporting interval and smoothing factor.
 */
namespace Core.Pipeline;

public sealed record PipelineProgressSourceConfig(
    string StageName,
    int OutputPort,
    long? TotalFrames = null,
    double? SourceFps = null);

public sealed record PipelineProgressTelemetryOptions(
    PipelineProgressSourceConfig Source,
    TimeSpan? Interval = null,
    double SmoothingAlpha = 0.2);
