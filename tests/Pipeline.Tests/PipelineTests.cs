/*
 * Runs the built pipelines end to end on short clips and checks their output with ffprobe.
 * MediaFixture is shared through IClassFixture. It configures native and ffmpeg paths once, then
 * makes the clips and a side-by-side maps archive in one temp directory. Basic sets the common
 * options: a 160x90 libx264 output and a 0.4 s frame buffer. The tests cover frame counts, audio,
 * pool release, tracking, pause, cancellation, error propagation, field polygon and camera
 * orientation resolution, and stitching.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Core.Pipeline.Stages.Produce;
using Core.Runtime;
using Core.Runtime.Builders;
using Core.Utils.Geometry;
using Nornevia;

namespace PipelineTests;

/// <summary>Runtime set-up as CoreRunner.InitializeRuntime does it, plus short clips made with ffmpeg.</summary>
public sealed class MediaFixture
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("pipeline-tests-").FullName;

    public MediaFixture()
    {
        // The environment is set before EnvironmentResolver paths are read on the next lines.
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "development");
        NativeLibraryLoader.ConfigurePath(EnvironmentResolver.NorneviaPath);
        FFmpegUtils.Configure(EnvironmentResolver.FFmpegPath);
        // 2 s at 25 fps gives 50 frames, the count the fixed-view and pause tests expect.
        Run("ffmpeg", "-f lavfi -i testsrc=s=320x180:r=25:d=2 -f lavfi -i sine=d=2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest basic.mp4");
        // The 12x12 white square moves right along x = min(20+70t, 300), reaching x=300 at t=4 s,
        // with y=84 centring it vertically in 180 rows. The backslash-escaped comma reaches
        // ffmpeg's filter parser as a literal, because no shell is involved.
        Run("ffmpeg", "-f lavfi -i color=black:s=320x180:r=25:d=6 -f lavfi -i color=white:s=12x12:r=25:d=6 -filter_complex [0][1]overlay=x=min(20+t*70\\,300):y=84 -c:v libx264 -pix_fmt yuv420p dot.mp4");
        // Each 1 s clip at 25 fps has 25 frames. The two test patterns differ, so the halves of a
        // stitched frame differ.
        Run("ffmpeg", "-f lavfi -i testsrc=s=160x120:r=25:d=1 -c:v libx264 -pix_fmt yuv420p left.mp4");
        Run("ffmpeg", "-f lavfi -i testsrc2=s=160x120:r=25:d=1 -c:v libx264 -pix_fmt yuv420p right.mp4");
        // The maps describe a 320x120 panorama made of two 160x120 inputs.
        WriteSideBySideMaps(Path.Combine(Dir, "maps.npz"), 160, 120);
    }

    public string this[string name] => Path.Combine(Dir, name);

    /// <summary>
    /// The tool is taken from NorneviaPath. Only ffmpeg gets -y so reruns overwrite outputs.
    /// Arguments are split on single spaces, so none may contain a space.
    /// </summary>
    public string Run(string tool, string args)
    {
        var info = new ProcessStartInfo(Path.Combine(EnvironmentResolver.NorneviaPath, tool), ["-hide_banner", .. tool == "ffmpeg" ? ["-y"] : Array.Empty<string>(), .. args.Split(' ')])
            { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info)!;
        // stderr is drained asynchronously while stdout is read, so neither pipe can fill and
        // block the child.
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, stderr.Result);
        return output;
    }

    /// <summary>Left image in the left half of the panorama, right image in the right half (mask = right weight).</summary>
    private static void WriteSideBySideMaps(string path, int w, int h)
    {
        // The layout is 2n floats of left (x,y) sources, then 2n of right sources, then n mask
        // values, with -1 meaning no source. For example, with w=160, pixel (200,0) gets left
        // (-1,-1), right (40,0) and mask 1.
        var n = 2 * w * h;
        var maps = new float[5 * n];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < 2 * w; x++)
            {
                var i = y * 2 * w + x;
                var right = x >= w;
                (maps[2 * i], maps[2 * i + 1]) = right ? (-1f, -1f) : (x, y);
                (maps[2 * n + 2 * i], maps[2 * n + 2 * i + 1]) = right ? (x - w, y) : (-1f, -1f);
                maps[4 * n + i] = right ? 1 : 0;
            }
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // wh.npy holds the panorama width 2w and height h as little-endian int32.
        WriteNpy(zip, "wh.npy", "<i4", "(2,)", [.. BitConverter.GetBytes(2 * w), .. BitConverter.GetBytes(h)]);
        WriteNpy(zip, "maps.npy", "<f4", $"({maps.Length},)", [.. maps.SelectMany(BitConverter.GetBytes)]);
    }

    /// <summary>
    /// Writes an .npy v1.0 entry: the magic bytes, version 1.0, a uint16 header length, and an
    /// ASCII dict header ending in a newline, followed by the raw data.
    /// </summary>
    private static void WriteNpy(ZipArchive zip, string name, string descr, string shape, byte[] data)
    {
        var header = $"{{'descr': '{descr}', 'fortran_order': False, 'shape': {shape}, }}";
        // The 11 covers the 10-byte prefix plus the newline, so prefix and header fill whole
        // 64-byte blocks. For example, a 60-char header pads to 117 characters plus the newline,
        // 128 bytes in all.
        header = header.PadRight(64 * ((header.Length + 11) / 64 + 1) - 11) + "\n";
        using var s = zip.CreateEntry(name).Open();
        s.Write([0x93, .. "NUMPY"u8, 1, 0, .. BitConverter.GetBytes((ushort)header.Length), .. Encoding.ASCII.GetBytes(header), .. data]);
    }
}

public sealed class PipelineTests(MediaFixture media) : IClassFixture<MediaFixture>
{
    /// <summary>
    /// Each run is bounded so that a stalled pipeline fails its test instead of hanging the suite.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// An empty output name leaves OutputPath empty, as the tracking test uses it.
    /// </summary>
    private PipelineOptions Basic(string input, string output = "")
    {
        var o = PipelineOptions.CreateBasic();
        o.Input = [media[input]];
        o.OutputPath = output == "" ? "" : media[output];
        (o.OutputWidth, o.OutputHeight, o.FrameBufferSeconds, o.VideoCodecName) = (160, 90, 0.4, "libx264");
        return o;
    }

    /// <summary>Stream lines "codec_type|width|height|frames" of a media file.</summary>
    private string[] Probe(string file) => media.Run("ffprobe",
        $"-v error -count_frames -show_entries stream=codec_type,width,height,nb_read_frames -of compact=p=0:nk=1 {file}").Split('\n', StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public async Task FixedViewWritesRequestedSizeWithAllFramesAndAudioAndFreesEveryPoolSlot()
    {
        var o = Basic("basic.mp4", "fixed.mp4");
        o.FixedViewTarget = (0.5, 0.5);
        // The pool is captured before the run, so after it FreeCount equal to Capacity shows every
        // frame slot was returned.
        var pipeline = await BasicPipelineBuilder.BuildAsync(o, null);
        var pool = pipeline.Stages.OfType<DecodeStage>().Single().GetFramePool();
        await pipeline.RunAsync().WaitAsync(Timeout);

        var streams = Probe("fixed.mp4");
        // All 50 frames of the 2 s clip must be written, scaled to 160x90, with the audio stream
        // kept.
        Assert.Equal("video|160|90|50", streams[0]);
        Assert.StartsWith("audio", streams[1]);
        Assert.Equal(pool.Capacity, pool.FreeCount);
    }

    [Fact]
    public async Task TrackFollowsBrightDotFromLeftToRight()
    {
        var o = Basic("dot.mp4");
        // The polygon covers almost the whole 320x180 frame, so the dot is inside the field
        // throughout.
        o.FieldPolygonPoints = [(5, 175), (82, 175), (160, 175), (238, 175), (315, 175), (315, 5), (238, 5), (160, 5), (82, 5), (5, 5)];
        (o.LogTracking, o.BallDetectorResizeWidth, o.DetectIntervalSeconds, o.TrackSmoothingFactor) = (true, 320, 0.04, 0.2);
        var targets = new List<double>();
        var pipeline = await BasicPipelineBuilder.BuildAsync(o, m =>
        {
            // The lock guards the list in case log messages arrive on pipeline threads.
            if (Regex.Match(m, @"\[track\] .*cameraU=([\d.]+)") is { Success: true } match)
                lock (targets) targets.Add(double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
        });
        await pipeline.RunAsync().WaitAsync(Timeout);

        Assert.True(targets.Count > 50, $"{targets.Count} track lines");
        // The dot's centre starts near 26/320 ≈ 0.08 and ends at 306/320 ≈ 0.96 of the width, so
        // cameraU must start below 0.4 and end above 0.6.
        Assert.True(targets[^1] > 0.6 && targets.Take(targets.Count / 2).Min() < 0.4, string.Join(" ", targets));
    }

    [Fact]
    public async Task ClipShorterThanTheTrackWindowGivesAllItsFrames()
    {
        // A 3 s track window is longer than the 1 s clip, yet all 25 frames must come out.
        var pipeline = await BasicPipelineBuilder.BuildAsync(Basic("left.mp4", "short.mp4") with { FixedViewTarget = (0.5, 0.5), FrameBufferSeconds = 3 }, null);
        await pipeline.RunAsync().WaitAsync(Timeout);

        Assert.Equal("video|160|90|25", Probe("short.mp4")[0]);
    }

    [Fact]
    public async Task PauseHoldsProductionAndResumeFinishes()
    {
        // Pausing before RunAsync must keep the decoder at 0 frames for 1.5 s; last! relies on the
        // observer reporting at least once while paused.
        var pipeline = await BasicPipelineBuilder.BuildAsync(Basic("basic.mp4", "paused.mp4") with { FixedViewTarget = (0.5, 0.5) }, null);
        ProcessingProgressUpdate? last = null;
        pipeline.SetProgressObserver(u => last = u);
        Assert.True(pipeline.CanPause);
        pipeline.SetPaused(true);
        var run = pipeline.RunAsync();
        await Task.Delay(1500);
        Assert.False(run.IsCompleted);
        Assert.Equal(0, last!.DecodedFrames);
        pipeline.SetPaused(false);
        await run.WaitAsync(Timeout);
        Assert.Equal(50, last.DecodedFrames);
    }

    [Fact]
    public async Task CancelEndsTheRunWithOperationCanceled()
    {
        using var cts = new CancellationTokenSource();
        var pipeline = await BasicPipelineBuilder.BuildAsync(Basic("dot.mp4", "canceled.mp4") with { FixedViewTarget = (0.5, 0.5) }, null);
        // Cancelling on the first progress report stops the run mid-clip. ThrowsAnyAsync also
        // accepts derived types such as TaskCanceledException.
        pipeline.SetProgressObserver(_ => cts.Cancel());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pipeline.RunAsync(cts.Token).WaitAsync(Timeout));
    }

    [Fact]
    public async Task FailingStageSurfacesItsErrorAndStopsTheOthers()
    {
        // An output with an unknown extension cannot be opened, and that stage's error must reach
        // the caller.
        var pipeline = await BasicPipelineBuilder.BuildAsync(Basic("basic.mp4", "out.unknown-format") with { FixedViewTarget = (0.5, 0.5) }, null);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => pipeline.RunAsync().WaitAsync(Timeout));
        Assert.Contains("could not open", error.Message);
    }

    [Fact]
    public void KeypointModelGivesTheFieldPolygon()
    {
        // A blank 320x180 four-byte-per-pixel frame still has to give a polygon with as many
        // points as PlayingField.
        var frame = new byte[320 * 180 * 4];
        var polygon = PipelineBuilderCommon.ResolveFieldPolygon(ProcessingMode.Basic, null, null, null, frame, (320, 180), default)!.ToArray();

        Assert.Equal(new PlayingField().PolygonPoints.Length, polygon.Length);
        Assert.NotNull(PipelineBuilderCommon.BuildFieldZoomInfrastructure(polygon, 0.33, 0.9).mapper);
    }

    [Fact]
    public void AutoAlignmentRecoversPitchAndRollFromTheMarkingAndManualValuesWin()
    {
        // The field seen from 30 m behind and 10 m above the near touchline centre, turned 5°, as the
        // renderer reads it: texture = Rx(roll)·Rz(pitch)·Ry(yaw)·world on a 180° cylinder of 1920×640.
        var (p, r, yaw) = (12 * Math.PI / 180, 4 * Math.PI / 180, 5 * Math.PI / 180);
        // Each field point is placed 30 m ahead and 10 m below the camera and rotated by yaw,
        // pitch and roll. It is then mapped to a 180° cylinder: the column comes from the azimuth
        // over 1920 px, and the row from height over horizontal distance, divided by π/3, over 640
        // px. A point straight ahead at camera height lands at (960, 320).
        var polygon = new PlayingField().PolygonPoints.Select(f =>
        {
            var (x, y, z) = (f.y + 30, -10.0, -f.x);
            (x, z) = (x * Math.Cos(yaw) + z * Math.Sin(yaw), z * Math.Cos(yaw) - x * Math.Sin(yaw));
            (x, y) = (x * Math.Cos(p) - y * Math.Sin(p), x * Math.Sin(p) + y * Math.Cos(p));
            (y, z) = (y * Math.Cos(r) - z * Math.Sin(r), y * Math.Sin(r) + z * Math.Cos(r));
            return ((0.5 - Math.Atan2(z, x) / Math.PI) * 1920, (0.5 - y / Math.Sqrt(x * x + z * z) / (Math.PI / 3)) * 640);
        }).ToArray();
        var o = PipelineOptions.CreateBasic();

        // With auto alignment on and no manual values, both angles must come back within 1°.
        var (pitch, roll) = PipelineBuilderCommon.ResolveCameraOrientation(o, polygon, (1920, 640));
        Assert.Equal(12, pitch, 1.0);
        Assert.Equal(4, roll, 1.0);
        (o.CameraPitchDegrees, o.CameraRollDegrees) = (-3, 2);
        Assert.Equal((-3.0, 2.0), PipelineBuilderCommon.ResolveCameraOrientation(o, polygon, (1920, 640)));
        (o.CameraPitchDegrees, o.EnableAutoCameraAlignment) = (null, false);
        Assert.Equal((0.0, 2.0), PipelineBuilderCommon.ResolveCameraOrientation(o, polygon, (1920, 640)));
    }

    [Fact]
    public async Task StitchWritesTheViewOfTwoClips()
    {
        var o = PipelineOptions.CreateStitch();
        (o.LeftInput, o.RightInput, o.StitchMapsPath, o.OutputPath) = ([media["left.mp4"]], [media["right.mp4"]], media["maps.npz"], media["stitch.mp4"]);
        (o.OutputWidth, o.OutputHeight, o.FrameBufferSeconds, o.VideoCodecName, o.FixedViewTarget) = (160, 90, 0.4, "libx264", (0.5, 0.5));
        var pipeline = await StitchPipelineBuilder.BuildAsync(o, null);
        await pipeline.RunAsync().WaitAsync(Timeout);

        // Stitching two 25-frame clips must give 25 output frames at the requested size.
        Assert.Equal("video|160|90|25", Probe("stitch.mp4")[0]);
    }
}
