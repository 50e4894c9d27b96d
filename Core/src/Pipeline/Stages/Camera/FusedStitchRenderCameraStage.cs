/*
 * Stitches two input frames into a panorama and renders a virtual camera view from it in a single
 * native Cyren call. The constructor checks for two channels, a supported format and a stitch map
 * holding five floats per map cell; the map dimensions also serve as the panorama texture size.
 * Each Transform gathers plane pointers, computes view parameters with CameraViewMath and builds
 * the native context lazily from the first frame's sizes and strides. It can push colour-match
 * tables and then calls Fused. The plane and linesize arrays are instance fields that are
 * overwritten on every frame.
 */
using Core.Pipeline.Stages.ColorMatch;
using Core.Pipeline.Stages.Track;
using Core.Utils.Media;
using Core.Utils.Memory;
using Nornevia;
using static Nornevia.Cyren;

namespace Core.Pipeline.Stages.Camera;

public sealed class FusedStitchRenderCameraStage : VirtualCameraStage
{
    /// <summary>
    /// Floats per stitch-map cell; the map must hold mapWidth × mapHeight cells of this size.
    /// </summary>
    private const int StitchTupleStride = 5;

    private readonly float _pitchDegrees;
    private readonly float _rollDegrees;
    private readonly float _textureHorizontalFovDegrees;
    private readonly float _textureVerticalFovDegrees;
    private readonly int _threadCount;
    private readonly float[] _stitchMaps;
    private readonly int _stitchMapWidth;
    private readonly int _stitchMapHeight;
    /// <summary>
    /// Four-entry buffers filled by GetInteropPlanes; only the first three entries are passed to
    /// the native calls.
    /// </summary>
    private readonly nint[] _sourcePlanes0 = new nint[4];
    private readonly int[] _sourceLinesizes0 = new int[4];
    private readonly nint[] _sourcePlanes1 = new nint[4];
    private readonly int[] _sourceLinesizes1 = new int[4];
    private readonly nint[] _outputPlanes = new nint[4];
    private readonly int[] _outputLinesizes = new int[4];

    /// <summary>
    /// Created on the first Transform, reused for all later frames and released in
    /// DisposeResources.
    /// </summary>
    private CyrenContext? _context;
    private readonly bool _colorMatch;
    /// <summary>
    /// Set after the first failed SetColorTables call, so the warning is logged only once.
    /// </summary>
    private bool _colorMatchUnsupported;

    public FusedStitchRenderCameraStage(
        string name,
        int outputWidth,
        int outputHeight,
        IReadOnlyList<PreallocatedSlotPool<PooledFrame>> videoFramePools,
        float[] stitchMaps,
        int mapWidth,
        int mapHeight,
        int strideAlignment,
        int outputPoolCapacity,
        PixelFormat outputFormat = PixelFormat.bgra,
        float pitchDegrees = 0f,
        float rollDegrees = 0f,
        float textureHorizontalFovDegrees = 180f,
        float textureVerticalFovDegrees = 0f,
        int threadCount = 0,
        Action<string>? log = null,
        bool colorMatch = false)
        : base(name, videoFramePools, outputWidth, outputHeight, outputFormat, strideAlignment, outputPoolCapacity, log, colorMatch)
    {
        if (videoFramePools.Count != 2)
        {
            throw new NotSupportedException(
                $"Stage '{name}' supports exactly 2 input frame channels, but got {videoFramePools.Count}.");
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapHeight);
        ArgumentNullException.ThrowIfNull(stitchMaps);
        if (textureHorizontalFovDegrees <= 0 || float.IsNaN(textureHorizontalFovDegrees) || float.IsInfinity(textureHorizontalFovDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(textureHorizontalFovDegrees));
        }

        if (!IsSupportedFormat(outputFormat))
        {
            throw new NotSupportedException(
                $"Stage '{name}' supports only bgr24, bgra, nv12, and yuv420p output, but got '{outputFormat}'.");
        }

        // checked makes an oversized map throw OverflowException instead of wrapping; for example,
        // 4096x2048 cells need 41,943,040 floats.
        var neededTuples = checked(mapWidth * mapHeight * StitchTupleStride);
        if (stitchMaps.Length < neededTuples)
        {
            throw new ArgumentException(
                $"stitchMaps length must be at least {neededTuples}.",
                nameof(stitchMaps));
        }

        // Pitch is stored with its sign flipped, and that negated value is what SetProjection
        // receives.
        _pitchDegrees = -pitchDegrees;
        _rollDegrees = rollDegrees;
        _textureHorizontalFovDegrees = textureHorizontalFovDegrees;
        _textureVerticalFovDegrees = textureVerticalFovDegrees;
        _threadCount = threadCount;
        _stitchMaps = stitchMaps;
        _stitchMapWidth = mapWidth;
        _stitchMapHeight = mapHeight;
        _colorMatch = colorMatch;
    }

    protected override void Transform(
        IReadOnlyList<Frame> sourceFrames,
        TrackParameters parameters,
        Frame destination)
    {
        // Routes to the colour-match overload with no tables. When colour matching is enabled,
        // this clears any tables set earlier.
        Transform(sourceFrames, parameters, colorMatch: null, destination);
    }

    protected override void Transform(
        IReadOnlyList<Frame> sourceFrames,
        TrackParameters parameters,
        ColorMatchTables? colorMatch,
        Frame destination)
    {
        if (sourceFrames.Count != 2)
        {
            throw new NotSupportedException(
                $"Stage '{Name}' supports exactly 2 input frame channels, but got {sourceFrames.Count}.");
        }

        var leftFrame = sourceFrames[0];
        var rightFrame = sourceFrames[1];

        if (!IsSupportedFormat(leftFrame.Format))
        {
            throw new NotSupportedException(
                $"Stage '{Name}' supports bgr24, bgra, yuv420p, nv12 input, but got left='{leftFrame.Format}'.");
        }

        if (!IsSupportedFormat(rightFrame.Format))
        {
            throw new NotSupportedException(
                $"Stage '{Name}' supports bgr24, bgra, yuv420p, nv12 input, but got right='{rightFrame.Format}'.");
        }

        // The left input, the right input and the output must all share one format.
        if (OutputFormat != leftFrame.Format || OutputFormat != rightFrame.Format)
        {
            throw new NotSupportedException(
                $"Stage '{Name}' requires same input/output pixel format (left='{leftFrame.Format}', right='{rightFrame.Format}', output='{OutputFormat}').");
        }

        leftFrame.GetInteropPlanes(_sourcePlanes0, _sourceLinesizes0);
        rightFrame.GetInteropPlanes(_sourcePlanes1, _sourceLinesizes1);

        // The stitch map size is used as the texture size, because the panorama being viewed has
        // those dimensions.
        var (left, top, fov) = CameraViewMath.ComputeCameraParameters(
            parameters,
            OutputWidth,
            OutputHeight,
            _stitchMapWidth,
            _stitchMapHeight,
            _textureHorizontalFovDegrees,
            _textureVerticalFovDegrees);

        destination.GetInteropPlanes(_outputPlanes, _outputLinesizes);

        // This must follow the GetInteropPlanes calls above, since the first call to EnsureContext
        // reads the source and output linesizes they fill.
        var context = EnsureContext(leftFrame, rightFrame);
        if (_colorMatch)
        {
            ApplyColorMatch(context, colorMatch);
        }

        Cyren.Fused(
            context,
            _outputPlanes[0], _outputPlanes[1], _outputPlanes[2],
            OutputWidth, OutputHeight, _outputLinesizes[0], _outputLinesizes[1], _outputLinesizes[2],
            _sourcePlanes0[0], _sourcePlanes0[1], _sourcePlanes0[2],
            leftFrame.Width, leftFrame.Height, _sourceLinesizes0[0], _sourceLinesizes0[1], _sourceLinesizes0[2],
            _sourcePlanes1[0], _sourcePlanes1[1], _sourcePlanes1[2],
            rightFrame.Width, rightFrame.Height, _sourceLinesizes1[0], _sourceLinesizes1[1], _sourceLinesizes1[2],
            left, top, fov);
    }

    /// <summary>
    /// Builds the context once, from the first frame's sizes and strides, and reuses it for every
    /// later frame.
    /// </summary>
    private CyrenContext EnsureContext(Frame leftFrame, Frame rightFrame)
    {
        if (_context is not null)
        {
            return _context;
        }

        // The strides of the intermediate panorama come from the map width. For example, width
        // 4096 gives 16384 for bgra and 4096, 2048, 2048 for yuv420p.
        var (outLinesize0, outLinesize1, outLinesize2) = PanoPlaneStrides(OutputFormat, _stitchMapWidth);
        var context = Cyren.CreateStitchContext(
            _stitchMaps,
            _stitchMapWidth,
            _stitchMapHeight,
            outLinesize0, outLinesize1, outLinesize2,
            leftFrame.Width,
            leftFrame.Height,
            _sourceLinesizes0[0], _sourceLinesizes0[1], _sourceLinesizes0[2],
            rightFrame.Width,
            rightFrame.Height,
            _sourceLinesizes1[0], _sourceLinesizes1[1], _sourceLinesizes1[2],
            OutputFormat.ToCyrenPixelFormat(),
            _threadCount);

        // The output size and strides are fixed here, together with the projection, when the
        // context is created.
        Cyren.SetOutput(context,
            OutputWidth, OutputHeight,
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

    /// <summary>
    /// Applies the color-match tables to the fused context, or clears them when none are given.
    /// </summary>
    private void ApplyColorMatch(CyrenContext context, ColorMatchTables? colorMatch)
    {
        if (_colorMatchUnsupported)
        {
            // The configured output format has no color-match path; the warning was already emitted on the first
            // failure, so apply nothing from then on.
            return;
        }

        // With no tables for this frame, any tables set on an earlier frame are removed.
        if (colorMatch?.Tables is not { } tables)
        {
            Cyren.ClearColorTables(context);
            return;
        }

        // A false result means this output format has no colour-match path; the latch stops later
        // attempts.
        if (!Cyren.SetColorTables(context, ref tables))
        {
            _colorMatchUnsupported = true;
            StageLog($"warning: color matching is not supported for {OutputFormat} output; running without it.");
        }
    }

    /// <summary>
    /// Row sizes of the stitched panorama planes for each format; nv12 keeps interleaved chroma at
    /// full map width in its second plane.
    /// </summary>
    private static (int outLinesize0, int outLinesize1, int outLinesize2) PanoPlaneStrides(PixelFormat format, int mapWidth)
        => format switch
        {
            PixelFormat.bgr24  => (mapWidth * 3, 0, 0),
            PixelFormat.bgra   => (mapWidth * 4, 0, 0),
            PixelFormat.nv12   => (mapWidth, mapWidth, 0),
            PixelFormat.yuv420p => (mapWidth, mapWidth / 2, mapWidth / 2),
            _ => throw new NotSupportedException($"Unsupported stitch output format '{format}'."),
        };

    protected override void DisposeResources()
    {
        _context?.Dispose();
        // Clearing the field prevents a second disposal from touching the released context.
        _context = null;
    }

    private static bool IsSupportedFormat(PixelFormat format)
    {
        return format is PixelFormat.bgr24 or PixelFormat.bgra
            or PixelFormat.yuv420p or PixelFormat.nv12;
    }
}
