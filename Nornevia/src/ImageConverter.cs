/*
 * Wraps a native context that converts images from one size and pixel format to another. The
 * constructor creates the context once for fixed source and destination sizes, formats and scaling
 * algorithm. Each Convert call passes four plane pointers and line sizes per side, and the
 * byte-array overload pins managed planes and then forwards to the pointer overload. Dispose,
 * called directly or from the finalizer, destroys the context once, while static members compute
 * buffer sizes and route native log messages to a managed logger.
 */
using System;
using System.Runtime.InteropServices;

namespace Nornevia;

public partial class ImageConverter : IDisposable
{
    private IntPtr _handle;
    private bool _disposed;

    /// <summary>
    /// Scaling algorithm codes are passed unchanged to the native create call; the constructor
    /// defaults to bilinear.
    /// </summary>
    public const int ALGORITHM_FAST_BILINEAR = 0;
    public const int ALGORITHM_BILINEAR = 1;
    public const int ALGORITHM_BICUBIC = 2;
    public const int ALGORITHM_LANCZOS = 3;
    public const int ALGORITHM_POINT = 4;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeOnMsgCallback(IntPtr msg);

    [LibraryImport(NativeLibraryLoader.Ffio, EntryPoint = "ImageConverterContext_create", StringMarshalling = StringMarshalling.Utf8)]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    internal static partial IntPtr ImageConverterContext_create(int src_w, int src_h, string src_pixfmt, int dst_w, int dst_h, string dst_pixfmt, int algorithm);

    [LibraryImport(NativeLibraryLoader.Ffio)]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial int ImageConverter_convert(IntPtr converter, IntPtr[] src_data, int[] src_linesize, IntPtr[] dst_data, int[] dst_linesize);

    [LibraryImport(NativeLibraryLoader.Ffio)]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    internal static partial int ImageConverter_calc_buffer_size(int width, int height, [MarshalAs(UnmanagedType.LPStr)] string pixfmt, int alignment);

    [LibraryImport(NativeLibraryLoader.Ffio)]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void ImageConverterContext_destroy(IntPtr converter);

    [LibraryImport(NativeLibraryLoader.Ffio)]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static partial void set_on_msg(NativeOnMsgCallback customOnMsg);

    public ImageConverter(int srcWidth, int srcHeight, string srcFormat,
                                int dstWidth, int dstHeight, string dstFormat,
                                int algorithm = ALGORITHM_BILINEAR)
    {
        _handle = ImageConverterContext_create(srcWidth, srcHeight, srcFormat,
                                                    dstWidth, dstHeight, dstFormat,
                                                    algorithm);
        // A zero handle makes construction throw, so every constructed instance starts with a
        // non-zero context.
        if (_handle == IntPtr.Zero)
            throw new Exception("Failed to create ImageConverter");
    }

    public void Convert(IntPtr[] srcPlanes, int[] srcLinesizes,
                       IntPtr[] dstPlanes, int[] dstLinesizes)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ImageConverter));

        // Both sides need at least four entries; the byte-array overload always passes exactly
        // four pointers per side.
        if (srcPlanes.Length < 4 || dstPlanes.Length < 4)
            throw new ArgumentException("Plane arrays must have at least 4 elements");
        if (srcLinesizes.Length < 4 || dstLinesizes.Length < 4)
            throw new ArgumentException("Linesize arrays must have at least 4 elements");

        int result = ImageConverter_convert(_handle,
            srcPlanes, srcLinesizes,
            dstPlanes, dstLinesizes);

        // Negative native results become exceptions carrying the code, and any other result counts
        // as success and is not returned.
        if (result < 0)
            throw new Exception($"ImageConverter_convert failed with code {result}");
    }

    public void Convert(byte[][] srcData, int[] srcLinesizes,
                       byte[][] dstData, int[] dstLinesizes)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ImageConverter));

        // There is one slot per supplied plane on each side. With three source planes and one
        // destination plane the array has four entries: the source handles go in slots 0 to 2 and
        // the destination handle in slot 3.
        GCHandle[] handles = new GCHandle[srcData.Length + dstData.Length];

        try
        {
            // Pin source planes
            IntPtr[] srcPlanes = new IntPtr[4];
            // Only the first four planes are pinned, and pointers for planes not supplied stay
            // IntPtr.Zero.
            for (int i = 0; i < Math.Min(srcData.Length, 4); i++)
            {
                handles[i] = GCHandle.Alloc(srcData[i], GCHandleType.Pinned);
                srcPlanes[i] = handles[i].AddrOfPinnedObject();
            }

            // Pin dest planes
            IntPtr[] dstPlanes = new IntPtr[4];
            for (int i = 0; i < Math.Min(dstData.Length, 4); i++)
            {
                // Destination handles are offset by the full source count, so the slots stay
                // distinct even when more than four source planes are given.
                handles[srcData.Length + i] = GCHandle.Alloc(dstData[i], GCHandleType.Pinned);
                dstPlanes[i] = handles[srcData.Length + i].AddrOfPinnedObject();
            }

            Convert(srcPlanes, srcLinesizes,
                    dstPlanes, dstLinesizes);
        }
        finally
        {
            // Unpin all memory
            foreach (GCHandle handle in handles)
            {
                // Slots never allocated are skipped, including those for planes past the fourth or
                // those left empty when an exception stopped pinning early.
                if (handle.IsAllocated)
                    handle.Free();
            }
        }
    }

    public static int CalculateBufferSize(int width, int height, string pixelFormat,
                                         int alignment = 1)
    {
        // Width, height, format and alignment (default 1) go to native code unchanged, and a
        // negative result throws.
        int size = ImageConverter_calc_buffer_size(width, height, pixelFormat, alignment);
        if (size < 0)
            throw new Exception("Failed to calculate buffer size");
        return size;
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls destroy the context at most once, and
        // SuppressFinalize stops the finalizer from running after an explicit Dispose.
        if (!_disposed)
        {
            ImageConverterContext_destroy(_handle);
            _handle = IntPtr.Zero;
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs Dispose on the finalizer thread when the object was never disposed, so the native
    /// context is still destroyed.
    /// </summary>
    ~ImageConverter() => Dispose();

    /// <summary>
    /// Kept in a static readonly field so the delegate handed to native code stays reachable for
    /// the life of the process.
    /// </summary>
    private static readonly NativeOnMsgCallback NativeOnMsg = HandleNativeMessage;
    private static Action<string> _logger = Console.WriteLine;

    /// <summary>
    /// A null logger restores console output. Native messages reach _logger only after this call
    /// has registered the static callback.
    /// </summary>
    public static void ConfigureLogging(Action<string>? logger = null)
    {
        _logger = logger ?? Console.WriteLine;
        set_on_msg(NativeOnMsg);
    }

    private static void HandleNativeMessage(IntPtr msg)
    {
        // Null pointers and blank text are skipped, and exceptions from decoding or from the
        // logger are swallowed so that none propagates into native code.
        if (msg == IntPtr.Zero) return;
        try
        {
            string? text = Marshal.PtrToStringUTF8(msg);
            if (string.IsNullOrWhiteSpace(text)) return;
            _logger(text);
        }
        catch
        {
            // Protect native callback path from unexpected exceptions.
        }
    }
}
