using System;
using Core.Pipeline.Stages.Camera;
using Core.Pipeline.Stages.Track;
using Nornevia;
using static Nornevia.Cyren;

namespace Core.Utils.Media;

/// <summary>
/// Rebindable 360° source to BGRA output renderer for preview shaping.
/// </summary>
public sealed class CameraPreviewRenderer : IDisposable
{
    private readonly int _outputWidth;
    private readonly int _outputHeight;
    private readonly int _textureWidth;
    private readonly int _textureHeight;
    private readonly int _textureStride;
    private readonly float _textureHorizontalFovDegrees;
    private readonly float _textureVerticalFovDegrees;
    private readonly CameraClamp _clamp;
    private readonly nint[] _outputPlanes = new nint[4];
    private readonly int[] _outputLinesizes = new int[4];
    private readonly CyrenContext _context;
    private bool _disposed;

    /// <summary>
    /// Creates a preview shaper for a specific source descriptor.
    /// </summary>
    /// <param name="outputWidth">Preview width in pixels.</param>
    /// <param name="outputHeight">Preview height in pixels.</param>
    /// <param name="textureWidth">Source decoder width in pixels.</param>
    /// <param name="textureHeight">Source decoder height in pixels.</param>
    /// <param name="textureStride">Source decoder row stride in bytes.</param>
    /// <param name="textureHorizontalFovDegrees">Nominal horizontal 180° source coverage in degrees.</param>
    /// <param name="textureVerticalFovDegrees">Nominal vertical source coverage in degrees; zero preserves the engine default.</param>
    /// <param name="pitchDegrees">Fixed upward pitch in degrees.</param>
    /// <param name="rollDegrees">Fixed clockwise roll in degrees.</param>
    /// <param name="horizontalClampFactor">Shared camera horizontal clamp factor.</param>
    /// <param name="verticalClampFactor">Shared camera vertical clamp factor.</param>
    public CameraPreviewRenderer(
        int outputWidth,
        int outputHeight,
        int textureWidth,
        int textureHeight,
        int textureStride,
        float textureHorizontalFovDegrees = 180f,
        float textureVerticalFovDegrees = 0f,
        float pitchDegrees = 0f,
        float rollDegrees = 0f,
        float horizontalClampFactor = 0.95f,
        float verticalClampFactor = 1f)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(textureWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(textureHeight);
        // Source rows must hold at least 4 bytes per pixel (BGRA). For example, width 1920 needs a
        // stride of at least 7680.
        if (textureStride < textureWidth * 4) throw new ArgumentOutOfRangeException(nameof(textureStride));
        if (textureHorizontalFovDegrees <= 0f ||
            float.IsNaN(textureHorizontalFovDegrees) ||
            float.IsInfinity(textureHorizontalFovDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(textureHorizontalFovDegrees));
        }

        _outputWidth = outputWidth;
        _outputHeight = outputHeight;
        _textureWidth = textureWidth;
        _textureHeight = textureHeight;
        _textureStride = textureStride;
        _textureHorizontalFovDegrees = textureHorizontalFovDegrees;
        _textureVerticalFovDegrees = textureVerticalFovDegrees;
        _clamp = new CameraClamp(
            outputWidth,
            outputHeight,
            textureWidth,
            textureHeight,
            textureHorizontalFovDegrees,
            textureVerticalFovDegrees,
            pitchDegrees,
            rollDegrees,
            horizontalClampFactor,
            verticalClampFactor);
        // The context is created once and reused on every Render call. Only the pan, pitch and
        // zoom arguments change per frame.
        CyrenContext context = Cyren.CreateRenderContext(
            textureWidth,
            textureHeight,
            textureStride,
            0,
            0,
            PixelFormatCodec.ToCyrenPixelFormat(PixelFormat.bgra),
            0);
        // If setup fails after the native context exists, the context is disposed here before
        // rethrowing, so a failed constructor does not leak it.
        try
        {
            Cyren.SetOutput(context, outputWidth, outputHeight, outputWidth * 4, 0, 0);
            Cyren.SetProjection(
                context,
                textureHorizontalFovDegrees,
                textureVerticalFovDegrees,
                -pitchDegrees,
                rollDegrees);
        }
        catch
        {
            context.Dispose();
            throw;
        }
        _context = context;
    }

    /// <summary>
    /// Shapes a BGRA source descriptor at an absolute pan/zoom target. All coordinates are degrees.
    /// </summary>
    /// <param name="texturePixels">Source BGRA top-left pointer.</param>
    /// <param name="targetX">Yaw in [-90, 90] degrees.</param>
    /// <param name="targetY">Pitch in [-90, 90] degrees.</param>
    /// <param name="zoomFactor">Zoom multiplier in [1, ∞). Values below one use the fitted view.</param>
    /// <returns>Newly allocated BGRA preview cropped to the renderer output size.</returns>
    public Frame Render(nint texturePixels, double targetX, double targetY, double zoomFactor)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (texturePixels == IntPtr.Zero) throw new ArgumentException("Texture pixel pointer must not be null.", nameof(texturePixels));
        (double MinX, double MaxX, double MinY, double MaxY) bounds = _clamp.Bounds(zoomFactor <= 0 ? 1d : zoomFactor, targetX, targetY);
        // The target is clamped to the zoom-dependent bounds so the requested pan stays within the
        // range CameraClamp allows for this zoom.
        double x = Math.Clamp(targetX, bounds.MinX, bounds.MaxX);
        double y = Math.Clamp(targetY, bounds.MinY, bounds.MaxY);
        (float left, float top, float fovDegrees) = CameraViewMath.ComputeCameraParameters(
            new TrackParameters(0, 0d, x, y, zoomFactor, 0d, default, null),
            _outputWidth,
            _outputHeight,
            _textureWidth,
            _textureHeight,
            _textureHorizontalFovDegrees,
            _textureVerticalFovDegrees);
        // Each call allocates a new Frame, and the caller owns it and must dispose it. A failed
        // render disposes it in the catch block below.
        Frame output = new(_outputWidth, _outputHeight, PixelFormat.bgra);
        try
        {
            // The reused arrays are overwritten on every call and zeroed beyond PlaneCount. For
            // BGRA only plane 0 is non-zero, so planes 1 and 2 go to the renderer as zero pointers
            // and zero strides.
            output.GetInteropPlanes(_outputPlanes, _outputLinesizes);
            Cyren.Render(
                _context,
                _outputPlanes[0],
                _outputPlanes[1],
                _outputPlanes[2],
                _outputWidth,
                _outputHeight,
                _outputLinesizes[0],
                _outputLinesizes[1],
                _outputLinesizes[2],
                texturePixels,
                IntPtr.Zero,
                IntPtr.Zero,
                _textureWidth,
                _textureHeight,
                _textureStride,
                0,
                0,
                left,
                top,
                fovDegrees);
            return output;
        }
        catch
        {
            output.Dispose();
            throw;
        }
    }

    /// <summary>Releases the persistent shaping context. Does not own source descriptors.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _context.Dispose();
    }
}
