/*
 * Consumes track parameters and, for each one, takes the head frame from every video frame pool.
 * It checks that all of them carry the track's frame id, then disposes them. Before the first
 * consumption, tracks are skipped until one matches the frame id at the ready head of all pools,
 * which lines the two streams up. End of input releases whatever frames remain at the pool heads.
 */
using System.Threading.Channels;
using Core.Pipeline.Stages.Track;
using Core.Utils.Memory;

namespace Core.Pipeline.Stages.Consume;

public sealed class TrackSinkStage : ConsumeStage
{
    private readonly PreallocatedSlotPool<PooledFrame>[] _videoFramePools;
    /// <summary>
    /// Set once the first track matching the pools' ready head is found; after that, tracks are no
    /// longer compared with the ready head.
    /// </summary>
    private bool _windowPrimed;

    public TrackSinkStage(
        string name,
        IReadOnlyList<PreallocatedSlotPool<PooledFrame>> videoFramePools,
        Action<string> log = null)
        : base(
            name,
            [typeof(TrackParameters)],
            log)
    {
        ArgumentNullException.ThrowIfNull(videoFramePools);
        if (videoFramePools.Count <= 0)
            throw new ArgumentOutOfRangeException(nameof(videoFramePools), "At least one video frame pool is required.");

        // Copies the list; the loop then replaces each entry with itself or throws on a null.
        _videoFramePools = videoFramePools.ToArray();
        for (var i = 0; i < videoFramePools.Count; i++)
        {
            _videoFramePools[i] = videoFramePools[i]
                ?? throw new ArgumentException($"Video frame pool at index {i} must not be null.", nameof(videoFramePools));
        }
    }

    protected override async ValueTask ExecuteAsync(CancellationToken cancellationToken)
    {
        var input = In<TrackParameters>();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            TrackParameters track = await input.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (track == null)
            {
                DrainAllPoolsReleaseOnly();
                return;
            }

            if (!_windowPrimed)
            {
                // With any pool empty the track is dropped, not held, so tracks that arrive before
                // any frames are discarded.
                if (!TryPeekReadyHeadSynchronized(out var head))
                    continue;

                // Example: with pools ready at id 10, tracks 8 and 9 are skipped and 10 primes the
                // window, while a first track of 11 throws.
                if (track.FrameId < head)
                    continue;

                if (track.FrameId > head)
                {
                    throw new InvalidOperationException(
                        $"Stage '{Name}' init desync: trackFrameId={track.FrameId} overtook readyHeadFrameId={head}.");
                }

                _windowPrimed = true;
            }

            await ConsumeAndReleaseAsync(track, cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask ConsumeAndReleaseAsync(TrackParameters track, CancellationToken cancellationToken)
    {
        var sourceFrames = new PooledFrame[_videoFramePools.Length];
        try
        {
            for (var i = 0; i < _videoFramePools.Length; i++)
                sourceFrames[i] = await ConsumeWindowHeadWaitingAsync(_videoFramePools[i], cancellationToken).ConfigureAwait(false);

            // A null means a pool completed with no frame left for this track.
            if (CountNullFrames(sourceFrames) != 0)
            {
                throw new InvalidOperationException(
                    $"Stage '{Name}' pool consume desync: expected all pools to produce a frame, got [{FormatFrameIds(sourceFrames)}].");
            }

            var frameId = EnsureSynchronizedFramesOrThrow(sourceFrames);
            if (frameId != track.FrameId)
            {
                throw new InvalidOperationException(
                    $"Stage '{Name}' got window-head/track mismatch: headFrameId={frameId}, trackFrameId={track.FrameId}.");
            }
        }
        finally
        {
            // Frames are disposed even when a check throws.
            DisposeFrames(sourceFrames);
        }
    }

    private static async ValueTask<PooledFrame> ConsumeWindowHeadWaitingAsync(
        PreallocatedSlotPool<PooledFrame> pool,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            var frame = pool.ConsumeWindowHead();
            // Returns null only once the pool has completed and no frame is left; otherwise it
            // polls every 2 ms.
            if (frame != null || pool.IsCompleted)
                return frame;

            await Task.Delay(2, cancellationToken).ConfigureAwait(false);
        }
    }

    private bool TryPeekReadyHeadSynchronized(out long readyHeadFrameId)
    {
        readyHeadFrameId = -1;
        var heads = new PooledFrame[_videoFramePools.Length];

        for (var i = 0; i < _videoFramePools.Length; i++)
        {
            if (!_videoFramePools[i].TryPeekReadyHead(out var frame) || frame == null)
                return false;

            heads[i] = frame;
        }

        // Only the first pool's id is reported; the check below throws if any other pool differs.
        readyHeadFrameId = heads[0].FrameId;
        EnsureSynchronizedFramesOrThrow(heads);
        return true;
    }

    private long EnsureSynchronizedFramesOrThrow(IReadOnlyList<PooledFrame> frames)
    {
        var frameId = frames[0].FrameId;
        for (var i = 1; i < frames.Count; i++)
        {
            if (frames[i].FrameId != frameId)
                throw new InvalidOperationException($"Stage '{Name}' frame-id mismatch: [{FormatFrameIds(frames)}].");
        }

        return frameId;
    }

    private void DrainAllPoolsReleaseOnly()
    {
        for (var i = 0; i < _videoFramePools.Length; i++)
        {
            while (true)
            {
                // Stops at the first null head of each pool.
                var frame = _videoFramePools[i].ConsumeWindowHead();
                if (frame == null)
                    break;

                frame.Dispose();
            }
        }
    }

    private static int CountNullFrames(IReadOnlyList<PooledFrame> frames)
    {
        var count = 0;
        for (var i = 0; i < frames.Count; i++)
        {
            if (frames[i] == null)
                count++;
        }

        return count;
    }

    private static void DisposeFrames(IReadOnlyList<PooledFrame> frames)
    {
        for (var i = 0; i < frames.Count; i++)
            frames[i]?.Dispose();
    }

    private static string FormatFrameIds(IReadOnlyList<PooledFrame> frames)
    {
        var parts = new string[frames.Count];
        for (var i = 0; i < frames.Count; i++)
            parts[i] = frames[i] == null ? $"ch{i}=null" : $"ch{i}={frames[i].FrameId}";

        return string.Join(", ", parts);
    }
}
