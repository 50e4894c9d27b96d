using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Core.Utils.Logging;
using Core.Utils.Memory;
using Core.Utils.Media;

namespace Core.Pipeline.Stages.Produce;
using Core.Utils;
using Nornevia;

/// <summary>
/// Owns the native media reader and runs its synchronous read loop. Decoded video frames go out on
/// one or more channels and, when enabled, audio samples on another. Audio copies into managed
/// memory at once (audio callbacks are lightweight); decoded video frames are rented into the pool and
/// published through the no-failure pool protocol. The &lt;paramref name="extraVideoOutputs"/&gt; parameter
/// creates additional video output channels that carry the same dimensions, pixel format, and
/// timestamps as the base stage.
/// </summary>
public sealed class DecodeStage : ProduceStage, IDisposable
{
    // Stopwatch ticks → milliseconds, factored out so the per-frame hot path is a multiply.
    private static readonly double TicksToMilliseconds = 1000.0 / Stopwatch.Frequency;

    // Hysteresis: drop only when the reader is more than 1% over the realtime budget.
    private const double RealtimeMarginRatio = 1.01;
    // EMA tracks sustained slowdown but ignores single-frame spikes (SwScale warmup,
    // first-touch page faults post-Seek, demux filling on macOS/ARM are typical culprits).
    private const double OverageEmaAlpha = 1.0 / 20;

    private readonly MediaTools.PreparedInput _input;
    private readonly MediaInfo _mediaInfo;
    private readonly int _videoOutputHeight;
    private readonly int _videoOutputWidth;
    private readonly PixelFormat _videoPixelFormat;
    private readonly double? _loopTimeLower;
    private readonly double? _loopTimeUpper;
    private readonly bool _disableAudio;
    private readonly PreallocatedSlotPool<PooledFrame> _videoFramePool;
    private readonly bool _allowFrameDrop;
    private readonly double _realtimeFrameBudgetMs;
    private bool _inputResourcesDisposed;
    private long _lastFrameTicks;
    private double _smoothedOverageRatio;
    private double _dropPhase;
    private FrameReader? _reader;

    public DecodeStage(
        string name,
        MediaInfo mediaInfo,
        MediaTools.PreparedInput input,
        PixelFormat requestedPixelFormat,
        int frameBufferFrames,
        int videoWorkAheadCapacity,
        int frameStrideAlignment,
        int? videoOutputHeight = null,
        int? videoOutputWidth = null,
        Action<string>? log = null,
        double? loopTimeLower = null,
        double? loopTimeUpper = null,
        bool disableAudio = false,
        bool allowFrameDrop = false,
        ProduceSyncCoordinator? coordinator = null,
        int participantId = 0,
        int extraVideoOutputs = 0)
        : base(name, BuildOutputTypes(disableAudio, extraVideoOutputs), log, coordinator, participantId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameBufferFrames);
        ArgumentOutOfRangeException.ThrowIfNegative(videoWorkAheadCapacity);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameStrideAlignment);

        _input = input;
        _mediaInfo = mediaInfo;
        _videoPixelFormat = requestedPixelFormat;
        _loopTimeLower = loopTimeLower;
        _loopTimeUpper = loopTimeUpper;
        _disableAudio = disableAudio;
        _allowFrameDrop = allowFrameDrop;
        // A non-positive fps gives an infinite budget. The overage ratio then stays at -1, so
        // frame dropping never triggers.
        _realtimeFrameBudgetMs = _mediaInfo.Fps > 0.0 ? 1000.0 / _mediaInfo.Fps : double.PositiveInfinity;
        _videoOutputHeight = videoOutputHeight ?? _mediaInfo.Height;
        _videoOutputWidth = videoOutputWidth ?? _mediaInfo.Width;
        _videoFramePool = new PreallocatedSlotPool<PooledFrame>(
            frameBufferFrames,
            videoWorkAheadCapacity,
            () => new PooledFrame(_videoOutputWidth, _videoOutputHeight, _videoPixelFormat, frameStrideAlignment));
    }

    private static Type[] BuildOutputTypes(bool disableAudio, int extraVideoOutputs)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(extraVideoOutputs);

        // The channel order is fixed: video is output 0, then audio if enabled, then the extra
        // video outputs. Channel indexes depend on this order.
        List<Type> outputTypes = [typeof(Frame)];
        if (!disableAudio)
        {
            outputTypes.Add(typeof(AudioSample));
        }
        for (int i = 0; i < extraVideoOutputs; i++)
        {
            outputTypes.Add(typeof(Frame));
        }
        return [.. outputTypes];
    }

    /// <summary>
    /// Returns the media metadata reported by the underlying reader.
    /// </summary>
    public MediaInfo GetMediaInfo()
    {
        return _mediaInfo;
    }

    /// <summary>
    /// Returns the reserved video frame pool used by native callbacks.
    /// </summary>
    public PreallocatedSlotPool<PooledFrame> GetFramePool()
    {
        return _videoFramePool;
    }

    /// <summary>
    /// Opens the reader, configures trim bounds, and runs
    /// the native read loop until EOS is signalled or the reader's exit request fires. All errors
    /// (in particular pool-closed races from cancellation) are swallowed by the base class.
    /// </summary>
    protected override ValueTask ExecuteProduceAsync(CancellationToken cancellationToken)
    {
        Exception? callbackError = null;
        PooledFrame? pendingVideoFrame = null;
        long decodedVideoFrameId = -1;

        // Both the callbacks and the error paths can finish the stream. The interlocked flag makes
        // sure end of stream is published only once, whichever path reaches it first.
        int eosPublished = 0;
        void CompleteOutputAfterLoopExit()
        {
            // EOS must be interleaved with the stream's frames on downstream channels, not
            // written from inside the callback - a blocking write there would hold the reader
            // lock and stall Seek/Pause/Play commands until the downstream drains.
            if (Interlocked.Exchange(ref eosPublished, 1) != 0) return;
            // Errors raised while publishing end of stream are only kept if no earlier callback
            // error was recorded, so the first cause is the one rethrown after the loop.
            try
            {
                // The audio primitive treats an end-of-stream sample as a channel close after writing
                // deferred video EOS. Do not close its physical audio channel directly.
                WriteVideoToAll(null, cancellationToken);
                if (!_disableAudio)
                {
                    CompleteAudioOutputAfterLoopExit();
                }
            }
            catch (Exception ex)
            {
                callbackError ??= ex;
            }
        }

        int audioEosPublished = 0;
        void CompleteAudioOutputAfterLoopExit()
        {
            // Live readers may finish before analysis catches up. Converting the primitive's
            // end-of-stream sample avoids closing the shared channel the video path still needs.
            if (Interlocked.Exchange(ref audioEosPublished, 1) != 0) return;
            WriteAudioToAll(null, cancellationToken);
        }

        // The native live callback gives an absolute source timestamp. Downstream configured
        // bounds are relative to the first processed live frame, so normalize here before
        // comparing against loopTime{Lower,Upper}.
        double? liveFirstTimestamp = null;
        bool liveVideoStarted = false;

        // Per-frame decode duration: stamped from the native acquire callback entry to the matching
        // video callback, and emitted as 'decode.frame' on the Decode lane. -1 = no pending frame.
        long pendingDecodeFrameId = -1;
        long pendingDecodeFrameStartTimestamp = 0;
        long nativeDecodeStartTimestamp = 0;

        // SwScale:* runs only the difference between the acquire callback's return and the
        // video callback receiving the populated buffer - the colour-conversion and write
        // step inside Decode:Avframe - nested under 'decode.frame'.
        Core.Utils.Logging.TraceScope pendingSwsScaleTrace = default;

        void CompleteDecodeFrameTrace()
        {
            long start = pendingDecodeFrameStartTimestamp;
            long id = pendingDecodeFrameId;
            pendingDecodeFrameStartTimestamp = 0;
            pendingDecodeFrameId = -1;
            // Once a span has been closed, the fields are reset, so a later call does nothing.
            // This lets the catch, finally and EOS paths all call it safely.
            if (start <= 0 || id < 0) return;
            TraceLane.AddCompleteEvent("decode.frame", id, start, Stopwatch.GetTimestamp());
        }

        try
        {
            FrameReader reader;
            try
            {
                reader = MediaTools.OpenReader(_input, msg => StageLog($"[reader] {msg}"));
                _reader = reader;
            }
            catch (Exception ex)
            {
                // If the open fails, end of stream is still published, so consumers see the stream
                // close instead of waiting forever.
                _reader = null;
                RequestStopProducing("Failed to open decode reader.");
                SignalReaderOpenFailed(ex);
                CompleteOutputAfterLoopExit();
                throw;
            }
            // After the open is signalled, the stage waits here before checking the reader or
            // seeking.
            SignalReaderOpenedAndWait(cancellationToken);
            if (!reader.IsOpen())
            {
                throw new InvalidOperationException($"Decode stage '{Name}' failed to open decode reader.");
            }

            // Track the start-time offset where any, since we make a quirk with av_seek_frame
            // where if there are external timestamps(e.g. SDI) as global offset to the decoder,
            // the seek position is add up with the global offset, which is not what we want.
            // In such situation, we should subtract the offset from the requested seek position and do it manually.
            double fileTimeOffset = 0;
            // Bounds are applied to the reader only for files. Live sources have no seekable
            // position, so their bounds are checked per frame in the acquire callback.
            if (_loopTimeLower.HasValue && !_mediaInfo.IsLive)
            {
                double seekTimeTarget = fileTimeOffset + _loopTimeLower.Value;
                reader.SetLoopTimeLwr(seekTimeTarget);
                if (!reader.Seek(seekTimeTarget))
                {
                    // The demuxer could not land on the exact target (e.g. a container without a
                    // usable index). The reader then starts from the earliest available position and
                    // the lower bound is enforced below by skipping frames whose timestamp is under it.
                    StageLog($"reader seek to requested start time {_loopTimeLower.Value:0.###}s " +
                             $"(reader timestamp {seekTimeTarget:0.###}s) failed; falling back to frame skipping.");
                }
            }
            if (_loopTimeUpper.HasValue && !_mediaInfo.IsLive)
            {
                reader.SetLoopTimeUpr(fileTimeOffset + _loopTimeUpper.Value);
            }

            // StartLoop blocks for the lifetime of the source. EOS is enqueued only after it returns.
            reader.StartLoop(
                _videoOutputHeight,
                _videoOutputWidth,
                PixelFormatCodec.ToString(_videoPixelFormat),
                onBeforeIter: () =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        RequestStopProducing("Cancellation requested.");
                    }
                    nativeDecodeStartTimestamp = TraceLane.IsEnabled ? Stopwatch.GetTimestamp() : 0;
                },
                acquireOutputBuffer: (out IntPtr buffer,
                                      IntPtr linesizePtr,
                                      double timestamp) =>
                {
                    long acquireCallbackExit = TraceLane.IsEnabled ? Stopwatch.GetTimestamp() : 0;
                    // The buffer and linesizes are cleared before any early return. A skipped or
                    // failed frame therefore hands the native side a null buffer, never a stale
                    // one.
                    buffer = IntPtr.Zero;
                    ClearLinesizes(linesizePtr);
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Only one rented slot may be outstanding at a time. A second acquire
                        // before the video callback has published the first slot is treated as an
                        // error.
                        if (pendingVideoFrame is not null)
                        {
                            throw new InvalidOperationException($"Decode stage '{Name}' acquire callback re-entered before previous video slot was published.");
                        }
                        // In live mode the bounds are relative to the first accepted frame's
                        // timestamp. Each acquire-output-buffer callback fires for one decoded
                        // frame, so checking here means the loop exits after at most one extra
                        // frame past the upper bound.
                        if (_mediaInfo.IsLive)
                        {
                            // The first accepted frame becomes t=0; any stable positive source timestamp works.
                            liveFirstTimestamp ??= timestamp;
                            // In live mode, timestamps become relative to the first frame seen.
                            // That first frame becomes t=0, even if it falls below the lower
                            // bound.
                            double relativeTimestamp = timestamp - liveFirstTimestamp.Value;
                            if (_loopTimeLower.HasValue && relativeTimestamp < _loopTimeLower.Value)
                            {
                                nativeDecodeStartTimestamp = 0;
                                return;
                            }
                            if (_loopTimeUpper.HasValue && relativeTimestamp >= _loopTimeUpper.Value)
                            {
                                StageLog($"end bound reached at {relativeTimestamp:0.###}s since the first frame.");
                                RequestStopProducing("End bound reached.");
                                nativeDecodeStartTimestamp = 0;
                                CompleteOutputAfterLoopExit();
                                reader.ExitLoop();
                                return;
                            }
                            // Set when the first in-bound live frame reaches the real video callback.
                            // Interleaved audio callbacks must not admit a block ahead of that frame.
                            liveVideoStarted = true;
                        }
                        // The decoded frame id grows for every in-bound acquire, including frames
                        // dropped below. Ids passed to DecideVideoAction therefore count decoded
                        // frames, not emitted ones.
                        unchecked { decodedVideoFrameId++; }

                        if (_allowFrameDrop && _videoFramePool.IsInitialized)
                        {
                            // Budget = 1/fps reader-side cap. Sustained overage → probe-drop
                            // so a transient decode blip doesn't kill a still-realtime file.
                            long now = Stopwatch.GetTimestamp();
                            // The first timed frame only records the clock, because an interval
                            // needs two samples.
                            if (_lastFrameTicks != 0)
                            {
                                double dtMs = (now - _lastFrameTicks) * TicksToMilliseconds;
                                // This is how far the frame interval exceeds the budget. At 25 fps
                                // the budget is 40 ms, so a 50 ms interval gives an overage of
                                // 0.25.
                                double overageRatio = dtMs / _realtimeFrameBudgetMs - 1.0;
                                _smoothedOverageRatio = OverageEmaAlpha * overageRatio + (1.0 - OverageEmaAlpha) * _smoothedOverageRatio;
                                if (_smoothedOverageRatio > RealtimeMarginRatio - 1.0)
                                {
                                    // The phase builds up a fractional drop count. A steady
                                    // smoothed overage of 0.25 triggers one drop about every 4
                                    // frames, so the drop rate follows the slowdown.
                                    _dropPhase += _smoothedOverageRatio;
                                    if (_dropPhase >= 1.0)
                                    {
                                        RequestDropNext();
                                        _dropPhase -= 1.0;
                                    }
                                }
                                else
                                {
                                    // When the reader is back within the margin, the phase resets,
                                    // so leftover credit cannot cause a late drop.
                                    _dropPhase = 0.0;
                                }
                            }
                            _lastFrameTicks = now;
                        }

                        long decideTraceStart = TraceLane.IsEnabled ? Stopwatch.GetTimestamp() : 0;
                        FrameDecision decision = DecideVideoAction(decodedVideoFrameId, timestamp, cancellationToken);
                        if (decideTraceStart > 0) TraceLane.AddCompleteEvent("decode.decide", decision.FrameId, decideTraceStart, Stopwatch.GetTimestamp());

                        if (decision.Action == FrameAction.Stop)
                        {
                            // A Stop decision publishes end of stream in the normal way and leaves
                            // the native loop after this frame.
                            nativeDecodeStartTimestamp = 0;
                            CompleteOutputAfterLoopExit();
                            reader.ExitLoop();
                            return;
                        }

                        if (decision.Action == FrameAction.Drop)
                        {
                            // Emit a completed Decode:Frame activity for the dropped frame, tagged
                            // with the drop reason so a gap in the trace is an explained drop.
                            var droppedFrame = new Dictionary<string, object> { ["dropped"] = true, ["dropReason"] = decision.DropReason == FrameDropReason.Synchronization ? "synchronization" : "coordinated (slowdown)" };
                            if (nativeDecodeStartTimestamp > 0)
                            {
                                if (acquireCallbackExit > 0)
                                    TraceLane.AddCompleteEvent("decode.native-decode", nativeDecodeStartTimestamp, acquireCallbackExit, droppedFrame);
                            }
                            if (decision.DropReason == FrameDropReason.Synchronization)
                            {
                                StageLog($"timestamp synchronization dropped frame at {timestamp:0.###}s " +
                                         $"(pair delta {decision.TimestampDifferenceSeconds * 1000.0:0.##}ms; " +
                                         $"sync dropped left={decision.TimestampDropCountParticipant0}, " +
                                         $"right={decision.TimestampDropCountParticipant1}).");
                            }
                            if (nativeDecodeStartTimestamp > 0)
                            {
                                TraceLane.AddCompleteEvent("decode.frame", nativeDecodeStartTimestamp, Stopwatch.GetTimestamp(), droppedFrame);
                            }
                            nativeDecodeStartTimestamp = 0;
                            return;
                        }

                        // decode.native-decode covers the native decode+SWS work since the acquire
                        // callback fired; the paired decode.frame span stays open until the video
                        // callback finishes (or a rent exception unwinds it in the catch below).
                        if (nativeDecodeStartTimestamp > 0 && acquireCallbackExit > 0)
                        {
                            TraceLane.AddCompleteEvent("decode.native-decode", decision.FrameId, nativeDecodeStartTimestamp, acquireCallbackExit);
                        }
                        // The decode.frame span now stays open until the video callback or an
                        // error path closes it.
                        pendingDecodeFrameId = decision.FrameId;
                        pendingDecodeFrameStartTimestamp = nativeDecodeStartTimestamp;
                        nativeDecodeStartTimestamp = 0;

                        // Stamp the rented slot with the analysis-- visible frame id while this
                        // thread still owns the slot. Stamping later on the downstream VideoStage
                        // can target a frame the sink has already disposed.
                        PooledFrame pooledFrame;
                        using (BeginFrameTrace("decode.rent", decision.FrameId))
                        {
                            pooledFrame = _videoFramePool.Rent(cancellationToken);
                        }
                        // The frame id is stamped here, while this thread still owns the slot.
                        pooledFrame.FrameId = decision.FrameId;
                        pendingVideoFrame = pooledFrame;

                        buffer = pooledFrame.BasePointer;
                        WriteLinesizes(pooledFrame, linesizePtr);
                        pendingSwsScaleTrace = BeginFrameTrace("decode.sws-scale", decision.FrameId);
                    }
                    catch (Exception ex)
                    {
                        // On any failure, a null buffer and zeroed linesizes are returned, so the
                        // native side never writes into a slot that is being abandoned.
                        buffer = IntPtr.Zero;
                        ClearLinesizes(linesizePtr);
                        RequestStopProducing("Failed to acquire output buffer.");
                        callbackError = ex;
                        pendingSwsScaleTrace.Dispose();
                        pendingSwsScaleTrace = default;
                        CompleteDecodeFrameTrace();
                        nativeDecodeStartTimestamp = 0;
                        CompleteOutputAfterLoopExit();
                        reader.ExitLoop();
                    }
                },
                onVideoData: (IntPtr data,
                           UIntPtr size,
                           double timestamp) =>
                {
                    try
                    {
                        pendingSwsScaleTrace.Dispose();
                        pendingSwsScaleTrace = default;
                        cancellationToken.ThrowIfCancellationRequested();
                        if (data == IntPtr.Zero)
                        {
                            // A submitted FrameReader method is delivering EOS for its bounded run.
                            // This stage closes only when the consumed run group exits, preserving reuse.
                            SignalProduceEos();
                            CompleteDecodeFrameTrace();
                            CompleteOutputAfterLoopExit();
                            return;
                        }

                        // Video data with no rented slot is treated as an error and stops the
                        // stage rather than being written anywhere.
                        PooledFrame engagedFrame = pendingVideoFrame
                            ?? throw new InvalidOperationException($"Decode stage '{Name}' received video data without a rented pooled slot.");
                        pendingVideoFrame = null;
                        // The timestamp is set before Publish, so consumers never see a frame
                        // without one.
                        engagedFrame.Timestamp = timestamp;
                        CompleteDecodeFrameTrace();
                        _videoFramePool.Publish(engagedFrame);

                        WriteVideoToAll(engagedFrame, cancellationToken);
                        // Frame ownership transferred to the consumer via the channel.
                    }
                    catch (Exception ex)
                    {
                        RequestStopProducing("Video callback failed.");
                        callbackError = ex;
                        CompleteDecodeFrameTrace();
                        CompleteOutputAfterLoopExit();
                        reader.ExitLoop();
                    }
                    finally
                    {
                        // Real video callbacks close the SWScale measurement here. The native EOS
                        // sentinel (data == IntPtr.Zero) can bypass an arbitrary callback route, so
                        // close it deterministically in finally. Dispose is idempotent for both routes.
                        pendingSwsScaleTrace.Dispose();
                        pendingSwsScaleTrace = default;
                        CompleteDecodeFrameTrace();
                        nativeDecodeStartTimestamp = 0;
                    }
                },
                onAudioData: _disableAudio ? new FrameReader.OnDataCallback((_, _, _) => { }) : ((IntPtr data,
                            UIntPtr size,
                            double timestamp) =>
                {
                    try
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (data == IntPtr.Zero)
                        {
                            // End of stream - only signal completion on the audio channel; the video
                            // channel gets this same signal from the pooled buffer callback above.
                            CompleteAudioOutputAfterLoopExit();
                            return;
                        }
                        // Live streams deliver audio with absolute timestamps before any in-bound
                        // video. Drop that prefix rather than publishing audio ahead of decode.
                        if (_mediaInfo.IsLive && _loopTimeLower.HasValue && !liveVideoStarted)
                        {
                            return;
                        }
                        // Copy now, before returning: the native buffer is only valid for the
                        // duration of this callback. The copied buffer flows downstream.
                        byte[] sampleBuffer = CopyManagedBuffer(data, size);
                        WriteAudioToAll(new AudioSample(sampleBuffer, timestamp), cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        RequestStopProducing("Audio callback failed.");
                        callbackError = ex;
                        CompleteOutputAfterLoopExit();
                        reader.ExitLoop();
                    }
                }));

            cancellationToken.ThrowIfCancellationRequested();
            if (callbackError is not null)
            {
                throw callbackError;
            }
        }
        finally
        {
            // A slot rented but never published, for example after an exception between acquire
            // and the video callback, is returned to the pool here. Errors while clearing it are
            // ignored so the cleanup below still runs.
            if (pendingVideoFrame is not null)
            {
                try
                {
                    _videoFramePool.Clear(pendingVideoFrame);
                }
                catch
                {
                }
            }

            // A callback failure or cancellation can unwind before the video_cb EOS sentinel;
            // close any still-open SwScale sample so no half-finished span escapes the trace.
            pendingSwsScaleTrace.Dispose();
            pendingSwsScaleTrace = default;
            CompleteDecodeFrameTrace();

            // The pool stops accepting new work only after the loop has fully exited and any
            // pending slot has been cleared.
            _videoFramePool.CompleteAdding();
            DisposeInputResources();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Releases the pre-allocated frame buffer pool and its frames.
    /// </summary>
    public void Dispose()
    {
        DisposeInputResources();
        _videoFramePool.Dispose();
        GC.SuppressFinalize(this);
    }

    // --- Helpers ----------------------------------------------------------------

    private static byte[] CopyManagedBuffer(IntPtr data, UIntPtr size)
    {
        // checked turns a native size above int.MaxValue into an OverflowException instead of a
        // negative length. A size of zero gives an empty array with no copy.
        int length = checked((int)size.ToUInt64());
        byte[] buffer = new byte[length];
        if (length > 0)
        {
            System.Runtime.InteropServices.Marshal.Copy(data, buffer, 0, length);
        }
        return buffer;
    }

    [SuppressMessage("Security", "CA1416:Validate platform compatibility", Justification = "Linesize callback pointers are platform native int pointers from libav.")]
    private static unsafe bool ClearLinesizes(IntPtr linesizePtr)
    {
        // Four ints are written, so the native linesize array is assumed to have at least 4
        // entries. A null pointer is skipped.
        if (linesizePtr == IntPtr.Zero) return false;
        int* dst = (int*)linesizePtr.ToPointer();
        *dst = 0;
        dst[1] = 0;
        dst[2] = 0;
        dst[3] = 0;
        return true;
    }

    [SuppressMessage("Security", "CA1416:Validate platform compatibility", Justification = "Linesize callback pointers are platform native int pointers consumed by libav.")]
    private static unsafe void WriteLinesizes(Frame frame, IntPtr linesizePtr)
    {
        if (!ClearLinesizes(linesizePtr)) return;
        int* dst = (int*)linesizePtr.ToPointer();
        // At most 4 plane strides are written, matching the four entries cleared above. Any planes
        // beyond that are not reported.
        int planeCount = Math.Min(frame.PlaneCount, 4);
        for (int i = 0; i < planeCount; i++)
        {
            dst[i] = frame.GetPlaneStride(i);
        }
    }

    private void DisposeInputResources()
    {
        // Both ExecuteProduceAsync's finally block and Dispose call this method, so the flag makes
        // the second call do nothing.
        if (_inputResourcesDisposed)
        {
            return;
        }

        _inputResourcesDisposed = true;

        FrameReader? reader = _reader;
        _reader = null;
        if (reader is not null && reader.IsOpen())
        {
            reader.Close();
        }
    }
}
