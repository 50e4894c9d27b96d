using System;
using System.Collections.Generic;

namespace Core.Utils.Media;

/// <summary>
/// Immutable value record bundling video size, frame rate, codec, audio flag, duration and source
/// lists; TotalFrames is nullable, so a frame count may be absent.
/// </summary>
public readonly record struct MediaInfo(
    int Width,
    int Height,
    double Fps,
    string VideoCodec,
    bool HasAudio,
    double DurationSeconds,
    long? TotalFrames,
    IReadOnlyList<string> ActiveSources,
    IReadOnlyList<double> ActiveSourceDurations,
    IReadOnlyList<ExcludedSource> ExcludedSources,
    bool IsLive);

/// <summary>
/// Exception that keeps the source string beside its message, so handlers can tell which input it
/// concerns.
/// </summary>
public sealed class MediaOpenException : Exception {
    public string InputSource { get; }
    public MediaOpenException(string source, string message) : base(message) {
        InputSource = source;
    }
}
