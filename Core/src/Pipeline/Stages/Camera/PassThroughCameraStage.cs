/*
 * Copies a single input frame unchanged into the output frame, plane by plane, and ignores the
 * track parameters. The two frames must match in format, size and plane count, otherwise the copy
 * throws.
 */
using Core.Pipeline.Stages.Track;
using Core.Utils.Media;
using Core.Utils.Memory;

namespace Core.Pipeline.Stages.Camera;

public sealed class PassThroughCameraStage : VirtualCameraStage
{
    public PassThroughCameraStage(
        string name,
        IReadOnlyList<PreallocatedSlotPool<PooledFrame>> videoFramePools,
        int outputWidth,
        int outputHeight,
        PixelFormat outputFormat,
        int strideAlignment,
        int outputPoolCapacity,
        Action<string>? log = null)
        : base(name, videoFramePools, outputWidth, outputHeight, outputFormat, strideAlignment, outputPoolCapacity, log)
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

        // The track parameters are not used; this stage only copies.
        CopyFrameBytes(sourceFrames[0], destination);
    }

    private static unsafe void CopyFrameBytes(Frame sourceFrame, Frame outputFrame)
    {
        // The output frame's layout comes from the stage's pool, so a source of any other size or
        // format is rejected here.
        if (sourceFrame.Format != outputFrame.Format ||
            sourceFrame.Width != outputFrame.Width ||
            sourceFrame.Height != outputFrame.Height ||
            sourceFrame.PlaneCount != outputFrame.PlaneCount)
        {
            throw new InvalidOperationException("Pass-through copy requires matching frame layout.");
        }

        for (var planeIndex = 0; planeIndex < sourceFrame.PlaneCount; planeIndex++)
        {
            var source = (byte*)sourceFrame.GetPlanePointer(planeIndex);
            var destination = (byte*)outputFrame.GetPlanePointer(planeIndex);
            var sourceStride = sourceFrame.GetPlaneStride(planeIndex);
            var destinationStride = outputFrame.GetPlaneStride(planeIndex);
            // Each row copies the smaller of the two strides, so row padding may be copied too.
            // For example, strides 3840 and 3904 copy 3840 bytes per row.
            var copyWidthBytes = Math.Min(sourceStride, destinationStride);
            // The smaller plane height is used so neither buffer is read or written past its last
            // row.
            var planeHeight = Math.Min(sourceFrame.GetPlaneHeight(planeIndex), outputFrame.GetPlaneHeight(planeIndex));
            for (var row = 0; row < planeHeight; row++)
            {
                Buffer.MemoryCopy(
                    source + (row * sourceStride),
                    destination + (row * destinationStride),
                    copyWidthBytes,
                    copyWidthBytes);
            }
        }
    }
}
