/*
 * Writes the frames from port 0, and when audio is enabled the samples from port 1, through a
 * FrameWriter opened on the output path. A background task drains port 1 into a concurrent queue
 * while the main loop reads frames. Before each frame is encoded, queued samples stamped up to
 * that frame's time are written. Padded frames are repacked into a reused buffer, and negative
 * encoder results are counted.
 */
using System.Collections.Concurrent;
using Core.Utils.Media;
using Nornevia;

namespace Core.Pipeline.Stages.Consume;

/// <summary>
/// Encodes the incoming frames (and, when enabled, the audio blocks of input 1) into a file or
/// stream through the native writer. Audio is read concurrently into a queue and interleaved by
/// timestamp, so a decoder far ahead on audio never stalls on a full audio channel.
/// </summary>
public sealed class EncodeStage : ConsumeStage, IIncompleteOutputReporter
{
    private readonly string _outputPath;
    private readonly int _outWidth;
    private readonly int _outHeight;
    private readonly double _fps;
    private readonly PixelFormat _internalFormat;
    private readonly int _videoBitrate;
    private readonly int _keyframeInterval;
    private readonly bool _includeAudioStream;
    private readonly string _videoCodecName;
    private readonly Dictionary<string, string>? _encodeOptions;
    private readonly Action<string>? _log;
    /// <summary>
    /// Counts frames the writer rejected with a negative result; any non-zero count makes
    /// IncompleteOutputError report this stage.
    /// </summary>
    private long _failedFrames;

    /// <summary>
    /// The base gets Frame alone, or Frame then AudioSample, which makes port 1 the audio input.
    /// </summary>
    public EncodeStage(string name, string outputPath, int outWidth, int outHeight, double fps, PixelFormat internalFormat,
        int videoBitrate, int keyframeInterval, bool includeAudioStream, string videoCodecName,
        Dictionary<string, string>? encodeOptions, Action<string>? log = null)
        : base(name, includeAudioStream ? [typeof(Frame), typeof(AudioSample)] : [typeof(Frame)], log)
    {
        _outputPath = outputPath;
        _outWidth = outWidth;
        _outHeight = outHeight;
        _fps = fps;
        _internalFormat = internalFormat;
        _videoBitrate = videoBitrate;
        _keyframeInterval = keyframeInterval;
        _includeAudioStream = includeAudioStream;
        _videoCodecName = videoCodecName;
        _encodeOptions = encodeOptions;
        _log = log;
    }

    public string? IncompleteOutputError => _failedFrames > 0 ? $"Stage '{Name}' failed to encode {_failedFrames} frame(s)." : null;

    protected override async ValueTask ExecuteAsync(CancellationToken cancellationToken)
    {
        var audio = new ConcurrentQueue<AudioSample>();
        // Audio reading starts before the writer opens and runs alongside the frame loop, filling
        // the queue as samples arrive.
        var audioTask = _includeAudioStream ? ReadAudioAsync(audio, cancellationToken) : Task.CompletedTask;
        var writer = new FrameWriter();
        if (!writer.Open(_outputPath, _outWidth, _outHeight, _fps, PixelFormatCodec.ToString(_internalFormat), _videoBitrate,
                gopSize: _keyframeInterval, hasAudio: _includeAudioStream, _videoCodecName, _encodeOptions, onMessage: _log))
        {
            throw new InvalidOperationException($"Stage '{Name}' could not open the output '{_outputPath}'.");
        }

        // Created at the first padded frame with that frame's size and format, reused for later
        // ones, and disposed in the outer finally.
        Frame? packed = null;
        var firstFrame = true;
        try
        {
            await foreach (var frame in In<Frame>(0).ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                if (frame is null)
                    break;
                try
                {
                    // Audio ahead of the first frame (a live source joined between keyframes) is dropped, so
                    // the writer rebases both streams to the first frame's timestamp.
                    while (firstFrame && audio.TryPeek(out var early) && early.Timestamp < frame.Timestamp)
                        audio.TryDequeue(out _);
                    firstFrame = false;
                    // Queued audio stamped at or before this frame goes first, so both streams
                    // reach the writer interleaved by timestamp.
                    WriteAudio(writer, audio, frame.Timestamp);
                    // The writer takes tightly packed planes; aligned rows are repacked first.
                    var source = frame;
                    if (frame.StrideAlignment > 1)
                    {
                        packed ??= new Frame(frame.Width, frame.Height, frame.Format);
                        // Each row copies only the packed stride's bytes from the padded source;
                        // with source stride 2048 and packed stride 1920, row 2 reads from offset
                        // 4096 and writes at 3840.
                        for (var p = 0; p < frame.PlaneCount; p++)
                            for (var row = 0; row < frame.GetPlaneHeight(p); row++)
                                frame.GetPlaneSpan(p).Slice(row * frame.GetPlaneStride(p), packed.GetPlaneStride(p))
                                    .CopyTo(packed.GetPlaneSpan(p)[(row * packed.GetPlaneStride(p))..]);
                        source = packed;
                    }
                    // The timestamp is read from the incoming frame, whichever buffer is encoded.
                    if (writer.EncodeVideoFrame(source.BasePointer, frame.Timestamp) < 0)
                        _failedFrames++;
                }
                finally
                {
                    frame.Dispose();
                }
            }

            // After the last frame, waits for the audio reader to end, then an unbounded limit
            // flushes every remaining sample.
            await audioTask.ConfigureAwait(false);
            WriteAudio(writer, audio, double.PositiveInfinity);
        }
        finally
        {
            writer.Close();
            packed?.Dispose();
        }
    }

    private static void WriteAudio(FrameWriter writer, ConcurrentQueue<AudioSample> audio, double untilTimestamp)
    {
        // Only this method dequeues, so the sample taken is the one just peeked; the loop stops at
        // the first sample later than the limit.
        while (audio.TryPeek(out var sample) && sample.Timestamp <= untilTimestamp && audio.TryDequeue(out sample))
            writer.EncodeAudioSample(sample.Data, sample.Timestamp);
    }

    private async Task ReadAudioAsync(ConcurrentQueue<AudioSample> audio, CancellationToken cancellationToken)
    {
        await foreach (var sample in In<AudioSample>(1).ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (sample is null)
                return;
            audio.Enqueue(sample);
        }
    }
}
