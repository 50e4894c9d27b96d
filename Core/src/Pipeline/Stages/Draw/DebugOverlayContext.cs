/*
 * Builds the per-frame drawing context for a debug overlay. The factory looks up the frame's
 * stored metadata by frame id and packs the best detection box, the tracking parameters and a
 * fixed normalized polygon into an immutable DebugOverlayContext. Every context made by one
 * factory shares the same polygon list.
 */
using Core.ML;
using Core.Pipeline.Stages.Track;
using Core.Utils.Memory;
using Core.Utils.Media;

namespace Core.Pipeline.Stages.Draw;

public sealed class DebugOverlayContext : DrawContext
{
    public DebugOverlayContext(
        long frameId,
        double timestampSeconds,
        int width,
        int height,
        DetectionBox? detection,
        TrackParameters trackParameters,
        IReadOnlyList<(double X, double Y)> polygonNormalized)
        : base(frameId, timestampSeconds, width, height)
    {
        Detection = detection;
        TrackParameters = trackParameters;
        PolygonNormalized = polygonNormalized;
    }

    public DetectionBox? Detection { get; }

    public TrackParameters TrackParameters { get; }

    public IReadOnlyList<(double X, double Y)> PolygonNormalized { get; }
}

public sealed class DebugOverlayContextFactory : IDrawContextFactory
{
    /// <summary>
    /// Shared empty list used when no polygon is supplied, so a context never carries a null
    /// polygon.
    /// </summary>
    private static readonly IReadOnlyList<(double X, double Y)> EmptyPolygon = [];

    private readonly FrameMetadataSet _frameMetadataSet;
    private readonly IReadOnlyList<(double X, double Y)> _polygonNormalized;

    public DebugOverlayContextFactory(
        FrameMetadataSet frameMetadataSet,
        IReadOnlyList<(double X, double Y)>? polygonNormalized = null)
    {
        _frameMetadataSet = frameMetadataSet ?? throw new ArgumentNullException(nameof(frameMetadataSet));
        _polygonNormalized = polygonNormalized ?? EmptyPolygon;
    }

    public DrawContext Create(Frame frame)
    {
        DetectionBox? detection = null;
        TrackParameters? trackParameters = null;
        // When nothing is stored for this frame id, detection and track parameters both stay null.
        // Metadata without a detection observation leaves only the detection null.
        if (_frameMetadataSet.TryGet(frame.FrameId, out var metadata))
        {
            detection = metadata.DetectionObservation?.BestBox;
            trackParameters = metadata.TrackParameters;
        }

        return new DebugOverlayContext(
            frame.FrameId,
            frame.Timestamp,
            frame.Width,
            frame.Height,
            detection,
            trackParameters,
            _polygonNormalized);
    }
}
