/*
 * Runs a top-down pose keypoint model through ONNX Runtime on a raw RGBA buffer. Run builds a 2x3
 * affine that maps a padded box around the target (or the whole image) onto the model input size.
 * It fills a 1x3xHxW tensor by mapping each model pixel back into the source with bilinear
 * sampling, optionally narrows the tensor to Float16, and runs the session. The first output's
 * (x,y) pairs are mapped back through the inverse of the same affine and divided by image size,
 * while the mean of the second output decides whether keypoints are returned. When timing is
 * enabled, per-stage times go to the base class's UpdateStats.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Google.Protobuf;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;
using Core.Utils.Logging;

namespace Core.ML
{
    public sealed class KeypointDetector : OnnxModel
    {
        // MMPose-style preprocessing constants
        private static readonly float[] MeanRgb = { 123.675f, 116.28f, 103.53f };
        /// <summary>
        /// Per-channel mean and standard deviation on the 0..255 scale;
        /// PreprocessRgbaToTensorAffine applies index 0, 1 and 2 to output planes 0, 1 and 2,
        /// whichever colour order is chosen.
        /// </summary>
        private static readonly float[] StdRgb = { 58.395f, 57.120f, 57.375f };

        /// <summary>
        /// Model input size in pixels; it sets both the destination tensor shape and the aspect
        /// ratio the crop box is padded to.
        /// </summary>
        private readonly int _modelW;
        private readonly int _modelH;
        /// <summary>
        /// When true, the float32 input tensor is converted element-wise to Float16 before the
        /// session runs.
        /// </summary>
        private readonly bool _isFloat16;
        private readonly bool _bgrInput;
        /// <summary>
        /// Scales box width and height before aspect fitting; 1.25 turns a 100x200 box into
        /// 125x250.
        /// </summary>
        private readonly float _paddingFactor;

        public KeypointDetector(
            string modelPath,
            int modelInputW = 768,
            int modelInputH = 384,
            bool useFloat16 = true,
            bool bgrInput = true,
            float paddingFactor = 1.25f,
            Dictionary<string, Dictionary<string, string>>? executionProviders = null,
            bool decrypt = true,
            bool verbose = false,
            bool timeExecution = false)
            : base(modelPath, executionProviders, decrypt, verbose, timeExecution)
        {
            _modelW = modelInputW;
            _modelH = modelInputH;
            _isFloat16 = useFloat16;
            _bgrInput = bgrInput;
            _paddingFactor = paddingFactor;

            _session = new InferenceSession(_modelBytes, _sessionOptions) ?? throw new InvalidOperationException("Session not initialized.");
            // Only the first input name of the model is fed, so a model with several inputs
            // receives just one.
            _inputName = _session.InputMetadata.Keys.First();
        }

        /// <summary>
        /// Performs keypoint detection on an RGBA image (unsafe pointer version).
        /// </summary>
        /// <param name="rgba">Pointer to RGBA pixel data.</param>
        /// <param name="height">Image height.</param>
        /// <param name="width">Image width.</param>
        /// <param name="nrowbytes">Row stride in bytes (if &lt;= 0 assumed width*4).</param>
        /// <param name="targetBboxXywh">Crop around target (x,y,w,h). If null uses full image.</param>
        /// <param name="confThreshold">Minimum mean confidence to accept.</param>
        /// <returns>(keypoints normalized [17,2] or null, per-keypoint conf [17], mean conf)</returns>
        public unsafe (float[,]?, float[]?, float) Run(byte* rgba, int height, int width, int nrowbytes = 0,
                                                    (float x, float y, float w, float h)? targetBboxXywh = null,
                                                    float confThreshold = 0f)
        {
            // Stopwatches stay null when timing is off; their readings then become null here and
            // are replaced by 0 in CompleteExecution.
            var totalStopwatch = _timeExecution ? Stopwatch.StartNew() : null;
            double? preprocessTime = null;
            double? inferenceTime = null;
            double? postprocessTime = null;

            if (rgba == null)
                throw new ArgumentNullException(nameof(rgba));
            if (height <= 0 || width <= 0)
                throw new ArgumentOutOfRangeException(nameof(height), "Invalid image size.");

            // A non-positive stride means tightly packed rows, e.g. width 640 gives 2560 bytes per
            // row.
            if (nrowbytes <= 0)
                nrowbytes = width * 4;

            // Without a target box, the crop covers the full image at (0, 0, width, height).
            var box = targetBboxXywh ?? (0f, 0f, (float)width, (float)height);
            var affine = GetAffineTransformMmposeStyle(box.x, box.y, box.w, box.h);

            // Preprocessing
            var preprocessStopwatch = _timeExecution ? Stopwatch.StartNew() : null;
            var inputTensor = PreprocessRgbaToTensorAffine(rgba, height, width, nrowbytes, affine, _bgrInput);
            var inputValue = _isFloat16
                ? NamedOnnxValue.CreateFromTensor(_inputName, ConvertToFloat16(inputTensor))
                : NamedOnnxValue.CreateFromTensor(_inputName, inputTensor);
            preprocessTime = preprocessStopwatch?.Elapsed.TotalMilliseconds;

            // Inference
            var inferenceStopwatch = _timeExecution ? Stopwatch.StartNew() : null;
            // Outputs are disposed when Run returns; ReadTensorAsFloatArray copies their data into
            // new arrays before that.
            using var outputs = _session.Run(new[] { inputValue });
            inferenceTime = inferenceStopwatch?.Elapsed.TotalMilliseconds;

            var postprocessStopwatch = _timeExecution ? Stopwatch.StartNew() : null;
            var outputArray = outputs.ToArray();
            // The first output is read as interleaved (x,y) values in model-input pixels, the
            // second as per-keypoint confidence.
            var keypointsFlat = ReadTensorAsFloatArray(outputArray[0].Value);
            var confidence = outputArray.Length > 1
                ? ReadTensorAsFloatArray(outputArray[1].Value)
                : Array.Empty<float>();

            // A model with no second output yields null keypoints and a mean of 0.
            if (confidence.Length == 0)
            {
                var result = ((float[,]?)null, (float[]?)null, 0f);
                return CompleteExecution(result);
            }

            var meanConf = confidence.Average();
            // With the default threshold of 0, only a negative mean confidence is rejected; the
            // rejected case still reports that mean.
            if (meanConf < confThreshold)
            {
                var result = ((float[,]?)null, (float[]?)null, meanConf);
                return CompleteExecution(result);
            }

            var kptImage = PostprocessToNormalized(FlatToKeypoints(keypointsFlat), affine, height, width);
            var finalResult = ((float[,]?)kptImage, (float[]?)confidence, meanConf);
            return CompleteExecution(finalResult);

            // Helper to complete timing measurements
            (float[,]?, float[]?, float) CompleteExecution((float[,]?, float[]?, float) result)
            {
                if (_timeExecution)
                {
                    postprocessTime = postprocessStopwatch?.Elapsed.TotalMilliseconds;

                    double totalTime = totalStopwatch?.Elapsed.TotalMilliseconds ?? 0;
                    double preproc = preprocessTime ?? 0;
                    double infer = inferenceTime ?? 0;
                    double postproc = postprocessTime ?? 0;

                    UpdateStats(totalTime, preproc, infer, postproc);

                    if (_verbose)
                    {
                        Logger.Log($"[Frame {_totalRuns}] Total: {totalTime:F2}ms | " +
                                   $"Preprocess: {preproc:F2}ms | " +
                                   $"Inference: {infer:F2}ms | " +
                                   $"Postprocess: {postproc:F2}ms", true);
                    }
                }

                return result;
            }
        }

        // MMPose TopdownAffine style: crop box around (x,y,w,h), pad to match model aspect ratio, then warp to model size.
        private float[,] GetAffineTransformMmposeStyle(float x, float y, float w, float h)
        {
            // Worked example for a 768x384 model and padding 1.25: box (100,50,200,100) gives wPad
            // 250 and hPad 125, with ratio 2. This is not above aspect 2, so newH=125 and
            // newW=250. With centre (200,100), x0=75, y0=37.5, sx=sy=3.072, tx=-230.4 and
            // ty=-115.2.
            var cx = x + w * 0.5f;
            var cy = y + h * 0.5f;

            var modelAspect = (float)_modelW / _modelH;
            var wPad = w * _paddingFactor;
            var hPad = h * _paddingFactor;

            float newW, newH;
            // The padded box is only ever enlarged along one axis to reach the model aspect, so it
            // keeps its centre and never shrinks. A tall 125x250 box becomes 500x250.
            if (wPad / hPad > modelAspect)
            {
                newW = wPad;
                newH = wPad / modelAspect;
            }
            else
            {
                newH = hPad;
                newW = hPad * modelAspect;
            }

            var x0 = cx - newW * 0.5f;
            var y0 = cy - newH * 0.5f;

            // Since newW/newH equals the model aspect, sx and sy are equal up to float rounding,
            // so the crop is scaled uniformly without distortion.
            var sx = _modelW / newW;
            var sy = _modelH / newH;

            var tx = -x0 * sx;
            var ty = -y0 * sy;

            // Maps a source point (x, y, 1) to model coordinates.
            return new float[,]
            {
                { sx, 0f, tx },
                { 0f, sy, ty }
            };
        }

        // Preprocess: warpAffine into model input, then resize->CHW float32 + normalize BGR
        private unsafe DenseTensor<float> PreprocessRgbaToTensorAffine(byte* srcRgba, int srcH, int srcW, int srcStrideBytes,
            float[,] affineSrcToDst, bool bgrInput)
        {
            int dstH = _modelH;
            int dstW = _modelW;

            // Allocate output tensor as flat array for destination layout CHW (1,3,H,W)
            var outData = new float[3 * dstH * dstW];

            // Sampling is driven from the destination side through the inverse, so every model
            // pixel gets exactly one value with no holes.
            float[,] invAffine = InvertAffine2x3(affineSrcToDst);

            // For each destination pixel, map back to source and sample bilinear
            for (int dy = 0; dy < dstH; dy++)
            {
                for (int dx = 0; dx < dstW; dx++)
                {
                    // Destination pixel (dx, dy) is mapped at its integer coordinates.
                    float srcX = invAffine[0, 0] * dx + invAffine[0, 1] * dy + invAffine[0, 2];
                    float srcY = invAffine[1, 0] * dx + invAffine[1, 1] * dy + invAffine[1, 2];

                    SampleBilinearRgba(srcRgba, srcW, srcH, srcStrideBytes, srcX, srcY, out float r, out float g, out float b);

                    // Order: if bgrInput -> feed model with BGR normalization
                    var dstIndex = dy * dstW + dx;
                    if (bgrInput)
                    {
                        outData[dstIndex] = (b - MeanRgb[0]) / StdRgb[0];                    // B
                        outData[dstH * dstW + dstIndex] = (g - MeanRgb[1]) / StdRgb[1];      // G
                        outData[2 * dstH * dstW + dstIndex] = (r - MeanRgb[2]) / StdRgb[2];  // R
                    }
                    else
                    {
                        outData[dstIndex] = (r - MeanRgb[0]) / StdRgb[0];                    // R
                        outData[dstH * dstW + dstIndex] = (g - MeanRgb[1]) / StdRgb[1];      // G
                        outData[2 * dstH * dstW + dstIndex] = (b - MeanRgb[2]) / StdRgb[2];  // B
                    }
                }
            }

            // The tensor wraps outData directly with shape 1,3,H,W.
            return new DenseTensor<float>(new Memory<float>(outData), new[] { 1, 3, dstH, dstW });
        }

        // Bilinear sampling of RGBA (pointer) producing RGB floats in range [0..255]
        private static unsafe void SampleBilinearRgba(byte* rgba, int width, int height, int strideBytes,
            float x, float y, out float r, out float g, out float b)
        {
            // Floor rather than truncation keeps negative coordinates correct: x = -0.5 gives x0 =
            // -1 and u = 0.5, blending half of the black border.
            int x0 = (int)MathF.Floor(x);
            int y0 = (int)MathF.Floor(y);
            int x1 = x0 + 1;
            int y1 = y0 + 1;

            // The fractional weights u and v lie in [0,1) and weight the right and lower
            // neighbours.
            float u = x - x0;
            float v = y - y0;

            // fetch pixels
            SampleRgbaPixel(rgba, width, height, strideBytes, x0, y0, out float r00, out float g00, out float b00);
            SampleRgbaPixel(rgba, width, height, strideBytes, x1, y0, out float r10, out float g10, out float b10);
            SampleRgbaPixel(rgba, width, height, strideBytes, x0, y1, out float r01, out float g01, out float b01);
            SampleRgbaPixel(rgba, width, height, strideBytes, x1, y1, out float r11, out float g11, out float b11);

            // bilinear interpolation
            float rx0 = r00 + (r10 - r00) * u;
            float gx0 = g00 + (g10 - g00) * u;
            float bx0 = b00 + (b10 - b00) * u;

            float rx1 = r01 + (r11 - r01) * u;
            float gx1 = g01 + (g11 - g01) * u;
            float bx1 = b01 + (b11 - b01) * u;

            r = rx0 + (rx1 - rx0) * v;
            g = gx0 + (gx1 - gx0) * v;
            b = bx0 + (bx1 - bx0) * v;

            // Pixels outside the image read as black
            static void SampleRgbaPixel(byte* rgba, int w, int h, int stride, int px, int py, out float rr, out float gg, out float bb)
            {
                // Casting to uint turns negative coordinates into large values, so one comparison
                // per axis rejects both sides.
                if ((uint)px >= (uint)w || (uint)py >= (uint)h)
                {
                    rr = 0f;
                    gg = 0f;
                    bb = 0f;
                    return;
                }

                // Bytes are read in R,G,B order from row py at the given stride; the fourth
                // (alpha) byte is ignored.
                byte* p = rgba + py * stride + px * 4;
                rr = p[0];
                gg = p[1];
                bb = p[2];
            }
        }

        // Map back from 768x384 keypoints to normalized image coordinates using inverse affine
        private static float[,] PostprocessToNormalized(float[,] keypointsInCrop, float[,] affine, int imageH, int imageW)
        {
            int n = keypointsInCrop.GetLength(0);
            // An empty keypoint array returns an empty 0x2 result without inverting the affine.
            if (n == 0) return new float[0, 2];

            // Continuing the affine example, the model point (384,192) maps back to
            // ((384+230.4)/3.072, (192+115.2)/3.072) = (200,100), the box centre.
            var inv = InvertAffine2x3(affine);
            var outKpts = new float[n, 2];

            for (int i = 0; i < n; i++)
            {
                float kx = keypointsInCrop[i, 0];
                float ky = keypointsInCrop[i, 1];

                float ox = inv[0, 0] * kx + inv[0, 1] * ky + inv[0, 2];
                float oy = inv[1, 0] * kx + inv[1, 1] * ky + inv[1, 2];

                // Dividing by image size gives fractions of the full image; keypoints outside the
                // image fall below 0 or above 1.
                outKpts[i, 0] = ox / imageW;
                outKpts[i, 1] = oy / imageH;
            }

            return outKpts;
        }

        private static float[,] FlatToKeypoints(float[] flat)
        {
            // Pairs are taken as consecutive x,y values; an odd trailing value is dropped by the
            // integer division.
            int n = flat.Length / 2;
            var outArr = new float[n, 2];
            for (int i = 0; i < n; i++)
            {
                outArr[i, 0] = flat[i * 2];
                outArr[i, 1] = flat[i * 2 + 1];
            }
            return outArr;
        }

        // Read tensor as float[]
        private static float[] ReadTensorAsFloatArray(object tensorValue)
        {
            // float32 outputs are copied and Float16 outputs are widened to float; any other type,
            // or null, throws.
            return tensorValue switch
            {
                DenseTensor<float> t => t.ToArray(),
                DenseTensor<Float16> t => t.ToArray().Select(v => (float)v).ToArray(),
                _ => throw new NotSupportedException(
                    $"Unsupported output tensor type '{tensorValue?.GetType().FullName ?? "null"}'.")
            };
        }

        private static DenseTensor<Float16> ConvertToFloat16(DenseTensor<float> input)
        {
            var dims = input.Dimensions.ToArray();
            var output = new DenseTensor<Float16>(dims);
            // Element-wise narrowing into a new tensor with the same dimensions.
            for (int i = 0; i < input.Length; i++)
#pragma warning disable CS0618 // Type or member is obsolete
                output.Buffer.Span[i] = (Float16)input.Buffer.Span[i];
#pragma warning restore CS0618 // Type or member is obsolete
            return output;
        }

        // Simple 2x3 affine inverse (returns 2x3)
        private static float[,] InvertAffine2x3(float[,] m)
        {
            // m: [[a,b,tx],[c,d,ty]]
            float a = m[0, 0], b = m[0, 1], tx = m[0, 2];
            float c = m[1, 0], d = m[1, 1], ty = m[1, 2];

            // The determinant of the linear 2x2 part; near-zero values throw instead of producing
            // infinite coefficients.
            float det = a * d - b * c;
            if (MathF.Abs(det) < 1e-8f)
                throw new InvalidOperationException("Affine matrix is singular.");

            float invDet = 1.0f / det;

            float ia = d * invDet;
            float ib = -b * invDet;
            float ic = -c * invDet;
            float id = a * invDet;

            // The inverse translation is minus the inverse linear part applied to t. For the
            // diagonal example, ia = 1/3.072 and itx = 230.4/3.072 = 75, which recovers the crop
            // origin x0.
            float itx = -(ia * tx + ib * ty);
            float ity = -(ic * tx + id * ty);

            return new float[,]
            {
                { ia, ib, itx },
                { ic, id, ity }
            };
        }
    }
}
