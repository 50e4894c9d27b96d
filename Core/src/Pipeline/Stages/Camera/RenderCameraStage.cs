/*
 * Renders a virtual camera view from a single panoramic input frame through a native Cyren render
 * context. The constructor checks for one channel, a valid horizontal FOV and an output format of
 * bgra, nv12 or yuv420p. Transform also requires the input format to equal the output format. The
 * first frame fixes the source dimensions, and a later frame of another size throws. The context
 * is built lazily from the first frame and released in DisposeResources.
 */
using Core.Pipeline.Stages.Track;
using Core.Utils.Media;
using Core.Utils.Memory;
using Nornevia;
using static Nornevia.Cyren;

namespace Core.Pipeline.Stages.Camera;

public sealed class RenderCameraStage : VirtualCameraStage
{
    private readonly float _pitchDegrees;
    private readonly float _rollDegrees;
    private readonly float _textureHorizontalFovDegrees;
    private readonly float _textureVerticalFovDegrees;
    private readonly int _threadCount;
    private readonly nint[] _sourcePlanes = new nint[4];
    private readonly int[] _sourceLinesizes = new int[4];
    private readonly nint[] _outputPlanes = new nint[4];
    private readonly int[] _outputLinesizes = new int[4];

    private CyrenContext? _context;
    /// <summary>
    /// A value of -1 means no frame has been seen yet; EnsureInitialized sets both fields from the
    /// first frame.
    /// </summary>
    private int _sourceWidth = -1;
    private int _sourceHeight = -1;

    public RenderCameraStage(
        string name,
        int outputWidth,
        int outputHeight,
        IReadOnlyList<PreallocatedSlotPool<PooledFrame>> videoFramePools,
        int strideAlignment,
        int outputPoolCapacity,
        PixelFormat outputFormat = PixelFormat.bgra,
        float pitchDegrees = 0f,
        float rollDegrees = 0f,
        float textureHorizontalFovDegrees = 180f,
        float textureVerticalFovDegrees = 0f,
        int threadCount = 0,
        Action<string>? log = null)
        : base(name, videoFramePools, outputWidth, outputHeight, outputFormat, strideAlignment, outputPoolCapacity, log)
    {
        if (videoFramePools.Count != 1)
        {
            throw new NotSupportedException(
                $"Stage '{name}' supports exactly 1 input frame channel, but got {videoFramePools.Count}.");
        }

        if (textureHorizontalFovDegrees <= 0 || float.IsNaN(textureHorizontalFovDegrees) || float.IsInfinity(textureHorizontalFovDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(textureHorizontalFovDegrees));
        }

        if (!IsSupportedOutputFormat(outputFormat))
        {
            throw new NotSupportedException(
                $"Stage '{name}' supports only bgra, nv12, and yuv420p output, but got '{outputFormat}'.");
        }

        // Pitch is stored with its sign flipped and passed to SetProjection in that form.
        _pitchDegrees = -pitchDegrees;
        _rollDegrees = rollDegrees;
        _textureHorizontalFovDegrees = textureHorizontalFovDegrees;
        _textureVerticalFovDegrees = textureVerticalFovDegrees;
        _threadCount = threadCount;
    }

    protected override void Transform(
        IReadOnlyList<Frame> sourceFrames,
        TrackParameters parameters,
        Frame destination)
    {
        if (sourceFrames.Count != 1)
        {
            throw new NotSupportedException(
                $"Stage '{Name}' supports exactly 1 input frame channel, but got {sourceFrames.Count}.");
        }

        var sourceFrame = sourceFrames[0];
        if (!IsSupportedSourceFormat(sourceFrame.Format))
        {
            throw new NotSupportedException(
                $"Stage '{Name}' supports bgr24, bgra, yuv420p, nv12 input, but got '{sourceFrame.Format}'.");
        }

        if (OutputFormat != sourceFrame.Format)
        {
            throw new NotSupportedException(
                $"Stage '{Name}' requires same input/output pixel format (input='{sourceFrame.Format}', output='{OutputFormat}').");
        }

        // Must run before rendering, because EnsureContext and Render read _sourceWidth and
        // _sourceHeight. It throws if the frame size has changed since the first frame.
        EnsureInitialized(sourceFrame);

        sourceFrame.GetInteropPlanes(_sourcePlanes, _sourceLinesizes);

        // The source frame's own size is used as the texture size for the field-of-view
        // calculation.
        var (left, top, fov) = CameraViewMath.ComputeCameraParameters(
            parameters,
            OutputWidth,
            OutputHeight,
            sourceFrame.Width,
            sourceFrame.Height,
            _textureHorizontalFovDegrees,
            _textureVerticalFovDegrees);

        destination.GetInteropPlanes(_outputPlanes, _outputLinesizes);

        // EnsureContext runs as the first argument, after both linesize arrays are filled, because
        // the first call builds the context from them.
        Cyren.Render(
            EnsureContext(sourceFrame),
            _outputPlanes[0], _outputPlanes[1], _outputPlanes[2], OutputWidth, OutputHeight,
            _outputLinesizes[0], _outputLinesizes[1], _outputLinesizes[2],
            _sourcePlanes[0], _sourcePlanes[1], _sourcePlanes[2],
            _sourceWidth, _sourceHeight, _sourceLinesizes[0], _sourceLinesizes[1], _sourceLinesizes[2],
            left, top, fov);
    }

    /// <summary>
    /// Built once with the stored source size and the first frame's strides, then reused; the
    /// output and projection settings are fixed at creation.
    /// </summary>
    private CyrenContext EnsureContext(Frame sourceFrame)
    {
        if (_context is not null)
        {
            return _context;
        }

        var context = Cyren.CreateRenderContext(
            _sourceWidth,
            _sourceHeight,
            _sourceLinesizes[0],
            _sourceLinesizes[1],
            _sourceLinesizes[2],
            sourceFrame.Format.ToCyrenPixelFormat(),
            _threadCount);

        Cyren.SetOutput(context, OutputWidth, OutputHeight,
            _outputLinesizes[0], _outputLinesizes[1], _outputLinesizes[2]);

        Cyren.SetProjection(
            context,
            _textureHorizontalFovDegrees,
            _textureVerticalFovDegrees,
            _pitchDegrees,
            _rollDegrees);

        _context = context;
        return context;
    }

    protected override void DisposeResources()
    {
        _context?.Dispose();
        // Clearing the field prevents a second disposal from touching the released context.
        _context = null;
    }

    private void EnsureInitialized(Frame sourceFrame)
    {
        // A positive width means the size is already fixed, so the only remaining work is the
        // mismatch check.
        if (_sourceWidth > 0)
        {
            if (sourceFrame.Width != _sourceWidth || sourceFrame.Height != _sourceHeight)
            {
                throw new InvalidOperationException(
                    $"Stage '{Name}' source dimensions changed from {_sourceWidth}x{_sourceHeight} to {sourceFrame.Width}x{sourceFrame.Height}.");
            }

            return;
        }

        _sourceWidth = sourceFrame.Width;
        _sourceHeight = sourceFrame.Height;
    }

    private static bool IsSupportedSourceFormat(PixelFormat format)
    {
        return format is PixelFormat.bgr24 or PixelFormat.bgra
            or PixelFormat.yuv420p or PixelFormat.nv12;
    }

    private static bool IsSupportedOutputFormat(PixelFormat format)
    {
        return format is PixelFormat.bgra or PixelFormat.nv12 or PixelFormat.yuv420p;
    }
}
