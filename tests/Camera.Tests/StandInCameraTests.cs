/*
 * Starts the Python camera script once for the test class, as an xUnit class fixture, and drives
 * it through ReolinkClient and ONVIF discovery. The constructor returns only after the script
 * prints its ready line, so every test finds the camera already serving, and Dispose kills the
 * whole process tree.
 */
using System.Diagnostics;
using System.Text;
using Nornevia;
using Utils.CameraInterface.Providers.Onvif;
using Utils.CameraInterface.Providers.Reolink;

namespace Camera.Tests;

/// <summary>Runs stubs/camera on its own loopback address (ports 80 and 554 need root).</summary>
public sealed class StandInCamera : IDisposable
{
    public const string Address = "127.0.0.42", Password = "te/st&pw@1"; // /, & and @ must reach the camera escaped, in queries and in the RTSP address
    readonly Process _process;

    public StandInCamera()
    {
        FFmpegUtils.Configure("/usr/bin/ffmpeg");
        string root = AppContext.BaseDirectory;
        // Walks up from the test output directory until the script is found; if it never is,
        // GetDirectoryName ends at null and Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "stubs/camera/camera.py")))
            root = Path.GetDirectoryName(root)!;
        var psi = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { Path.Combine(root, "stubs/camera/camera.py"), "--address", Address, "--password", Password })
            psi.ArgumentList.Add(arg);
        _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var ready = new TaskCompletionSource();
        var errors = new StringBuilder();
        // The first stdout line starting with "camera ready" completes the wait, while an exit
        // before that fails it with all stderr collected so far; TrySet makes whichever comes
        // second a no-op.
        _process.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("camera ready") == true) ready.TrySetResult(); };
        _process.ErrorDataReceived += (_, e) => errors.AppendLine(e.Data);
        _process.Exited += (_, _) => ready.TrySetException(new Exception("stand-in camera ended: " + errors));
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // An early exit surfaces here as an exception from Wait, and a script that neither exits
        // nor gets ready fails after two minutes.
        if (!ready.Task.Wait(TimeSpan.FromMinutes(2)))
            throw new TimeoutException("stand-in camera did not start");
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.WaitForExit();
    }
}

[Collection("discovery")]
public class StandInCameraTests : IClassFixture<StandInCamera>
{
    [Fact]
    public async Task DiscoversConnectsSearchesAndMergesTwoClips()
    {
        // Discovery is aimed at the camera's address on port 3702, the WS-Discovery port, and must
        // then find exactly this one device.
        Environment.SetEnvironmentVariable("ONVIF_DISCOVERY_TARGETS", StandInCamera.Address + ":3702");
        var found = new List<string>();
        await foreach (var c in new OnvifDiscoveryService().DiscoverAsync(1))
            found.Add($"{c.IpAddress}|{c.Manufacturer}|{c.Model}");
        Assert.Equal([$"{StandInCamera.Address}|Standin|SC-1"], found);

        var client = new ReolinkClient();
        Assert.Null(await client.ConnectAsync(StandInCamera.Address, "admin", StandInCamera.Password));
        var (files, error) = await client.SearchAsync(new DateTime(2025, 6, 20, 0, 0, 0), new DateTime(2025, 6, 20, 23, 59, 0));
        Assert.Null(error);
        Assert.Equal(2, files.Count);
        string dir = Directory.CreateTempSubdirectory().FullName;
        Assert.Null(await client.SaveVideoSnapshotAsync(files[0], Path.Combine(dir, "thumb.jpg")));
        Assert.Null(await client.DownloadAsync(files, dir));
        string merged = Assert.Single(Directory.GetFiles(dir, "*.mp4"));
        // The merged file must last as long as all clips together, compared to one decimal place:
        // clips of 60 s and 30 s need a merged duration that rounds to 90.0.
        Assert.Equal(files.Sum(f => (f.EndTime - f.StartTime).TotalSeconds), Media.Duration(merged), 1);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task SnapshotIsAJpegAndLiveUrlOpens()
    {
        var client = new ReolinkClient();
        Assert.Null(await client.ConnectAsync(StandInCamera.Address, "admin", StandInCamera.Password));
        var (image, error) = await client.TakeLiveSnapshotAsync();
        Assert.Null(error);
        // A JPEG begins with the bytes FF D8 FF, so an error text or another image format returned
        // as the body fails here.
        Assert.Equal([0xFF, 0xD8, 0xFF], image![..3]);
        var (url, _) = await client.GetLiveStreamUrlAsync();
        // ffprobe opening the RTSP URL over TCP checks both that the escaped credentials log in
        // and that the stream is h264.
        Assert.Equal("h264", Media.Run("ffprobe", "-v", "error", "-rtsp_transport", "tcp", "-select_streams", "v",
            "-show_entries", "stream=codec_name", "-of", "csv=p=0", url!).Trim());
    }

    [Fact]
    public async Task RecordingTurnsOffAndBackOn() // the camera refuses a retention outside 0-31 days
    {
        var client = new ReolinkClient();
        Assert.Null(await client.ConnectAsync(StandInCamera.Address, "admin", StandInCamera.Password));
        foreach (bool enable in new[] { false, true })
        {
            Assert.Null(await client.SetRecordingEnabledAsync(enable));
            Assert.Equal((enable, null), await client.IsRecordingEnabledAsync());
        }
    }

    [Fact]
    public async Task WrongPasswordGivesTheAuthenticationError()
    {
        string? error = await new ReolinkClient().ConnectAsync(StandInCamera.Address, "admin", "wrong");
        Assert.StartsWith("Authentification error", error); // SourceCameraPanel marks saved credentials stale on this prefix
    }
}
