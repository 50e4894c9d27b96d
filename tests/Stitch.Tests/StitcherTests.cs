/*
 * Runs the stitcher executable the way stitch preparation does and checks everything it writes.
 * ffmpeg splits one 128x48 clip into 64x48 left and right halves, matching the calibration
 * resolution. The stitcher's stdout lines are collected as events. The test then reads the JSON
 * offsets, the snapshot size, and the wh and maps arrays from the npz. Finally it checks one cell
 * in each half against its source coordinates and mask.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Core.Runtime;
using Core.Utils.Interop;
using Core.Utils.Process;
using SkiaSharp;

namespace Stitch.Tests;

public class StitcherTests
{
    // Prepare stitching as SourceStep runs it: two halves of one clip give a panorama as wide as both, maps that read
    // back with each half covered by its own side, offsets 0 and the events the progress tracker reads.
    [Fact]
    public async Task PrepareStitchingWritesMapsJsonSnapshotAndEvents()
    {
        var dir = Directory.CreateTempSubdirectory("stitch").FullName;
        var left = Path.Combine(dir, "left.mp4");
        var right = Path.Combine(dir, "right.mp4");
        var calib = Path.Combine(dir, "calib.json");
        File.WriteAllText(calib, """{"resolution": [64, 48]}""");
        // The 1 s clip at 10 fps is cropped at column 0 and column 64, so the right half's column
        // c is panorama column c+64.
        var make = Process.Start(EnvironmentResolver.FFmpegPath, ["-y", "-v", "error", "-f", "lavfi", "-i", "testsrc=size=128x48:rate=10:duration=1",
            "-filter_complex", "[0:v]split[a][b];[a]crop=64:48:0:0[l];[b]crop=64:48:64:0[r]", "-map", "[l]", left, "-map", "[r]", right]);
        await make.WaitForExitAsync();
        Assert.Equal(0, make.ExitCode);

        string json = Path.Combine(dir, "args.json"), jpg = Path.Combine(dir, "snap.jpg"), npz = Path.Combine(dir, "maps.npz");
        var events = new List<string>();
        // --events makes the stitcher print "@stitch" lines. The lock guards the list in case
        // lines are delivered off the test thread.
        var code = await ProcessRunner.RunAsync(EnvironmentResolver.StitcherPath,
            [left, right, "--calib", calib, "--json_output", json, "--image_output", jpg, "--maps_output", npz,
             "--ffmpeg", EnvironmentResolver.FFmpegPath, "--cyren", EnvironmentResolver.LibCyrenPath, "--events"],
            dir, new Dictionary<string, string>(), line => { lock (events) events.Add(line); }, _ => { }, true, CancellationToken.None, Encoding.UTF8);

        Assert.Equal(0, code);
        Assert.Contains("@stitch {\"event\":\"done\"}", events);
        using (var doc = JsonDocument.Parse(File.ReadAllText(json)))
            Assert.Equal(0, doc.RootElement.GetProperty("start-left").GetDouble() + doc.RootElement.GetProperty("start-right").GetDouble());
        using (var snapshot = SKBitmap.Decode(jpg))
            Assert.Equal((128, 48), (snapshot.Width, snapshot.Height));

        var wh = NumpyParser.ReadInt32ArrayFromNpz(npz, "wh.npy").Data;
        var maps = NumpyParser.ReadFloatArrayFromNpz(npz, "maps.npy").Data;
        // A panorama as wide as both halves is 128x48.
        Assert.Equal([128, 48], wh);
        // cell = 10*128 + 70 = 1350. The right map there must point to (6,10) with mask 1, and the
        // left map at cell-64 = column 6 must point to (6,10) with mask 0.
        int n = 128 * 48, cell = 10 * 128 + 70; // row 10, column 70: the right half's column 6
        Assert.Equal(5 * n, maps.Length);
        Assert.Equal((6f, 10f, 1f), (maps[2 * n + 2 * cell], maps[2 * n + 2 * cell + 1], maps[4 * n + cell]));
        Assert.Equal((6f, 10f, 0f), (maps[2 * (cell - 64)], maps[2 * (cell - 64) + 1], maps[4 * n + cell - 64]));
        // Every mask value, the last n floats, must be non-negative.
        Assert.All(maps[(4 * n)..], mask => Assert.True(mask >= 0));
        Directory.Delete(dir, true);
    }
}
