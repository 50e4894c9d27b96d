/*
 * Consumes frames and, at most once per second, scales one to a small BGRA image and writes it
 * with a header to a file that replaces the previous one. Every received frame is disposed whether
 * or not it was written. The converter and a pinned payload buffer are built from the first
 * written frame and reused afterwards. Ten I/O failures in a row, or any other error, turn preview
 * writing off for the rest of the run.
 */
using Core.Pipeline.Stages.Consume;
using Core.Utils.Logging;
using Core.Utils.Media;
using Core.Utils.Memory;
using Nornevia;
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Core.Pipeline.Stages.Draw;

public sealed class PreviewTapStage : ConsumeStage
{
    // Header (little-endian int32): magic 'ACPV', width, height, seq.
    // Payload: width*height BGRA rows. The writer renames a .tmp into place, so
    // the UI never observes a half-written file.
    private const int PreviewWidth = 480;
    private const int HeaderSize = 16;
    /// <summary>
    /// The stopwatch is not running before the first write, so the first frame is always written;
    /// later writes wait this long after the last attempt.
    /// </summary>
    private const long WriteIntervalMilliseconds = 1000;
    private const int MaxConsecutiveIoFailures = 10;

    private readonly string _previewPath;
    private readonly Stopwatch _throttle = new();
    private readonly nint[] _srcPlanes = new nint[4];
    private readonly int[] _srcStrides = new int[4];
    private readonly nint[] _dstPlanes = new nint[4];
    private readonly int[] _dstStrides = new int[4];

    private ImageConverter? _converter;
    private byte[]? _payload;
    /// <summary>
    /// Pins the payload so the converter can write pixels through a raw pointer straight into the
    /// array.
    /// </summary>
    private GCHandle _payloadHandle;
    private int _seq;
    private int _ioFailures;
    private bool _disabled;

    public PreviewTapStage(string name, string previewPath, Action<string>? log = null)
        : base(name, [typeof(Frame)], log)
    {
        _previewPath = previewPath;
    }

    protected override async ValueTask ExecuteAsync(CancellationToken cancellationToken)
    {
        var reader = In<Frame>();
        await foreach (var frameItem in reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (frameItem is null)
            {
                return;
            }

            try
            {
                MaybeWritePreview(frameItem);
            }
            finally
            {
                frameItem.Dispose();
            }
        }
    }

    /// <summary>
    /// Frees the pin and the converter and removes any leftover temp file; the last finished
    /// preview file stays in place.
    /// </summary>
    protected override void CompleteOutputs(Exception? completionError)
    {
        if (_payloadHandle.IsAllocated)
        {
            _payloadHandle.Free();
        }

        _converter?.Dispose();
        _converter = null;
        try
        {
            File.Delete(_previewPath + ".tmp");
        }
        catch
        {
            // Best effort cleanup; a stale temp file is harmless and overwritten.
        }

        base.CompleteOutputs(completionError);
    }

    private void MaybeWritePreview(Frame frame)
    {
        if (_disabled)
        {
            return;
        }

        if (_throttle.IsRunning && _throttle.ElapsedMilliseconds < WriteIntervalMilliseconds)
        {
            return;
        }

        try
        {
            if (_converter is null)
            {
                Initialize(frame);
            }

            frame.GetInteropPlanes(_srcPlanes, _srcStrides);
            _converter!.Convert(_srcPlanes, _srcStrides, _dstPlanes, _dstStrides);

            // The sequence number goes up with each write, so the first file carries 1 and a
            // reader can tell a new image from an old one.
            BinaryPrimitives.WriteInt32LittleEndian(_payload.AsSpan(12), ++_seq);
            File.WriteAllBytes(_previewPath + ".tmp", _payload!);
            File.Move(_previewPath + ".tmp", _previewPath, overwrite: true);

            _ioFailures = 0;
            _throttle.Restart();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Transient contention: the file is replaced atomically and may be
            // open by the UI preview reader at this instant.
            _throttle.Restart();
            // A successful write resets the counter, so only consecutive failures count toward
            // disabling.
            if (++_ioFailures >= MaxConsecutiveIoFailures)
            {
                _disabled = true;
                StageLog($"preview disabled after {_ioFailures} write failures: {ex.Message}");
            }
        }
        catch (Exception ex)
        {
            _disabled = true;
            StageLog($"preview disabled: {ex.Message}");
        }
    }

    private void Initialize(Frame frame)
    {
        // Width is capped and made even, and height keeps the aspect: 1920x1080 gives 480x270, a
        // payload of 518,416 bytes with the 16-byte header.
        var outWidth = Math.Min(PreviewWidth, frame.Width) & ~1;
        var outHeight = Math.Max(2, (frame.Height * outWidth / frame.Width) & ~1);

        var converter = new ImageConverter(
            frame.Width,
            frame.Height,
            PixelFormatCodec.ToString(frame.Format),
            outWidth,
            outHeight,
            "bgra",
            1);
        try
        {
            _payload = new byte[HeaderSize + outWidth * outHeight * 4];
            _payloadHandle = GCHandle.Alloc(_payload, GCHandleType.Pinned);
            "ACPV"u8.CopyTo(_payload);
            BinaryPrimitives.WriteInt32LittleEndian(_payload.AsSpan(4), outWidth);
            BinaryPrimitives.WriteInt32LittleEndian(_payload.AsSpan(8), outHeight);
            // Pixels start right after the header, tightly packed at four bytes per pixel.
            _dstPlanes[0] = _payloadHandle.AddrOfPinnedObject() + HeaderSize;
            _dstStrides[0] = outWidth * 4;
        }
        catch
        {
            // Disposes the converter when buffer setup fails, since it was never stored in
            // _converter.
            converter.Dispose();
            throw;
        }

        _converter = converter;
    }
}
