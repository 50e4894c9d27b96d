/*
 * Checks Nornevia's native media wrappers against the generated clip, whose fixed format sets the
 * expected numbers below, such as 50 frames and 76800 bytes per BGRA frame. The tests decode
 * through FrameReader callbacks, re-encode with MediaEncoder, cancel an encoder, convert with
 * ImageConverter, render with Cyren, resolve a link through a yt-dlp script and play frames with
 * VideoPlayer.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Nornevia;

namespace Nornevia.Tests;

/// <summary>
/// Points Nornevia at the native libraries as hosts do (dev_runtime/mio under the git root) and makes the test
/// clip: 160x120 at 25 fps, 2 s, testsrc with a 44.1 kHz sine (h264 + aac).
/// </summary>
static class TestMedia
{
    public static readonly string Dir = Directory.CreateTempSubdirectory("nornevia-tests-").FullName;
    public static readonly string Clip = Path.Combine(Dir, "clip.mp4");

    static TestMedia()
    {
        var root = AppContext.BaseDirectory;
        // Trimming is needed because BaseDirectory ends in a separator and GetDirectoryName of
        // "/a/b/" returns "/a/b", which would not move up; reaching the filesystem root without
        // finding .git gives null and throws.
        while (!Path.Exists(Path.Combine(root, ".git")))
            root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root)) ?? throw new DirectoryNotFoundException(".git");
        NativeLibraryLoader.ConfigurePath(Path.Combine(root, "dev_runtime", "mio"));
        var ffmpeg = Process.Start(Path.Combine(root, "dev_runtime", "mio", "ffmpeg"), ["-v", "error", "-y",
            "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=44100",
            "-t", "2", "-c:v", "libx264", "-pix_fmt", "yuv420p", "-c:a", "aac", Clip]);
        ffmpeg.WaitForExit();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Dir, true);
    }

    public static FrameReader Open(string path)
    {
        var reader = new FrameReader();
        Assert.True(reader.Open(path, null, null, _ => { }));
        return reader;
    }
}

public class NativeMediaTests
{
    const int W = 160, H = 120;

    public NativeMediaTests() => _ = TestMedia.Clip; // libraries configured and clip made before any native call

    [Fact]
    public void ReaderProbesClipAndOneLoopDeliversEveryFrameThenEndOfStream()
    {
        var reader = TestMedia.Open(TestMedia.Clip);
        var video = new List<double>();
        var ends = new List<string>();
        long frameBytes = 0, audioBytes = 0;
        try
        {
            Assert.Equal(25, reader.GetFps(), 3);
            Assert.Equal((H, W), reader.GetResolution());
            Assert.InRange(reader.GetDuration(), 1.95, 2.1);
            Assert.Equal("aac", reader.GetAudioCodec());
            // The asserts after Close rely on StartLoop running to the end of both streams before
            // it returns; a callback with a zero data pointer marks the end of its stream, and any
            // other call carries one frame or audio chunk.
            reader.StartLoop(H, W, "bgra", null, null,
                (data, size, t) => { if (data == 0) ends.Add("video"); else { video.Add(t); frameBytes = (long)size; } },
                (data, size, t) => { if (data == 0) ends.Add("audio"); else audioBytes += (long)size; });
        }
        finally
        {
            reader.Close();
        }
        // 2 s at 25 fps gives 50 frames, whose timestamps must rise strictly, and video must end
        // before audio.
        Assert.Equal(50, video.Count);
        Assert.True(video.Zip(video.Skip(1)).All(p => p.Second > p.First));
        Assert.Equal(W * H * 4, frameBytes);
        // 2 s × 48000 samples × 2 channels × 2 bytes = 384000 bytes, accepted within ±3%, that is
        // 372480 to 395520.
        Assert.InRange(audioBytes, 2 * 48000 * 4 * 0.97, 2 * 48000 * 4 * 1.03); // s16 stereo 48 kHz
        Assert.Equal(["video", "audio"], ends);
    }

    [Fact]
    public void SeekWithLoopBoundsDeliversOnlyTheBoundedRangeIntoAcquiredBuffers()
    {
        var reader = TestMedia.Open(TestMedia.Clip);
        // One yuv420p frame is a full luma plane plus two quarter-size chroma planes: 160×120×3/2
        // = 28800 bytes, reused for every frame.
        var pool = Marshal.AllocHGlobal(W * H * 3 / 2);
        var video = new List<double>();
        var audio = new List<double>();
        bool ownBuffer = true;
        try
        {
            // Bounds 0.8 and 1.2 with a seek to 0.8 cover 10 frames at 25 fps (0.80, 0.84, up to
            // 1.16); the assert below treats the upper bound as exclusive.
            reader.SetLoopTimeLwr(0.8);
            reader.SetLoopTimeUpr(1.2);
            Assert.True(reader.Seek(0.8));
            // Each time it is called, the acquire callback hands the reader the same pool and
            // fills four line sizes: W for luma, W/2 for each chroma plane, 0 for the unused
            // fourth; ownBuffer stays true only if every delivered frame is that pool at full
            // size.
            reader.StartLoop(H, W, "yuv420p", null,
                (out IntPtr buffer, IntPtr linesize, double t) => { buffer = pool; Marshal.Copy(new[] { W, W / 2, W / 2, 0 }, 0, linesize, 4); },
                (data, size, t) => { if (data != 0) { video.Add(t); ownBuffer &= data == pool && (int)size == W * H * 3 / 2; } },
                (data, size, t) => { if (data != 0) audio.Add(t); });
        }
        finally
        {
            reader.Close();
            Marshal.FreeHGlobal(pool);
        }
        Assert.Equal(10, video.Count);
        Assert.All(video.Concat(audio), t => Assert.InRange(t, 0.8, 1.2 - 1e-9));
        Assert.NotEmpty(audio);
        Assert.True(ownBuffer);
    }

    [Fact]
    public void MediaEncoderWritesMp4WithSizeFramesAndAudio()
    {
        var output = Path.Combine(TestMedia.Dir, "encoded.mp4");
        var reader = TestMedia.Open(TestMedia.Clip);
        try
        {
            // The using declaration disposes the encoder when the try block ends, so the output is
            // finished before the reader closes and before it is reopened below.
            using var encoder = new MediaEncoder(output, "bgra", H, W, reader.GetFps(), 1_000_000, hasAudio: true);
            reader.StartLoop(H, W, "bgra", null, null,
                (data, size, t) => { if (data != 0) encoder.EnqueueVideoData(data, (int)size, t); },
                (data, size, t) => { if (data != 0) encoder.EnqueueAudioData(data, (int)size, t); });
        }
        finally
        {
            reader.Close();
        }
        var back = TestMedia.Open(output);
        try
        {
            Assert.Equal((H, W), back.GetResolution());
            Assert.Equal(50, back.GetFrameCount());
            Assert.Equal("aac", back.GetAudioCodec());
        }
        finally
        {
            back.Close();
        }
    }

    [Fact]
    public async Task CancelledEncoderRefusesFramesInsteadOfBlockingTheProducer()
    {
        using var cts = new CancellationTokenSource();
        var encoder = new MediaEncoder(Path.Combine(TestMedia.Dir, "cancelled.mp4"), "bgra", H, W, 25, 1_000_000, hasAudio: false, cancellationToken: cts.Token);
        var frame = Marshal.AllocHGlobal(W * H * 4);
        try
        {
            cts.Cancel();
            // More frames than the queue holds: once nothing takes them, only the token can free the producer.
            var producer = Task.Run(() => { for (int i = 0; i < 10; i++) encoder.EnqueueVideoData(frame, W * H * 4, i / 25.0); });
            // If the producer stays blocked, WaitAsync throws TimeoutException after 30 s, which
            // is not an OperationCanceledException and so fails the test.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => producer.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        finally
        {
            Marshal.FreeHGlobal(frame);
        }
    }

    [Fact]
    public void ImageConverterRoundTripKeepsPattern()
    {
        var bgra = new byte[W * H * 4];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Each 8×8 block gets its own colour from its index; pixel (20, 9) is in block 2 +
                // 1×3 = 5, giving B 185, G 455 wrapped to 199, R 190.
                int block = x / 8 + y / 8 * 3;
                bgra[(y * W + x) * 4 + 0] = (byte)(block * 37);
                bgra[(y * W + x) * 4 + 1] = (byte)(block * 91);
                bgra[(y * W + x) * 4 + 2] = (byte)(255 - block * 13);
                bgra[(y * W + x) * 4 + 3] = 255;
            }
        byte[][] yuv = [new byte[W * H], new byte[W * H / 4], new byte[W * H / 4]];
        var back = new byte[W * H * 4];
        using (var toYuv = new ImageConverter(W, H, "bgra", W, H, "yuv420p"))
            toYuv.Convert([bgra], [W * 4, 0, 0, 0], yuv, [W, W / 2, W / 2, 0]);
        using (var toBgra = new ImageConverter(W, H, "yuv420p", W, H, "bgra"))
            toBgra.Convert(yuv, [W, W / 2, W / 2, 0], [back], [W * 4, 0, 0, 0]);
        // Only pixels 2 to 5 of each block's rows and columns are checked, away from edges where
        // subsampled chroma mixes neighbouring blocks, and each channel may drift by 6.
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                if (x % 8 is > 1 and < 6 && y % 8 is > 1 and < 6) // block interiors: chroma is subsampled
                    for (int c = 0; c < 4; c++)
                        Assert.InRange(back[(y * W + x) * 4 + c] - bgra[(y * W + x) * 4 + c], -6, 6);
    }

    [Fact]
    public unsafe void CyrenRenderPutsTexturePixelAtUvInViewCentre()
    {
        const int TW = 64, TH = 32, O = 33, X = 40, Y = 10;
        var tex = new byte[TW * TH * 4];
        // Each texel's colour records its position as B = 4x, G = 8y and R 77, so texel (40, 10)
        // is (160, 80, 77, 255).
        for (int y = 0; y < TH; y++)
            for (int x = 0; x < TW; x++)
                (tex[(y * TW + x) * 4], tex[(y * TW + x) * 4 + 1], tex[(y * TW + x) * 4 + 2], tex[(y * TW + x) * 4 + 3]) = ((byte)(x * 4), (byte)(y * 8), 77, 255);
        var view = new byte[O * O * 4];
        using var context = Cyren.CreateRenderContext(TW, TH, TW * 4, 0, 0, Cyren.CyrenPixelFormat.Bgra);
        Cyren.SetOutput(context, O, O, O * 4, 0, 0);
        Cyren.SetProjection(context, 90, 0, 0, 0);
        fixed (byte* src = tex, dst = view)
            Cyren.Render(context, (nint)dst, 0, 0, O, O, O * 4, 0, 0, (nint)src, 0, 0, TW, TH, TW * 4, 0, 0, (X + 0.5f) / TW, (Y + 0.5f) / TH, 10);
        // With the odd output size of 33 the centre pixel is (16, 16), at byte (16×33 + 16)×4 =
        // 2176.
        int centre = (O / 2 * O + O / 2) * 4;
        Assert.Equal([X * 4, Y * 8, 77, 255], view[centre..(centre + 4)].Select(b => (int)b));
        // These read the B byte of the middle row's last pixel and the G byte of the top row's
        // middle pixel, against the centre texel's B 160 and G 80.
        Assert.True(view[(O / 2 * O + O - 1) * 4] > X * 4);     // right edge looks further right
        Assert.True(view[(O / 2) * 4 + 1] < Y * 8);              // top edge looks further up
    }

    [Fact]
    public async Task LinkWithSeparateVideoAndAudioUrlsBecomesPlaylistWithTheUrlsUnchanged()
    {
        // A loopback listener on a free port answers one connection with an empty 200 reply;
        // awaiting server below completes only after ResolvePathIfLink has connected to the link.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var link = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/watch";
        var server = Task.Run(async () =>
        {
            using var connection = await listener.AcceptTcpClientAsync();
            await connection.GetStream().WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        });
        string[] urls = [link + "/v.mp4?a=1&b=2", link + "/a.m4a?c=3&d=4"];
        var ytdlp = Path.Combine(TestMedia.Dir, "yt-dlp");
        // The script prints the two URLs on separate lines; single quotes keep ? and & literal in
        // sh, and the query strings must reach the playlist unchanged.
        File.WriteAllText(ytdlp, $"#!/bin/sh\necho '{urls[0]}'\necho '{urls[1]}'\n");
        File.SetUnixFileMode(ytdlp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        VideoPlayer.YtdlpOverridePath = ytdlp;

        var (playlist, _) = await VideoPlayer.ResolvePathIfLink(link);

        await server;
        var ns = System.Xml.Linq.XNamespace.Get("urn:mpeg:dash:schema:mpd:2011");
        // The playlist file is a DASH manifest whose BaseURL elements, in document order, must
        // equal the two URLs.
        Assert.Equal(urls, System.Xml.Linq.XDocument.Load(playlist).Descendants(ns + "BaseURL").Select(e => e.Value));
    }

    [Fact]
    public async Task VideoPlayerDeliversBgraFramesOfClipSize()
    {
        var player = new VideoPlayer();
        Assert.True(await player.Open(TestMedia.Clip, log: _ => { }));
        Assert.Equal((H, W), player.OutputResolution);
        byte[]? first = null;
        int frames = 0;
        // The handler copies the first frame's BGRA bytes from the pointer in Item1 and queues
        // ExitLoop after the fifth frame; a count of exactly 5 means no frame arrives after that
        // message is handled.
        player.OnNewFrame = frame =>
        {
            if (first == null)
                Marshal.Copy(frame.Item1, first = new byte[W * H * 4], 0, W * H * 4);
            if (++frames == 5)
                player.QueueMessages([new VideoPlayerMessage_ExitLoop()]);
        };
        var (ok, _) = await Task.Run(() => player.StartLoop([new VideoPlayerMessage_Play()]));
        player.Close();
        Assert.True(ok);
        Assert.Equal(5, frames);
        // GetFrame decodes the clip's first frame straight from the file, and the player's first
        // frame must match it byte for byte.
        var (expected, _) = FrameReader.GetFrame(TestMedia.Clip, H, W, "bgra", null, _ => { });
        Assert.Equal(expected, first);
    }
}
