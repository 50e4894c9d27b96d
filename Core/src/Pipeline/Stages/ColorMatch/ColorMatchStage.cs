/*
 * Turns pairs of left and right camera frames with equal ids into one colour-table message per
 * frame, written in frame-id order. ExecuteAsync reads one frame from each input and runs a native
 * colour fit only when the frame id is at least the fit interval past the previous fit point. It
 * queues the ids of the frames in between. When the next fit point arrives, EmitFitPointAsync
 * first flushes those queued ids with tables blended between the previous and the new fit, then
 * writes the fit point itself. Frames are disposed before any output is written, so the native fit
 * must finish reading their planes inside Fit.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Core.Utils.Logging;
using Core.Utils.Media;
using static Nornevia.Cyren;

namespace Core.Pipeline.Stages.ColorMatch;

/// <summary>
/// Carries the tables for one frame id. A null Tables means the frame gets no colour correction, as
/// when fitting is disabled or has not yet succeeded.
/// </summary>
public sealed record ColorMatchTables(long FrameId, CyrenColorTables? Tables);

/// <summary>
/// Fits per-channel colour tables (CYREN <c>ColorFit</c>) between the two cameras over their
/// overlap in the stitch map, every few frames, and emits tables for every frame, blending
/// linearly between fit points.
/// </summary>
public sealed partial class ColorMatchStage : PipelineStage, IDisposable
{
    private readonly float[] _stitchMaps;
    private readonly int _mapWidth;
    private readonly int _mapHeight;
    private readonly int _fitIntervalFrames;
    /// <summary>
    /// Native fit context, built lazily from the first fitted pair's sizes and line strides and
    /// reused for later fits; disposed when ExecuteAsync exits.
    /// </summary>
    private CyrenColorFit? _fit;
    /// <summary>
    /// Set once the format check or context creation fails. From then on every fit is skipped, and
    /// frames carry whatever _lastFit holds.
    /// </summary>
    private bool _disabled;
    /// <summary>
    /// Tables of the most recently emitted fit point; _pendingFit below holds the fit in progress,
    /// which equals this value when that fit fails.
    /// </summary>
    private CyrenColorTables? _lastFit;
    private CyrenColorTables? _pendingFit;
    private long _fitCount;
    /// <summary>
    /// Plane pointers and line sizes are refilled from each fitted frame pair; only the first three
    /// entries are passed to the native code.
    /// </summary>
    private readonly IntPtr[] _leftPlanes = new IntPtr[4];
    private readonly int[] _leftLinesizes = new int[4];
    private readonly IntPtr[] _rightPlanes = new IntPtr[4];
    private readonly int[] _rightLinesizes = new int[4];
    /// <summary>
    /// Ids of frames between fit points, held until the next fit point or the end of input decides
    /// their blended tables.
    /// </summary>
    private readonly Queue<long> _pendingFrameIds = new();
    /// <summary>
    /// long.MinValue marks that no fit point exists yet, which forces a fit on the first frame.
    /// </summary>
    private long _lastFitFrameId = long.MinValue;

    public ColorMatchStage(
        string name,
        float[] stitchMaps,
        int mapWidth,
        int mapHeight,
        int fitIntervalFrames,
        Action<string> log = null)
        : base(
            name,
            [typeof(Frame), typeof(Frame)],
            [typeof(ColorMatchTables)],
            log)
    {
        ArgumentNullException.ThrowIfNull(stitchMaps);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(mapHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fitIntervalFrames);

        _stitchMaps = stitchMaps;
        _mapWidth = mapWidth;
        _mapHeight = mapHeight;
        _fitIntervalFrames = fitIntervalFrames;
    }

    protected override async ValueTask ExecuteAsync(CancellationToken cancellationToken)
    {
        var leftInput = In<Frame>(0);
        var rightInput = In<Frame>(1);
        var output = Out<ColorMatchTables>();
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                Frame left = null;
                Frame right = null;
                long frameId;
                bool fitNow;
                try
                {
                    left = await leftInput.ReadAsync(cancellationToken).ConfigureAwait(false);
                    right = await rightInput.ReadAsync(cancellationToken).ConfigureAwait(false);
                    if (left == null || right == null)
                        break;

                    frameId = left.FrameId;
                    if (right.FrameId != frameId)
                    {
                        throw new InvalidOperationException(
                            $"Stage '{Name}' input frame-id mismatch: left={left.FrameId}, right={right.FrameId}.");
                    }

                    // Example with interval 5: frame id 0 is fitted, ids 1 to 4 are queued, and id
                    // 5 fits again. Distance is measured in ids, so a gap in ids shortens the
                    // queued run.
                    fitNow = _lastFitFrameId == long.MinValue
                        || frameId - _lastFitFrameId >= _fitIntervalFrames;
                    if (fitNow)
                    {
                        using var _ = BeginFrameTrace("colormatch.fit", frameId);
                        Fit(left, right, frameId);
                    }
                }
                finally
                {
                    // Inputs are disposed here, before output is awaited, whether fitting
                    // succeeded or threw.
                    left?.Dispose();
                    right?.Dispose();
                }

                if (fitNow)
                    await EmitFitPointAsync(frameId, output, cancellationToken).ConfigureAwait(false);
                else
                    _pendingFrameIds.Enqueue(frameId);
            }

            // At end of input, the trailing queued frames keep the last fit: from and to are equal
            // and the span is 1, so for ids of 1 or more the blend clamps to 1.
            await FlushPendingAsync(_lastFit, _lastFit, 0, 1, output, cancellationToken).ConfigureAwait(false);
            // A null item tells downstream that the stream has ended.
            await output.WriteAsync(null, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            DisposeFit();
        }
    }

    private void Fit(Frame left, Frame right, long frameId)
    {
        // Starting from the previous tables means a failed or skipped fit repeats the last
        // correction rather than dropping it.
        _pendingFit = _lastFit;
        if (!EnsureFit(left, right))
            return;

        CyrenColorTables result = default;
        var code = ComputeColorFit(
            _fit,
            _leftPlanes[0], _leftPlanes[1], _leftPlanes[2],
            left.Width, left.Height,
            _leftLinesizes[0], _leftLinesizes[1], _leftLinesizes[2],
            _rightPlanes[0], _rightPlanes[1], _rightPlanes[2],
            right.Width, right.Height,
            _rightLinesizes[0], _rightLinesizes[1], _rightLinesizes[2],
            out result);
        if (code == 0)
        {
            _pendingFit = result;
            // The post-increment logs the first successful fit and then every 60th one.
            if (_fitCount++ % 60 == 0)
            {
                StageLog(
                    $"fit at frame {frameId}: " +
                    $"mean Y shift left={MeanLutShift(result, 0):+0.0;-0.0}, " +
                    $"right={MeanLutShift(result, 1):+0.0;-0.0}.");
            }
        }
        else if (_fitCount == 0)
        {
            // Reached only while no fit has succeeded, since _fitCount counts successes, so each
            // failure before the first success is logged.
            StageLog($"fit at frame {frameId} found no usable overlap colours (code {code}); holding no correction.");
        }
    }

    private async ValueTask EmitFitPointAsync(
        long frameId,
        ChannelWriter<ColorMatchTables> output,
        CancellationToken cancellationToken)
    {
        // Before any fit point has tables, queued frames take the new tables unblended instead of
        // fading in from nothing.
        var previousFit = _lastFit ?? _pendingFit;
        // Example: previous fit at id 0 and new fit at id 5 give queued ids 1 to 4 blends of 0.2,
        // 0.4, 0.6 and 0.8.
        await FlushPendingAsync(previousFit, _pendingFit, _lastFitFrameId, frameId, output, cancellationToken)
            .ConfigureAwait(false);
        await output.WriteAsync(new ColorMatchTables(frameId, _pendingFit), cancellationToken).ConfigureAwait(false);
        // Updated only after output is written, so the flush above still uses the old fit point.
        _lastFit = _pendingFit;
        _lastFitFrameId = frameId;
    }

    private async ValueTask FlushPendingAsync(
        CyrenColorTables? from,
        CyrenColorTables? to,
        long fromId,
        long toId,
        ChannelWriter<ColorMatchTables> output,
        CancellationToken cancellationToken)
    {
        while (_pendingFrameIds.TryDequeue(out var frameId))
        {
            CyrenColorTables? tables = null;
            // If either end has no tables, the queued frames are written with null tables, meaning
            // no correction.
            if (from.HasValue && to.HasValue)
            {
                var span = toId - fromId;
                var blend = span > 0 ? Math.Clamp((float)(frameId - fromId) / span, 0f, 1f) : 1f;
                tables = Lerp(from.Value, to.Value, blend);
            }

            await output.WriteAsync(new ColorMatchTables(frameId, tables), cancellationToken).ConfigureAwait(false);
        }
    }

    private bool EnsureFit(Frame left, Frame right)
    {
        if (_disabled)
            return false;

        // Pointers are refreshed on every call, even when the context already exists, because each
        // frame has its own buffers.
        left.GetInteropPlanes(_leftPlanes, _leftLinesizes);
        right.GetInteropPlanes(_rightPlanes, _rightLinesizes);

        if (_fit != null)
            return true;

        var format = left.Format;
        // Only the left format is checked against the allowed list; the right must equal it.
        if (format is not (PixelFormat.yuv420p or PixelFormat.nv12) || right.Format != left.Format)
        {
            StageLog(
                $"warning: color matching needs yuv420p or nv12 frames, got left={left.Format} right={right.Format}; " +
                "running without it.");
            _disabled = true;
            return false;
        }

        // The context is sized from this first pair; later frames reuse it with fresh plane
        // pointers.
        _fit = CreateColorFit(
            _stitchMaps,
            _mapWidth,
            _mapHeight,
            left.Width,
            left.Height,
            _leftLinesizes[0],
            _leftLinesizes[1],
            _leftLinesizes[2],
            right.Width,
            right.Height,
            _rightLinesizes[0],
            _rightLinesizes[1],
            _rightLinesizes[2],
            PixelFormatCodec.ToCyrenPixelFormat(left.Format),
            65_536);
        if (_fit == null)
        {
            StageLog("warning: the stitch map has no usable camera overlap for color matching; running without it.");
            _disabled = true;
            return false;
        }

        StageLog($"fitting every {_fitIntervalFrames} frames.");
        return true;
    }

    /// <summary>
    /// Averages LUT output minus input over the 256 entries of one side's Y table. Side 0 selects
    /// the first 256 bytes and side 1 the next 256. If every entry is its index plus 2, the result
    /// is +2.0.
    /// </summary>
    private static unsafe double MeanLutShift(in CyrenColorTables tables, int side)
    {
        double sum = 0;
        fixed (byte* luts = tables.YLut)
        {
            for (var value = 0; value < 256; value++)
                sum += luts[side * 256 + value] - value;
        }
        return sum / 256;
    }

    private void DisposeFit()
    {
        _fit?.Dispose();
        _fit = null;
    }

    public void Dispose() => DisposeFit();
}
