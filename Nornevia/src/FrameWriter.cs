/*
 * Wraps a native writer handle that encodes raw video frames, and optionally audio, to a file or
 * network output. Open stores the settings and picks a container from the output path when the
 * caller gave none. It flattens the options into one string and passes them, with a message
 * callback, to the native open call, keeping the returned handle in Writer. The encode methods
 * require that handle and hand each buffer with its timestamp in seconds to native code, pinning
 * managed arrays only for the length of the call. Close releases the handle and clears it, after
 * which every encode and Close call throws until Open succeeds again.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;

namespace Nornevia;

public partial class FrameWriter
{
  public bool Open(string outputPath, int width, int height, double fps, string inpPixFmtName, int videoBitrate = 6000000, int gopSize = -1, bool hasAudio = true, string? videoCodecName = null, Dictionary<string, string>? options = null, Action<string>? onMessage = null)
  {
    OutputPath = outputPath;
    Width = width;
    Height = height;
    Fps = fps;
    InpPixFmtName = inpPixFmtName;
    VideoBitrate = videoBitrate;
    // A gopSize of -1 means two seconds of frames: 30 fps gives 60, and 29.97 fps gives 59.94,
    // which is truncated to 59.
    GopSize = gopSize == -1 ? (int)(2 * fps) : gopSize;
    HasAudio = hasAudio;
    // A null codec name keeps the current value, which starts as mpeg4.
    VideoCodecName = videoCodecName ?? VideoCodecName;
    // A supplied dictionary is used as is, not copied, so the format entries added below also
    // appear in the caller's dictionary.
    OptionsDict = options ?? [];

    string[] rtspPrefixes = ["rtsp://", "rtsps://"];
    string[] rtmpPrefixes = ["rtmp://", "rtmps://"];
    string[] tsPrefixes = ["srt://", "udp://", "tcp://", "http://", "https://"];
    if (rtspPrefixes.Any(prefix => outputPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
    {
        OptionsDict.TryAdd("f", "rtsp");
    }
    else if (rtmpPrefixes.Any(prefix => outputPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
    {
        OptionsDict.TryAdd("f", "flv");
    }
    else if (tsPrefixes.Any(prefix => outputPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
    {
        OptionsDict.TryAdd("f", "mpegts");
    }
    else if (outputPath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) || outputPath.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase))
    {
        OptionsDict.TryAdd("f", "hls");

        // 0 = keep all segments in the playlist (disable playlist rotation)
        OptionsDict.TryAdd("hls_list_size", "0");
    }

    // Serialize dictionary to "key1::value1;key2::value2;"
    string optString = string.Empty;
    if (OptionsDict is not null)
    {
        optString = "";
        // For example, f=flv and g=60 become "f::flv;g::60;", in the dictionary's enumeration
        // order, with a separator after every pair.
        foreach (var (key, value) in OptionsDict)
        {
          optString += $"{key}::{value};";
        }
    }

    // The wrapper turns the native UTF-8 pointer into a string and ignores null pointers or a
    // missing callback. Holding it in a property keeps the delegate reachable for as long as this
    // instance is.
    OnMessage = (msg) =>
    {
        if (onMessage != null && msg != IntPtr.Zero)
        {
            string? message = Marshal.PtrToStringUTF8(msg);
            onMessage(message ?? string.Empty);
        }
    };

    Writer = FrameWriter_open(
      OutputPath,
      Width,
      Height,
      Fps,
      VideoCodecName,
      optString,
      InpPixFmtName,
      VideoBitrate,
      GopSize,
      hasAudio ? 1 : 0,
      OnMessage
    );

    // Success means only that native open returned a non-zero handle.
    return Writer != IntPtr.Zero;
  }

  public bool IsOpen()
  {
    return Writer != IntPtr.Zero;
  }

  public int EncodeVideoFrame(IntPtr frameData, double ptsSec)
  {
    if (frameData == IntPtr.Zero) throw new ArgumentNullException(nameof(frameData));
    if (!IsOpen()) throw new InvalidOperationException("FrameWriter is not initialized or has been closed.");
    
    // No buffer length is passed, only the pointer and the timestamp in seconds. The int result is
    // returned unchanged, and MediaEncoder treats negative values as errors.
    return FrameWriter_encode_video(Writer, frameData, ptsSec);
  }

  public int EncodeVideoFrame(byte[] frameData, double ptsSec)
  {
    ArgumentNullException.ThrowIfNull(frameData);
    if (!IsOpen()) throw new InvalidOperationException("FrameWriter is not initialized or has been closed.");
    
    // Pinning stops the garbage collector from moving the array while native code reads it. The
    // handle is freed in finally, even when the inner call throws.
    var handle = GCHandle.Alloc(frameData, GCHandleType.Pinned);
    try
    {
        var ptr = handle.AddrOfPinnedObject();
        return EncodeVideoFrame(ptr, ptsSec);
    }
    finally
    {
        if (handle.IsAllocated) handle.Free();
    }
  }

  public int EncodeAudioSample(IntPtr audioData, nuint size, double ptsSec)
  {
    if (audioData == IntPtr.Zero) throw new ArgumentNullException(nameof(audioData));
    if (!IsOpen()) throw new InvalidOperationException("FrameWriter is not initialized or has been closed.");
    // Audio is refused before it reaches native code when Open was given hasAudio false.
    if (!HasAudio) throw new InvalidOperationException("FrameWriter was initialized without an audio stream but EncodeAudioSample was called.");
    
    return FrameWriter_encode_audio(Writer, audioData, size, ptsSec);
  }

  public int EncodeAudioSample(byte[] audioData, double ptsSec)
  {
    ArgumentNullException.ThrowIfNull(audioData);
    if (!IsOpen())
    {
        if (!HasAudio) throw new InvalidOperationException("FrameWriter was initialized without an audio stream but EncodeAudioSample was called.");
        throw new InvalidOperationException("FrameWriter is not initialized or has been closed.");
    }
    
    var handle = GCHandle.Alloc(audioData, GCHandleType.Pinned);
    try
    {
        var ptr = handle.AddrOfPinnedObject();
        // The whole array length is sent as the data size in bytes.
        var size = (nuint)audioData.Length;
        return EncodeAudioSample(ptr, size, ptsSec);
    }
    finally
    {
        if (handle.IsAllocated) handle.Free();
    }
  }

  public void Close()
  {
    if (!IsOpen()) throw new InvalidOperationException("FrameWriter is not initialized or has been closed.");
    
    FrameWriter_close(Writer);
    // Clearing the handle makes IsOpen false, so a second Close throws instead of passing the
    // released handle back to native code.
    Writer = IntPtr.Zero;
  }

  /// <summary>
  /// Reads a media file with FrameReader and re-encodes it as rgb24 video at 20 fps with audio,
  /// forwarding every video frame and audio chunk from the read loop to the writer with its
  /// timestamp.
  /// </summary>
  public static void Test(string path)
  {
    var reader = new FrameReader();
    reader.Open(path, [], "", (msg) => Console.WriteLine($"* [nornevia] {msg}"));
    Console.WriteLine($"* fps: {reader.GetFps()}");
    Console.WriteLine($"* duration: {reader.GetDuration()}");
    Console.WriteLine($"* resolution: {reader.GetResolution()}");

    // The resolution tuple is unpacked height first, then width, and the same order is passed to
    // StartLoop.
    var (height, width) = reader.GetResolution();
    var writer = new FrameWriter();
    writer.Open("/Users/sampleuser/Desktop/videos/output/test_1min_out_writer.mkv", width, height, 20, "rgb24", hasAudio: true);
    System.Threading.Thread.Sleep(1000);
    reader.StartLoop(height, width, "rgb24",
      () => Console.WriteLine("* on_before_iter"),
      null,
      (data, size, timestamp) =>
      {
        Console.WriteLine($"* video: {data} {size} {timestamp:F5}");
        writer.EncodeVideoFrame(data, timestamp);
      },
      (data, size, timestamp) =>
      {
        Console.WriteLine($"* audio: {data} {size} {timestamp:F5}");
        writer.EncodeAudioSample(data, size, timestamp);
      }
    );
    reader.Close();
  }

  #region Private
  private string OutputPath { get; set; } = string.Empty;
  private string InpPixFmtName { get; set; } = string.Empty;
  private string VideoCodecName { get; set; } = "mpeg4";
  private Dictionary<string, string> OptionsDict { get; set; } = [];
  private int Width { get; set; } = 0;
  private int Height { get; set; } = 0;
  private double Fps { get; set; } = 0;
  private int VideoBitrate { get; set; } = 0;
  private int GopSize { get; set; } = 0;
  private bool HasAudio { get; set; } = false;
  private OnMsgCallback OnMessage { get; set; } = (_) => {};
  /// <summary>
  /// Native writer handle; zero means not opened or already closed, and IsOpen tests only this.
  /// </summary>
  private IntPtr Writer = IntPtr.Zero;

  /// <summary>
  /// Messages arrive as a pointer to a UTF-8 string, using the cdecl convention that the native
  /// imports also use.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate void OnMsgCallback(IntPtr msg);

  [LibraryImport(NativeLibraryLoader.Ffio)]
  [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
  private static partial int FrameWriter_encode_video(IntPtr writer, IntPtr frameData, double ptsSec);

  [LibraryImport(NativeLibraryLoader.Ffio)]
  [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
  private static partial int FrameWriter_encode_audio(IntPtr writer, IntPtr audioData, nuint dataSize, double ptsSec);

  [LibraryImport(NativeLibraryLoader.Ffio)]
  [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
  private static partial void FrameWriter_close(IntPtr writer);

  /// <summary>
  /// Strings are marshalled as UTF-8, and hasAudio goes over as 1 or 0.
  /// </summary>
  [LibraryImport(NativeLibraryLoader.Ffio, EntryPoint = "FrameWriter_open", StringMarshalling = StringMarshalling.Utf8)]
  [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
  private static partial IntPtr FrameWriter_open(string outputPath, int width, int height, double fps, string videoCodecName, string optString, string inpPixFmtName, int videoBitrate, int gopSize, int hasAudio, OnMsgCallback onMsg);
  #endregion
}
