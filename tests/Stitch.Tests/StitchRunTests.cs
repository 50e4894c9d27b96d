using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Core.Runtime;

namespace Stitch.Tests;

/// <summary>Stitch runs as a user makes them: clips made with ffmpeg, maps, then the built CLI in its own process.</summary>
public abstract class StitchRun : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("stitch-run").FullName;

    protected string this[string name] => Path.Combine(Dir, name);

    public void Dispose() => Directory.Delete(Dir, true);

    protected string Run(string exe, params string[] args)
    {
        var info = new ProcessStartInfo(exe, args) { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
        // A closed port keeps the CLI's update check off the network.
        info.Environment["UPDATE_SIGNAL_BASE_URL"] = "http://127.0.0.1:9";
        using var process = Process.Start(info)!;
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + errors.Result;
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }

    protected string Cli(string args) => Run(Path.Combine(AppContext.BaseDirectory, "AutocamCLI"), args.Split(' '));

    protected void Ffmpeg(string args) => Run("ffmpeg", ["-v", "error", "-y", .. args.Split(' ')]);

    protected string Probe(string file, string entries) =>
        Run("ffprobe", ["-v", "error", "-count_frames", "-of", "csv=p=0", file, "-show_entries", .. entries.Split(' ')]).Trim();

    protected void Stitcher(string left, string right, string maps)
    {
        File.WriteAllText(this["calib.json"], "{}");
        Run(EnvironmentResolver.StitcherPath, left, right, "--calib", "calib.json", "--json_output", "stitch.json",
            "--image_output", "stitch.jpg", "--maps_output", maps, "--ffmpeg", EnvironmentResolver.FFmpegPath, "--cyren", EnvironmentResolver.LibCyrenPath);
    }
}

public class StitchRunTests : StitchRun
{
    [Fact]
    public void StitchRunWritesTheViewOfBothHalvesWithTheLeftAudio()
    {
        Ffmpeg("-f lavfi -i testsrc=size=320x90:rate=10:duration=4 -f lavfi -i sine=duration=4 -filter_complex [0:v]split[a][b];[a]crop=160:90:0:0[l];[b]crop=160:90:160:0[r] " +
               "-map [l] -map 1:a -pix_fmt yuv420p l.mp4 -map [r] -pix_fmt yuv420p r.mp4");
        Stitcher("l.mp4", "r.mp4", "maps.npz");

        Cli("--mode stitch --input-left l.mp4 --input-right r.mp4 --stitch-maps maps.npz --output out.mp4 --output-resolution 320x180");
        Assert.Equal("320,180,40", Probe("out.mp4", "stream=width,height,nb_read_frames -select_streams v"));
        Assert.Equal("audio", Probe("out.mp4", "stream=codec_type -select_streams a"));
    }

    // One grey scene seen by two cameras that overlap by 80 columns, the right one darker: colour match brings the
    // two halves of the view (seam in the middle) together, without it they stay apart.
    [Fact]
    public void ColorMatchEvensOutADarkerCamera()
    {
        Ffmpeg("-f lavfi -i color=c=gray:size=240x90:rate=10:duration=4 -filter_complex [0:v]split[a][b];[a]crop=160:90:0:0[l];[b]crop=160:90:80:0,lutyuv=y=val*0.6[r] " +
               "-map [l] -pix_fmt yuv420p l.mp4 -map [r] -pix_fmt yuv420p r.mp4");
        WriteOverlapMaps(this["maps.npz"], 240, 90, 80);
        int Gap(string colorMatch)
        {
            Cli($"--mode stitch --input-left l.mp4 --input-right r.mp4 --stitch-maps maps.npz --output {colorMatch}.mp4 " +
                $"--output-resolution 160x90 --fixed-view 0.5,0.5 --color-match {colorMatch}");
            Ffmpeg($"-ss 2 -i {colorMatch}.mp4 -frames:v 1 -vf scale=2:1:flags=area -f rawvideo -pix_fmt gray {colorMatch}.gray");
            var halves = File.ReadAllBytes(this[colorMatch + ".gray"]);
            return Math.Abs(halves[0] - halves[1]);
        }

        Assert.True(Gap("false") > 30);
        Assert.True(Gap("true") < 10);
    }

    /// <summary>Left image at columns [0, w - offset), right image from column offset on, seam in the overlap's middle.</summary>
    private static void WriteOverlapMaps(string path, int w, int h, int offset)
    {
        int n = w * h;
        var maps = new float[5 * n];
        for (int y = 0, c = 0; y < h; y++)
            for (int x = 0; x < w; x++, c++)
                (maps[2 * c], maps[2 * c + 1], maps[2 * n + 2 * c], maps[2 * n + 2 * c + 1], maps[4 * n + c]) = (x, y, x - offset, y, x < w / 2 ? 0 : 1);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, descr, data) in new[] { ("wh.npy", "<i4", BitConverter.GetBytes(w).Concat(BitConverter.GetBytes(h)).ToArray()), ("maps.npy", "<f4", maps.SelectMany(BitConverter.GetBytes).ToArray()) })
        {
            var header = $"{{'descr': '{descr}', 'fortran_order': False, 'shape': ({data.Length / 4},), }}";
            header = header.PadRight((header.Length + 11 + 63) / 64 * 64 - 11) + "\n";
            using var s = zip.CreateEntry(name).Open();
            s.Write([0x93, .. "NUMPY"u8, 1, 0, .. BitConverter.GetBytes((ushort)header.Length), .. Encoding.ASCII.GetBytes(header), .. data]);
        }
    }
}

/// <summary>Two stand-in cameras (stubs/camera) on their own loopback addresses (ports 80 and 554: run as root).</summary>
public sealed class Cameras : IDisposable
{
    public static readonly string[] Addresses = ["127.0.0.43", "127.0.0.44"];
    private readonly List<Process> _cameras = [];

    public Cameras()
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/camera/camera.py")))
            root = Path.GetDirectoryName(root)!;
        foreach (var address in Addresses)
        {
            var camera = Process.Start(new ProcessStartInfo("/usr/bin/python3", [Path.Combine(root, "stubs/camera/camera.py"), "--address", address, "--password", "secret"])
                { RedirectStandardOutput = true })!;
            _cameras.Add(camera);
            while (camera.StandardOutput.ReadLine() is { } line && !line.StartsWith("camera ready")) { }
            Assert.False(camera.HasExited, "stand-in camera ended");
        }
    }

    public void Dispose() => _cameras.ForEach(camera => { camera.Kill(true); camera.WaitForExit(); });
}

public class TimestampSyncTests : StitchRun, IClassFixture<Cameras>
{
    // Maps from each camera's snapshot, then both live streams paired by timestamp until the 2 s cutoff: every
    // pair is one output frame.
    [Fact]
    public async Task TimestampSyncPairsTwoCameraStreamsUntilTheCutoff()
    {
        using var http = new HttpClient();
        var urls = Cameras.Addresses.Select(a => $"rtsp://admin:secret@{a}:554/Preview_01_main").ToArray();
        foreach (var a in Cameras.Addresses)
            File.WriteAllBytes(this[a + ".jpg"], await http.GetByteArrayAsync($"http://{a}/api.cgi?cmd=Snap&user=admin&password=secret"));
        Stitcher(Cameras.Addresses[0] + ".jpg", Cameras.Addresses[1] + ".jpg", "maps.npz");

        var log = Cli($"--mode stitch --input-left {urls[0]} --input-right {urls[1]} --stitch-maps maps.npz --output live.mp4 " +
                      "--enable-timestamp-sync --end-left 2 --end-right 2 --color-match false --fixed-view 0.5,0.5 --output-resolution 320x180");
        Assert.Contains("[builder] timestamp synchronization enabled", log);
        var last = Regex.Matches(log, @"processed=(\d+) dropped=(\d+)")[^1];
        var (pairs, dropped) = (int.Parse(last.Groups[1].Value), int.Parse(last.Groups[2].Value));
        var frames = Probe("live.mp4", "stream=r_frame_rate,nb_read_frames -select_streams v").Split(',', '/').Select(int.Parse).ToArray();
        // One frame per pair; the last left frame may find no right partner before the cutoff.
        Assert.InRange(frames[2], pairs - 1, pairs);
        // The pairs and the frames that sync dropped (a camera that started streaming earlier) span the cutoff.
        Assert.InRange((pairs + dropped) * frames[1] / (double)frames[0], 1.9, 2.1);
    }
}
