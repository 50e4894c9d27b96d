using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Core.Utils.Media;

/// <summary>
/// Represents a video frame: contiguous host memory with per-plane layout for multi-planar formats.
/// <para>
/// - Single-plane formats (BGR24/RGB24): Plane 0 = interleaved BGR/RGB, stride = aligned(width*3).<br/>
/// - Planar YUV420 (I420): Plane 0 = Y (w*h), Plane 1 = U (((w+1)/2)*((h+1)/2)), Plane 2 = V (((w+1)/2)*((h+1)/2)).<br/>
/// - NV12: Plane 0 = Y (w*h), Plane 1 = interleaved UV (2 x ((w+1)/2)*((h+1)/2)).<br/>
/// </para>
/// </summary>
public class Frame : IDisposable
{
    /// <summary>
    /// A null pointer doubles as the disposed flag for every accessor that calls ThrowIfDisposed.
    /// </summary>
    private unsafe byte* _base;

    // Per-plane layout data
    private readonly int[] _planeOffsets;
    private readonly int[] _planeStrides;
    private readonly int[] _planeSizes;
    private readonly int[] _planeWidths;
    private readonly int[] _planeHeights;
    private readonly int _totalSize;

    /// <summary>Gets the frame width in pixels (luma plane).</summary>
    public int Width { get; }
    /// <summary>Gets the frame height in pixels (luma plane).</summary>
    public int Height { get; }
    /// <summary>Gets the pixel format used by this frame.</summary>
    public PixelFormat Format { get; }
    /// <summary>Gets base alignment (bytes) requested for strides and allocation.</summary>
    public int StrideAlignment { get; }
    /// <summary>Gets the number of logical planes in this frame layout.</summary>
    public int PlaneCount => _planeOffsets.Length;

    /// <summary>Gets or sets presentation timestamp in seconds.</summary>
    public double Timestamp { get; set; }
    /// <summary>Gets or sets the monotonic presentation-order frame ID.</summary>
    public long FrameId { get; set; }

    /// <summary>Returns the starting pointer of the base buffer (valid until disposed).</summary>
    public unsafe nint BasePointer
    {
        get
        {
            ThrowIfDisposed();
            return (nint)_base;
        }
    }

    /// <summary>Gets the total allocated size for the base buffer in bytes.</summary>
    public int TotalSize => _totalSize;

    /// <summary>
    /// Creates a new frame allocating a contiguous base buffer that contains per-plane layout.
    /// </summary>
    /// <param name="width">Frame width in pixels (luma).</param>
    /// <param name="height">Frame height in pixels (luma).</param>
    /// <param name="format">Pixel format layout for the frame.</param>
    /// <param name="strideAlignment">Row alignment for each plane (1 or power-of-two).</param>
    public unsafe Frame(int width, int height, PixelFormat format, int strideAlignment = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(strideAlignment);
        // IsPowerOfTwo(0) is also true, but a zero alignment is already rejected one check
        // earlier.
        if (!IsPowerOfTwo(strideAlignment) && strideAlignment != 1)
            throw new ArgumentOutOfRangeException(nameof(strideAlignment), "Stride alignment should be 1 or a power of two.");

        Width = width;
        Height = height;
        Format = format;
        StrideAlignment = strideAlignment;

        (var offsets, var strides, var sizes, var widths, var heights, var total)
            = ComputeLayout(width, height, format, strideAlignment);
        _planeOffsets = offsets;
        _planeStrides = strides;
        _planeSizes = sizes;
        _planeWidths = widths;
        _planeHeights = heights;
        _totalSize = total;

        // The memory is not zeroed, so each plane holds arbitrary bytes until it is written. The
        // allocation is aligned to strideAlignment.
        _base = (byte*)NativeMemory.AlignedAlloc((nuint)_totalSize, (nuint)strideAlignment);
    }

    /// <summary>Gets the full base buffer as a span (valid until disposed).</summary>
    public unsafe Span<byte> DataSpan
    {
        get
        {
            ThrowIfDisposed();
            return new Span<byte>(_base, _totalSize);
        }
    }

    /// <summary>
    /// Gets the byte offset from base for a plane.
    /// </summary>
    public int GetPlaneOffset(int plane)
    {
        ValidatePlane(plane);
        return _planeOffsets[plane];
    }

    /// <summary>
    /// Gets a plane's row stride (bytes per row) including alignment padding.
    /// </summary>
    public int GetPlaneStride(int plane)
    {
        ValidatePlane(plane);
        return _planeStrides[plane];
    }

    /// <summary>
    /// Gets a plane's total size in bytes (including row padding).
    /// </summary>
    public int GetPlaneSize(int plane)
    {
        ValidatePlane(plane);
        return _planeSizes[plane];
    }

    /// <summary>Gets a plane's width in pixels (luma width where applicable).</summary>
    public int GetPlaneWidth(int plane)
    {
        ValidatePlane(plane);
        return _planeWidths[plane];
    }

    /// <summary>Gets a plane's height in pixels (luma height where applicable).</summary>
    public int GetPlaneHeight(int plane)
    {
        ValidatePlane(plane);
        return _planeHeights[plane];
    }

    /// <summary>
    /// Gets a native pointer to the start of the specified plane (valid until disposed).
    /// </summary>
    public unsafe nint GetPlanePointer(int plane)
    {
        ValidatePlane(plane);
        ThrowIfDisposed();
        return (nint)(_base + _planeOffsets[plane]);
    }

    /// <summary>
    /// Gets a spanning view over the specified plane (valid until disposed).
    /// </summary>
    public unsafe Span<byte> GetPlaneSpan(int plane)
    {
        ValidatePlane(plane);
        ThrowIfDisposed();
        return new Span<byte>(_base + _planeOffsets[plane], _planeSizes[plane]);
    }

    /// <summary>
    /// Fills native plane pointers and stride arrays for interop.
    /// </summary>
    public unsafe void GetInteropPlanes(Span<nint> planePtrs, Span<int> planeStrides)
    {
        ThrowIfDisposed();
        // The destination spans need four entries because the renderer reads fixed slots. Slots
        // past PlaneCount are cleared to zero rather than left stale.
        if (planePtrs.Length < 4) throw new ArgumentException("planePtrs must have length >= 4");
        if (planeStrides.Length < 4) throw new ArgumentException("planeStrides must have length >= 4");

        planePtrs.Clear();
        planeStrides.Clear();
        int n = PlaneCount;
        for (int i = 0; i < n; i++)
        {
            planePtrs[i] = (nint)(_base + _planeOffsets[i]);
            planeStrides[i] = _planeStrides[i];
        }
    }

    /// <summary>
    /// Attempts to wrap the frame as Skia pixels when format is BGRA.
    /// Returns false for non-convertible formats.
    /// </summary>
    public bool TryGetSkiaPixels(
        out SKImageInfo imageInfo,
        out nint pixels,
        out int rowBytes)
    {
        ThrowIfDisposed();
        if (Format == PixelFormat.bgra)
        {
            // The pixels are wrapped as unpremultiplied alpha, which matters if alpha is ever
            // below 255.
            imageInfo = new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            pixels = GetPlanePointer(0);
            rowBytes = GetPlaneStride(0);
            return true;
        }

        imageInfo = default!;
        pixels = IntPtr.Zero;
        rowBytes = 0;
        return false;
    }

    private void ValidatePlane(int plane)
    {
        if ((uint)plane >= (uint)_planeOffsets.Length)
            throw new ArgumentOutOfRangeException(nameof(plane));
    }

    private unsafe void ThrowIfDisposed()
    {
        if (_base == null)
            throw new ObjectDisposedException(nameof(Frame));
    }

    /// <summary>Releases native memory and suppresses finalization.</summary>
    public virtual unsafe void Dispose()
    {
        if (_base != null)
        {
            NativeMemory.AlignedFree(_base);
            _base = null;
        }
        // Suppressing finalization is safe after the free, and repeated Dispose calls are harmless
        // because _base is nulled.
        GC.SuppressFinalize(this);
    }

    /// <summary>Finalizer guard to prevent native memory leaks.</summary>
    ~Frame()
    {
        unsafe
        {
            if (_base != null)
            {
                NativeMemory.AlignedFree(_base);
                _base = null;
            }
        }
    }

    private static (int[] offsets, int[] strides, int[] sizes, int[] widths, int[] heights, int total)
        ComputeLayout(int width, int height, PixelFormat format, int strideAlignment)
    {
        switch (format)
        {
            case PixelFormat.rgb24:
            case PixelFormat.bgr24:
                {
                    int w = width, h = height;
                    int strideP0 = Align(checked(width * 3), strideAlignment);
                    int sizeP0 = checked(strideP0 * h);
                    int total = sizeP0;
                    return (new[] { 0 }, new[] { strideP0 }, new[] { sizeP0 }, new[] { w }, new[] { h }, total);
                }
            case PixelFormat.yuv420p: // I420
                {
                    int y_w = width, y_h = height;
                    // Chroma dimensions round up so odd sizes keep the last column and row. For
                    // example, width 5 gives c_w 3.
                    int c_w = (width + 1) / 2;
                    int c_h = (height + 1) / 2;

                    int strideY = Align(y_w, strideAlignment);
                    int strideC = Align(c_w, strideAlignment);

                    int sizeY = checked(strideY * y_h);
                    int sizeU = checked(strideC * c_h);
                    int sizeV = sizeU;

                    int offY = 0;
                    int offU = sizeY;
                    int offV = checked(offU + sizeU);
                    int total = checked(offV + sizeV);

                    return (
                        new[] { offY, offU, offV },
                        new[] { strideY, strideC, strideC },
                        new[] { sizeY, sizeU, sizeV },
                        new[] { y_w, c_w, c_w },
                        new[] { y_h, c_h, c_h },
                        total);
                }
            case PixelFormat.nv12:
                {
                    int y_w = width, y_h = height;
                    int c_h = (height + 1) / 2;
                    // Width is rounded up to whole U/V pairs. For example, width 5 gives 6 bytes
                    // per chroma row, holding 3 pairs.
                    int c_w_px = ((width + 1) / 2) * 2; // UV per pair: 2 bytes per 2x2 block

                    int strideY = Align(y_w, strideAlignment);
                    int strideUV = Align(c_w_px, strideAlignment);

                    int sizeY = checked(strideY * y_h);
                    int sizeUV = checked(strideUV * c_h);
                    // Example: 1920x1080 with alignment 1 gives sizeY 2073600 plus sizeUV 1036800,
                    // for a total of 3110400 bytes.
                    int total = checked(sizeY + sizeUV);

                    return (
                        new[] { 0, sizeY },
                        new[] { strideY, strideUV },
                        new[] { sizeY, sizeUV },
                        new[] { y_w, c_w_px },
                        new[] { y_h, c_h },
                        total);
                }
            case PixelFormat.bgra:
                {
                    int w = width, h = height;
                    int strideP0 = Align(checked(width * 4), strideAlignment);
                    int sizeP0 = checked(strideP0 * h);
                    int total = sizeP0;
                    return (new[] { 0 }, new[] { strideP0 }, new[] { sizeP0 }, new[] { w }, new[] { h }, total);
                }
            default:
                throw new ArgumentOutOfRangeException(nameof(format));
        }
    }

    private static int Align(int value, int alignment)
    {
        if (alignment <= 1) return value;
        int mask = alignment - 1;
        // Rounds up to the next multiple of a power-of-two alignment. For example, Align(1921, 64)
        // is 1984.
        return (value + mask) & ~mask;
    }

    private static bool IsPowerOfTwo(int x) => (x & (x - 1)) == 0;
}

/// <summary>
/// A source that was kept out of the decoder pool, with the reason why.
/// </summary>
/// <param name="Source">The source name.</param>
/// <param name="Reason">Why the source was not handed to the decoder pool.</param>
/// <param name="Width">Source width in pixels.</param>
/// <param name="Height">Source height in pixels.</param>
/// <param name="Detail">Human-readable detail.</param>
public readonly record struct ExcludedSource(
    string Source, SourceExclusionReason Reason, int Width, int Height, string Detail);
