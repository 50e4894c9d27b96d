/*
 * Finds, for one zoom, the range of horizontal and vertical view centres, in texture coordinates
 * 0..1, that keep a virtual perspective camera inside a cylindrical panorama texture. Bounds
 * bisects each limit against a predicate. Each predicate builds a camera basis for a candidate
 * centre and projects sampled view-edge rays back to texture coordinates. The horizontal
 * predicates also require at least one field point to remain at or beyond the matching view edge.
 */
using Core.Pipeline.Stages.Camera;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Pipeline.Stages.Track;

/// <summary>
/// Computes one zoom's pan bounds from already-refined camera geometry.
/// </summary>
public sealed record CameraClamp(
    int OutputWidth,
    int OutputHeight,
    int TextureWidth,
    int TextureHeight,
    float TextureHorizontalFovDegrees,
    float TextureVerticalFovDegrees,
    float PitchDegrees = 0,
    float RollDegrees = 0,
    double TextureEdgeNdcX = 0.95,
    double TextureEdgeNdcY = 1.0,
    IReadOnlyList<(double x, double y)>? FieldPoints = null,
    double FieldCornerNdc = 1.0)
{
    private const double DegreesToRadians = Math.PI / 180.0;

    /// <summary>
    /// Five NDC positions along a view edge where the edge is tested; points between these samples
    /// are not checked.
    /// </summary>
    private static readonly double[] EdgeSamples = { -1, -0.5, 0, 0.5, 1 };

    /// <summary>
    /// Horizontal limits are solved at the given vCenter and vertical limits at the given uCenter,
    /// so each axis holds the other fixed.
    /// </summary>
    public (double min, double max, double minV, double maxV) Bounds(double zoom, double uCenter, double vCenter)
    {
        // Zoom is floored at 0.001 before it reaches the FOV helper, so zero or negative zoom
        // cannot be passed on.
        var fovDegrees = CameraViewMath.ComputeCameraFovDegrees(
            TextureWidth,
            TextureHeight,
            (float)Math.Max(zoom, 0.001),
            TextureHorizontalFovDegrees,
            TextureVerticalFovDegrees);
        var tanHalfFov = Math.Tan(fovDegrees * DegreesToRadians * 0.5);

        // The left limit is the smallest u whose view passes LeftOk, and the right limit is the
        // largest u passing RightOk; the vertical pair works the same way with v.
        var min = SolveLowest(u => LeftOk(u, vCenter, tanHalfFov));
        var max = SolveHighest(u => RightOk(u, vCenter, tanHalfFov));
        var minV = SolveLowest(v => TopOk(uCenter, v, tanHalfFov));
        var maxV = SolveHighest(v => BottomOk(uCenter, v, tanHalfFov));

        // When the allowed area is narrower than the view, the limits cross and both collapse to
        // one centre. With field x from 0.2 to 0.6 that centre is 0.4; without field points it is
        // 0.5.
        if (min > max)
            min = max = FieldPoints is { Count: > 0 }
                ? (FieldPoints.Min(p => p.x) + FieldPoints.Max(p => p.x)) * 0.5
                : 0.5;
        if (minV > maxV)
            minV = maxV = 0.5;
        return (min, max, minV, maxV);
    }

    private bool LeftOk(double uCenter, double vCenter, double tanHalfFov)
    {
        var basis = Basis(uCenter, vCenter, tanHalfFov);
        foreach (var ny in EdgeSamples)
            if (NdcToUv(basis, -TextureEdgeNdcX, ny).u < 0) return false;
        return FieldOk(basis, -FieldCornerNdc, left: true);
    }

    private bool RightOk(double uCenter, double vCenter, double tanHalfFov)
    {
        var basis = Basis(uCenter, vCenter, tanHalfFov);
        foreach (var ny in EdgeSamples)
            if (NdcToUv(basis, TextureEdgeNdcX, ny).u > 1) return false;
        return FieldOk(basis, FieldCornerNdc, left: false);
    }

    private bool TopOk(double uCenter, double vCenter, double tanHalfFov)
    {
        var basis = Basis(uCenter, vCenter, tanHalfFov);
        foreach (var nx in EdgeSamples)
            if (NdcToUv(basis, nx, TextureEdgeNdcY).v < 0) return false;
        return true;
    }

    private bool BottomOk(double uCenter, double vCenter, double tanHalfFov)
    {
        var basis = Basis(uCenter, vCenter, tanHalfFov);
        foreach (var nx in EdgeSamples)
            if (NdcToUv(basis, nx, -TextureEdgeNdcY).v > 1) return false;
        return true;
    }

    /// <summary>
    /// Returns true when any field point lies at or beyond the view edge on the tested side, so the
    /// view has not passed the field's outermost point; with no field points it returns true.
    /// Points behind the camera (invalid) are judged only by the sign of their undivided nx.
    /// </summary>
    private bool FieldOk(in CameraBasis basis, double edgeNdcX, bool left)
    {
        if (FieldPoints is null || FieldPoints.Count == 0) return true;
        foreach (var p in FieldPoints)
        {
            var q = UvToNdc(basis, p.x, p.y);
            var hit = q.valid
                ? (left ? q.nx <= edgeNdcX : q.nx >= edgeNdcX)
                : (left ? q.nx < 0 : q.nx > 0);
            if (hit)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Expects ok to be false below some threshold and true above it. Returns 1 when even 1 fails
    /// and 0 when 0 already passes. Otherwise 26 halvings narrow the interval to 2^-26 (about
    /// 1.5e-8), and hi is returned so the result itself satisfies ok.
    /// </summary>
    private static double SolveLowest(Func<double, bool> ok)
    {
        if (!ok(1)) return 1;
        if (ok(0)) return 0;
        double lo = 0, hi = 1;
        for (var i = 0; i < 26; i++)
        {
            var mid = (lo + hi) * 0.5;
            if (ok(mid)) hi = mid; else lo = mid;
        }
        return hi;
    }

    /// <summary>
    /// Mirror of SolveLowest: expects true up to a threshold, and returns lo so the result passes
    /// ok.
    /// </summary>
    private static double SolveHighest(Func<double, bool> ok)
    {
        if (!ok(0)) return 0;
        if (ok(1)) return 1;
        double lo = 0, hi = 1;
        for (var i = 0; i < 26; i++)
        {
            var mid = (lo + hi) * 0.5;
            if (ok(mid)) lo = mid; else hi = mid;
        }
        return lo;
    }

    private readonly record struct Vec(double X, double Y, double Z)
    {
        public static Vec operator +(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec operator *(Vec a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        public double Dot(Vec b) => X * b.X + Y * b.Y + Z * b.Z;
        public Vec Cross(Vec b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public Vec Normalized()
        {
            var n = Math.Sqrt(Dot(this));
            return new(X / n, Y / n, Z / n);
        }
        public Vec RotateZ(double rad)
        {
            var c = Math.Cos(rad);
            var s = Math.Sin(rad);
            return new(X * c - Y * s, X * s + Y * c, Z);
        }
    }

    /// <summary>
    /// RightScaled and UpScaled carry aspect*tan(halfFov) and tan(halfFov), so Dir + RightScaled*nx
    /// + UpScaled*ny spans the view for nx and ny in [-1, 1].
    /// </summary>
    private readonly record struct CameraBasis(Vec Dir, Vec RightScaled, Vec UpScaled,
        double AngularDiameter, double CylinderHeight, double PitchRad);

    /// <summary>
    /// u maps linearly to azimuth angular*(0.5-u), so u=0.5 faces azimuth 0. v maps to a height on
    /// a unit-radius cylinder, which is 0 at v=0.5. Pitch rotates about Z, then roll turns right
    /// and up about the view direction.
    /// </summary>
    private CameraBasis Basis(double uCenter, double vCenter, double tanHalfFov)
    {
        var angular = Math.Max(TextureHorizontalFovDegrees * DegreesToRadians, 1e-6);
        // Without a vertical FOV, height follows the texture aspect: a 180° texture of 1920x1080
        // gives π·1080/1920 ≈ 1.767.
        var cylH = TextureVerticalFovDegrees > 0
            ? TextureVerticalFovDegrees * DegreesToRadians
            : angular * TextureHeight / TextureWidth;
        var pitch = -PitchDegrees * DegreesToRadians;
        var roll = RollDegrees * DegreesToRadians;
        var aspect = (double)OutputWidth / OutputHeight;

        var x = angular * (0.5 - uCenter);
        var y = (1 - vCenter) * cylH - cylH * 0.5;
        var dir = new Vec(Math.Cos(x), y, Math.Sin(x)).RotateZ(pitch).Normalized();
        var right = new Vec(0, 1, 0).Cross(dir).Normalized();
        var up = dir.Cross(right);
        right = Rodrigues(right, dir, roll);
        up = Rodrigues(up, dir, roll);
        return new CameraBasis(dir, right * (aspect * tanHalfFov), up * tanHalfFov, angular, cylH, pitch);
    }

    /// <summary>
    /// Rodrigues' rotation formula: rotates v about the unit axis k by rad.
    /// </summary>
    private static Vec Rodrigues(Vec v, Vec k, double rad)
    {
        var c = Math.Cos(rad);
        var s = Math.Sin(rad);
        return v * c + k.Cross(v) * s + k * (k.Dot(v) * (1 - c));
    }

    /// <summary>
    /// Inverse of the Basis mapping: undoes pitch, takes azimuth from X and Z, and divides Y by the
    /// horizontal radius r to project onto the unit cylinder. For NDC (0,0) it returns exactly the
    /// uCenter and vCenter the basis was built from.
    /// </summary>
    private static (double u, double v) NdcToUv(CameraBasis b, double nx, double ny)
    {
        var sample = (b.Dir + b.RightScaled * nx + b.UpScaled * ny).RotateZ(-b.PitchRad);
        var r = Math.Sqrt(sample.X * sample.X + sample.Z * sample.Z);
        var az = Math.Atan2(sample.Z, sample.X);
        var u = (b.AngularDiameter * 0.5 - az) / b.AngularDiameter;
        var v = 1 - (sample.Y / r + 0.5 * b.CylinderHeight) / b.CylinderHeight;
        return (u, v);
    }

    /// <summary>
    /// Rebuilds the point's cylinder direction with the same pitch and projects it onto the scaled
    /// right and up axes. Dividing by their squared lengths gives NDC units, then the result is
    /// divided by depth along Dir. A depth of 0 or less, or NaN, marks the point invalid and leaves
    /// the values undivided.
    /// </summary>
    private static (double nx, double ny, bool valid) UvToNdc(CameraBasis b, double u, double v)
    {
        var az = b.AngularDiameter * (0.5 - u);
        var world = new Vec(Math.Cos(az), (1 - v) * b.CylinderHeight - 0.5 * b.CylinderHeight, Math.Sin(az))
            .RotateZ(b.PitchRad);
        var depth = world.Dot(b.Dir);
        var rightDen = b.RightScaled.Dot(b.RightScaled);
        var upDen = b.UpScaled.Dot(b.UpScaled);
        var nx = world.Dot(b.RightScaled) / rightDen;
        var ny = world.Dot(b.UpScaled) / upDen;
        return !(depth > 0) ? (nx, ny, false) : (nx / depth, ny / depth, true);
    }
}
