/*
 * Renders one output frame per track entry by taking the head frame of every source video pool,
 * pairing them with the color-match tables for the same frame id when present, and passing them to
 * a subclass Transform before writing the result downstream. ExecuteAsync reads track parameters
 * one at a time. It first primes the window: it waits until every pool has a ready head and a
 * track entry with that head's frame id arrives. After that, each track consumes one frame per
 * pool. Frame ids from the pools, the track and the color tables must agree, or an
 * InvalidOperationException is thrown. When the track input ends, frames still buffered are
 * rendered with the last parameters and a null is written to mark the end of output.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Core.Pipeline.Stages.ColorMatch;
using Core.Pipeline.Stages.Track;
using Core.Utils.Logging;
using Core.Utils.Media;
using Core.Utils.Memory;

namespace Core.Pipeline.Stages.Camera;

/// <summary>
/// Outputs a 2D window presented from a virtual pan/tilt/zoom camera view.
/// </summary>
public abstract class VirtualCameraStage : PipelineStage, IDisposable
{
    /// <summary>
    /// One pool per source channel; pool i supplies sourceFrames[i] for Transform, so the order of
    /// the pools passed to the constructor is the channel order.
    /// </summary>
    private readonly PreallocatedSlotPool<PooledFrame>[] _videoFramePools;
    private readonly int _strideAlignment;
    private readonly int _outputPoolCapacity;
    /// <summary>
    /// Created in ExecuteAsync, so it stays null until then; TransformAndWriteAsync relies on that
    /// with the null-forgiving operator, and Dispose skips it when it was never created.
    /// </summary>
    private PreallocatedSlotPool<PooledFrame>? _outputPool;
    /// <summary>
    /// Set once, when the first track entry matches the synchronized ready head, and never reset;
    /// after that every track entry consumes frames.
    /// </summary>
    private bool _windowPrimed;

    /// <summary>
    /// True if <see cref="ColorMatchTables"/> are read from input 1 and passed to the transform.
    /// </summary>
    private readonly bool _hasColorMatchInput;

    protected int OutputWidth { get; }

    protected int OutputHeight { get; }

    protected PixelFormat OutputFormat { get; }

    /// <summary>
    /// Input port 0 carries TrackParameters and, only with hasColorMatchInput, port 1 carries
    /// ColorMatchTables; output port 0 carries frames.
    /// </summary>
    protected VirtualCameraStage(string name, IReadOnlyList<PreallocatedSlotPool<PooledFrame>> videoFramePools,
        int outputWidth, int outputHeight, PixelFormat outputFormat, int strideAlignment, int outputPoolCapacity,
        Action<string>? log = null, bool hasColorMatchInput = false)
        : base(name, hasColorMatchInput ? [typeof(TrackParameters), typeof(ColorMatchTables)] : [typeof(TrackParameters)], [typeof(Frame)], log)
    {
        _videoFramePools = [.. videoFramePools];
        OutputWidth = outputWidth;
        OutputHeight = outputHeight;
        OutputFormat = outputFormat;
        _strideAlignment = strideAlignment;
        _outputPoolCapacity = outputPoolCapacity;
        _hasColorMatchInput = hasColorMatchInput;
    }

    /// <summary>
    /// Subclasses render into destination; all source frames share one frame id, and destination
    /// already holds the timestamp and frame id of source 0.
    /// </summary>
    protected abstract void Transform(
        IReadOnlyList<Frame> sourceFrames,
        TrackParameters parameters,
        Frame destination);

    /// <summary>
    /// The default ignores the tables and falls back to the three-argument overload; colorMatch is
    /// null when the stage has no color-match input.
    /// </summary>
    protected virtual void Transform(
        IReadOnlyList<Frame> sourceFrames,
        TrackParameters parameters,
        ColorMatchTables colorMatch,
        Frame destination)
    {
        Transform(sourceFrames, parameters, destination);
    }

    protected virtual void DisposeResources()
    {
    }

    public void Dispose()
    {
        // Subclass resources are released before the output pool.
        DisposeResources();
        _outputPool?.Dispose();
    }

    protected override async ValueTask ExecuteAsync(CancellationToken cancellationToken)
    {
        // Every slot is a frame of the configured output size, format and stride alignment, so
        // Transform can rely on a fixed destination layout.
        _outputPool = new PreallocatedSlotPool<PooledFrame>(
            _outputPoolCapacity,
            0,
            () => new PooledFrame(OutputWidth, OutputHeight, OutputFormat, _strideAlignment));

        var trackInput      = In<TrackParameters>(0);
        var colorMatchInput = _hasColorMatchInput ? In<ColorMatchTables>(1) : null;

        var output = Out<Frame>(0);

        // Remembered so that frames still buffered after the track input ends are rendered with
        // the last known parameters, also when the input is shorter than the window and no track
        // ever primed it.
        Track.TrackParameters? latestTrack = null;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null read means the track stage has finished.
            var track = await trackInput.ReadAsync(cancellationToken).ConfigureAwait(false);
            
            // Track stage finished. Drain remaining frames.
            if (track is null)
            {
                await DrainRemainingWindowAsync(latestTrack, colorMatchInput, output, cancellationToken).ConfigureAwait(false);
                await output.WriteAsync(null, cancellationToken).ConfigureAwait(false);
                return;
            }

            latestTrack = track;
            // Example: pool heads at frame 5; track 3 and track 4 are skipped, track 5 primes the
            // window, while track 6 arriving first would throw.
            if (!_windowPrimed)
            {
                // Skipped entries are still kept in latestTrack, so the drain can use them.
                if (!TryPeekReadyHeadSynchronized(out var readyHeadFrameId))
                {
                    // Wait a frame until every pool has at least one ready head frame.
                    continue;
                }

                if (track.FrameId < readyHeadFrameId)
                {
                    // Skip track pointers until windows have frames to consume
                    continue;
                }

                if (track.FrameId > readyHeadFrameId)
                {
                    throw new InvalidOperationException(
                        $"Stage '{Name}' init desync: trackFrameId={track.FrameId} overtook readyHeadFrameId={readyHeadFrameId}.");
                }

                _windowPrimed = true;
            }
          
            // Once primed, every track entry consumes exactly one frame from each pool.
            await ConsumeAndWriteAsync(track, colorMatchInput, output, cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask ConsumeAndWriteAsync(
        TrackParameters track,
        ChannelReader<ColorMatchTables>? colorMatchInput,
        ChannelWriter<Frame> output,
        CancellationToken cancellationToken)
    {
        // Color tables are read before waiting on the pools, so the color input is advanced to
        // this frame id first.
        var colorMatch = colorMatchInput is null
            ? null
            : await ReadColorMatchAsync(colorMatchInput, track.FrameId, cancellationToken).ConfigureAwait(false);

        var sourceFrames = new PooledFrame[_videoFramePools.Length];
        for (int i = 0; i < _videoFramePools.Length; i++)
        {
            // Pools are awaited one after another; a pool that completes without a frame yields
            // null, which the next check rejects.
            sourceFrames[i] = await ConsumeWindowHeadWaitingAsync(_videoFramePools[i], cancellationToken).ConfigureAwait(false);
        }

        // Another desync check for safety. Pools should be closed in sync.

        if (CountNullFrames(sourceFrames) != 0)
        {
            DisposeFrames(sourceFrames);
            throw new InvalidOperationException(
                $"Stage '{Name}' pool consume desync: expected all pools to produce a frame, got [{FormatFrameIds(sourceFrames)}].");
        }

        // Last frame check: read-only, frame ids have to already match across pools
        var canonicalFrameId = EnsureSynchronizedFramesOrThrow(sourceFrames);
        // A pool head that differs from the track's frame id means the track and the video have
        // drifted apart.
        if (canonicalFrameId != track.FrameId)
        {
            throw new InvalidOperationException(
                $"Stage '{Name}' got window-head/track mismatch: headFrameId={canonicalFrameId}, trackFrameId={track.FrameId}.");
        }

        try
        {
            await TransformAndWriteAsync(sourceFrames, track, colorMatch, canonicalFrameId, output, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Source frames are released whether the render and write succeed or fail.
            DisposeFrames(sourceFrames);
        }
    }

    /// <summary>
    /// Reads forward until the tables for frameId arrive. Example: expecting 7, tables 5 and 6 are
    /// passed over and 7 is returned; reading 8 first throws, as does the input ending.
    /// </summary>
    private async ValueTask<ColorMatchTables> ReadColorMatchAsync(
        ChannelReader<ColorMatchTables> colorMatchInput,
        long frameId,
        CancellationToken cancellationToken)
    {
        ColorMatchTables colorMatch;
        for (;;)
        {
            colorMatch = await colorMatchInput.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (colorMatch is null)
            {
                throw new InvalidOperationException(
                    $"Stage '{Name}' color match input ended before frame {frameId}.");
            }

            if (colorMatch.FrameId == frameId)
            {
                return colorMatch;
            }

            if (colorMatch.FrameId > frameId)
            {
                throw new InvalidOperationException(
                    $"Stage '{Name}' color match desync: got frame {colorMatch.FrameId}, expected {frameId}.");
            }
        }
    }

    private async ValueTask DrainRemainingWindowAsync(
        TrackParameters? latestTrack,
        ChannelReader<ColorMatchTables>? colorMatchInput,
        ChannelWriter<Frame> output,
        CancellationToken cancellationToken)
    {
        // If no track ever arrived there are no parameters to render with, so buffered frames are
        // only released.
        if (latestTrack is null)
        {
            DrainAllPoolsReleaseOnly();
            return;
        }

        // Uses the non-waiting ConsumeWindowHead, so the drain only handles frames already
        // buffered; it ends when every pool is empty.
        var drained = 0;
        while (true)
        {
            var sourceFrames = new PooledFrame[_videoFramePools.Length];
            try
            {
                for (int i = 0; i < _videoFramePools.Length; i++)
                {
                    sourceFrames[i] = _videoFramePools[i].ConsumeWindowHead();
                }

                var nullCount = CountNullFrames(sourceFrames);
                if (nullCount == sourceFrames.Length)
                {
                    break;
                }

                // Some pools are empty and others are not, so no full set can be rendered and the
                // rest are released without output.
                if (nullCount != 0)
                {
                    DrainAllPoolsReleaseOnly();
                    break;
                }

                // The color tables are looked up by the pools' own frame id, since there is no
                // track entry for these frames.
                var canonicalFrameId = EnsureSynchronizedFramesOrThrow(sourceFrames);

                var colorMatch = colorMatchInput is null
                    ? null
                    : await ReadColorMatchAsync(colorMatchInput, canonicalFrameId, cancellationToken).ConfigureAwait(false);

                await TransformAndWriteAsync(sourceFrames, latestTrack, colorMatch, canonicalFrameId, output, cancellationToken)
                    .ConfigureAwait(false);
                drained++;
            }
            finally
            {
                DisposeFrames(sourceFrames);
            }
        }
    }

    private async ValueTask TransformAndWriteAsync(
        PooledFrame[] sourceFrames,
        TrackParameters track,
        ColorMatchTables? colorMatch,
        long canonicalFrameId,
        ChannelWriter<Frame> output,
        CancellationToken cancellationToken)
    {
        PooledFrame outputFrame;
        using (BeginFrameTrace("camera.rent", canonicalFrameId))
        {
            // Rent takes the cancellation token, so waiting for a free output slot can be
            // cancelled.
            outputFrame = _outputPool!.Rent(cancellationToken);
        }

        // If writes fail downstream, a separate reference (+1) kicks in to handle releasing this frame when not sent.
        outputFrame.Retain();

        try
        {
            // Source 0 stands for all sources here, because their frame ids were checked to match.
            outputFrame.Timestamp = sourceFrames[0].Timestamp;
            outputFrame.FrameId = sourceFrames[0].FrameId;
            using (BeginFrameTrace("camera.frame", canonicalFrameId))
            {
                Transform(sourceFrames, track, colorMatch, outputFrame);
            }
        }
        catch
        {
            // On a failed transform the frame is released here and never reaches
            // WriteTransformedAsync.
            outputFrame.Dispose();
            throw;
        }

        await WriteTransformedAsync(outputFrame, output, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// If the write fails or is cancelled, the frame never reached the channel, so it is disposed
    /// here before the exception is rethrown.
    /// </summary>
    private static async ValueTask WriteTransformedAsync(
        Frame transformed,
        ChannelWriter<Frame> output,
        CancellationToken cancellationToken)
    {
        try
        {
            await output.WriteAsync(transformed, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            transformed.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Polls a pool's window head until it is present or the pool reports it is completed.
    /// A small delay between attempts avoids a busy-wait.
    /// </summary>
    private static async ValueTask<PooledFrame?> ConsumeWindowHeadWaitingAsync(
        PreallocatedSlotPool<PooledFrame> pool,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            // Returns null only when the pool is completed and has no head frame; otherwise it
            // polls every 2 ms.
            var frame = pool.ConsumeWindowHead();
            if (frame is not null || pool.IsCompleted)
            {
                return frame;
            }

            await Task.Delay(2, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Non-blocking readiness test. The window primes only once every pool has at least one
    /// ready head frame.
    /// </summary>
    private bool TryPeekReadyHeadSynchronized(out long readyHeadFrameId)
    {
        // Stays -1 whenever false is returned.
        readyHeadFrameId = -1L;

        var heads = new PooledFrame[_videoFramePools.Length];
        for (int i = 0; i < _videoFramePools.Length; i++)
        {
            // Peeks only, so on a false result no pool has been changed and the check can run
            // again on the next track entry.
            if (!_videoFramePools[i].TryPeekReadyHead(out var head) || head is null)
            {
                return false;
            }

            heads[i] = head;
        }

        // The first pool's head id is taken as the candidate, then checked against every other
        // pool.
        readyHeadFrameId = heads[0].FrameId;

        // Desync check: head frame ids must be in sync on all channels. Fault if they're not.
        EnsureSynchronizedFramesOrThrow(heads);

        return true;
    }

    /// <summary>
    /// Expects a non-empty list with no null entries; it returns the first frame's id, or throws
    /// and lists all ids.
    /// </summary>
    private long EnsureSynchronizedFramesOrThrow(IReadOnlyList<PooledFrame> frames)
    {
        var firstFrameId = frames[0].FrameId;
        for (var i = 1; i < frames.Count; i++)
        {
            if (frames[i].FrameId != firstFrameId)
            {
                throw new InvalidOperationException(
                    $"Stage '{Name}' frame-id mismatch: [{FormatFrameIds(frames)}].");
            }
        }

        return firstFrameId;
    }

    private static int CountNullFrames(IReadOnlyList<PooledFrame> frames)
    {
        var n = 0;
        for (var i = 0; i < frames.Count; i++)
        {
            if (frames[i] is null)
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Releases every buffered frame without rendering; used when there are no parameters or when
    /// the pools ended out of step.
    /// </summary>
    private void DrainAllPoolsReleaseOnly()
    {
        for (var poolIdx = 0; poolIdx < _videoFramePools.Length; poolIdx++)
        {
            while (_videoFramePools[poolIdx].ConsumeWindowHead() is { } frame)
            {
                frame.Dispose();
            }
        }
    }

    /// <summary>
    /// Skips null entries, so arrays from pools that yielded nothing can be passed as they are.
    /// </summary>
    private static void DisposeFrames(IReadOnlyList<PooledFrame> frames)
    {
        for (var i = 0; i < frames.Count; i++)
        {
            frames[i]?.Dispose();
        }
    }

    private static string FormatFrameIds(IReadOnlyList<PooledFrame> frames)
    {
        var parts = new string[frames.Count];
        for (var i = 0; i < frames.Count; i++)
        {
            // Example: two channels where only the first produced frame 12 give "ch0=12,
            // ch1=null".
            parts[i] = frames[i] is { } f ? $"ch{i}={f.FrameId}" : $"ch{i}=null";
        }

        return string.Join(", ", parts);
    }
}
