// Stand-in for the external stitcher program that the GUI's "Prepare stitching" runs (SourceStep).
// Arguments: left right (--calib p | --calibs l r) --json_output J --image_output I --maps_output M --ffmpeg F
// --cyren C --events [--offset_left x --offset_right y]. It probes both inputs with the ffprobe beside F, writes
// side-by-side panorama maps (M: .npz with wh.npy int32 [w, h] and maps.npy float32 w*h*5: left x/y, right x/y,
// mask; mask < 0 = no side covers the cell, else the right side's weight), the arguments JSON (start-left,
// start-right: the given offsets, else 0), a panorama jpg of both first frames through ffmpeg, and, with --events,
// "@stitch " NDJSON events on stdout.
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

var inputs = new List<string>();
var calibs = new List<string>();
var opts = new Dictionary<string, string>();
var events = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--events": events = true; break;
        case "--calib": calibs.Add(args[++i]); break;
        case "--calibs": calibs.Add(args[++i]); calibs.Add(args[++i]); break;
        case var flag when flag.StartsWith("--"): opts[flag[2..]] = args[++i]; break;
        default: inputs.Add(args[i]); break;
    }
}

string[] required = ["json_output", "image_output", "maps_output", "ffmpeg"];
if (inputs.Count != 2 || required.Any(key => !opts.ContainsKey(key)))
{
    Console.Error.WriteLine("usage: stitcher left right (--calib p | --calibs l r) --json_output J --image_output I " +
                            "--maps_output M --ffmpeg F --cyren C [--events] [--offset_left x --offset_right y]");
    return 2;
}

if (calibs.Count == 0)
    return Fail("calibration_count", "one --calib or two --calibs are required");
if (calibs.FirstOrDefault(path => !File.Exists(path)) is { } missing)
    return Fail("calibration_missing", "calibration not found: " + missing);

try
{
    var ffmpeg = opts["ffmpeg"];
    var offsets = new[] { "offset_left", "offset_right" }
        .Select(key => double.Parse(opts.GetValueOrDefault(key, "0"), CultureInfo.InvariantCulture)).ToArray();

    Emit(new { @event = "attempt_start", index = 1, total = 1 });
    var (lw, lh) = Probe(inputs[0]);
    var (rw, rh) = Probe(inputs[1]);
    if (lw != rw || lh != rh)
        Emit(new { @event = "warning", code = "frame_size_mismatch", message = $"left {lw}x{lh}, right {rw}x{rh}" });

    Emit(new { @event = "compose" });
    // Left fills columns [0, lw), right [lw, lw + rw). Both coordinate planes run on linearly across the seam (out of
    // the other side's image), so a bilinear read of the map stays exact; rows below a side's height are invalid.
    int w = lw + rw, h = Math.Max(lh, rh), n = w * h;
    var maps = new float[5 * n];
    for (int y = 0, c = 0; y < h; y++)
        for (int x = 0; x < w; x++, c++)
        {
            maps[2 * c] = x;
            maps[2 * c + 1] = y;
            maps[2 * n + 2 * c] = x - lw;
            maps[2 * n + 2 * c + 1] = y;
            maps[4 * n + c] = x < lw ? (y < lh ? 0f : -1f) : (y < rh ? 1f : -1f);
        }

    using (var zip = new ZipArchive(File.Create(opts["maps_output"]), ZipArchiveMode.Create))
    {
        WriteNpy(zip, "wh.npy", "<i4", MemoryMarshal.AsBytes<int>([w, h]));
        WriteNpy(zip, "maps.npy", "<f4", MemoryMarshal.AsBytes<float>(maps));
    }

    List<string> ffArgs = ["-y", "-v", "error"];
    for (int side = 0; side < 2; side++)
        ffArgs.AddRange(offsets[side] != 0 ? ["-ss", offsets[side].ToString(CultureInfo.InvariantCulture), "-i", inputs[side]] : ["-i", inputs[side]]);
    ffArgs.AddRange(["-filter_complex", $"[0:v]pad=iw:{h}[l];[1:v]pad=iw:{h}[r];[l][r]hstack,format=yuvj420p",
        "-frames:v", "1", opts["image_output"]]);
    var (code, output) = Run(ffmpeg, ffArgs);
    if (code != 0)
        throw new InvalidOperationException("ffmpeg could not write the panorama: " + output);

    File.WriteAllText(opts["json_output"], JsonSerializer.Serialize(new Dictionary<string, double>
    {
        ["start-left"] = offsets[0],
        ["start-right"] = offsets[1],
    }));
    Emit(new { @event = "done" });
    return 0;
}
catch (Exception e)
{
    return Fail(e is IOException or UnauthorizedAccessException ? "save_failed" : "unexpected", e.Message);
}

void Emit(object payload)
{
    if (events) Console.WriteLine("@stitch " + JsonSerializer.Serialize(payload));
}

int Fail(string code, string message)
{
    Emit(new { @event = "error", code, message });
    Console.Error.WriteLine(message);
    return 1;
}

(int Width, int Height) Probe(string input)
{
    var (code, output) = Run(Path.Combine(Path.GetDirectoryName(opts["ffmpeg"]) ?? "", OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe"),
        ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height", "-of", "csv=s=x:p=0", input]);
    var size = output.Split('\n')[0].Trim().Split('x');
    if (code != 0 || size.Length != 2 || !int.TryParse(size[0], out var width) || !int.TryParse(size[1], out var height))
        throw new InvalidOperationException($"cannot probe {input}: {output.Trim()}");
    return (width, height);
}

static (int Code, string Output) Run(string exe, IEnumerable<string> arguments)
{
    var info = new ProcessStartInfo(exe, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
    using var process = Process.Start(info)!;
    var error = process.StandardError.ReadToEndAsync();
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return (process.ExitCode, output + error.Result);
}

// .npy version 1.0: magic, header length, then a dict header padded with spaces so the data starts at a multiple of 64.
static void WriteNpy(ZipArchive zip, string name, string descr, ReadOnlySpan<byte> data)
{
    var header = $"{{'descr': '{descr}', 'fortran_order': False, 'shape': ({data.Length / 4},), }}";
    header = header.PadRight((header.Length + 11 + 63) / 64 * 64 - 11) + "\n";
    using var stream = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
    stream.WriteByte(0x93);
    stream.Write("NUMPY\x01\x00"u8);
    stream.Write(BitConverter.GetBytes((ushort)header.Length));
    stream.Write(Encoding.ASCII.GetBytes(header));
    stream.Write(data);
}
