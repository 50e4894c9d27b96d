/*
 * Plays a media source by pulling decoded video frames and audio from a FrameReader on the thread
 * that calls StartLoop. It paces frames to wall-clock time, hands them to OnNewFrame subscribers,
 * and can also feed a MediaEncoder and a WavePlay sink. Open resolves the source, opens the reader
 * and records the resolution and whether the source is live; StartLoop then runs until the
 * reader's loop returns. Other threads steer a running loop only through QueueMessages, whose
 * messages OnBeforeLoopIter drains between reader iterations, and Lock keeps the queueing check
 * consistent with the loop's start and final drain. Static helpers turn HTTP links into playable
 * paths through ResolveNextcloudShare or a cached yt-dlp subprocess.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Nornevia;

/// <summary>
/// Base of every loop command; the loop, or QueueMessages when no loop is active, reports the
/// outcome through OnProcessed or OnRejected, and the rejection carries a reason text.
/// </summary>
public abstract class VideoPlayerMessage
{
    public DateTime Timestamp { get; } = DateTime.UtcNow;
    public Action? OnProcessed { get; set; }
    public Action<string>? OnRejected { get; set; }
}
/// <summary>
/// Time is in seconds and negative values become 0; Accurate passes the target to SetLoopTimeLwr,
/// while false passes 0.0 there instead.
/// </summary>
public class VideoPlayerMessage_Seek : VideoPlayerMessage
{
    public double Time { get; set; }
    public bool Accurate { get; set; } = true;
}
/// <summary>
/// Time is passed unchanged to the reader's SetLoopTimeUpr.
/// </summary>
public class VideoPlayerMessage_SetEndTime : VideoPlayerMessage
{
    public double Time { get; set; }
}

#pragma warning disable CA1416

public class VideoPlayer
{
    /// <summary>
    /// Receives a pointer to one of eight pooled BGRA buffers of Height*Width*4 bytes plus the
    /// frame timestamp; the slot is reused eight frames later and freed when the loop exits, so
    /// subscribers must copy the pixels to keep them.
    /// </summary>
    public Action<(IntPtr, double)>? OnNewFrame;
    public Action? OnLoopStateChanged;
    public event Action? OnNetworkSeekFailed;
    /// <summary>
    /// When true and OpenSource is an http(s) URL, a failed seek ends the loop and raises
    /// OnNetworkSeekFailed instead of continuing playback.
    /// </summary>
    public bool EndLoopOnFailedNetworkSeek { get; set; }
    public string? OpenSource { get; private set; }

    /// <summary>
    /// Filled by QueueMessages under Lock and emptied by the loop thread, both in OnBeforeLoopIter
    /// and in the final drain after the reader stops.
    /// </summary>
    private readonly ConcurrentQueue<VideoPlayerMessage> MessageQueue = new ConcurrentQueue<VideoPlayerMessage>();

    /// <summary>
    /// Replaced by Open's log argument when one is given, and reset to a plain console writer at
    /// the end of Close.
    /// </summary>
    private Action<string> Log = (msg) =>
    {
        Console.WriteLine("* [nornevia] " + msg);
    };

    /// <summary>
    /// Backing value for VideoSpeed; the SetSpeed message writes it directly, clamped to 0.1..32.
    /// </summary>
    double VideoSpeed_private = 1.0;

    MediaEncoder? Encoder;

    /// <summary>
    /// Filled as (Height, Width) from GetResolution in Open; every frame buffer and the size check
    /// in OnDataBitmap use Height*Width*4 bytes.
    /// </summary>
    int Height;
    int Width;
    FrameReader? Reader;

    WavePlay? Waveplay;

    /// <summary>
    /// The resolver runs first, and its path is stored in OpenSource before the read-ahead prefix
    /// is added, so IsHttpUrl later sees the plain URL. Returns false when the reader fails to
    /// open. Of hw, only the fps is used, as a fallback for the encoder.
    /// </summary>
    public async Task<bool> Open(string source, Dictionary<string, string>? options = null, string? format = null, (int bitrate, int fps)? hw = null, Action<string>? log = null, Func<string, Task<(string path, string info)>>? resolveLink = null)
    {
        if (log != null)
        {
            Log = log;
        }
        var (resolved, resolveInfo) = resolveLink == null
            ? (source, "resolveLink was null")
            : await resolveLink(source);
        Log($"Nornevia.VideoPlayer.resolveLink = {resolveInfo}");
        OpenSource = resolved;
        Reader = new FrameReader();
        if (!Reader.Open(
            AddAsyncReadAhead(OpenSource),
            options ?? [],
            format,
            Log))
            return false;
        RequestedFps = hw?.fps ?? 0;
        (Height, Width) = Reader.GetResolution();
        // Live sources report 0 for start time and duration, and the loop rejects seek, pause and
        // speed changes for them.
        Live = Reader.IsSourceStreamPrefix() || Reader.IsSourceCaptureDevice() || Reader.IsSdpSource();
        // Without audio, Waveplay stays null and every audio call on it becomes a no-op.
        if (Reader.HasAudio()) Waveplay = new WavePlay();
        return true;
    }
    /// <summary>
    /// The encoder is fed from the loop's data callbacks and disposed when the loop ends; it is
    /// sized to OutputResolution and encodes audio only when the source has audio and
    /// encodeAudioIfPresent is set.
    /// </summary>
    public bool AttachMediaEncoder(string dst, string venc, int vbitrate, bool encodeAudioIfPresent = true, Dictionary<string, string>? options = null)
    {
        if (!IsOpen) { return false; }

        // Fallback order: a source fps of 0 with a requested 30 gives 30; if both are 0, 25 is
        // used.
        var sourceFps = SourceFps > 0 ? SourceFps : (RequestedFps > 0 ? RequestedFps : 25);
        if (sourceFps != SourceFps)
        {
            Log($"Source frame rate unknown, encoding with {(RequestedFps > 0 ? "requested " : "")}{sourceFps} fps");
        }
        Encoder = new MediaEncoder(dst, "bgra", OutputResolution.Item1, OutputResolution.Item2, sourceFps, vbitrate, HasAudio & encodeAudioIfPresent, venc, options, Log);
        return Encoder != null;
    }
    public bool IsOpen => Reader?.IsOpen() == true;

    /// <summary>
    /// Reads 0 when the source has no audio; negative values are clamped to 0, and sets are ignored
    /// without a Waveplay.
    /// </summary>
    public int AudioVolume
    {
        get => Waveplay?.Volume ?? 0;
        set
        {
            if (value < 0) { value = 0; }
            if (Waveplay is { } wp) { wp.Volume = value; }
        }
    }

    /// <summary>
    /// For example, 0 becomes 0.1 and 50 becomes 32; values between 0 and 0.1 pass this setter
    /// unchanged.
    /// </summary>
    public double VideoSpeed
    {
        get => VideoSpeed_private;
        set
        {
            if (value <= 0.0) { value = 0.1; }
            if (value > 32) { value = 32; }
            VideoSpeed_private = value;
        }
    }

    public double SourceStartTime => Reader is { } r && !Live ? r.GetStartTime() : 0;
    public double SourceDuration => Reader is { } r && !Live ? r.GetDuration() : 0;
    public double SourceFps => Reader?.GetFps() ?? 0;
    public double RequestedFps { get; private set; }
    public (int, int) SourceResolution => Reader?.GetResolution() ?? (0, 0);
    /// <summary>
    /// Returns the dimensions captured at Open in (Height, Width) order, and MediaEncoder receives
    /// them in that order.
    /// </summary>
    public (int, int) OutputResolution => (Height, Width);
    public bool HasAudio => Reader?.HasAudio() == true;

    /// <summary>
    /// Holding Lock makes the LoopActive check and the enqueue atomic with the loop's final drain,
    /// which takes the same lock, so no accepted message stays unanswered after the loop ends. When
    /// no loop is active, each message is rejected with the logged reason; null input returns false
    /// without calling any callbacks.
    /// </summary>
    public bool QueueMessages(IEnumerable<VideoPlayerMessage> messages)
    {
        if (MessageQueue == null || messages == null)
        {
            return false;
        }
        lock (Lock)
        {
            if (!LoopActive)
            {
                var r = $"Nornevia.{nameof(VideoPlayer)}.{nameof(QueueMessages)}: cannot queue messages if loop is not active";
                Log(r);
                foreach (VideoPlayerMessage m in messages)
                {
                    m.OnRejected?.Invoke(r);
                }
                return false;
            }
            foreach (var message in messages)
            {
                MessageQueue.Enqueue(message);
            }
        }
        return true;
    }

    /// <summary>
    /// Runs the playback loop on the calling thread until the reader's loop returns, then frees the
    /// frame buffers. Returns (false, reason) when Open has not been called or a loop is already
    /// running. The loop starts paused, so playback begins only after a Play, TogglePlayPause or
    /// Seek message.
    /// </summary>
    public (bool, string) StartLoop(IEnumerable<VideoPlayerMessage> messages)
    {
        var reader = Reader;
        if (reader == null)
        {
            var r = $"Nornevia.{nameof(VideoPlayer)}.{nameof(StartLoop)}: Reader must not be null - please use Open first";
            Log(r);
            return (false, r);
        }

        lock (Lock)
        {
            if (LoopActive)
            {
                var r = $"Nornevia.{nameof(VideoPlayer)}.{nameof(StartLoop)}: cannot start another loop";
                Log(r);
                return (false, r);
            }
            // Setting the flags under Lock means only one of two concurrent StartLoop calls can
            // pass the LoopActive check.
            LoopActive = true;
            LoopPause = true;
            ExitSignal = false;
        }

        // Queued after LoopActive is set, so the initial messages are accepted rather than
        // rejected.
        QueueMessages(messages);

        var Timer = new Stopwatch();
        Timer_Restart();

        // required_time is the media time since the last restart, divided by speed, in seconds;
        // last_timestamp -1 marks that no frame has arrived since then.
        double required_time = 0;
        double last_timestamp = -1;

        // The first capture-device timestamp; it is subtracted from every later one so capture
        // timestamps start near 0.
        var t0 = -1.0;

        // Frames from non-capture sources wait here until OnBeforeLoopIter shows them; the queue
        // is capped at 8.
        var BitmapQueue = new Queue<(IntPtr, double)>();
        var BitmapIndex = 0;
        // The queue cap equals the pool size and both work in FIFO order, so the slot handed out
        // next is always the one whose frame left the queue first.
        var Bitmaps = new List<IntPtr>(8);
        for (int i = 0; i < 8; i++)
        {
            Bitmaps.Add(Marshal.AllocHGlobal(Height * Width * 4));
        }

        // Since the loop starts paused, audio starts paused as well.
        if (LoopPause)
        {
            Waveplay?.Pause();
        }
        else
        {
            Waveplay?.Play();
        }

        // skipUntilNextFrame lets exactly one frame through after a seek made while paused, so the
        // paused view shows the new position; endLoop is set by a failed network seek.
        var skipUntilNextFrame = false;
        var endLoop = false;

        // After a restart, the next frame becomes the new timing reference, so pacing does not try
        // to catch up on time spent paused or seeking.
        void Timer_Restart()
        {
            Timer.Restart();
            required_time = 0;
            last_timestamp = -1;
        }

        double Timer_Elapsed() => Timer.Elapsed.TotalSeconds;

        // The reader calls this before each iteration. It first drains messages, repeating every
        // 32 ms while paused, and then shows every queued frame with pacing. While
        // skipUntilNextFrame is set, draining is skipped and the flag stays set until one frame
        // decoded after the seek has been shown.
        void OnBeforeLoopIter()
        {
            if (!skipUntilNextFrame)
            {
                while (true)
                {
                    while (MessageQueue.TryDequeue(out VideoPlayerMessage? message))
                    {
                        // A Continue ends this drain pass; while playing, control then goes on to
                        // frame output, and while paused the drain repeats after the sleep.
                        if (message is VideoPlayerMessage_Continue)
                        {
                            message.OnProcessed?.Invoke();
                            break;
                        }
                        else if (message is VideoPlayerMessage_Seek seek_message)
                        {
                            if (Live)
                            {
                                message.OnRejected?.Invoke("Does not work in Live == true");
                                continue;
                            }
                            // Coalesces seeks. With a queue of Seek 10, Continue, Seek 20,
                            // Continue, the first Continue is consumed and Seek 20 replaces Seek
                            // 10, which is reported processed. The trailing Continue is then
                            // consumed with needs_reset set, so only 20 is applied and the drain
                            // stops right after it, letting frames flow.
                            var needs_reset = false;
                            while (MessageQueue.TryPeek(out VideoPlayerMessage? possible_next))
                            {
                                if (possible_next is not VideoPlayerMessage_Continue)
                                {
                                    break;
                                }
                                MessageQueue.TryDequeue(out _);
                                possible_next.OnProcessed?.Invoke();
                                needs_reset = true;
                                if (MessageQueue.TryPeek(out possible_next) && possible_next is VideoPlayerMessage_Seek possible_next_seek)
                                {
                                    seek_message.OnProcessed?.Invoke();
                                    MessageQueue.TryDequeue(out _);
                                    seek_message = possible_next_seek;
                                    needs_reset = false;
                                }
                            }

                            var t = seek_message.Time;
                            if (t < 0)
                            {
                                t = 0;
                            }
                            reader.SetLoopTimeLwr(seek_message.Accurate ? t : 0.0);
                            var seek_ok = reader.Seek(t);
                            // A failed seek on an http(s) source ends the loop only when
                            // EndLoopOnFailedNetworkSeek is set; otherwise the seek counts as
                            // processed.
                            if (!seek_ok && EndLoopOnFailedNetworkSeek && IsHttpUrl(OpenSource))
                            {
                                Log($"Nornevia.VideoPlayer: seek to {t:F3} failed on a network source - ending loop");
                                OnNetworkSeekFailed?.Invoke();
                                BitmapQueue.Clear();
                                seek_message.OnRejected?.Invoke("seek failed on a network source");
                                // ExitLoop asks the reader to stop, and endLoop makes both the
                                // drain loop and the frame output return immediately.
                                reader.ExitLoop();
                                endLoop = true;
                                break;
                            }
                            else
                            {
                                // Drops queued audio and frames from before the seek and restarts
                                // the pacing clock.
                                Waveplay?.Flush();
                                Timer_Restart();
                                BitmapQueue.Clear();
                                if (LoopPause)
                                {
                                    skipUntilNextFrame = true;
                                }
                                seek_message.OnProcessed?.Invoke();
                                if (needs_reset)
                                {
                                    break;
                                }
                            }
                        }
                        else if (message is VideoPlayerMessage_SetEndTime set_end_time)
                        {
                            reader.SetLoopTimeUpr(set_end_time.Time);
                            message.OnProcessed?.Invoke();
                        }
                        else if (message is VideoPlayerMessage_Play)
                        {
                            // Restarting the timer on resume keeps pacing from rushing through
                            // frames to make up for the paused time.
                            if (LoopPause)
                            {
                                Timer_Restart();
                                LoopPause = false;
                                OnLoopStateChanged?.Invoke();
                            }
                            Waveplay?.Play();
                            message.OnProcessed?.Invoke();
                        }
                        else if (message is VideoPlayerMessage_Pause)
                        {
                            // Pausing is refused for live sources, as are seeking and speed
                            // changes.
                            if (Live)
                            {
                                message.OnRejected?.Invoke("Does not work in Live == true");
                                continue;
                            }
                            if (!LoopPause)
                            {
                                LoopPause = true;
                                OnLoopStateChanged?.Invoke();
                            }
                            Waveplay?.Pause();
                            message.OnProcessed?.Invoke();
                        }
                        else if (message is VideoPlayerMessage_TogglePlayPause)
                        {
                            if (LoopPause)
                            {
                                Timer_Restart();
                                LoopPause = false;
                                Waveplay?.Play();
                                OnLoopStateChanged?.Invoke();
                            }
                            else
                            {
                                if (Live)
                                {
                                    message.OnRejected?.Invoke("Cannot pause, Live == true");
                                    continue;
                                }
                                LoopPause = true;
                                Waveplay?.Pause();
                                OnLoopStateChanged?.Invoke();
                            }
                            message.OnProcessed?.Invoke();
                        }
                        else if (message is VideoPlayerMessage_SetSpeed set_speed)
                        {
                            if (Live)
                            {
                                message.OnRejected?.Invoke("Cannot change video speed, Live == true");
                                continue;
                            }
                            // Clamps the speed, for example 0.05 to 0.1 and 40 to 32. Audio is
                            // flushed off 1.0 because OnDataAudio queues audio only at speed 1.0.
                            VideoSpeed_private = Math.Max(Math.Min(set_speed.Speed, 32.0), 0.1);
                            if ((VideoSpeed != 1.0) && !LoopPause)
                            {
                                Waveplay?.Flush();
                            }
                            message.OnProcessed?.Invoke();
                        }
                        else if (message is VideoPlayerMessage_ExitLoop)
                        {
                            // Clearing LoopPause lets the drain loop below break, so the reader
                            // can finish its loop.
                            reader.ExitLoop();
                            LoopPause = false;
                            ExitSignal = true;
                            Waveplay?.Flush();
                            message.OnProcessed?.Invoke();
                        }
                        else
                        {
                            message.OnRejected?.Invoke("Unknown VideoPlayerMessage");
                        }
                    }
                    // While paused with nothing to do, this keeps polling the queue, so a paused
                    // loop holds the reader inside this callback.
                    if (!LoopPause || skipUntilNextFrame || endLoop)
                    {
                        break;
                    }
                    Thread.Sleep(32);
                }
            }

            // Returns as soon as the queue is empty or the loop is ending; after a paused seek, it
            // shows only the first frame and then clears the flag.
            while (true)
            {
                if (endLoop || !BitmapQueue.TryDequeue(out var frame))
                {
                    return;
                }
                OnNewFrame_(frame.Item1, frame.Item2);
                if (skipUntilNextFrame)
                {
                    break;
                }
            }
            skipUntilNextFrame = false;

        }
        // Capture-device frames are passed on at once. Other frames wait until their scaled media
        // time is reached. For example, frames at 10.00 and 10.04 at speed 2 raise required_time
        // by 0.02 s; with 5 ms elapsed, delta is 15 ms, so the code sleeps 14 ms and then spins
        // for the rest. Late frames are shown immediately, not skipped.
        void OnNewFrame_(IntPtr bitmap, double timestamp)
        {
            if (reader?.IsSourceCaptureDevice() == true)
            {
                OnNewFrame?.Invoke((bitmap, timestamp));
                return;
            }

            if (last_timestamp < 0)
            {
                var ela = Timer_Elapsed(); // [s]
                last_timestamp = timestamp;
                Log($"Nornevia.VideoPlayer: first frame {timestamp:F3} after {ela:F3} s");
            }
            required_time += (timestamp - last_timestamp) / VideoSpeed;

            last_timestamp = timestamp;

            var elapsed = Timer_Elapsed(); // [s]
            var delta = 1000 * (required_time - elapsed); // [ms]

            if (delta > 0)
            {
                // Thread.Sleep only covers the bulk of the wait; the spin below measures the
                // remainder against a fresh timestamp.
                if ((int)(delta - 1) > 1) // refine down to +/- 1 ms
                {
                    Thread.Sleep((int)(delta - 1));
                }

                var elapsed2 = Timer_Elapsed();
                delta = 1000 * (required_time - elapsed2);

                do
                {
                } while ((1000 * (Timer_Elapsed() - elapsed2)) < delta);
            }
            OnNewFrame?.Invoke((bitmap, timestamp));
        }

        // Copies the frame into the next ring slot; the index advances before the size check, and
        // an ArgumentException is thrown when size is not Height*Width*4.
        IntPtr OnDataBitmap(IntPtr data, UIntPtr size)
        {
            IntPtr bitmap = Bitmaps[BitmapIndex];
            BitmapIndex = (BitmapIndex + 1) % Bitmaps.Count;

            if (Height * Width * 4 != size.ToUInt32())
            {
                Log("Size of data does not match expected bitmap size.");
                throw new ArgumentException("Size of data does not match expected bitmap size.");
            }

            unsafe
            {
                void* src = (void*)data;
                void* dst = (void*)bitmap;
                Buffer.MemoryCopy(src, dst, (long)size, Height * Width * 4);
            }
            return bitmap;
        }

        // Null data is ignored. The encoder gets every frame, including those not shown because 8
        // frames are already waiting; capture-device frames skip the queue and go straight to
        // pacing and output.
        void OnDataVideo(IntPtr data, UIntPtr size, double timestamp)
        {
            if (data == IntPtr.Zero)
            {
                return;
            }

            if (reader?.IsSourceCaptureDevice() == true)
            {
                // Both the video and the audio callback may set t0 first, so its first assignment
                // is checked again under Lock.
                if (t0 < 0)
                {
                    lock (Lock)
                    {
                        if (t0 < 0)
                        {
                            t0 = timestamp;
                        }
                    }
                }
                timestamp -= t0;
            }
            // Time always holds the latest video timestamp, rebased for capture devices.
            Time = timestamp;

            Encoder?.EnqueueVideoData(data, (int)size, timestamp);

            if (reader?.IsSourceCaptureDevice() != true && BitmapQueue.Count >= 8)
            {
                return;
            }

            var bitmap = OnDataBitmap(data, size);

            if (reader?.IsSourceCaptureDevice() == true)
            {
                OnNewFrame_(bitmap, timestamp);
            }
            else
            {
                BitmapQueue.Enqueue((bitmap, timestamp));
            }
        }
        // Audio is played only at speed 1.0 and never for capture devices, while the encoder
        // receives every chunk.
        void OnDataAudio(IntPtr data, UIntPtr size, double timestamp)
        {
            if (data == IntPtr.Zero)
            {
                return;
            }

            if (reader?.IsSourceCaptureDevice() == true)
            {
                if (t0 < 0)
                {
                    lock (Lock)
                    {
                        if (t0 < 0)
                        {
                            t0 = timestamp;
                        }
                    }
                }
                timestamp -= t0;
            }

            if ((VideoSpeed == 1.0) && reader?.IsSourceCaptureDevice() != true)
            {
                Waveplay?.Queue(data, (int)size);
            }
            Encoder?.EnqueueAudioData(data, (int)size, timestamp);
        }

        // The cleanup below runs once the reader's loop returns.
        reader.StartLoop(
            Height, Width, "bgra",
            onBeforeIter: OnBeforeLoopIter, acquireOutputBuffer: null,
            onVideoData: OnDataVideo,
            onAudioData: OnDataAudio
        );

        // Pending ExitLoop messages are marked processed and everything else is rejected;
        // LoopActive is cleared in the same locked block, so QueueMessages refuses anything that
        // comes later.
        lock (Lock)
        { // block subsequent messages from queueing up after exit signal processed
            while (MessageQueue.TryDequeue(out VideoPlayerMessage? message))
            {
                if (message is VideoPlayerMessage_ExitLoop)
                {
                    ExitSignal = true;
                    message.OnProcessed?.Invoke();
                    continue;
                }
                message.OnRejected?.Invoke("loop ended before the message was processed");
            }
            MessageQueue.Clear();

            LoopActive = false;
            LoopPause = true;
            Encoder?.Dispose();
        }

        // Freed only after the reader has stopped calling back, so pointers given to OnNewFrame
        // become invalid here.
        foreach (var bitmap in Bitmaps)
        {
            Marshal.FreeHGlobal(bitmap);
        }
        // Raised last, after LoopActive is false; Close's deferred handler relies on this order to
        // take the locked path.
        OnLoopStateChanged?.Invoke();

        Log($"Nornevia.{nameof(VideoPlayer)}.{nameof(StartLoop)}: loop exit");
        return (true, $"Nornevia.{nameof(VideoPlayer)}.{nameof(StartLoop)}: loop exited");
    }

    public bool LoopActive { get; private set; }
    public bool LoopPause { get; private set; }
    public bool ExitSignal { get; private set; }
    public bool Live { get; private set; }
    /// <summary>
    /// Timestamp of the latest video frame, in seconds.
    /// </summary>
    public double Time { get; private set; }

    private object Lock = new object();

    /// <summary>
    /// Works in two phases while a loop runs. An ExitLoop message is queued, and its OnProcessed
    /// subscribes a handler to OnLoopStateChanged. StartLoop raises that event after clearing
    /// LoopActive, so the second Close call reaches the locked teardown.
    /// </summary>
    public void Close()
    {
        if (LoopActive)
        {
            Log($"{nameof(VideoPlayer)}.{nameof(Close)}: loop is active => sending exit signal first");
            var sent = QueueMessages([
                new VideoPlayerMessage_ExitLoop
                {
                    OnProcessed = () =>
                    {
                        Log($"{nameof(VideoPlayer)}.{nameof(Close)}: exit signal processed => going to call Close again");
                        OnLoopStateChanged += () =>
                        {
                            Log($"{nameof(VideoPlayer)}.{nameof(Close)}: OnLoopStateChanged entered after exit signal => safe to call Close now");
                            Close();
                        };
                    },
                }
            ]);
            return;
        }
        lock (Lock)
        {
            Log($"{nameof(VideoPlayer)}.{nameof(Close)}: entering lock-protected block");

            MessageQueue?.Clear();

            Reader?.Close();
            Reader = null;
            OpenSource = null;
            RequestedFps = 0.0;

            Waveplay?.Close();
            Waveplay = null;

            // Clearing the delegates also removes the deferred Close handler, so the teardown runs
            // only once.
            OnLoopStateChanged = null;
            OnNewFrame = null;
            OnNetworkSeekFailed = null;

            Log($"{nameof(VideoPlayer)}.{nameof(Close)}: success!");
            Log = (msg) =>
            {
                Console.WriteLine(msg);
            };
        }
    }
    ~VideoPlayer()
    {
        Log($"~{nameof(VideoPlayer)}()");
        Close();
    }

    /// <summary>
    /// Used before any other lookup in GetYtdlpPath, but only when the file exists.
    /// </summary>
    public static string? YtdlpOverridePath;

    /// <summary>
    /// For example, an https path ending in .mp4 gains an "async:" prefix, while a relative path, a
    /// non-http scheme or a path ending in .m3u8 is returned unchanged. Only the URL path is
    /// checked, not the query string.
    /// </summary>
    internal static string AddAsyncReadAhead(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            return source;
        }
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return source;
        }
        // Playlists (HLS/RTSP-style manifests) must not go through the async-read-ahead
        // protocol, since they carry their own continuation logic.
        if (uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ||
            uri.AbsolutePath.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase) ||
            uri.AbsolutePath.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }
        return "async:" + source;
    }

    /// <summary>
    /// A plain, case-insensitive prefix check, used to decide whether a failed seek counts as a
    /// network failure.
    /// </summary>
    static bool IsHttpUrl(string? source) =>
        source != null &&
        (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
         source.StartsWith("https://", StringComparison.OrdinalIgnoreCase));


    /// <summary>
    /// Can be passed to Open as resolveLink. Non-http input and manifest links are returned
    /// unchanged, and unreachable links return an empty path. Next come the share rewrite and then
    /// yt-dlp; a timeout, a failure or an unexpected output returns an empty path with the reason
    /// in info.
    /// </summary>
    public static async Task<(string path, string info)> ResolvePathIfLink(string source)
    {
        if (!source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return (source, "path not suitable for resolving (must be HTTP or HTTPS)");
        }
        // Matches the end of the whole string, so a manifest link followed by a query string goes
        // on to resolution.
        if (source.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
        {
            return (source, ".m3u8 links passed as is");
        }
        if (source.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase))
        {
            return (source, ".sdp links passed as is");
        }

        var (ok, info) = await IsConnectionAvailable(source);
        if (!ok)
        {
            return (string.Empty, $"IsConnectionAvailable (HEAD) is false  ...  {info}");
        }

        var nextcloudPath = ResolveNextcloudShare(source);
        if (!string.IsNullOrEmpty(nextcloudPath))
        {
            return (nextcloudPath, $"{nameof(ResolveNextcloudShare)}: {source} -> {nextcloudPath}");
        }

        var ytdlp_path = GetYtdlpPath();
        if (string.IsNullOrEmpty(ytdlp_path))
        {
            return (source, $"cannot resolve path: yt-dlp not available - try raw link instead.");
        }

        string format;
        // Everything after "://", path included, so the StartsWith test matches the host at the
        // start.
        var host = source.Split("://")[1];
        if (host.StartsWith("app.veo.co", StringComparison.OrdinalIgnoreCase))
        {
            format = "standard-1080p";
        }
        else
        if (source.Contains("youtube.com", StringComparison.OrdinalIgnoreCase) || source.Contains("youtu.be", StringComparison.OrdinalIgnoreCase))
        {
            // yt-dlp tries the choices left to right: the best video up to 1080 lines, then the
            // best combined format up to 1080, then anything.
            format = string.Join('/', [
                "bestvideo[height<=1080]",
                "best[height<=1080]",
                "best",
            ]);
        }
        else
        {
            format = "b";
        }

        // This string serves only as the cache key; the process receives its arguments separately
        // through ArgumentList.
        var args = $"--format {format} --get-url \"{source}\"";
        if (ytdlpCache.TryGetValue(args, out string? cached) && !string.IsNullOrEmpty(cached))
        {
            return (cached, $"resolved path loaded from cache: {source} -> {cached}");
        }
        // The snapshot lets a result computed before ClearResolveCache skip the cache write
        // afterwards.
        var epoch = Volatile.Read(ref resolveCacheEpoch);

        using var Process = new Process();
        Process.StartInfo = new ProcessStartInfo
        {
            FileName = ytdlp_path,
            ArgumentList = { "--format", format, "--get-url", source },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Read both streams concurrently and with a timeout so a slow or hanging
        // yt-dlp can never wedge the caller.
        Process.Start();
        var stdoutTask = Process.StandardOutput.ReadToEndAsync();
        var stderrTask = Process.StandardError.ReadToEndAsync();
        try
        {
            // After 60 s the whole process tree is killed and an empty path is returned.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await Process.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            try { Process.Kill(entireProcessTree: true); } catch { }
            return (string.Empty, $"cannot resolve path: yt-dlp timed out: {source}");
        }
        var stdout = await stdoutTask;
        var stderr = await stderrTask;

        // One output line is a direct URL and is cached; two lines are separate video and audio
        // URLs, merged through a temporary DASH manifest that is not cached.
        if (Process.ExitCode == 0)
        {
            string[] lines = stdout.Trim().Split(["\n", "\r"], StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 1)
            {
                if (Volatile.Read(ref resolveCacheEpoch) == epoch)
                {
                    ytdlpCache[args] = lines[0];
                }
                return (lines[0], $"path resolved: {source} -> {lines[0]}");
            }
            else
            if (lines.Length == 2)
            {
                var line0 = lines[0];
                var line1 = lines[1];

                // The CDATA sections let URLs with & or < go into the XML without escaping.
                var playlist = $"""
                    <?xml version="1.0" encoding="UTF-8"?>
                    <MPD xmlns="urn:mpeg:dash:schema:mpd:2011"
                         profiles="urn:mpeg:dash:profile:isoff-main:2011"
                         type="static"
                         minBufferTime="PT1.5S">

                      <Period>

                        <!-- VIDEO -->
                        <AdaptationSet mimeType="video/mp4" contentType="video">
                          <Representation id="v1">
                            <BaseURL><![CDATA[{line0}]]></BaseURL>
                            <SegmentBase />
                          </Representation>
                        </AdaptationSet>

                        <!-- AUDIO -->
                        <AdaptationSet mimeType="audio/mp4" contentType="audio">
                          <Representation id="a1">
                            <BaseURL><![CDATA[{line1}]]></BaseURL>
                            <SegmentBase />
                          </Representation>
                        </AdaptationSet>

                      </Period>

                    </MPD>
                    """;

                // GetTempFileName creates the file; it is not deleted here.
                var tmpPath = Path.GetTempFileName();
                File.WriteAllText(tmpPath, playlist);

                return (tmpPath, $"video and audio data will be merged by the mpeg-dash muxer, temporary playlist path: {tmpPath}");
            }
            else
            {
                return (string.Empty, $"error number of lines");
            }
        }
        // A non-zero exit code returns an empty path with the trimmed stderr.
        return (string.Empty, $"cannot resolve path: {stderr.Trim()}");
    }

    static int resolveCacheEpoch = 0;
    static readonly ConcurrentDictionary<string, string> ytdlpCache = new ConcurrentDictionary<string, string>();

    public static void ClearResolveCache()
    {
        // Bump the epoch first so any in-flight resolver (which snapshotted the
        // old epoch) will not write its result back into the new cache generation.
        Interlocked.Increment(ref resolveCacheEpoch);
        ytdlpCache.Clear();
    }

    /// <summary>
    /// Matches links ending in /s/ followed by exactly 15 letters or digits. The token becomes the
    /// user name with an empty password in a public.php/webdav/ URL on the same host, where the
    /// host is everything before /s/ after the scheme. Any other link gives null.
    /// </summary>
    public static string? ResolveNextcloudShare(string link)
    {
        if (!Regex.IsMatch(link, @"\/s\/[A-Za-z0-9]{15}$"))
        {
            return null;
        }
        var host = link.Split("/s/").First().Split("://").Last();
        var file_id = link.Split("/").Last();
        return $"https://{file_id}:@{host}/public.php/webdav/";
    }

    /// <summary>
    /// Checks the override first, then the cached result, then fixed candidate files, and finally
    /// the PATH by starting "yt-dlp --version". A found path is cached; when nothing is found the
    /// cache goes back to null, so later calls search again, and an empty string is returned.
    /// </summary>
    public static string GetYtdlpPath()
    {
        if (!string.IsNullOrEmpty(YtdlpOverridePath) && File.Exists(YtdlpOverridePath))
        {
            return YtdlpOverridePath;
        }
        if (ytdlp != null) { return ytdlp; }
        // The empty string marks a search in progress; it is reset to null below when no candidate
        // is found.
        ytdlp = "";
        string[] candidates =
        [
            "./yt-dlp.exe",
            Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "yt-dlp.exe"),
            Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "yt-dlp.exe"),
            "/opt/homebrew/bin/yt-dlp",
        ];
        foreach (var path in candidates)
        {
            if (File.Exists(path))
            {
                ytdlp = path;
                return path;
            }
        }
        try
        {
            var p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "yt-dlp",
                    Arguments = "--version",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            p.Start();
            // A successful start is taken to mean yt-dlp is on the PATH; the command name is
            // cached, not a full path.
            ytdlp = "yt-dlp";
        }
        catch { }
        if (string.IsNullOrEmpty(ytdlp))
        {
            ytdlp = null;
        }
        return ytdlp ?? string.Empty;
    }
    static string? ytdlp = null;

    /// <summary>
    /// Sends a GET and reads only the headers, with a 5 s timeout. Any HTTP response, error
    /// statuses included, counts as available, and only exceptions return false.
    /// </summary>
    static async Task<(bool ok, string info)> IsConnectionAvailable(string link)
    {
        if (string.IsNullOrEmpty(link))
        {
            return (false, "link is empty");
        }

        try
        {
            using var client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(5);
            using var request = await client.GetAsync(link, HttpCompletionOption.ResponseHeadersRead);
            return (true, $"{request.StatusCode}");
        }
        catch (Exception ex)
        {
            return (false, $"connection not available: {ex.Message}");
        }
    }
}
#pragma warning restore CA1416
