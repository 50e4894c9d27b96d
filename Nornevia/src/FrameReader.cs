/*
 * Wraps a native reader handle from the ffio library. Open adjusts network options and builds an
 * option string; for concat input it may also write a temporary list with per-entry durations
 * before it obtains the handle. Query methods such as fps, duration, codecs, resolution and loop
 * bounds forward to native getters. StartLoop hands managed callbacks to the native loop, and
 * ExitLoop asks it to stop. GetFrame combines Seek and StartLoop to copy out one frame, and Close
 * releases the handle and the temporary list; most members throw while the handle is zero, so Open
 * must come first.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Net.Http;

namespace Nornevia;

public partial class FrameReader
{

	/// <summary>
	/// One shared client, used only to download remote HLS playlists in GetHlsPlaylistDuration.
	/// </summary>
	static readonly HttpClient HttpClient = new();

	/// <summary>
	/// The delegate types below are marshalled as cdecl function pointers. Their parameter lists
	/// must match the native callback signatures exactly, because a mismatch is not caught at
	/// compile time.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void AcquireOuputBufferCallback(out IntPtr buffer, IntPtr linesize, double timestamp);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void OnMsgCallback(IntPtr msg);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void OnBeforeIterCallback();

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void OnDataCallback(IntPtr data, nuint size, double timestamp);

	/// <summary>
	/// Declared without EntryPoint, so the native symbol name is taken from the method name.
	/// </summary>
	[LibraryImport("ffio")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial void FrameReader_set_on_msg(nint reader, OnMsgCallback? onMsg);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_fps")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial double FrameReader_get_fps(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_duration")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial double FrameReader_get_duration(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_nframes")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial long FrameReader_get_nframes(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_video_codec")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial IntPtr FrameReader_get_video_codec(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_audio_codec")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial IntPtr FrameReader_get_audio_codec(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_video_height")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial int FrameReader_get_video_height(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_video_width")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial int FrameReader_get_video_width(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_video_start_time")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial double FrameReader_get_video_start_time(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_is_sound_available")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial int FrameReader_is_sound_available(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_seek")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial int FrameReader_seek(IntPtr reader, double t);

	[LibraryImport("ffio", EntryPoint = "FrameReader_close")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial void FrameReader_close(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_set_loop_t_lwr")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial void FrameReader_set_loop_t_lwr(IntPtr reader, double t);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_loop_t_lwr")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial double FrameReader_get_loop_t_lwr(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "FrameReader_set_loop_t_upr")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial void FrameReader_set_loop_t_upr(IntPtr reader, double t);

	[LibraryImport("ffio", EntryPoint = "FrameReader_get_loop_t_upr")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial double FrameReader_get_loop_t_upr(IntPtr reader);

	[LibraryImport("ffio", EntryPoint = "Framereader_exit_loop")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial void Framereader_exit_loop(IntPtr reader);

	/// <summary>
	/// All three strings are passed as UTF-8, and the option string uses the key::value; form built
	/// in Open.
	/// </summary>
	[LibraryImport("ffio", EntryPoint = "FrameReader_open")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial IntPtr FrameReader_open([MarshalUsing(typeof(Utf8StringMarshaller))]string path, [MarshalUsing(typeof(Utf8StringMarshaller))]string optDict, [MarshalUsing(typeof(Utf8StringMarshaller))]string fmtString, OnMsgCallback onMsg);

	[LibraryImport("ffio", EntryPoint = "FrameReader_start_loop")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	private static partial void FrameReader_start_loop(IntPtr reader, int rHeight, int rWidth, [MarshalUsing(typeof(Utf8StringMarshaller))]string pixfmtOut, OnBeforeIterCallback onBeforeIter, AcquireOuputBufferCallback? acquireOuputBuffer, OnDataCallback onVideoData, OnDataCallback onAudioData);

	/// <summary>
	/// Needs only a path, not an open handle; GetDuration calls it when the native duration is not
	/// positive and the source is not an HLS playlist.
	/// </summary>
	[LibraryImport("ffio", EntryPoint = "get_video_duration_via_pts")]
	[UnmanagedCallConv(CallConvs = new Type[] { typeof(CallConvCdecl) })]
	public static partial double get_video_duration_via_pts([MarshalUsing(typeof(Utf8StringMarshaller))] string path);

	/// <summary>
	/// After Open this can differ from the caller's source, because for concat input it becomes the
	/// rewritten list's path; Close resets it to empty.
	/// </summary>
	public string Source { get; private set; } = string.Empty;
	public string? Format { get; private set; }

	/// <summary>
	/// Path of a rewritten concat list, owned by the reader: it must outlive
	/// the underlying demuxer (Open returns before the reader is closed), so
	/// it is deleted on <see cref="Close"/>.
	/// </summary>
	private string? TempConcatList;

	/// <summary>
	/// Callback delegates live in fields so they stay reachable for the garbage collector as long
	/// as this reader is. A delegate referenced only through a native function pointer could
	/// otherwise be collected. The defaults are no-ops.
	/// </summary>
	OnMsgCallback OnMsg = (msg) => { };
	OnBeforeIterCallback OnBeforeIter = () => { };
	AcquireOuputBufferCallback? AcquireOuputBuffer;
	OnDataCallback OnVideoData = (data, size, timestamp) => { };
	OnDataCallback OnAudioData = (data, size, timestamp) => { };

	/// <summary>
	/// Native handle, where zero means not open. Most methods throw while it is zero, and Close
	/// sets it back to zero.
	/// </summary>
	private IntPtr Reader;

	public bool Open(string source, Dictionary<string,string>? options, string? format, Action<string> log)
	{
		Source = source;
		Format = format;
		// Zero message pointers are ignored; any other pointer is read as UTF-8 and forwarded to
		// log.
		OnMsg = (msg) => {if(msg != 0) log?.Invoke(Marshal.PtrToStringUTF8(msg) ?? string.Empty); };
		// A new dictionary is created only when none is given. Caller-supplied dictionaries
		// receive the entries that InferNetworkFlags adds.
		options ??= new Dictionary<string, string>();
		InferNetworkFlags(source, options);

		// The "concat:" ffmpeg demuxer only discovers a file's streams while
		// switching to it, i.e. when reaching its FIRST boundary - late in a
		// long-running concat, when no further boundary is crossed and the
		// stream is silently dropped from the output. A pre-opened concat
		// file declaring "duration" for every entry (documented ffmpeg
		// idiom) makes the demuxer open all entries at open time and fix the
		// pooled stream set up front.
		string? rewritten = null;
		// The format comparison is case-sensitive, so only the exact string "concat" triggers the
		// rewrite.
		if (format == "concat")
		{
			rewritten = WriteConcatListWithDurations(source, log);
			if (rewritten != null)
			{
				log?.Invoke("Nornevia.FrameReader.Open: concat list rewritten with durations: " + rewritten);
				TempConcatList = rewritten;
				Source = rewritten;
			}
		}

		string optStr = string.Empty;
		if(options != null)
		{
			optStr = "";
			// Each pair becomes key::value;, e.g. reconnect=1 and buffer_size=2097152 give
			// "reconnect::1;buffer_size::2097152;". Pairs appear in dictionary enumeration order.
			foreach((string key, string val) in options)
			{
				optStr += $"{key}::{val};";
			}
		}

		// Format may be null here, because the static helpers pass null. The null-forgiving
		// operator only silences the compiler, and Utf8StringMarshaller passes a null string as a
		// null pointer.
		Reader = FrameReader_open(Source, optStr, Format!, OnMsg);
		// Any nonzero handle counts as success.
		return (nuint)Reader > 0;
	}

	public bool IsOpen()
	{
		return Reader != IntPtr.Zero;
	}

	public bool IsSourceCaptureDevice()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		switch(Format)
		{
			// Format is lowercased before comparing, so "DShow" or "V4L2" also match; a null
			// Format falls through to default.
			case not null when Format.ToLower().Equals("dshow") || Format.ToLower().Equals("avfoundation") || Format.ToLower().Equals("v4l2"):
				return true;
			default:
				return false;
		}
	}

	public bool IsSourceStreamPrefix()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		// The prefix test is case-insensitive and uses Source, which may be the rewritten concat
		// list rather than the caller's string.
		string[] prefixes = new string[]{"rtsp://", "rtsps://", "rtmp://", "rtmps://", "srt://", "udp://", "tcp://", "rtp://"};
		return prefixes.Any(prefix => Source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
	}

	public bool IsSdpSource()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		return IsSdpSource(Source);
	}

	/// <summary>
	/// Whether <paramref name="source"/> addresses an SDP session description
	/// (RFC 4566) - a file path or a URL. Such sources describe a live stream
	/// destined for the demuxer's RTP depacketisation, so a non-seekable
	/// source is an expected input, not a malformed one.
	/// </summary>
	internal static bool IsSdpSource(string source)
	{
		if(source == null)
			return false;
		if(Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) &&
			(uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
		{
			return uri.AbsolutePath.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase);
		}
		return source.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase);
	}

	public void SetOnMsg(Action<string> log)
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		OnMsg = (msg) => {if(msg != 0) log?.Invoke(Marshal.PtrToStringUTF8(msg) ?? string.Empty); };
		// The field is replaced before the new delegate is registered, so this reader stops
		// referencing the previous one.
		FrameReader_set_on_msg(Reader, OnMsg);
	}

	public double GetFps()
	{
		if(Reader == 0)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		return FrameReader_get_fps(Reader);
	}

	public double GetDuration()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");

		if(Format == "concat")
		{
			// The demuxer may know the exact duration itself (it parses its
			// own list). Otherwise sum the listed files.
			double concatDur = FrameReader_get_duration(Reader);
			if(concatDur > 0.0)
				return concatDur;
			double sum = 0.0;
			// Source is the rewritten list when one was written. Its extra duration lines are
			// skipped by ConcatListFile, and each entry is probed through a separate reader;
			// entries of 10 s and 12.5 s sum to 22.5.
			foreach(string line in File.ReadAllLines(Source))
			{
				string? entry = ConcatListFile(line);
				if(entry == null)
					continue;
				sum += GetDuration(ResolveConcatEntry(Source, entry), Console.WriteLine, null);
			}
			return sum;
		}
		
		// Live inputs report 0.0 without asking the native reader. The concat case is handled
		// above, before these checks.
		if(IsSourceStreamPrefix() || IsSourceCaptureDevice() || IsSdpSource())
			return 0.0;

		double duration = FrameReader_get_duration(Reader);
		// A non-positive native value falls back: HLS playlists are summed from their segment
		// lines, and anything else goes to get_video_duration_via_pts.
		if(duration <= 0.0)
		{
			if(IsHlsPlaylist(Source))
				duration = GetHlsPlaylistDuration(Source);
			else
				duration = get_video_duration_via_pts(Source);
		}

		return duration;
	}

	/// <summary>
	/// Manual exercise: opens with an empty format string, prints properties, runs a loop that
	/// passes 1280 as rHeight and 720 as rWidth and prints every callback, then closes.
	/// </summary>
	public static void Test(string path)
	{
		FrameReader reader = new FrameReader();
		Dictionary<string, string> options = new Dictionary<string, string>();
		reader.Open(path, options, string.Empty, msg => {Console.WriteLine("* [nornevia] " + msg);});

		Console.WriteLine($"* fps: {reader.GetFps()}");
		Console.WriteLine($"* duration: {reader.GetDuration()}");
		Console.WriteLine($"* resolution: {reader.GetResolution()}");
		
		reader.StartLoop(1280, 720, "rgb24", () => {Console.WriteLine("* on_before_iter");}, null, (data, size, timestamp) => {Console.WriteLine($"* video: {data} {size} {timestamp:F5}");}, (data, size, timestamp) => {Console.WriteLine($"* audio: {data} {size} {timestamp:F5}");}); 
		
		reader.Close();
	}

	/// <summary>
	/// The total number of frames in the source, or 0 when it is unknown.
	/// </summary>
	public long GetFrameCount()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		long count = FrameReader_get_nframes(Reader);
		// A negative value means "unknown". Clamp so callers can sum without
		// producing a negative total.
		return count < 0 ? 0 : count;
	}

	/// <summary>
	/// Uses a throwaway reader with a null format; a failed Open gives 0.0. It is also called once
	/// per concat entry while a list is summed or rewritten.
	/// </summary>
	public static double GetDuration(string videoPath, Action<string> log, Dictionary<string, string>? options = null)
	{
		FrameReader reader = new FrameReader();
		if(!reader.Open(videoPath, options, null, log))
			return 0.0;
		double duration = reader.GetDuration();
		reader.Close();
		return duration;
	}

	public string GetVideoCodec()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		IntPtr codecPtr = FrameReader_get_video_codec(Reader);
		// Codec names are read as ANSI, unlike log messages, which are read as UTF-8; a null
		// pointer gives an empty string.
		return Marshal.PtrToStringAnsi(codecPtr) ?? string.Empty;
	}

	public string GetAudioCodec()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		IntPtr codecPtr = FrameReader_get_audio_codec(Reader);
		return Marshal.PtrToStringAnsi(codecPtr) ?? string.Empty;
	}

	public (int Height, int Width) GetResolution()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		// Height comes first, matching the rHeight, rWidth order of StartLoop.
		int height = FrameReader_get_video_height(Reader);
		int width = FrameReader_get_video_width(Reader);
		return (height, width);
	}

	public double GetStartTime()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		return FrameReader_get_video_start_time(Reader);
	}

	public static double GetStartTime(string videoPath, Action<string> log)
	{
		FrameReader reader = new FrameReader();
		reader.Open(videoPath, null, null, log);
		double start = reader.GetStartTime();
		reader.Close();
		return start;
	}

	/// <summary>
	/// Get frame from video at given timestamp. Returns a pair which contains the frame data and timestamp.
	/// If timestamp is null, returns the first frame.
	/// </summary>
	public static (byte[]? Frame, double Timestamp) GetFrame(string videoPath, int h, int w, string pixfmt_out, double? timestamp, Action<string> log, Dictionary<string, string>? options = null)
	{
		// The finally block closes the reader even when the instance GetFrame throws, and then the
		// exception reaches the caller.
		FrameReader reader = new FrameReader();
		if(!reader.Open(videoPath, options, null, log))
		{
			log($"[Nornevia.FrameReader.GetFrame] FrameReader.Open('{videoPath}') error)");
			return (null, 0.0);
		}
		
		log($"[Nornevia.FrameReader.GetFrame] FrameReader.Open('{videoPath}') success)");
		try
		{
			return reader.GetFrame(h, w, pixfmt_out, timestamp, log);
		}
		finally
		{
			reader.Close();
		}
	}

	/// <summary>
	/// Hard ceiling for <see cref="GetFrame"/>: a request whose timestamp
	/// lands in an undecodable hole (a damaged region or a trailing gap past
	/// the last keyframe) never yields a frame, and a loop with no other
	/// bound would flip through the entire remaining stream before failing.
	/// </summary>
	private const int MaxGetFrameAttempts = 1000;

	public (byte[]? Frame, double Timestamp) GetFrame(int h, int w, string pixfmt_out, double? timestamp, Action<string> log)
	{
		// Keep the loop open until the first frame is copied, but bound it:
		// a request that lands in an undecodable hole never sets
		// obtainedTimestamp and the loop would otherwise run to EOF.
		int iterations = 0;
		byte[]? bytes = null;
		double obtainedTimestamp = 0.0;
		// The seek runs before the loop starts. How close the delivered frame lands is reported
		// afterwards by comparing timestamps.
		if(timestamp != null) {
			Seek(timestamp.Value);
		}
		
		StartLoop(h, w, pixfmt_out, () => {
			// Counted before each iteration: the 1001st call exceeds MaxGetFrameAttempts and
			// requests exit.
			if(++iterations > MaxGetFrameAttempts)
			{
				log($"[Nornevia.FrameReader.GetFrame] frame cap ({MaxGetFrameAttempts}) reached without a usable frame; giving up");
				ExitLoop();
			}
		}, null, (data, size, t) => {
			// Only the first delivered frame is kept, and any later video callbacks are only
			// logged.
			if(bytes == null)
			{
				log($"[Nornevia.FrameReader.GetFrame] obtained {size} frame bytes (pointer: {data}) for time {t} [s]");
				int byteCount = (int)size;
				// Null or empty data ends the loop with bytes still null, so the caller sees a
				// missing frame rather than a zero-length array.
				if(data == IntPtr.Zero || byteCount <= 0)
				{
					log("[Nornevia.FrameReader.GetFrame] callback returned no frame data; treating as frame-unavailable");
					ExitLoop();
					return;
				}
				// Copied into a managed array so the returned frame does not refer to the native
				// pointer.
				bytes = new byte[byteCount];
				Marshal.Copy(data, bytes, 0, byteCount);
				obtainedTimestamp = t;
				ExitLoop();
			} else {
				log($"[Nornevia.FrameReader.GetFrame] discarding this frame");
			}
		}, (data, size, t) => {});
		
		// The result is read once StartLoop has returned. A null here means the cap was hit, empty
		// data arrived, or no video callback delivered a frame.
		if(bytes == null) {
			log($"[Nornevia.FrameReader.GetFrame] error: frame bytes is null");
		}

		// Any nonzero difference is logged, e.g. a request for 5.0 answered at 4.96 logs about
		// 0.04. Without a frame, obtainedTimestamp stays 0.0, so the full requested time is
		// logged.
		if(timestamp != null && Math.Abs(obtainedTimestamp - timestamp.Value) > 0.0) {
			// could be normal in some cases
			log($"[Nornevia.FrameReader.GetFrame] timestamp diff: {Math.Abs(obtainedTimestamp - timestamp.Value)}");
		}
		
		return (bytes, obtainedTimestamp);
	}

	public bool HasAudio()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		// Any nonzero native result counts as true.
		return FrameReader_is_sound_available(Reader) != 0;
	}

	public bool Seek(double t)
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		// Only a native result of 1 means success; any other value gives false.
		return 1 == FrameReader_seek(Reader, t);
	}

	public void SetLoopTimeLwr(double t)
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		// The value goes straight to the native reader, with no range or order check against the
		// upper bound here.
		FrameReader_set_loop_t_lwr(Reader, t);
	}

	public double GetLoopTimeLwr()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		return FrameReader_get_loop_t_lwr(Reader);
	}

	public void SetLoopTimeUpr(double t)
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		FrameReader_set_loop_t_upr(Reader, t);
	}

	public double GetLoopTimeUpr()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		return FrameReader_get_loop_t_upr(Reader);
	}

	public void StartLoop(int rHeight, int rWidth, string pixfmt, OnBeforeIterCallback? onBeforeIter, AcquireOuputBufferCallback? acquireOutputBuffer, OnDataCallback? onVideoData, OnDataCallback? onAudioData)
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		// Null callbacks become no-ops, except acquireOutputBuffer, which stays null and is passed
		// as a null function pointer.
		OnBeforeIter = onBeforeIter ?? (() => {});
		AcquireOuputBuffer = acquireOutputBuffer;
		OnVideoData = onVideoData ?? ((data, size, timestamp) => {});
		OnAudioData = onAudioData ?? ((data, size, timestamp) => {});
		// The delegates are passed from the fields, so references to them outlive this call.
		FrameReader_start_loop(Reader, rHeight, rWidth, pixfmt, OnBeforeIter, AcquireOuputBuffer, OnVideoData, OnAudioData);
	}

	/// <summary>
	/// Schedules the end of the running loop.
	/// </summary>
	public void ExitLoop()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		Framereader_exit_loop(Reader);
	}

	public void Close()
	{
		if(Reader == IntPtr.Zero)
			throw new Exception("Nornevia.FrameReader: pointer is NULL");
		FrameReader_close(Reader);
		// The native handle is closed before the list file is deleted.
		if(TempConcatList != null)
		{
			try { File.Delete(TempConcatList); } catch { /* temp file cleanup is best-effort */ }
			TempConcatList = null;
		}
		// After this reset, further calls throw, including a second Close; the same object can be
		// opened again with Open.
		Reader = 0;
		Source = string.Empty;
		Format = null;
	}

	private static void InferNetworkFlags(string source, Dictionary<string, string> options)
	{
		if(source == null)
			return;

		// The async: prefix is stripped only for classification; Open still passes its own
		// unchanged string to the native reader.
		if(source.StartsWith("async:", StringComparison.OrdinalIgnoreCase))
			source = source.Substring("async:".Length);

		bool isHttp = source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
			source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
		if(isHttp)
		{
			// For this one host, request-size options of 131072 bytes are added on top of the
			// general reconnect set.
			if(source.Contains("googlevideo.com", StringComparison.OrdinalIgnoreCase))
			{
				options.TryAdd("multiple_requests", "0");
				options.TryAdd("request_size", "131072");
				options.TryAdd("short_seek_size", "131072");
			}
			// TryAdd never overwrites, so caller values win; a caller's reconnect_delay_max of 30
			// stays 30.
			options.TryAdd("reconnect", "1");
			options.TryAdd("reconnect_streamed", "1");
			options.TryAdd("reconnect_on_network_error", "1");
			options.TryAdd("reconnect_delay_max", "10");
		}

		bool isSdp = IsSdpSource(source);
		if(isSdp || source.StartsWith("rtp://", StringComparison.OrdinalIgnoreCase))
		{
			if(isSdp && !isHttp)
			{
				options.TryAdd("protocol_whitelist", "file,crypto,data,rtp,udp");
			}
			options.TryAdd("buffer_size", "2097152");
		}
	}

	/// <summary>
	/// Returns a new list path, or null whenever the original should be used unchanged: an
	/// unreadable list, durations already present, an entry whose duration cannot be probed, or a
	/// failed write.
	/// </summary>
	private static string? WriteConcatListWithDurations(string listPath, Action<string>? log)
	{
		string[] lines;
		try
		{
			lines = File.ReadAllLines(listPath);
		}
		catch
		{
			return null; // unreadable/vanished: let the demuxer surface it
		}
		// Idempotent: an author-written list with durations already is left as
		// is - the demuxer consumes the original.
		if(lines.Any(l => l.TrimStart().StartsWith("duration ", StringComparison.OrdinalIgnoreCase)))
			return null;
		// The capacity is twice the line count, since each file line may gain one duration line.
		List<string> output = new List<string>(lines.Length * 2);
		foreach(string line in lines)
		{
			// Every original line is kept in order, and a duration line follows each file line,
			// e.g. "file 'a.mp4'" then "duration 10.000000".
			output.Add(line);
			string? entry = ConcatListFile(line);
			if(entry == null)
				continue;
			string entryPath = ResolveConcatEntry(listPath, entry);
			// Each probe opens its own reader, so a list of n entries costs n extra opens before
			// the real one.
			double dur = GetDuration(entryPath, log ?? (_ => {}), null);
			if(dur <= 0.0)
			{
				// Cannot prove the timeline exactly: keep the list as is and
				// let the demuxer do its own pre-open parse (best effort).
				log?.Invoke($"Nornevia.FrameReader: cannot probe duration of concat entry '{entry}', list left as is");
				return null;
			}
			// F6 with the invariant culture keeps a dot as the decimal separator whatever the
			// locale: 12.5 becomes "12.500000".
			output.Add("duration " + dur.ToString("F6", CultureInfo.InvariantCulture));
		}
		// Written as a hidden file beside the original list so relative entries resolve against
		// the same directory; /data/list.txt gives /data/.list.txt.<32 hex digits>.nornevia.
		string temp = Path.Combine(
			Path.GetDirectoryName(Path.GetFullPath(listPath)) ?? ".",
			$".{Path.GetFileName(listPath)}.{Guid.NewGuid():N}.nornevia");
		try
		{
			File.WriteAllLines(temp, output);
		}
		catch
		{
			return null;
		}
		return temp;
	}

	/// <summary>
	/// The file named by one concat-list line (anything else: null). Handles
	/// the quoting ffconcat files may use and ignores the keyword case.
	/// </summary>
	internal static string? ConcatListFile(string line)
	{
		// "file 'a b.mp4'" gives "a b.mp4" and "FILE x.mp4" gives "x.mp4". A bare "file" gives
		// null because the keyword must be followed by a space, and "duration 10" also gives null.
		line = line.Trim();
		if(!line.StartsWith("file ", StringComparison.OrdinalIgnoreCase))
			return null;
		string file = line.Substring(5).Trim();
		// Quotes are removed only when both ends carry the same quote character and the string has
		// at least two characters.
		if(file.Length >= 2 && (file[0] == '\'' || file[0] == '"') && file[file.Length - 1] == file[0])
			file = file.Substring(1, file.Length - 2);
		return file;
	}

	/// <summary>
	/// A concat-list entry, resolved against the list's directory unless the
	/// entry is already absolute or a URI (ffmpeg semantics).
	/// </summary>
	private static string ResolveConcatEntry(string listPath, string entry)
	{
		if(Path.IsPathRooted(entry) || entry.Contains("://"))
			return entry;
		string dir = Path.GetDirectoryName(Path.GetFullPath(listPath)) ?? ".";
		return Path.Combine(dir, entry);
	}

	private static double GetHlsPlaylistDuration(string playlistPath)
	{
		string? downloaded = null;
		try
		{
			// A remote playlist is downloaded synchronously into a temporary file and then parsed
			// like a local one; the finally block removes that file.
			if(Uri.TryCreate(playlistPath, UriKind.Absolute, out Uri? playlistUri) &&
				(playlistUri.Scheme == Uri.UriSchemeHttp || playlistUri.Scheme == Uri.UriSchemeHttps))
			{
				downloaded = Path.Combine(Path.GetTempPath(), $"hls-{Guid.NewGuid():N}.m3u8");
				string text = HttpClient.GetStringAsync(playlistUri).GetAwaiter().GetResult();
				File.WriteAllText(downloaded, text);
				playlistPath = downloaded;
			}

			double duration = 0.0;
			using FileStream fs = new FileStream(playlistPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			using StreamReader sr = new StreamReader(fs);
			string? line;
			while((line = sr.ReadLine()) != null)
			{
				// Only #EXTINF lines count: "#EXTINF:9.009,title" adds 9.009 and unparsable values
				// are skipped. A playlist without such lines, e.g. one that only lists variant
				// streams, yields 0.
				if(line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
				{
					string value = line.Substring("#EXTINF:".Length);
					int comma = value.IndexOf(',');
					string durationText = comma >= 0 ? value.Substring(0, comma) : value;
					if(double.TryParse(durationText, NumberStyles.Float, CultureInfo.InvariantCulture, out double segDur))
						duration += segDur;
				}
			}
			return duration;
		}
		catch
		{
			// A failed download or read yields 0.0, which GetDuration returns as is.
			return 0.0;
		}
		finally
		{
			if(downloaded != null)
			{
				try { File.Delete(downloaded); } catch { /* temp file cleanup is best-effort */ }
			}
		}
	}

	private static bool IsHlsPlaylist(string path)
	{
		if(string.IsNullOrWhiteSpace(path))
			return false;
		if(Uri.TryCreate(path, UriKind.Absolute, out Uri? uri))
			path = uri.AbsolutePath;
		return path.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ||
			path.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase);
	}
}
