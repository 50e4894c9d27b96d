/*
 * Runs a YOLOv6 ONNX model on a fixed-size batch of video frames and returns at most one detection
 * box. The constructor rounds the network input to 32-aligned dimensions, rewrites the model's
 * input shape to match, and allocates one pixel converter and one aligned RGB buffer per batch
 * slot. RunOnFrames converts each frame into its slot of one shared NCHW float tensor, runs the
 * session, then passes the output to the virtual Postprocess, which a subclass may replace.
 * Dispose frees the per-slot converters and native buffers before the base model resources.
 * SaveImageWithBBox is a separate helper that renders one frame and one box to a PNG file.
 */
using Core.Utils.Geometry;
using Core.Utils.Logging;
using Core.Utils.Media;
using Nornevia;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

namespace Core.ML;

public class YoloV6ObjectDetector : OnnxModel
{
    /// <summary>
    /// Number of frames per inference call; RunOnFrames throws unless it receives exactly this
    /// many.
    /// </summary>
    protected readonly int _batchSize;
    protected readonly int _resizedWidth;
    protected readonly int _resizedHeight;
    /// <summary>
    /// Height of the resized image before padding; _resizedHeight is this value rounded up to a
    /// multiple of 32, and the rows between the two are never written in the tensor.
    /// </summary>
    protected readonly int _scaledHeight;

    /// <summary>
    /// One input tensor reused by every run; each batch slot owns a disjoint range of 3 *
    /// _resizedHeight * _resizedWidth floats, so the slots can be filled in parallel.
    /// </summary>
    readonly DenseTensor<float> _inputTensor;

    // Memory-backed conversion (FFMPEG interop) configuration
    readonly ImageConverter[] _imageConverters;
    /// <summary>
    /// One 32-byte aligned RGB24 buffer per batch slot, _dstStride * _scaledHeight bytes each,
    /// freed in Dispose or when construction fails.
    /// </summary>
    readonly nint[] _dstBuffers;
    /// <summary>
    /// Per-slot plane pointer and line size arrays of four entries each, reused on every call so
    /// that preprocessing allocates nothing; only plane 0 of the destination arrays is set.
    /// </summary>
    readonly nint[][] _srcPlanesByBatch;
    readonly int[][] _srcLinesizesByBatch;
    readonly nint[][] _dstPlanesByBatch;
    readonly int[][] _dstLinesizesByBatch;
    readonly int _dstStride = 0;
    protected (double x, double y)[][]? _polygons; // polygon should not be shared nor deconstructed
    /// <summary>
    /// Minimum score a detection needs to be reported; the constructor overwrites this default with
    /// its argument.
    /// </summary>
    protected readonly float _confidenceThreshold = 0.55f;

    public ChromeTraceLane TraceLane { get; set; }

    public unsafe YoloV6ObjectDetector(
        string modelPath,
        int inputFrameWidth,
        int inputFrameHeight,
        PixelFormat inputPixelFormat = PixelFormat.yuv420p,
        int batchSize = 1,
        int resizeWidth = 1600,
        IReadOnlyList<IReadOnlyList<(double x, double y)>>? polygons = null,
        float confidenceThreshold = 0.55f,
        Dictionary<string, Dictionary<string, string>>? executionProviders = null,
        bool verbose = false,
        bool timeExecution = false)
        : base(
            modelPath,
            executionProviders: executionProviders,
            verbose: verbose,
            timeExecution: timeExecution)
    {
        if (batchSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(batchSize), "Batch size must be positive.");

        _batchSize = batchSize;
        _polygons = NormalizePolygons(polygons);
        _confidenceThreshold = confidenceThreshold;

        // Each dimension must be divisible by 32, so round the width up.
        _resizedWidth = resizeWidth + 31 & ~31;
        // Keeps the frame aspect ratio at the rounded width; e.g. a resize width of 1601 rounds to
        // (1601 + 31) & ~31 = 1632, while 1600 stays 1600, and a 1920x1080 frame at width 1600
        // gives 1080 * 1600 / 1920 = 900 rows, with Math.Max keeping at least one row.
        _scaledHeight = Math.Max(1, inputFrameHeight * _resizedWidth / inputFrameWidth);
        // Pad height to be 32-aligned
        _resizedHeight = _scaledHeight + 31 & ~31;
        // In the example above the padded height is (900 + 31) & ~31 = 928; RGB24 uses three bytes
        // per pixel, so the row stride at width 1600 is 4800.
        _dstStride = _resizedWidth * 3;

        if (_verbose)
            Logger.Log($"[YoloV6] Frame: {inputFrameWidth}x{inputFrameHeight} -> Resized: {_resizedWidth}x{_resizedHeight}");

        // Update model input dimensions using your custom helper
        _modelBytes = UpdateInputsOutputsDims(_modelBytes, new() { { "images", [_batchSize, 3, _resizedHeight, _resizedWidth] } });

        // The session is built from the reshaped model bytes, so it has to come after the shape
        // update; the first input name found is used for every later run.
        _session = new InferenceSession(_modelBytes, _sessionOptions) ?? throw new InvalidOperationException("Session not initialized");
        _inputName = _session.InputMetadata.Keys.First();
        _modelBytes = []; // Cleanup

        if (_verbose) Logger.Log($"[YoloV6] Model input adjusted to: [{_batchSize}, 3, {_resizedHeight}, {_resizedWidth}]");

        // Create static buffer: Batch, Channel 3, Height x Width
        _inputTensor = new DenseTensor<float>([_batchSize, 3, _resizedHeight, _resizedWidth]);

        // The arrays are sized before the loop so that the catch block can walk them even when
        // construction stops midway; slots not yet reached are still null or zero.
        _imageConverters = new ImageConverter[_batchSize];
        _dstBuffers = new nint[_batchSize];
        _srcPlanesByBatch = new nint[_batchSize][];
        _srcLinesizesByBatch = new int[_batchSize][];
        _dstPlanesByBatch = new nint[_batchSize][];
        _dstLinesizesByBatch = new int[_batchSize][];

        try
        {
            for (int i = 0; i < _batchSize; i++)
            {
                // The converter scales to _scaledHeight rather than the padded height, so only the
                // top rows of each tensor plane ever receive image data.
                _imageConverters[i] = new ImageConverter(
                    inputFrameWidth,
                    inputFrameHeight,
                    PixelFormatCodec.ToString(inputPixelFormat),
                    _resizedWidth,
                    _scaledHeight,
                    PixelFormatCodec.ToString(PixelFormat.rgb24)
                );

                _dstBuffers[i] = (nint)NativeMemory.AlignedAlloc((nuint)(_dstStride * _scaledHeight), 32);

                _srcPlanesByBatch[i] = new nint[4];
                _srcLinesizesByBatch[i] = new int[4];
                _dstPlanesByBatch[i] = new nint[4];
                _dstLinesizesByBatch[i] = new int[4];
                // Packed RGB24 needs a single plane; the other three destination entries stay
                // zero.
                _dstPlanesByBatch[i][0] = _dstBuffers[i];
                _dstLinesizesByBatch[i][0] = _dstStride;
            }
        }
        catch
        {
            // Releases whatever slots were created before the failure, then rethrows; a null
            // converter or zero pointer marks a slot that was never reached.
            for (int i = 0; i < _imageConverters.Length; i++)
            {
                _imageConverters[i]?.Dispose();
            }

            for (int i = 0; i < _dstBuffers.Length; i++)
            {
                if (_dstBuffers[i] != IntPtr.Zero)
                    NativeMemory.AlignedFree(_dstBuffers[i].ToPointer());
            }

            throw;
        }

        if (_verbose)
            Logger.Log("[YOLOv6] Initialization complete");
    }

    /// <summary>
    /// Replaces the region filter for later Postprocess calls; null, or a list with no polygon of
    /// at least three points, turns filtering off.
    /// </summary>
    public void SetPolygons(IReadOnlyList<IReadOnlyList<(double x, double y)>>? polygons)
    {
        _polygons = NormalizePolygons(polygons);
    }

    /// <summary>
    /// Polygons with fewer than three points are dropped; an empty result becomes null so the filter
    /// is skipped instead of rejecting everything.
    /// </summary>
    static (double x, double y)[][]? NormalizePolygons(IReadOnlyList<IReadOnlyList<(double x, double y)>>? polygons)
    {
        if (polygons == null)
            return null;

        List<(double x, double y)[]> normalized = new(polygons.Count);
        foreach (IReadOnlyList<(double x, double y)>? polygon in polygons)
        {
            if (polygon == null || polygon.Count < 3)
                continue;

            // ToArray copies the points, so later changes to the caller's lists do not alter
            // filtering.
            normalized.Add(polygon.ToArray());
        }

        if (normalized.Count <= 0)
            return null;

        return normalized.ToArray();
    }

    /// <summary>
    /// Runs one inference over exactly _batchSize frames and returns the postprocessed boxes. The
    /// width and height of frames[0] are used to scale boxes back for the whole batch.
    /// </summary>
    public List<DetectionBox> RunOnFrames(IReadOnlyList<Frame> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count != _batchSize)
            throw new ArgumentException(
                $"Expected exactly {_batchSize} frame(s) for batch inference, but got {frames.Count}.",
                nameof(frames));

        long traceFrameId = frames[0].FrameId;
        // Stopwatches exist only when timing is on; otherwise each reading below is null and the
        // statistics block is skipped.
        Stopwatch? totalSw = _timeExecution ? Stopwatch.StartNew() : null;
        Stopwatch? preprocessSw = _timeExecution ? Stopwatch.StartNew() : null;

        int inputWidth = frames[0].Width;
        int inputHeight = frames[0].Height;

        using (TraceLane.BeginScope("detect.preprocess", traceFrameId))
        {
            // Each slot touches only its own converter, buffers and tensor range, which is what
            // allows the slots to run in parallel.
            if (_batchSize > 1)
            {
                // Preprocessing of each frame can be done in parallel
                Parallel.For(
                    0,
                    _batchSize,
                    batchIndex => Preprocess(frames[batchIndex], batchIndex)
                );
            }
            else
            {
                Preprocess(frames[0], 0);
            }
        }

        double? preprocessMs = preprocessSw?.Elapsed.TotalMilliseconds;

        // The shared tensor is the model input, so Preprocess must have written every slot before
        // Run is called.
        List<NamedOnnxValue> inputs = [NamedOnnxValue.CreateFromTensor(_inputName, _inputTensor)];
        Stopwatch? inferenceSw = _timeExecution ? Stopwatch.StartNew() : null;
        IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results;
        using (TraceLane.BeginScope("detect.inference", traceFrameId))
        {
            results = _session.Run(inputs);
        }
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> ownedResults = results;
        double? inferenceMs = inferenceSw?.Elapsed.TotalMilliseconds;
        Tensor<float> outputTensor = results[0].AsTensor<float>();

        Stopwatch? postprocessSw = _timeExecution ? Stopwatch.StartNew() : null;
        List<DetectionBox> boxes;
        using (TraceLane.BeginScope("detect.postprocess", traceFrameId))
        {
            boxes = Postprocess(outputTensor, inputWidth, inputHeight);
        }
        double? postprocessMs = postprocessSw?.Elapsed.TotalMilliseconds;

        double? totalMs = totalSw?.Elapsed.TotalMilliseconds;

        if (_timeExecution)
        {
            // The total stopwatch was started first and read last, so its value spans
            // preprocessing, inference and postprocessing together.
            UpdateStats(totalMs!.Value, preprocessMs!.Value, inferenceMs!.Value, postprocessMs!.Value);

            if (_verbose)
            {
                Logger.Log($"[Batch {_totalRuns}] Total: {totalMs:F2}ms | " +
                                 $"Preprocess: {preprocessMs:F2}ms | " +
                                 $"Inference: {inferenceMs:F2}ms | " +
                                 $"Postprocess: {postprocessMs:F2}ms");
            }
        }

        return boxes;
    }

    /// <summary>
    /// Converts one frame to RGB24 at the resized size, then spreads the interleaved bytes into
    /// this slot's R, G and B planes of the tensor as floats from 0 to 1.
    /// </summary>
    unsafe void Preprocess(Frame frame, int batchIndex)
    {
        // The unsigned comparison rejects negative indices and indices past the batch in a single
        // test.
        if ((uint)batchIndex >= (uint)_batchSize)
            throw new ArgumentOutOfRangeException(nameof(batchIndex));

        nint[] srcPlanes = _srcPlanesByBatch[batchIndex];
        int[] srcLinesizes = _srcLinesizesByBatch[batchIndex];

        frame.GetInteropPlanes(srcPlanes, srcLinesizes);

        _imageConverters[batchIndex].Convert(
            srcPlanes,
            srcLinesizes,
            _dstPlanesByBatch[batchIndex],
            _dstLinesizesByBatch[batchIndex]
        );

        // RGB24 output: single plane, stride = _resizedWidth * 3
        byte* dstPtr = (byte*)_dstBuffers[batchIndex].ToPointer();

        // Frame (and tensor) size
        int frameSize = _resizedHeight * _resizedWidth;

        // Fill the scaled output in the top rows of the tensor planes
        int scaledSize = _scaledHeight * _resizedWidth;

        // Static output tensor buffer to be filled
        DenseTensor<float> inputTensor = _inputTensor;

        // Offset of this batch entry in the tensor
        int batchOffset = batchIndex * 3 * frameSize;

        // Pins the tensor storage so raw pointers can write into it; each earlier slot is skipped
        // as 3 * frameSize floats, e.g. slot 1 at 1600x928 starts at 3 * 1,484,800 = 4,454,400.
        fixed (float* tensorBasePtr = &inputTensor.Buffer.Span.GetPinnableReference())
        {
            float* rPtr = tensorBasePtr + batchOffset;
            float* gPtr = rPtr + frameSize;
            float* bPtr = rPtr + 2 * frameSize;

            byte* srcPtr = dstPtr;

            // Only scaledSize pixels are copied, in row order, which relies on the RGB buffer
            // stride being exactly width * 3 with no row padding; the padding rows keep the zeros
            // the tensor was created with.
            for (int i = 0; i < scaledSize; i++)
            {
                // A byte of 255 becomes 1.0 and a byte of 0 becomes 0.0.
                rPtr[i] = *srcPtr * (1f / 255f);
                gPtr[i] = srcPtr[1] * (1f / 255f);
                bPtr[i] = srcPtr[2] * (1f / 255f);

                srcPtr += 3;
            }
        }
    }

    /// <summary>
    /// The base version handles one frame, an output shaped [1, N, stride], and returns at most one
    /// box in original frame coordinates.
    /// </summary>
    protected virtual List<DetectionBox> Postprocess(Tensor<float> predictions, int frameWidth, int frameHeight)
    {
        if (predictions.Dimensions[0] > 1)
            throw new NotSupportedException($"Batched postprocessing is not implemented. Use special detector class for stitching input. Model output batch size is {predictions.Dimensions[0]}.");

        var boxes = new List<DetectionBox>();

        int numDetections = predictions.Dimensions[1];
        if (numDetections == 0) return boxes;

        int stride = predictions.Dimensions[2];
        ReadOnlySpan<float> values = ((DenseTensor<float>)predictions).Buffer.Span;

        // Scale factors (Resized -> Original Frame)
        float scaleX = (float)frameWidth / _resizedWidth;
        // The vertical scale uses the unpadded height because the padding rows hold no image; e.g.
        // 1080 / 900 = 1.2.
        float scaleY = (float)frameHeight / _scaledHeight;

        // Find the single best detection (highest score)
        // YOLOv6 output format is [x, y, w, h, class_id, score]
        float maxScore = -1.0f;
        // With maxScore starting at -1, if every row is filtered out the threshold test below
        // returns no box, so the default bestIdx of 0 is never used.
        int bestIdx = 0;

        for (int i = 0; i < numDetections; i++)
        {
            if (_polygons != null)
            {
                // The polygon test uses the box centre mapped back to original frame pixels.
                float pointX = values[i * stride] * scaleX;
                float pointY = values[i * stride + 1] * scaleY;

                if (!GeometryTools.PointInsideAnyPolygon(_polygons, (pointX, pointY)))
                    continue;
            }

            float score = values[i * stride + 5];
            if (score > maxScore)
            {
                maxScore = score;
                bestIdx = i;
            }
        }

        if (maxScore < _confidenceThreshold)
            return boxes;

        int offset = bestIdx * stride;
        float x = values[offset + 0];
        float y = values[offset + 1];
        float w = values[offset + 2];
        float h = values[offset + 3];
        float confidence = values[offset + 5];
        float categoryF = values[offset + 4];

        // Convert xywh (center representation) to x1y1x2y2
        float x1 = (x - w / 2f) * scaleX;
        // Centre and size become corners; e.g. centre 800 and width 100 in resized space with
        // scaleX 1.2 give x1 = 750 * 1.2 = 900 and x2 = 850 * 1.2 = 1020.
        float y1 = (y - h / 2f) * scaleY;
        float x2 = (x + w / 2f) * scaleX;
        float y2 = (y + h / 2f) * scaleY;

        float maxW = frameWidth;
        float maxH = frameHeight;
        // Clamping keeps the corners inside the original frame; a box lying wholly outside
        // collapses onto an edge.
        x1 = Math.Clamp(x1, 0, maxW);
        y1 = Math.Clamp(y1, 0, maxH);
        x2 = Math.Clamp(x2, 0, maxW);
        y2 = Math.Clamp(y2, 0, maxH);

        boxes.Add(new DetectionBox(x1, y1, x2, y2, confidence, (int)categoryF, frameWidth, frameHeight));

        return boxes;
    }

    /// <summary>
    /// The pixel loop reads planes 0 to 2 as full-resolution Y and half-resolution U and V, as in
    /// yuv420p, whatever pixel format the detector was built with.
    /// </summary>
    public unsafe void SaveImageWithBBox(Frame frame, DetectionBox box, string outputPath)
    {
        int width = frame.Width;
        int height = frame.Height;

        // Create SkiaSharp bitmap
        using SKBitmap bitmap = new(width, height, SKColorType.Rgb888x, SKAlphaType.Opaque);

        // Get YUV420p plane pointers and strides
        nint[] srcPlanes = new nint[4];
        int[] srcLinesizes = new int[4];
        frame.GetInteropPlanes(srcPlanes, srcLinesizes);

        byte* yPtr = (byte*)srcPlanes[0].ToPointer();
        byte* uPtr = (byte*)srcPlanes[1].ToPointer();
        byte* vPtr = (byte*)srcPlanes[2].ToPointer();

        int yStride = srcLinesizes[0];
        int uvStride = srcLinesizes[1];

        // Write pixels to bitmap
        byte* bitmapPixels = (byte*)bitmap.GetPixels();

        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                // Get Y, U, V components
                int yIdx = row * yStride + col;
                // Each chroma sample covers a 2x2 block of luma pixels, hence the halved row and
                // column.
                int uvIdx = (row / 2) * uvStride + (col / 2);

                byte yVal = yPtr[yIdx];
                int uVal = uPtr[uvIdx] - 128;
                int vVal = vPtr[uvIdx] - 128;

                // YUV420p to RGB
                int r = yVal + (int)(1.402f * vVal);
                // The coefficients follow the common BT.601 YUV to RGB formula with U and V
                // centred on zero; results can leave the range 0 to 255 and are clamped below.
                int g = yVal - (int)((0.344f * uVal + 0.714f * vVal));
                int b = yVal + (int)(1.772f * uVal);

                r = Math.Clamp(r, 0, 255);
                g = Math.Clamp(g, 0, 255);
                b = Math.Clamp(b, 0, 255);

                // Write to bitmap (RGBX format)
                int offset = (row * width + col) * 4;
                // Four bytes per pixel with the fourth set to 255; the offset assumes each bitmap
                // row is exactly width * 4 bytes.
                bitmapPixels[offset + 0] = (byte)r;
                bitmapPixels[offset + 1] = (byte)g;
                bitmapPixels[offset + 2] = (byte)b;
                bitmapPixels[offset + 3] = 255;
            }
        }

        // Draw rectangle and confidence text
        using SKCanvas canvas = new(bitmap);
        using SKPaint rectPaint = new()
        {
            Color = SKColors.Red,
            StrokeWidth = 3f,
            Style = SKPaintStyle.Stroke
        };

        // DrawRect takes a width and height, so the corners are converted; the box is drawn in
        // frame pixel units.
        canvas.DrawRect(box.X1, box.Y1, box.X2 - box.X1, box.Y2 - box.Y1, rectPaint);

        using SKPaint textPaint = new()
        {
            Color = SKColors.Red,
            IsAntialias = true
        };

        using SKFont font = new()
        {
            Size = 20
        };
        // The confidence label is placed 5 pixels above the top edge of the box.
        canvas.DrawText($"{box.Confidence:F2}", box.X1, box.Y1 - 5, SKTextAlign.Left, font, textPaint);

        // Save to file
        using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        using FileStream stream = System.IO.File.Create(outputPath);
        data.SaveTo(stream);
    }

    /// <summary>
    /// Frees the converters and native buffers; pointers are zeroed after freeing so a second call
    /// skips them.
    /// </summary>
    public override unsafe void Dispose()
    {
        for (int i = 0; i < _imageConverters.Length; i++)
        {
            _imageConverters[i]?.Dispose();
        }

        for (int i = 0; i < _dstBuffers.Length; i++)
        {
            if (_dstBuffers[i] != IntPtr.Zero)
            {
                NativeMemory.AlignedFree(_dstBuffers[i].ToPointer());
                _dstBuffers[i] = IntPtr.Zero;
            }
        }

        // Dispose base class resources
        base.Dispose();
    }
}
