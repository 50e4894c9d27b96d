/*
 * Wraps the native cyren library for three jobs: rendering a view from one source texture,
 * stitching a left and a right image into a panorama through a float map, and doing both in one
 * fused call. It also fits color tables between the two sources. Each create method returns a
 * CyrenContext or CyrenColorFit that owns a native handle and records the geometry it was built
 * with. Every per-frame call checks the sizes and strides it is given against that record before
 * calling native code. A render context needs SetOutput and SetProjection before Render; a stitch
 * context can Stitch at once but needs both before Fused.
 */
using System;
using System.Runtime.InteropServices;

namespace Nornevia;

public static unsafe partial class Cyren
{
    /// <summary>
    /// Each value is cast to int and passed as pixFmt, so the numbers, not the names, are what the
    /// native side receives; renumbering a member changes what native code sees.
    /// </summary>
    public enum CyrenPixelFormat
    {
        Bgr24 = 0,
        Bgra = 1,
        Nv12 = 2,
        Yuv420p = 3,
    }

    /// <summary>
    /// Filled by ComputeColorFit and handed to SetColorTables by pointer. The fixed buffers keep
    /// the data inline in a blittable struct: 512 bytes of YLut, then 12 floats (48 bytes), 560
    /// bytes in all with no padding, since 512 is a multiple of 4.
    /// </summary>
    public struct CyrenColorTables
    {
        public fixed byte YLut[512];
        public fixed float Uv[12];
    }

    /// <summary>
    /// All imports bind to the library "cyren" with the cdecl convention. Creators return a handle,
    /// and the wrappers treat zero as failure; the other calls return an int code that the wrappers
    /// inspect.
    /// </summary>
    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial nint cyren_context_create_render(int texWidth, int texHeight, int srcStride0, int srcStride1, int srcStride2, int pixFmt, int nThreads);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial nint cyren_context_create_stitch(float* maps, int mapWidth, int mapHeight, int panoStride0, int panoStride1, int panoStride2, int leftWidth, int leftHeight, int leftStride0, int leftStride1, int leftStride2, int rightWidth, int rightHeight, int rightStride0, int rightStride1, int rightStride2, int pixFmt, int nThreads);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial void cyren_context_free(nint context);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial int cyren_context_set_output(nint context, int outWidth, int outHeight, int dstStride0, int dstStride1, int dstStride2);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial int cyren_context_set_projection(nint context, float texHorizontalFovDegrees, float texVerticalFovDegrees, float pitchDegrees, float rollDegrees);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial int cyren_render(nint context, nint dstPlane0, nint dstPlane1, nint dstPlane2, nint srcPlane0, nint srcPlane1, nint srcPlane2, float uCenter, float vCenter, float cameraFovDegrees);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial int cyren_stitch(nint context, nint dstPlane0, nint dstPlane1, nint dstPlane2, nint leftPlane0, nint leftPlane1, nint leftPlane2, nint rightPlane0, nint rightPlane1, nint rightPlane2);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial int cyren_fused(nint context, nint dstPlane0, nint dstPlane1, nint dstPlane2, nint leftPlane0, nint leftPlane1, nint leftPlane2, nint rightPlane0, nint rightPlane1, nint rightPlane2, float uCenter, float vCenter, float cameraFovDegrees);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial int cyren_context_set_color_tables(nint context, CyrenColorTables* tables);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial nint cyren_color_fit_create(float* maps, int mapWidth, int mapHeight, int leftWidth, int leftHeight, int leftStride0, int leftStride1, int leftStride2, int rightWidth, int rightHeight, int rightStride0, int rightStride1, int rightStride2, int pixFmt, int maxCells);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial int cyren_color_fit_compute(nint fit, nint leftPlane0, nint leftPlane1, nint leftPlane2, nint rightPlane0, nint rightPlane1, nint rightPlane2, CyrenColorTables* tables);

    [LibraryImport("cyren")]
    [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static partial void cyren_color_fit_free(nint fit);

    /// <summary>
    /// Checks only the map dimensions, the map length and maxCells; the left and right sizes and
    /// strides go to native code unchecked. Unlike the context creators, a zero handle yields null
    /// rather than an exception. The source geometry is stored on the returned object so
    /// ComputeColorFit can reject mismatched frames later.
    /// </summary>
    public static CyrenColorFit? CreateColorFit(float[] maps, int mapWidth, int mapHeight, int leftWidth, int leftHeight, int leftStride0, int leftStride1, int leftStride2, int rightWidth, int rightHeight, int rightStride0, int rightStride1, int rightStride2, CyrenPixelFormat format, int maxCells = 65536)
    {
        ArgumentNullException.ThrowIfNull(maps);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxCells);
        // Five floats per map cell, e.g. a 4096x2048 map needs 4096*2048*5 = 41,943,040 floats.
        // checked turns an int overflow into an OverflowException instead of a wrapped, too-small
        // count.
        int mapCount = checked(mapWidth * mapHeight * 5);
        if (maps.Length < mapCount)
        {
            throw new ArgumentException($"maps length must be at least {mapCount}.", nameof(maps));
        }

        // The array is pinned only while the create call runs; the fit object keeps no reference
        // to it.
        fixed (float* mapsPtr = maps)
        {
            nint h = cyren_color_fit_create(mapsPtr, mapWidth, mapHeight, leftWidth, leftHeight, leftStride0, leftStride1, leftStride2, rightWidth, rightHeight, rightStride0, rightStride1, rightStride2, (int)format, maxCells);
            if (h == nint.Zero)
            {
                return null;
            }

            return new CyrenColorFit(h) { LeftWidth = leftWidth, LeftHeight = leftHeight, LeftStride0 = leftStride0, LeftStride1 = leftStride1, LeftStride2 = leftStride2, RightWidth = rightWidth, RightHeight = rightHeight, RightStride0 = rightStride0, RightStride1 = rightStride1, RightStride2 = rightStride2 };
        }
    }

    /// <summary>
    /// The left and right sizes and strides must equal those passed to CreateColorFit, or
    /// CheckGeometry throws before any native call. Codes -1, -4, -5 and -6 throw. Any other code
    /// is returned to the caller, so a nonzero result that does not throw means no usable tables.
    /// </summary>
    public static int ComputeColorFit(CyrenColorFit fit, nint leftPlane0, nint leftPlane1, nint leftPlane2, int leftWidth, int leftHeight, int leftStride0, int leftStride1, int leftStride2, nint rightPlane0, nint rightPlane1, nint rightPlane2, int rightWidth, int rightHeight, int rightStride0, int rightStride1, int rightStride2, out CyrenColorTables tables)
    {
        ArgumentNullException.ThrowIfNull(fit);
        // Dispose sets Handle to zero, so a disposed fit is caught here instead of passing a freed
        // handle to native code.
        ObjectDisposedException.ThrowIf(fit.Handle == nint.Zero, fit);
        CheckGeometry("color fit left source", leftWidth, fit.LeftWidth, leftHeight, fit.LeftHeight, leftStride0, fit.LeftStride0, leftStride1, fit.LeftStride1, leftStride2, fit.LeftStride2);
        CheckGeometry("color fit right source", rightWidth, fit.RightWidth, rightHeight, fit.RightHeight, rightStride0, fit.RightStride0, rightStride1, fit.RightStride1, rightStride2, fit.RightStride2);
        // The out parameter is zeroed first so the native call writes into a known, fully defined
        // struct.
        tables = new CyrenColorTables();
        fixed (CyrenColorTables* tablesPtr = &tables)
        {
            int rc = cyren_color_fit_compute(fit.Handle, leftPlane0, leftPlane1, leftPlane2, rightPlane0, rightPlane1, rightPlane2, tablesPtr);
            if (rc == -1 || rc == -4 || rc == -5 || rc == -6)
            {
                throw new InvalidOperationException($"cyren_color_fit_compute failed with code {rc}.");
            }

            // Only a return of 0 keeps what native code wrote; every other returned code hands
            // back an all-default struct, so stale or partial tables never reach the caller.
            tables = rc == 0 ? *tablesPtr : new CyrenColorTables();
            return rc;
        }
    }

    /// <summary>
    /// The in parameter is passed by reference and pinned, so native code reads the caller's struct
    /// directly with no copy. A return of -7 becomes false instead of an exception; any other
    /// nonzero code throws. The context's Handle is not checked for zero here.
    /// </summary>
    public static bool SetColorTables(CyrenContext context, in CyrenColorTables tables)
    {
        ArgumentNullException.ThrowIfNull(context);
        fixed (CyrenColorTables* tablesPtr = &tables)
        {
            int rc = cyren_context_set_color_tables(context.Handle, tablesPtr);
            if (rc == -7)
            {
                return false;
            }

            if (rc != 0)
            {
                throw new InvalidOperationException($"cyren_context_set_color_tables failed with code {rc}.");
            }

            return true;
        }
    }

    /// <summary>
    /// Passing a null table pointer to the same native setter is how tables are removed from a
    /// context; any nonzero code throws.
    /// </summary>
    public static void ClearColorTables(CyrenContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        int rc = cyren_context_set_color_tables(context.Handle, null);
        if (rc != 0)
        {
            throw new InvalidOperationException($"cyren_context_set_color_tables failed with code {rc}.");
        }
    }

    /// <summary>
    /// Only the texture width and height are checked; strides, format and threadCount go through
    /// unchanged, with threadCount defaulting to 0. A zero handle throws, so a returned context
    /// always holds a live handle.
    /// </summary>
    public static CyrenContext CreateRenderContext(int textureWidth, int textureHeight, int srcStride0, int srcStride1, int srcStride2, CyrenPixelFormat format, int threadCount = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(textureWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(textureHeight);
        nint handle = cyren_context_create_render(textureWidth, textureHeight, srcStride0, srcStride1, srcStride2, (int)format, threadCount);
        if (handle == nint.Zero)
        {
            throw new InvalidOperationException("cyren_context_create_render failed.");
        }

        // These values become the reference that Render compares every frame against, so a source
        // frame must match them exactly.
        return new CyrenContext(handle)
        {
            PixFmt = (int)format,
            TexWidth = textureWidth,
            TexHeight = textureHeight,
            SrcStride0 = srcStride0,
            SrcStride1 = srcStride1,
            SrcStride2 = srcStride2
        };
    }

    /// <summary>
    /// Requires positive map and source sizes and at least mapWidth*mapHeight*5 floats; strides are
    /// not checked here. Any native failure, including a zero handle, surfaces as an
    /// InvalidOperationException. The result is marked IsStitch, which Stitch and Fused require and
    /// Render rejects.
    /// </summary>
    public static CyrenContext CreateStitchContext(float[] maps, int mapWidth, int mapHeight, int panoStride0, int panoStride1, int panoStride2, int leftWidth, int leftHeight, int leftStride0, int leftStride1, int leftStride2, int rightWidth, int rightHeight, int rightStride0, int rightStride1, int rightStride2, CyrenPixelFormat format, int threadCount = 0)
    {
        ArgumentNullException.ThrowIfNull(maps);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(leftWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(leftHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rightWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rightHeight);

        int mapCount = checked(mapWidth * mapHeight * 5);
        if (maps.Length < mapCount)
        {
            throw new ArgumentException($"maps length must be at least {mapCount}.", nameof(maps));
        }

        nint handle;
        // The pin lasts only for the create call; after it ends the GC may move the array.
        fixed (float* mapsPtr = maps)
        {
            handle = cyren_context_create_stitch(mapsPtr, mapWidth, mapHeight, panoStride0, panoStride1, panoStride2, leftWidth, leftHeight, leftStride0, leftStride1, leftStride2, rightWidth, rightHeight, rightStride0, rightStride1, rightStride2, (int)format, threadCount);
        }

        if (handle == nint.Zero)
        {
            throw new InvalidOperationException("cyren_context_create_stitch failed (bad args or coordinate contract violation).");
        }

        // PinnedMaps keeps a reference to the caller's array for the context's lifetime until
        // Dispose clears it. The map size and pano strides recorded here become the expected
        // panorama geometry in Stitch.
        return new CyrenContext(handle)
        {
            PinnedMaps = maps,
            PixFmt = (int)format,
            IsStitch = true,
            MapWidth = mapWidth,
            MapHeight = mapHeight,
            PanoStride0 = panoStride0,
            PanoStride1 = panoStride1,
            PanoStride2 = panoStride2,
            LeftWidth = leftWidth,
            LeftHeight = leftHeight,
            LeftStride0 = leftStride0,
            LeftStride1 = leftStride1,
            LeftStride2 = leftStride2,
            RightWidth = rightWidth,
            RightHeight = rightHeight,
            RightStride0 = rightStride0,
            RightStride1 = rightStride1,
            RightStride2 = rightStride2
        };
    }

    /// <summary>
    /// Works on both render and stitch contexts. Zero or negative sizes throw before the native
    /// call; strides are not checked.
    /// </summary>
    public static void SetOutput(CyrenContext context, int outWidth, int outHeight, int dstStride0, int dstStride1, int dstStride2)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outHeight);
        int rc = cyren_context_set_output(context.Handle, outWidth, outHeight, dstStride0, dstStride1, dstStride2);
        if (rc != 0)
        {
            throw new InvalidOperationException($"cyren_context_set_output failed with code {rc}.");
        }

        // The geometry and OutputSet are recorded only after native code accepts them. A failed
        // call throws first and leaves any earlier configuration in place.
        context.OutWidth = outWidth;
        context.OutHeight = outHeight;
        context.DstStride0 = dstStride0;
        context.DstStride1 = dstStride1;
        context.DstStride2 = dstStride2;
        context.OutputSet = true;
    }

    /// <summary>
    /// The four angles go to native code unchecked. ProjectionSet is set only when native code
    /// returns 0, so a rejected projection leaves the flag unchanged.
    /// </summary>
    public static void SetProjection(CyrenContext context, float textureHorizontalFovDegrees, float textureVerticalFovDegrees, float pitchDegrees, float rollDegrees)
    {
        ArgumentNullException.ThrowIfNull(context);
        int rc = cyren_context_set_projection(context.Handle, textureHorizontalFovDegrees, textureVerticalFovDegrees, pitchDegrees, rollDegrees);
        if (rc != 0)
        {
            throw new InvalidOperationException($"cyren_context_set_projection failed with code {rc}.");
        }

        context.ProjectionSet = true;
    }

    /// <summary>
    /// Needs a non-stitch context on which SetOutput and SetProjection have both succeeded. The
    /// output and source geometry passed here must equal what SetOutput and CreateRenderContext
    /// recorded. The plane pointers themselves are not checked.
    /// </summary>
    public static void Render(CyrenContext context, nint dstPlane0, nint dstPlane1, nint dstPlane2, int outWidth, int outHeight, int dstStride0, int dstStride1, int dstStride2, nint srcPlane0, nint srcPlane1, nint srcPlane2, int textureWidth, int textureHeight, int srcStride0, int srcStride1, int srcStride2, float uCenter, float vCenter, float cameraFovDegrees)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (context.IsStitch || !context.OutputSet || !context.ProjectionSet)
        {
            throw new InvalidOperationException("Render requires a configured render context (CreateRenderContext + SetOutput + SetProjection).");
        }

        // The output is compared with the SetOutput values and the source with the
        // CreateRenderContext values; any one differing number throws before native code touches
        // the buffers.
        ValidateGeometry(context, "output", outWidth, context.OutWidth, outHeight, context.OutHeight, dstStride0, context.DstStride0, dstStride1, context.DstStride1, dstStride2, context.DstStride2);
        ValidateGeometry(context, "source texture", textureWidth, context.TexWidth, textureHeight, context.TexHeight, srcStride0, context.SrcStride0, srcStride1, context.SrcStride1, srcStride2, context.SrcStride2);
        int rc = cyren_render(context.Handle, dstPlane0, dstPlane1, dstPlane2, srcPlane0, srcPlane1, srcPlane2, uCenter, vCenter, cameraFovDegrees);
        // Only negative codes throw; zero and positive returns are treated as success and
        // discarded.
        if (rc < 0)
        {
            throw new InvalidOperationException($"cyren_render failed with code {rc}.");
        }
    }

    /// <summary>
    /// Needs only a stitch context, with no SetOutput or SetProjection. The panorama output must
    /// match the map's width and height and the pano strides given at creation. For example, a
    /// 2048x1024 map requires outWidth 2048 and outHeight 1024.
    /// </summary>
    public static void Stitch(CyrenContext context, nint dstPlane0, nint dstPlane1, nint dstPlane2, int outWidth, int outHeight, int dstStride0, int dstStride1, int dstStride2, nint leftPlane0, nint leftPlane1, nint leftPlane2, int leftWidth, int leftHeight, int leftStride0, int leftStride1, int leftStride2, nint rightPlane0, nint rightPlane1, nint rightPlane2, int rightWidth, int rightHeight, int rightStride0, int rightStride1, int rightStride2)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.IsStitch)
        {
            throw new InvalidOperationException("Stitch requires a stitch context (CreateStitchContext).");
        }

        // The map dimensions double as the expected panorama size, since the stitch output is
        // checked against MapWidth and MapHeight.
        ValidateGeometry(context, "pano output", outWidth, context.MapWidth, outHeight, context.MapHeight, dstStride0, context.PanoStride0, dstStride1, context.PanoStride1, dstStride2, context.PanoStride2);
        ValidateSources(context, leftWidth, leftHeight, leftStride0, leftStride1, leftStride2, rightWidth, rightHeight, rightStride0, rightStride1, rightStride2);
        int rc = cyren_stitch(context.Handle, dstPlane0, dstPlane1, dstPlane2, leftPlane0, leftPlane1, leftPlane2, rightPlane0, rightPlane1, rightPlane2);
        if (rc < 0)
        {
            throw new InvalidOperationException($"cyren_stitch failed with code {rc}.");
        }
    }

    /// <summary>
    /// Combines the stitch and render inputs in one native call. Unlike Stitch, the output here is
    /// checked against the SetOutput geometry, not the map size. The context must be a stitch
    /// context on which both SetOutput and SetProjection succeeded.
    /// </summary>
    public static void Fused(CyrenContext context, nint dstPlane0, nint dstPlane1, nint dstPlane2, int outWidth, int outHeight, int dstStride0, int dstStride1, int dstStride2, nint leftPlane0, nint leftPlane1, nint leftPlane2, int leftWidth, int leftHeight, int leftStride0, int leftStride1, int leftStride2, nint rightPlane0, nint rightPlane1, nint rightPlane2, int rightWidth, int rightHeight, int rightStride0, int rightStride1, int rightStride2, float uCenter, float vCenter, float cameraFovDegrees)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.IsStitch || !context.OutputSet || !context.ProjectionSet)
        {
            throw new InvalidOperationException("Fused requires a configured stitch context (CreateStitchContext + SetOutput + SetProjection).");
        }

        ValidateGeometry(context, "output", outWidth, context.OutWidth, outHeight, context.OutHeight, dstStride0, context.DstStride0, dstStride1, context.DstStride1, dstStride2, context.DstStride2);
        ValidateSources(context, leftWidth, leftHeight, leftStride0, leftStride1, leftStride2, rightWidth, rightHeight, rightStride0, rightStride1, rightStride2);
        int rc = cyren_fused(context.Handle, dstPlane0, dstPlane1, dstPlane2, leftPlane0, leftPlane1, leftPlane2, rightPlane0, rightPlane1, rightPlane2, uCenter, vCenter, cameraFovDegrees);
        if (rc < 0)
        {
            throw new InvalidOperationException($"cyren_fused failed with code {rc}.");
        }
    }

    /// <summary>
    /// Owns one native context handle plus the geometry it was configured with. The fields are
    /// written only by the wrapper methods above and read back to validate each frame.
    /// </summary>
    public sealed class CyrenContext : IDisposable
    {
        /// <summary>
        /// Zero means the context has been disposed; the wrappers pass it to native code without
        /// checking it first.
        /// </summary>
        internal nint Handle;
        internal float[]? PinnedMaps;
        internal int PixFmt;
        /// <summary>
        /// Set only by CreateStitchContext; it decides whether Render, or Stitch and Fused, will
        /// accept the context.
        /// </summary>
        internal bool IsStitch;
        /// <summary>
        /// Set together with OutWidth, OutHeight and the Dst strides by SetOutput; Render and Fused
        /// refuse to run until it is true.
        /// </summary>
        internal bool OutputSet;
        internal bool ProjectionSet;
        internal int TexWidth;
        internal int TexHeight;
        internal int SrcStride0;
        internal int SrcStride1;
        internal int SrcStride2;
        internal int MapWidth;
        internal int MapHeight;
        internal int PanoStride0;
        internal int PanoStride1;
        internal int PanoStride2;
        internal int LeftWidth;
        internal int LeftHeight;
        internal int LeftStride0;
        internal int LeftStride1;
        internal int LeftStride2;
        internal int RightWidth;
        internal int RightHeight;
        internal int RightStride0;
        internal int RightStride1;
        internal int RightStride2;
        internal int OutWidth;
        internal int OutHeight;
        internal int DstStride0;
        internal int DstStride1;
        internal int DstStride2;

        internal CyrenContext(nint handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// Frees the handle once and zeroes it, so a second Dispose does nothing. It also drops the
        /// map array reference and suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            if (Handle != nint.Zero)
            {
                cyren_context_free(Handle);
                Handle = nint.Zero;
                PinnedMaps = null;
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called, and frees the native context then.
        /// </summary>
        ~CyrenContext()
        {
            if (Handle != nint.Zero)
            {
                cyren_context_free(Handle);
            }
        }
    }

    /// <summary>
    /// Owns a native color-fit handle and the left and right geometry it was created with.
    /// ComputeColorFit requires each frame to match that geometry exactly.
    /// </summary>
    public sealed class CyrenColorFit : IDisposable
    {
        internal nint Handle;
        internal int LeftWidth;
        internal int LeftHeight;
        internal int LeftStride0;
        internal int LeftStride1;
        internal int LeftStride2;
        internal int RightWidth;
        internal int RightHeight;
        internal int RightStride0;
        internal int RightStride1;
        internal int RightStride2;

        internal CyrenColorFit(nint handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// Zeroing Handle makes repeat calls harmless and makes ComputeColorFit throw
        /// ObjectDisposedException afterwards.
        /// </summary>
        public void Dispose()
        {
            if (Handle != nint.Zero)
            {
                cyren_color_fit_free(Handle);
                Handle = nint.Zero;
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Frees the native fit only if Dispose did not already run.
        /// </summary>
        ~CyrenColorFit()
        {
            if (Handle != nint.Zero)
            {
                cyren_color_fit_free(Handle);
            }
        }
    }

    /// <summary>
    /// All five values must match; the first mismatch throws with both the given and the configured
    /// geometry in the message, labelled by what.
    /// </summary>
    private static void ValidateGeometry(CyrenContext context, string what, int width, int expectedWidth, int height, int expectedHeight, int stride0, int expectedStride0, int stride1, int expectedStride1, int stride2, int expectedStride2)
    {
        if (width != expectedWidth || height != expectedHeight || stride0 != expectedStride0 || stride1 != expectedStride1 || stride2 != expectedStride2)
        {
            throw new InvalidOperationException($"Cyren {what} geometry mismatch: got {width}x{height} strides ({stride0},{stride1},{stride2}), " +
                $"context configured {expectedWidth}x{expectedHeight} strides ({expectedStride0},{expectedStride1},{expectedStride2}).");
        }
    }

    /// <summary>
    /// Same exact-match rule as ValidateGeometry, used where the expected values come from a
    /// CyrenColorFit and not a context.
    /// </summary>
    private static void CheckGeometry(string what, int width, int expectedWidth, int height, int expectedHeight, int stride0, int expectedStride0, int stride1, int expectedStride1, int stride2, int expectedStride2)
    {
        if (width != expectedWidth || height != expectedHeight || stride0 != expectedStride0 || stride1 != expectedStride1 || stride2 != expectedStride2)
        {
            throw new InvalidOperationException($"Cyren {what} geometry mismatch: got {width}x{height} strides ({stride0},{stride1},{stride2}), " +
                $"configured {expectedWidth}x{expectedHeight} strides ({expectedStride0},{expectedStride1},{expectedStride2}).");
        }
    }

    /// <summary>
    /// Shared by Stitch and Fused, and checks the left source before the right; a bad left source
    /// throws before the right one is looked at.
    /// </summary>
    private static void ValidateSources(CyrenContext context, int leftWidth, int leftHeight, int leftStride0, int leftStride1, int leftStride2, int rightWidth, int rightHeight, int rightStride0, int rightStride1, int rightStride2)
    {
        ValidateGeometry(context, "left source", leftWidth, context.LeftWidth, leftHeight, context.LeftHeight, leftStride0, context.LeftStride0, leftStride1, context.LeftStride1, leftStride2, context.LeftStride2);
        ValidateGeometry(context, "right source", rightWidth, context.RightWidth, rightHeight, context.RightHeight, rightStride0, context.RightStride0, rightStride1, context.RightStride1, rightStride2, context.RightStride2);
    }
}
