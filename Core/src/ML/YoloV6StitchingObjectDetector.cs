/*
 * Runs the base detector on the left and right source frames of a stitched panorama as a batch of
 * two and reports the single most confident detection in panorama coordinates. The stitch maps
 * give, for each panorama pixel, a source position in the left frame, one in the right frame, and
 * a mask value. Because the maps go from panorama to source, Postprocess places each detection by
 * searching the panorama for the pixel whose mapped source position lies nearest the detection
 * centre, using a coarse-to-fine grid search over bilinear samples of the maps. A detection whose
 * centre cannot be matched within 32 pixels is dropped.
 */
using Core.Utils.Logging;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Numerics;
using System.Runtime.InteropServices;
using Core.Utils.Media;
using Core.Utils.Geometry;

namespace Core.ML;

/// <summary>
/// YOLO detection on the two input images of a stitched panorama.
/// YOLO predicts on the left and right images separately.
/// Each detection is then mapped into the stitched image coordinates by inverting the stitch maps.
/// </summary>
public class YoloV6StitchingObjectDetector : YoloV6ObjectDetector
{
    /// <summary>
    /// Map layout: all left x/y pairs, then all right x/y pairs, then one mask value per cell, so
    /// the array holds 5 * width * height floats.
    /// </summary>
    private const int FloatsPerCell = 5; // left x/y, right x/y, mask
    /// <summary>
    /// A match is accepted only when its mapped source position is within this many pixels of the
    /// detection centre; it is compared squared, as 1024.
    /// </summary>
    private const float DefaultMaxInverseErrorPx = 32f;
    /// <summary>
    /// Starting from 128 the search runs eight passes, with steps 128, 64, 32, 16, 8, 4, 2 and 1.
    /// </summary>
    private const int StartingGridSearchStep = 128; // will be halved with each local refinement step

    /// <summary>
    /// Indexed by panorama pixel; the stored values are source-frame coordinates.
    /// </summary>
    readonly float[] _stitchMaps;
    readonly int _stitchWidth;
    readonly int _stitchHeight;
    readonly float _inverseErrorThresholdSquared;

    private enum StitchSide
    {
        Left = 0,
        Right = 1,
    }

    public YoloV6StitchingObjectDetector(
        string modelPath,
        int inputFrameWidth,
        int inputFrameHeight,
        float[] stitchMaps,
        int stitchWidth,
        int stitchHeight,
        PixelFormat inputPixelFormat = PixelFormat.yuv420p,
        int batchSize = 2,
        int resizeWidth = 1600,
        IReadOnlyList<IReadOnlyList<(double x, double y)>>? polygons = null,
        float confidenceThreshold = 0.55f,
        Dictionary<string, Dictionary<string, string>>? executionProviders = null,
        bool verbose = false,
        bool timeExecution = false)
        : base(
            modelPath, inputFrameWidth, inputFrameHeight, inputPixelFormat, batchSize,
                resizeWidth, polygons, confidenceThreshold, executionProviders, verbose, timeExecution)
    {
        // Postprocess treats slot 0 as the left frame and slot 1 as the right, so frames have to
        // be passed to RunOnFrames in that order.
        if (batchSize != 2)
            throw new ArgumentOutOfRangeException(nameof(batchSize), "Stitching detector requires batchSize == 2.");
        ArgumentNullException.ThrowIfNull(stitchMaps);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stitchWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stitchHeight);

        // checked makes an overflowing size throw instead of wrapping to a wrong expected length.
        int expectedLength = checked(stitchWidth * stitchHeight * FloatsPerCell);
        if (stitchMaps.Length != expectedLength)
            throw new ArgumentException($"Invalid stitch map length. Expected {expectedLength}, got {stitchMaps.Length}.", nameof(stitchMaps));

        _stitchMaps = stitchMaps;
        _stitchWidth = stitchWidth;
        _stitchHeight = stitchHeight;
        _inverseErrorThresholdSquared = DefaultMaxInverseErrorPx * DefaultMaxInverseErrorPx;
    }

    /// <summary>
    /// Reads both slots of a [2, N, stride] output. Unlike the base, every detection above the
    /// threshold is tried rather than only the top score, and the polygon filter uses the panorama
    /// centre.
    /// </summary>
    protected override List<DetectionBox> Postprocess(Tensor<float> predictions, int frameWidth, int frameHeight)
    {
        if (predictions.Dimensions[0] != _batchSize)
            throw new NotSupportedException($"Stitching detector expects batch size {_batchSize}, got {predictions.Dimensions[0]}.");

        int numDetections = predictions.Dimensions[1];
        if (numDetections == 0)
            return [];

        int stride = predictions.Dimensions[2];
        ReadOnlySpan<float> values = ((DenseTensor<float>)predictions).Buffer.Span;

        // As in the base, the centre is first scaled to original source pixels, the space the
        // stitch maps point into.
        float scaleX = (float)frameWidth / _resizedWidth;
        float scaleY = (float)frameHeight / _scaledHeight;
        float panoramaWidth = _stitchWidth;
        float panoramaHeight = _stitchHeight;
        DetectionBox? best = null;
        float bestConfidence = float.NegativeInfinity;

        for (int batch = 0; batch < _batchSize; batch++)
        {
            StitchSide side = batch == 0 ? StitchSide.Left : StitchSide.Right;

            for (int detection = 0; detection < numDetections; detection++)
            {
                // Rows of slot b start at b * N * stride; e.g. with N = 8400 and stride 6, row 0
                // of slot 1 begins at index 50400.
                int offset = ((batch * numDetections) + detection) * stride;
                float confidence = values[offset + 5];
                if (confidence < _confidenceThreshold)
                    continue;

                float inputX = values[offset] * scaleX;
                float inputY = values[offset + 1] * scaleY;
                float boxWidth = values[offset + 2];
                float boxHeight = values[offset + 3];

                if (!TryInverseLookupGridOnly(side, inputX, inputY, out float centerX, out float centerY, out _))
                    continue;

                if (_polygons != null &&
                    !GeometryTools.PointInsideAnyPolygon(_polygons, (centerX, centerY)))
                    continue;

                // The box size is scaled only to source pixels and is then placed around the
                // panorama centre without passing through the maps.
                float scaledBoxWidth = Math.Max(0f, boxWidth * scaleX);
                float scaledBoxHeight = Math.Max(0f, boxHeight * scaleY);

                float x1 = Math.Clamp(centerX - scaledBoxWidth * 0.5f, 0f, panoramaWidth);
                float y1 = Math.Clamp(centerY - scaledBoxHeight * 0.5f, 0f, panoramaHeight);
                float x2 = Math.Clamp(centerX + scaledBoxWidth * 0.5f, 0f, panoramaWidth);
                float y2 = Math.Clamp(centerY + scaledBoxHeight * 0.5f, 0f, panoramaHeight);

                // The strict comparison keeps the first of equal confidences, the left side before
                // the right.
                if (best == null || confidence > bestConfidence)
                {
                    bestConfidence = confidence;
                    best = new DetectionBox(
                        x1,
                        y1,
                        x2,
                        y2,
                        confidence,
                        (int)values[offset + 4],
                        _stitchWidth,
                        _stitchHeight);
                }
            }
        }

        return best == null
            ? []
            : [best];
    }

    /// <summary>
    /// Each pass samples the current window on a grid of the current step; afterwards the window
    /// shrinks to two steps either side of the best point found so far and the step halves. E.g. a
    /// 4000x2000 panorama is first sampled at 32 by 16 points, and each later pass covers about
    /// nine by nine points.
    /// </summary>
    private bool TryInverseLookupGridOnly(StitchSide side, float inputX, float inputY, out float outputX, out float outputY, out float errorSquared)
    {
        bool hasCandidate = false;
        float bestOutputX = 0f;
        float bestOutputY = 0f;
        float bestErrorSquared = float.PositiveInfinity;

        int step = StartingGridSearchStep;

        // Initial window covers the whole stitched image
        int windowMinX = 0;
        int windowMinY = 0;
        int windowMaxX = _stitchWidth - 1;
        int windowMaxY = _stitchHeight - 1;

        while (step >= 1)
        {
            // Align search window to current step grid
            int minX = (windowMinX / step) * step;
            int minY = (windowMinY / step) * step;

            bool localCandidateImproved = false;

            for (int y = minY; y <= windowMaxY; y += step)
            {
                for (int x = minX; x <= windowMaxX; x += step)
                {
                    // Points outside the map or in a masked cell are skipped rather than treated
                    // as matches.
                    if (!TryEvaluateError(side, x, y, inputX, inputY, out float error))
                        continue;

                    if (!hasCandidate || error < bestErrorSquared)
                    {
                        bestErrorSquared = error;
                        bestOutputX = x;
                        bestOutputY = y;
                        hasCandidate = true;
                        localCandidateImproved = true;
                    }
                }
            }

            // If we have a candidate, narrow window around it with current step
            if (hasCandidate || localCandidateImproved)
            {
                // The best point carries over from earlier passes, so the narrowed window is
                // always centred on the best seen in any pass.
                int radius = Math.Max(1, step * 2);

                windowMinX = Math.Max(0, (int)bestOutputX - radius);
                windowMaxX = Math.Min(_stitchWidth - 1, (int)bestOutputX + radius);
                windowMinY = Math.Max(0, (int)bestOutputY - radius);
                windowMaxY = Math.Min(_stitchHeight - 1, (int)bestOutputY + radius);
            }

            // Halve step for next iteration (coarse -> fine)
            step >>= 1;
        }

        // No valid sample at all, or a best error above the threshold, rejects the detection.
        if (!hasCandidate || bestErrorSquared > _inverseErrorThresholdSquared)
        {
            outputX = 0f;
            outputY = 0f;
            errorSquared = float.PositiveInfinity;
            return false;
        }

        outputX = bestOutputX;
        outputY = bestOutputY;
        errorSquared = bestErrorSquared;
        return true;
    }

    /// <summary>
    /// Squared distance between the source position the maps give at a panorama point and the
    /// detection centre.
    /// </summary>
    private bool TryEvaluateError(
    StitchSide side,
    float outputX,
    float outputY,
    float inputX,
    float inputY,
    out float errorSquared)
    {
        if (!TrySampleMappedInput(side, outputX, outputY, out float sampledX, out float sampledY))
        {
            errorSquared = float.PositiveInfinity;
            return false;
        }

        float dx = sampledX - inputX;
        float dy = sampledY - inputY;
        errorSquared = dx * dx + dy * dy;
        return true;
    }

    private bool TrySampleMappedInput(StitchSide side, float outputX, float outputY, out float sampledX, out float sampledY)
    {
        return SampleMapped(_stitchMaps, _stitchWidth, _stitchHeight, side, outputX, outputY, out sampledX, out sampledY);
    }

    /// <summary>
    /// Bilinearly interpolates the chosen side's source x/y at a panorama point; returns false
    /// outside the map or when any of the four surrounding cells is masked.
    /// </summary>
    private static bool SampleMapped(
        float[] maps,
        int width,
        int height,
        StitchSide side,
        float outputX,
        float outputY,
        out float sampledX,
        out float sampledY)
    {
        if (outputX < 0f || outputY < 0f || outputX > width - 1f || outputY > height - 1f)
        {
            sampledX = 0f;
            sampledY = 0f;
            return false;
        }

        float clampedOutputX = Math.Clamp(outputX, 0f, width - 1f);
        float clampedOutputY = Math.Clamp(outputY, 0f, height - 1f);

        int x0 = (int)MathF.Floor(clampedOutputX);
        int y0 = (int)MathF.Floor(clampedOutputY);

        float tx = clampedOutputX - x0;
        float ty = clampedOutputY - y0;

        // The last column has no right neighbour, so the cell moves one left and tx = 1 puts all
        // weight on the last column; the last row is handled the same way. E.g. width 100 and x 99
        // give x0 98 and tx 1.
        if (x0 >= width - 1)
        {
            x0 = width - 2;
            tx = 1f;
        }

        if (y0 >= height - 1)
        {
            y0 = height - 2;
            ty = 1f;
        }

        int cellsPerSide = width * height;
        int index00 = y0 * width + x0;
        int index01 = index00 + 1;
        int index10 = index00 + width;
        int index11 = index10 + 1;

        // Left and right maps store interleaved source x/y per cell, followed by the mask plane.
        int sideBase = side == StitchSide.Left ? 0 : 2 * cellsPerSide;

        // Mask plane: negative = invalid
        int maskPlane = 4 * cellsPerSide;
        // All four corners are checked even when a weight is zero, so a point next to a masked
        // cell also fails.
        if (maps[maskPlane + index00] < 0f ||
            maps[maskPlane + index01] < 0f ||
            maps[maskPlane + index10] < 0f ||
            maps[maskPlane + index11] < 0f)
        {
            sampledX = 0f;
            sampledY = 0f;
            return false;
        }

        // Each cell stores x then y, hence the doubled index; the right side starts after 2 *
        // cellsPerSide floats.
        float v00x = maps[sideBase + (2 * index00) + 0];
        float v01x = maps[sideBase + (2 * index01) + 0];
        float v10x = maps[sideBase + (2 * index10) + 0];
        float v11x = maps[sideBase + (2 * index11) + 0];

        float v00y = maps[sideBase + (2 * index00) + 1];
        float v01y = maps[sideBase + (2 * index01) + 1];
        float v10y = maps[sideBase + (2 * index10) + 1];
        float v11y = maps[sideBase + (2 * index11) + 1];

        // The weights sum to 1; e.g. tx 0.25 and ty 0.5 give 0.375, 0.125, 0.375 and 0.125.
        float w00 = (1f - tx) * (1f - ty);
        float w01 = tx * (1f - ty);
        float w10 = (1f - tx) * ty;
        float w11 = tx * ty;

        sampledX =
            v00x * w00 +
            v01x * w01 +
            v10x * w10 +
            v11x * w11;

        sampledY =
            v00y * w00 +
            v01y * w01 +
            v10y * w10 +
            v11y * w11;

        return true;
    }
}
