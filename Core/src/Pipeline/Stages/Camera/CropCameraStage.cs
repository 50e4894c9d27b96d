/*
 * Produces a zoomed crop of a single input frame by nearest-neighbour sampling, without any
 * projection. Transform checks for one input in the output's pixel format and turns the normalized
 * target and zoom into a crop rectangle in source pixels. It then dispatches on pixel format.
 * Parts of the crop that fall outside the source are filled with black. For yuv420p the luma plane
 * and both chroma planes go through the same plane sampler, with the chroma planes at half scale.
 */
using Core.Utils.Media;
using Core.Utils.Memory;
using Core.Pipeline.Stages.Track;

namespace Core.Pipeline.Stages.Camera;

public sealed class CropCameraStage : VirtualCameraStage
{
    /// <summary>
    /// Passes every setting to the base stage; this class keeps no state of its own.
    /// </summary>
    public CropCameraStage(
        string name,
        int outputWidth,
        int outputHeight,
        IReadOnlyList<PreallocatedSlotPool<PooledFrame>> videoFramePools,
        PixelFormat outputFormat,
        int strideAlignment,
        int outputPoolCapacity,
        Action<string>? log = null)
        : base(
            name,
            videoFramePools,
            outputWidth,
            outputHeight,
            outputFormat,
            strideAlignment,
            outputPoolCapacity,
            log)
    {
    }

    protected override void Transform(
        IReadOnlyList<Frame> sourceFrames,
        TrackParameters parameters,
        Frame destination)
    {
        if (sourceFrames.Count != 1)
        {
            throw new NotSupportedException(
                $"Stage '{Name}' does not support multiple input frame channels (got {sourceFrames.Count}).");
        }

        var sourceFrame = sourceFrames[0];
        if (sourceFrame.Format != destination.Format)
        {
            throw new NotSupportedException(
                $"Stage '{Name}' requires same input/output pixel format (input='{sourceFrame.Format}', output='{destination.Format}').");
        }

        var zoom = parameters.ZoomFactor <= 0 ? 1d : parameters.ZoomFactor;
        // The crop size comes from the output size, not the source size, so zoom 1 samples one
        // source pixel per output pixel. For example, a 1280x720 output at zoom 2 reads a 640x360
        // source region.
        var cropWidth = OutputWidth / zoom;
        var cropHeight = OutputHeight / zoom;
        // The target is the crop centre in normalized source coordinates. Near an edge half the
        // crop can lie outside the source, and those pixels become black.
        var centerX = Math.Clamp(parameters.TargetX, 0, 1) * sourceFrame.Width;
        var centerY = Math.Clamp(parameters.TargetY, 0, 1) * sourceFrame.Height;
        // left and top may be negative or past the source edge; the samplers handle this per
        // pixel.
        var left = centerX - (cropWidth * 0.5d);
        var top = centerY - (cropHeight * 0.5d);

        switch (sourceFrame.Format)
        {
            // The enum's default value is handled the same way as bgr24, as packed 3-byte pixels.
            case default(PixelFormat):
            case PixelFormat.bgr24:
                ResamplePacked3WithBlack(sourceFrame, destination, left, top, cropWidth, cropHeight);
                break;
            case PixelFormat.yuv420p:
                // The chroma planes are sampled at half the output width and height, so odd output
                // sizes are rejected before any plane is touched.
                if ((OutputWidth & 1) != 0 || (OutputHeight & 1) != 0)
                {
                    throw new InvalidOperationException(
                        $"Stage '{Name}' requires even output dimensions for yuv420p.");
                }

                ResampleYuv420WithBlack(sourceFrame, destination, left, top, cropWidth, cropHeight);
                break;
            default:
                throw new NotSupportedException(
                    $"Stage '{Name}' does not support pixel format '{sourceFrame.Format}'.");
        }
    }

    /// <summary>
    /// Nearest-neighbour sampling for packed 3-byte pixels. Each destination pixel maps to one
    /// source pixel, or to black when it falls outside the source.
    /// </summary>
    private static unsafe void ResamplePacked3WithBlack(
        Frame source,
        Frame destination,
        double left,
        double top,
        double viewportWidth,
        double viewportHeight)
    {
        var srcPtr = (byte*)source.GetPlanePointer(0);
        var dstPtr = (byte*)destination.GetPlanePointer(0);
        var srcStride = source.GetPlaneStride(0);
        var dstStride = destination.GetPlaneStride(0);
        var srcWidth = source.Width;
        var srcHeight = source.Height;
        var dstWidth = destination.Width;
        var dstHeight = destination.Height;
        var scaleX = viewportWidth / dstWidth;
        var scaleY = viewportHeight / dstHeight;

        for (var y = 0; y < dstHeight; y++)
        {
            // Maps the destination pixel centre into the viewport and back to an index. For
            // example, with top 100 and scale 0.5, y=0 gives 99.75 and y=1 gives 100.25, and both
            // round to row 100. Math.Round rounds exact halves to the even neighbour.
            var sourceY = (int)Math.Round(top + ((y + 0.5d) * scaleY) - 0.5d);
            var dstRow = dstPtr + (y * dstStride);

            for (var x = 0; x < dstWidth; x++)
            {
                var dst = dstRow + (x * 3);
                var sourceX = (int)Math.Round(left + ((x + 0.5d) * scaleX) - 0.5d);
                // The unsigned cast turns negative indices into large values, so a single
                // comparison catches both sides of the source.
                if ((uint)sourceX >= (uint)srcWidth || (uint)sourceY >= (uint)srcHeight)
                {
                    dst[0] = 0;
                    dst[1] = 0;
                    dst[2] = 0;
                    continue;
                }

                var src = srcPtr + (sourceY * srcStride) + (sourceX * 3);
                dst[0] = src[0];
                dst[1] = src[1];
                dst[2] = src[2];
            }
        }
    }

    private static unsafe void ResampleYuv420WithBlack(
        Frame source,
        Frame destination,
        double left,
        double top,
        double viewportWidth,
        double viewportHeight)
    {
        ResamplePlaneWithFill(
            (byte*)source.GetPlanePointer(0),
            source.GetPlaneStride(0),
            source.Width,
            source.Height,
            (byte*)destination.GetPlanePointer(0),
            destination.GetPlaneStride(0),
            destination.Width,
            destination.Height,
            left,
            top,
            viewportWidth,
            viewportHeight,
            fillValue: 0);

        // The chroma planes are half resolution, so every coordinate and size is halved. They are
        // filled with 128, the neutral chroma value, so out-of-source areas have no colour tint.
        ResamplePlaneWithFill(
            (byte*)source.GetPlanePointer(1),
            source.GetPlaneStride(1),
            source.Width / 2,
            source.Height / 2,
            (byte*)destination.GetPlanePointer(1),
            destination.GetPlaneStride(1),
            destination.Width / 2,
            destination.Height / 2,
            left / 2d,
            top / 2d,
            viewportWidth / 2d,
            viewportHeight / 2d,
            fillValue: 128);

        ResamplePlaneWithFill(
            (byte*)source.GetPlanePointer(2),
            source.GetPlaneStride(2),
            source.Width / 2,
            source.Height / 2,
            (byte*)destination.GetPlanePointer(2),
            destination.GetPlaneStride(2),
            destination.Width / 2,
            destination.Height / 2,
            left / 2d,
            top / 2d,
            viewportWidth / 2d,
            viewportHeight / 2d,
            fillValue: 128);
    }

    /// <summary>
    /// The single-byte-per-sample form of the same pixel-centre mapping, used for each yuv420p
    /// plane with its own fill value.
    /// </summary>
    private static unsafe void ResamplePlaneWithFill(
        byte* srcPtr,
        int srcStride,
        int srcWidth,
        int srcHeight,
        byte* dstPtr,
        int dstStride,
        int dstWidth,
        int dstHeight,
        double srcLeft,
        double srcTop,
        double srcViewportWidth,
        double srcViewportHeight,
        byte fillValue)
    {
        var scaleX = srcViewportWidth / dstWidth;
        var scaleY = srcViewportHeight / dstHeight;

        for (var y = 0; y < dstHeight; y++)
        {
            var sourceY = (int)Math.Round(srcTop + ((y + 0.5d) * scaleY) - 0.5d);
            var dstRow = dstPtr + (y * dstStride);

            for (var x = 0; x < dstWidth; x++)
            {
                var sourceX = (int)Math.Round(srcLeft + ((x + 0.5d) * scaleX) - 0.5d);
                if ((uint)sourceX >= (uint)srcWidth || (uint)sourceY >= (uint)srcHeight)
                {
                    dstRow[x] = fillValue;
                    continue;
                }

                // The source row is found by stride and the sample by column, because planes may
                // be padded past their width.
                dstRow[x] = (srcPtr + (sourceY * srcStride))[sourceX];
            }
        }
    }
}
