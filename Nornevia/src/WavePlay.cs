/*
 * Wraps a native waveplay library for audio output through cdecl P/Invoke calls. The first
 * successful construction runs a process-wide init, tracked in a static flag, and each instance
 * then holds its own native context handle. Every instance method returns quietly when that handle
 * is zero, so a failed init or a closed player turns calls into no-ops. Close frees the handle and
 * zeroes it, and the finalizer calls Close.
 */
using System;
using System.Runtime.InteropServices;

namespace Nornevia;

public class WavePlay
{
    [DllImport("waveplay", CallingConvention = CallingConvention.Cdecl)]
    static extern int waveplay_init();

    [DllImport("waveplay", CallingConvention = CallingConvention.Cdecl)]
    static extern void waveplay_deinit();

    [DllImport("waveplay", CallingConvention = CallingConvention.Cdecl)]
    static extern nint waveplay_new();

    [DllImport("waveplay", CallingConvention = CallingConvention.Cdecl)]
    static extern void waveplay_delete(nint audio_device);

    [DllImport("waveplay", CallingConvention = CallingConvention.Cdecl)]
    static extern void waveplay_queue(nint audio_device, nint buffer, int nbytes, int volume);

    [DllImport("waveplay", CallingConvention = CallingConvention.Cdecl)]
    static extern void waveplay_play(nint audio_device);

    [DllImport("waveplay", CallingConvention = CallingConvention.Cdecl)]
    static extern void waveplay_pause(nint audio_device);

    [DllImport("waveplay", CallingConvention = CallingConvention.Cdecl)]
    static extern void waveplay_flush(nint audio_device);

    [DllImport("waveplay", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void waveplay_play_from_stream(byte* stream, int volume);

    /// <summary>
    /// Shared by all instances and set only after waveplay_init returns nonzero, so a failed init
    /// is tried again by the next constructor.
    /// </summary>
    static bool WaveplayGlobalInit = false;
    public int Volume = 100;
    nint Context = IntPtr.Zero;

    public WavePlay()
    {
        if (!WaveplayGlobalInit)
        {
            // A zero result leaves Context at zero, so Ready reports false for this instance.
            if (waveplay_init() == 0) return;
            WaveplayGlobalInit = true;
        }
        Context = waveplay_new();
    }

    public bool Ready()
    {
        if (Context == IntPtr.Zero) return false;

        return true;
    }

    public void Queue(nint buffer, int nbytes)
    {
        if (Context == IntPtr.Zero) return;
        // With Volume at zero or below, the buffer is dropped instead of queued.
        if (Volume > 0) waveplay_queue(Context, buffer, nbytes, Volume);
    }
    public void Play()
    {
        if (Context == IntPtr.Zero) return;
        waveplay_play(Context);
    }
    public void Pause()
    {
        if (Context == IntPtr.Zero) return;
        waveplay_pause(Context);
    }
    public void Flush()
    {
        if (Context == IntPtr.Zero) return;
        waveplay_flush(Context);
    }
    public void Close()
    {
        if (Context == IntPtr.Zero) return;
        waveplay_delete(Context);
        // Zeroing the handle makes any later Close, including the one from the finalizer, a no-op
        // instead of a second delete.
        Context = IntPtr.Zero;
    }

    ~WavePlay()
    {
        Close();
    }

    /// <summary>
    /// Static and tied to no instance context; the caller supplies the raw stream pointer and the
    /// volume.
    /// </summary>
    internal unsafe static void PlayFromStream(byte* stream, int volume) => waveplay_play_from_stream(stream, volume);
}
