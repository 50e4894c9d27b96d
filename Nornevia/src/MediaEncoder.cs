/*
 * Decouples producers of raw video and audio from encoding by copying each buffer into a bounded
 * queue and encoding it on one background task through a FrameWriter. The constructor opens the
 * writer, throwing if that fails, and only then starts the worker, so enqueue calls can follow
 * construction directly. Producers block when a queue is full, which caps the backlog at three
 * video frames and fifty audio buffers. Dispose completes both queues, waits for the worker to
 * drain them, then closes the writer and releases the queues and token source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Nornevia;

public class MediaEncoder : IDisposable
{
    public MediaEncoder(string output, string pixfmt, int height, int width, double fps, int videoBitrate, bool hasAudio, string? videoCodecName = null, Dictionary<string, string>? options = null, Action<string>? log = null, CancellationToken cancellationToken = default)
    {
        Output = output;
        Pixfmt = pixfmt;
        Height = height;
        Width = width;
        Fps = fps;
        VideoBitrate = videoBitrate;
        HasAudio = hasAudio;
        VideoCodecName = videoCodecName;
        Options = options;
        Log = log;

        // Add blocks once a queue reaches its capacity, so a producer that runs ahead of the
        // encoder waits instead of growing memory.
        vQueue = new BlockingCollection<(byte[] Data, int Size, double Timestamp)>(boundedCapacity: 3);
        aQueue = new BlockingCollection<(byte[] Data, int Size, double Timestamp)>(boundedCapacity: 50);

        Writer = new FrameWriter();
        if (!Writer.Open(Output, Width, Height, Fps, Pixfmt, videoBitrate: VideoBitrate, hasAudio: hasAudio, videoCodecName: VideoCodecName, options: Options, onMessage: Log))
        {
            if (Writer.IsOpen())
            {
                Writer.Close();
            }
            throw new InvalidOperationException("Failed to open FrameWriter for output: " + output);
        }

        // The linked token is canceled when the caller's token is, which stops the worker and
        // makes producers blocked in Add throw OperationCanceledException.
        Cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        ProcessingTask = Task.Run(() => ProcessQueues(Cts.Token), Cts.Token);
    }

    public void EnqueueVideoData(IntPtr ptr, int size, double timestamp)
    {
        EnqueueData(vQueue, ptr, size, timestamp);
    }

    public void EnqueueAudioData(IntPtr ptr, int size, double timestamp)
    {
        // Audio sent to an encoder built without audio is dropped silently rather than queued.
        if (!HasAudio)
        {
            return;
        }
        EnqueueData(aQueue, ptr, size, timestamp);
    }

    /// <summary>
    /// Copies size bytes from ptr so the caller's buffer can be reused as soon as this returns; ptr
    /// must point to at least size readable bytes.
    /// </summary>
    private unsafe void EnqueueData(BlockingCollection<(byte[] Data, int Size, double Timestamp)> queue, IntPtr ptr, int size, double timestamp)
    {
        // Copy data from pointer to byte array before adding to queue
        byte[] copy = new byte[size];
        fixed (byte* dest = copy)
        {
            Buffer.MemoryCopy((void*)ptr, dest, size, size);
        }

        // Blocks while the queue is full, throws on cancellation, and throws
        // InvalidOperationException once Dispose has marked the queue complete.
        queue.Add((copy, size, timestamp), Cts.Token);
    }

    private void ProcessQueues(CancellationToken token)
    {
        // Video waits up to 10 ms per pass and audio does not wait at all; a pass that does no
        // work sleeps 10 ms before polling again.
        int videoTimeout = 10;
        int audioTimeout = 0;
        int idleSleepMs = 10;

        try
        {
            while (!token.IsCancellationRequested)
            {
                bool didWork = false;

                // Prioritize video frames
                if (vQueue.TryTake(out var videoFrame, videoTimeout, token))
                {
                    didWork = true;
                    var (data, _, timestamp) = videoFrame;

                    // Call FrameWriter_encode_video
                    int ret = Writer.EncodeVideoFrame(data, timestamp);
                    // Negative results are logged, the frame is dropped, and the loop carries on.
                    if (ret < 0)
                        Log?.Invoke($"[MediaEncoder] Error: FrameWriter.EncodeVideoFrame returned {ret} for ts {timestamp}");
                }

                // Then audio frames (if available)
                while (HasAudio && aQueue.TryTake(out var audioFrame, audioTimeout, token))
                {
                    didWork = true;
                    var (data, _, timestamp) = audioFrame;

                    // Call FrameWriter_encode_audio
                    int ret = Writer.EncodeAudioSample(data, timestamp);
                    if (ret < 0)
                        Log?.Invoke($"[MediaEncoder] Error: FrameWriter.EncodeAudioSample returned {ret} for ts {timestamp}");
                }

                // If we didn't do any work and both queues are effectively drained and complete, exit loop
                if (!didWork)
                {
                    // This exit comes only after CompleteAdding has been called and both queues
                    // are empty, which is what lets Dispose wait for all queued data.
                    if ((!HasAudio || aQueue.IsCompleted) && vQueue.IsCompleted)
                        break;
                        
                    Thread.Sleep(idleSleepMs);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the remaining buffers are discarded without being encoded, and the
            // task ends without rethrowing.
            Log?.Invoke("[MediaEncoder]: Processing queues canceled.");
            while (vQueue.TryTake(out _)) { }
            while (HasAudio && aQueue.TryTake(out _)) { }
        }
        catch(Exception ex)
        {
            Log?.Invoke($"[MediaEncoder] Error in ProcessQueues: {ex}");
            // Other exceptions are logged and rethrown, faulting the task, so the Wait in Dispose
            // throws them wrapped in an AggregateException.
            throw;
        }
        finally
        {
            Log?.Invoke("[MediaEncoder]: Finished processing queues.");
        }

    }

    public void Dispose()
    {
        if (_disposed) return;

        // Marking both queues complete lets the worker leave its loop once they are empty; without
        // this, Wait would block forever.
        if (!vQueue.IsAddingCompleted)
            vQueue.CompleteAdding();

        if (!aQueue.IsAddingCompleted)
            aQueue.CompleteAdding();

        // Wait for the background worker to finish processing all queued data.
        ProcessingTask.Wait();

        // The writer is closed only after the worker has stopped, so no encode call can overlap
        // with Close.
        Writer.Close();

        Cts.Dispose();
        vQueue.Dispose();
        aQueue.Dispose();

        _disposed = true;
    }

    #region Private
  private string Output { get; set; } = string.Empty;
  private string Pixfmt { get; set; } = string.Empty;
  private int Height { get; set; }
  private int Width { get; set; }
  private double Fps { get; set; }
  private int VideoBitrate { get; set; }
    private bool HasAudio { get; set; }
    private string? VideoCodecName { get; set; } = null;
    private Dictionary<string, string>? Options { get; set; } = null;
    private Action<string>? Log { get; set; } = null;
    private BlockingCollection<(byte[] Data, int Size, double Timestamp)> vQueue;
    private BlockingCollection<(byte[] Data, int Size, double Timestamp)> aQueue;
    private FrameWriter Writer;
    private Task ProcessingTask;
    private CancellationTokenSource Cts;
    private bool _disposed;
    #endregion
}
