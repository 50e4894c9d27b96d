/*
 * Test helpers for ffmpeg and ffprobe. Run fails the test with the stderr text on a nonzero exit
 * and otherwise returns stdout. Clip renders a 160x90, 10 fps H.264 test pattern of the given
 * length, and Duration parses the container duration in seconds.
 */
using System.Diagnostics;
using System.Globalization;

namespace Camera.Tests;

static class Media
{
    public static string Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        // stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // up and stall the child.
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, errors.Result);
        return output;
    }

    public static void Clip(string path, int seconds) => Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=160x90:rate=10",
        "-t", seconds.ToString(CultureInfo.InvariantCulture), "-c:v", "libx264", "-pix_fmt", "yuv420p", path);

    public static double Duration(string path) =>
        double.Parse(Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path), CultureInfo.InvariantCulture);
}
