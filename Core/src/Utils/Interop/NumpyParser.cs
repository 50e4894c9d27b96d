/*
 * Reads NumPy .npy arrays, from a file or from a named entry inside an .npz zip, into flat C-order
 * arrays plus their shape. Each read first parses the header (magic bytes, version, header length,
 * then the ASCII dict text matched by regex for descr, fortran_order and shape), which leaves the
 * stream at the first data byte. The descr string then picks a reader that converts each element's
 * bytes with the stated endianness. Float reads accept float32 and float64, narrowing the latter
 * to float; integer reads accept int32 and uint32, rejecting uint32 values above int.MaxValue.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Core.Utils.Interop;

public static partial class NumpyParser
{
    /// <summary>
    /// Every .npy stream must begin with these six bytes: 0x93 followed by ASCII NUMPY.
    /// </summary>
    private static readonly byte[] Magic = [0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y'];

    /// <summary>
    /// Data holds all elements flattened in row-major order; Shape holds the dimension sizes, e.g.
    /// [3, 4] for 12 elements.
    /// </summary>
    public readonly record struct NpyFloatData(float[] Data, int[] Shape);
    public readonly record struct NpyIntData(int[] Data, int[] Shape);

    private readonly record struct NpyHeader(string Descr, int[] Shape, int ElementCount);

    public static NpyFloatData ReadFloatArray(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return ReadFloatArray(stream);
    }

    public static NpyIntData ReadInt32ArrayFromNpz(string npzPath, string entryName)
    {
        using ZipArchive archive = ZipFile.OpenRead(npzPath);
        // Matches the whole entry file name ignoring case, so the caller must include any
        // extension; the first match wins, and the archive is disposed only after the array is
        // fully read.
        ZipArchiveEntry? entry = archive.Entries.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, entryName, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            throw new FileNotFoundException($"Entry '{entryName}' not found in '{npzPath}'.");

        using Stream entryStream = entry.Open();
        return ReadInt32Array(entryStream);
    }

    public static NpyFloatData ReadFloatArrayFromNpz(string npzPath, string entryName)
    {
        using ZipArchive archive = ZipFile.OpenRead(npzPath);
        ZipArchiveEntry? entry = archive.Entries.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, entryName, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
            throw new FileNotFoundException($"Entry '{entryName}' not found in '{npzPath}'.");

        using Stream entryStream = entry.Open();
        return ReadFloatArray(entryStream);
    }

    private static NpyFloatData ReadFloatArray(Stream stream)
    {
        NpyHeader header = ReadNpyHeader(stream);
        float[] values = ReadValues(stream, header.Descr, header.ElementCount);
        return new NpyFloatData(values, header.Shape);
    }

    private static NpyIntData ReadInt32Array(Stream stream)
    {
        NpyHeader header = ReadNpyHeader(stream);
        int[] values = ReadIntValues(stream, header.Descr, header.ElementCount);
        return new NpyIntData(values, header.Shape);
    }

    private static NpyHeader ReadNpyHeader(Stream stream)
    {
        Span<byte> magic = stackalloc byte[6];
        stream.ReadExactly(magic);
        if (!magic.SequenceEqual(Magic))
            throw new InvalidDataException("Invalid .npy file magic header.");

        // ReadByte returns -1 at end of stream, so a truncated header fails these checks as well
        // as a version 0.
        int major = stream.ReadByte();
        int minor = stream.ReadByte();
        if (major < 1 || minor < 0)
            throw new InvalidDataException("Invalid .npy version.");

        int headerLength = ReadHeaderLength(stream, major);
        byte[] headerBytes = new byte[headerLength];
        stream.ReadExactly(headerBytes);

        // The header text is a Python dict literal such as {'descr': '<f4', 'fortran_order':
        // False, 'shape': (3, 4), }.
        string headerText = Encoding.ASCII.GetString(headerBytes);
        string descr = ParseDescr(headerText);
        bool fortranOrder = ParseFortranOrder(headerText);
        int[] shape = ParseShape(headerText);

        // All three keys are parsed first, so a missing key throws InvalidDataException before
        // Fortran order is rejected.
        if (fortranOrder)
            throw new NotSupportedException("Fortran-ordered .npy arrays are not supported.");

        int elementCount = GetElementCount(shape);
        return new NpyHeader(descr, shape, elementCount);
    }

    // v1 stores the header length as uint16, v2 and later as uint32 (both little-endian).
    private static int ReadHeaderLength(Stream stream, int major)
    {
        Span<byte> length = stackalloc byte[major == 1 ? 2 : 4];
        stream.ReadExactly(length);
        // The checked cast throws OverflowException for a uint32 length above int.MaxValue.
        return major == 1 ? BinaryPrimitives.ReadUInt16LittleEndian(length) : checked((int)BinaryPrimitives.ReadUInt32LittleEndian(length));
    }

    private static string ParseDescr(string header)
    {
        // Captures the text between single quotes after 'descr'; a descr that is not a single
        // quoted string does not match and throws.
        Match match = Regex.Match(header, @"'descr'\s*:\s*'(?<descr>[^']+)'");
        if (!match.Success)
            throw new InvalidDataException("Missing 'descr' in .npy header.");

        return match.Groups["descr"].Value;
    }

    private static bool ParseFortranOrder(string header)
    {
        Match match = Regex.Match(header, @"'fortran_order'\s*:\s*(?<flag>True|False)");
        if (!match.Success)
            throw new InvalidDataException("Missing 'fortran_order' in .npy header.");

        // Only the exact text True gives true.
        return string.Equals(match.Groups["flag"].Value, "True", StringComparison.Ordinal);
    }

    private static int[] ParseShape(string header)
    {
        Match match = Regex.Match(header, @"'shape'\s*:\s*\((?<shape>[^)]*)\)");
        if (!match.Success)
            throw new InvalidDataException("Missing 'shape' in .npy header.");

        // "(3, 4)" splits to ["3", "4"] and "(3,)" to ["3"]; the empty parts left by a trailing
        // comma are dropped.
        string[] rawParts = match.Groups["shape"].Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An empty tuple, as used for 0-d arrays, is rejected here.
        if (rawParts.Length == 0)
            throw new InvalidDataException("Invalid .npy shape.");

        int[] shape = new int[rawParts.Length];
        for (int i = 0; i < rawParts.Length; i++)
        {
            // Non-integer text throws FormatException and values beyond int range throw
            // OverflowException.
            shape[i] = int.Parse(rawParts[i], System.Globalization.CultureInfo.InvariantCulture);
            // Zero-length dimensions are rejected, so empty arrays cannot be read.
            if (shape[i] <= 0)
                throw new InvalidDataException("Shape dimensions must be positive.");
        }

        return shape;
    }

    private static int GetElementCount(int[] shape)
    {
        // Multiplies in long so the product can be checked against int.MaxValue; e.g. shape [3, 4]
        // gives 12.
        long count = 1;
        foreach (int dim in shape)
            count = checked(count * dim);

        if (count > int.MaxValue)
            throw new InvalidDataException("Array too large.");

        return (int)count;
    }

    private static float[] ReadValues(Stream stream, string descr, int elementCount)
    {
        // The prefix gives byte order: '<' is little-endian and '>' is big-endian; '|' and '=' are
        // read as little-endian here.
        return descr switch
        {
            "<f4" or "|f4" or "=f4" => ReadFloat32(stream, elementCount, littleEndian: true),
            ">f4" => ReadFloat32(stream, elementCount, littleEndian: false),
            "<f8" or "|f8" or "=f8" => ReadFloat64(stream, elementCount, littleEndian: true),
            ">f8" => ReadFloat64(stream, elementCount, littleEndian: false),
            _ => throw new NotSupportedException($"Unsupported .npy dtype '{descr}'. Expected float32/float64.")
        };
    }

    private static int[] ReadIntValues(Stream stream, string descr, int elementCount)
    {
        return descr switch
        {
            "<i4" or "|i4" or "=i4" => ReadInt32(stream, elementCount, littleEndian: true),
            ">i4" => ReadInt32(stream, elementCount, littleEndian: false),
            "<u4" or "|u4" or "=u4" => ReadUInt32AsInt32(stream, elementCount, littleEndian: true),
            ">u4" => ReadUInt32AsInt32(stream, elementCount, littleEndian: false),
            _ => throw new NotSupportedException($"Unsupported .npy dtype '{descr}'. Expected int32/uint32.")
        };
    }

    private static float[] ReadFloat32(Stream stream, int elementCount, bool littleEndian)
    {
        // The checked multiply throws OverflowException when the byte count exceeds int range;
        // ReadExactly throws EndOfStreamException if the stream holds fewer bytes.
        byte[] raw = new byte[checked(elementCount * 4)];
        stream.ReadExactly(raw);

        float[] data = new float[elementCount];
        var rawSpan = raw.AsSpan();
        for (int i = 0; i < elementCount; i++)
        {
            // The four bytes are reinterpreted as IEEE 754 bits; e.g. little-endian 00 00 80 3F is
            // 0x3F800000, which is 1.0f.
            int bits = littleEndian
                ? BinaryPrimitives.ReadInt32LittleEndian(rawSpan.Slice(i * 4, 4))
                : BinaryPrimitives.ReadInt32BigEndian(rawSpan.Slice(i * 4, 4));
            data[i] = BitConverter.Int32BitsToSingle(bits);
        }

        return data;
    }

    private static float[] ReadFloat64(Stream stream, int elementCount, bool littleEndian)
    {
        byte[] raw = new byte[checked(elementCount * 8)];
        stream.ReadExactly(raw);

        float[] data = new float[elementCount];
        var rawSpan = raw.AsSpan();
        for (int i = 0; i < elementCount; i++)
        {
            long bits = littleEndian
                ? BinaryPrimitives.ReadInt64LittleEndian(rawSpan.Slice(i * 8, 8))
                : BinaryPrimitives.ReadInt64BigEndian(rawSpan.Slice(i * 8, 8));
            double value = BitConverter.Int64BitsToDouble(bits);
            // Narrowing to float rounds the value, and magnitudes beyond float range become
            // infinity.
            data[i] = (float)value;
        }

        return data;
    }

    private static int[] ReadInt32(Stream stream, int elementCount, bool littleEndian)
    {
        byte[] raw = new byte[checked(elementCount * 4)];
        stream.ReadExactly(raw);

        int[] data = new int[elementCount];
        var rawSpan = raw.AsSpan();
        for (int i = 0; i < elementCount; i++)
        {
            // Each value is taken directly from its four bytes in the given byte order.
            data[i] = littleEndian
                ? BinaryPrimitives.ReadInt32LittleEndian(rawSpan.Slice(i * 4, 4))
                : BinaryPrimitives.ReadInt32BigEndian(rawSpan.Slice(i * 4, 4));
        }

        return data;
    }

    private static int[] ReadUInt32AsInt32(Stream stream, int elementCount, bool littleEndian)
    {
        byte[] raw = new byte[checked(elementCount * 4)];
        stream.ReadExactly(raw);

        int[] data = new int[elementCount];
        var rawSpan = raw.AsSpan();
        for (int i = 0; i < elementCount; i++)
        {
            uint value = littleEndian
                ? BinaryPrimitives.ReadUInt32LittleEndian(rawSpan.Slice(i * 4, 4))
                : BinaryPrimitives.ReadUInt32BigEndian(rawSpan.Slice(i * 4, 4));

            // For example, 0xFFFFFFFF (4294967295) cannot fit in an int and throws
            // InvalidDataException instead of wrapping to -1.
            if (value > int.MaxValue)
                throw new InvalidDataException("uint32 value exceeds int32 range.");

            data[i] = (int)value;
        }

        return data;
    }

}
