/*
 * Builds .npy bytes in memory to check that NumpyParser reads float arrays under version 1 and
 * version 2 headers. It also reads typed arrays from .npz zip entries, including float64 data
 * returned as floats.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Core.Utils.Interop;

public class NumpyParserTests
{
    static byte[] Npy<T>(int major, string descr, T[] values) where T : struct
    {
        // The header is newline-terminated but not padded, so the parser must not rely on 64-byte
        // alignment.
        var header = Encoding.ASCII.GetBytes($"{{'descr': '{descr}', 'fortran_order': False, 'shape': ({values.Length},), }}\n");
        var npy = new MemoryStream();
        // The magic byte 0x93 and "NUMPY" come first, followed by the major version and a minor
        // version of 0.
        npy.Write([0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y', (byte)major, 0]);
        // Version 1 stores the header length in two bytes and version 2 in four, written in
        // BitConverter's host byte order.
        npy.Write(major == 1 ? BitConverter.GetBytes((ushort)header.Length) : BitConverter.GetBytes(header.Length));
        npy.Write(header);
        npy.Write(MemoryMarshal.AsBytes(values.AsSpan()));
        return npy.ToArray();
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void ReadsNpyHeaderVersions(int major)
    {
        var path = Path.Combine(Path.GetTempPath(), $"core-tests-{Guid.NewGuid():N}.npy");
        File.WriteAllBytes(path, Npy(major, "<f4", new[] { 1.5f, -2f, 3.25f }));
        var array = NumpyParser.ReadFloatArray(path);
        Assert.Equal([1.5f, -2f, 3.25f], array.Data);
        // A one-dimensional shape of three elements is expected, matching the shape written in the
        // header.
        Assert.Equal([3], array.Shape);
    }

    [Fact]
    public void ReadsNpzEntries()
    {
        var path = Path.Combine(Path.GetTempPath(), $"core-tests-{Guid.NewGuid():N}.npz");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var entry = zip.CreateEntry("wh.npy").Open()) entry.Write(Npy(1, "<i4", new[] { 640, 360 }));
            // The "<f8" entry holds doubles, which ReadFloatArrayFromNpz must return as the floats
            // 0.5 and 2.
            using (var entry = zip.CreateEntry("maps.npy").Open()) entry.Write(Npy(1, "<f8", new[] { 0.5, 2.0 }));
        }
        Assert.Equal([640, 360], NumpyParser.ReadInt32ArrayFromNpz(path, "wh.npy").Data);
        Assert.Equal([0.5f, 2f], NumpyParser.ReadFloatArrayFromNpz(path, "maps.npy").Data);
    }
}
