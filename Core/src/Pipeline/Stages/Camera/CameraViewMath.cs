/*
 * Turns tracking parameters into the normalized view position and vertical field of view that the
 * render stages pass to the native projection. The source texture is modeled as a cylinder whose
 * angular span comes from configured degrees. ComputeCameraParameters clamps the target and zoom
 * and then asks ComputeCameraFovDegrees, which divides the texture's vertical span by zoom and
 * turns that arc into a pinhole field of view. HeightToUScale returns the ratio of vertical to
 * horizontal span, taken from the same geometry helper.
 */
using Core.Pipeline.Stages.Track;

namespace Core.Pipeline.Stages.Camera;

public static class CameraViewMath
{
    private const float DegreesToRadians = (float)(Math.PI / 180.0);
    /// <summary>
    /// About 180/π, stored as a float literal; the inverse of DegreesToRadians.
    /// </summary>
    private const float RadiansToDegrees = 57.295776f;

    internal static (float Left, float Top, float FovDegrees) ComputeCameraParameters(
        TrackParameters parameters,
        int outputWidth,
        int outputHeight,
        int textureWidth,
        int textureHeight,
        float textureHorizontalFovDegrees,
        float textureVerticalFovDegrees)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(textureWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(textureHeight);

        var left = (float)Math.Clamp(parameters.TargetX, 0d, 1d);
        var top = (float)Math.Clamp(parameters.TargetY, 0d, 1d);
        // A zero or negative zoom falls back to 1, which shows the full vertical span of the
        // texture.
        var zoom = parameters.ZoomFactor <= 0d ? 1f : (float)parameters.ZoomFactor;
        var fovDegrees = ComputeCameraFovDegrees(textureWidth, textureHeight, zoom, textureHorizontalFovDegrees, textureVerticalFovDegrees);

        return (left, top, fovDegrees);
    }

    public static float HeightToUScale(
        float textureWidth,
        float textureHeight,
        float textureHorizontalFovDegrees,
        float textureVerticalFovDegrees)
    {
        var (textureHorizontalFov, textureVerticalFov) = ComputeCylinderGeometry(
            textureWidth,
            textureHeight,
            textureHorizontalFovDegrees,
            textureVerticalFovDegrees);

        // For example, 180° horizontal, no vertical FOV and a 4000x2000 texture give a vertical
        // span of π/2, so the ratio is 0.5.
        return textureVerticalFov / textureHorizontalFov;
    }

    private static (float HFovRadians, float VFovRadians) ComputeCylinderGeometry(
        float textureWidth,
        float textureHeight,
        float textureHorizontalFovDegrees,
        float textureVerticalFovDegrees)
    {
        var textureHorizontalFov = textureHorizontalFovDegrees * DegreesToRadians;
        // Floors the horizontal span at 1e-6 radians so the ratio in HeightToUScale never divides
        // by zero.
        if (textureHorizontalFov < 1e-6f)
        {
            textureHorizontalFov = 1e-6f;
        }

        // With no vertical FOV configured, the vertical span follows the aspect ratio so pixels
        // cover equal angles; 180° at 4000x2000 gives π/2.
        var textureVerticalFov = textureVerticalFovDegrees > 0f
            ? textureVerticalFovDegrees * DegreesToRadians
            : textureHorizontalFov * (textureHeight / textureWidth);

        return (textureHorizontalFov, textureVerticalFov);
    }

    internal static float ComputeCameraFovDegrees(
        int textureWidth,
        int textureHeight,
        float zoom,
        float textureHorizontalFovDegrees,
        float textureVerticalFovDegrees)
    {
        // ComputeCameraParameters already maps non-positive zoom to 1, but this floor also guards
        // direct callers against division by zero.
        var zoomClamped = MathF.Max(zoom, 0.001f);

        var (_, textureVerticalFov) = ComputeCylinderGeometry(
            textureWidth,
            textureHeight,
            textureHorizontalFovDegrees,
            textureVerticalFovDegrees);

        // Half of the zoomed arc is used as a tangent length at unit focal length. A π/2 span at
        // zoom 1 gives 0.785, so 2·atan is about 76.3°; at zoom 2 it gives 0.393, about 42.9°.
        var halfHeight = (textureVerticalFov / zoomClamped) * 0.5f;
        const float focalLength = 1f;

        var fovRadians = 2f * MathF.Atan(halfHeight / focalLength);

        // The clamp keeps the projection away from degenerate angles near 0° and 180°.
        return Math.Clamp(fovRadians * RadiansToDegrees, 1f, 179f);
    }
}
