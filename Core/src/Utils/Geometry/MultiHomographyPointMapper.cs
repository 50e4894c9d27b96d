/*
 * Maps points with four homographies, one per quadrilateral strip of a ten-point polygon, where
 * strip s uses points s, s+1, 8−s and 9−s. LearnMapping fits each strip's
 * SimpleHomographyPointMapper from its four correspondences and keeps the ten points only after
 * all four fits succeed. Those points then serve as the polygon for forward (source) and inverse
 * (destination) lookups. A lookup returns NaN outside the polygon and picks a strip using the
 * dividing edges 1–8, 2–7 and 3–6. Except in the outer halves of strips 0 and 3, it blends its
 * strip's result with the neighbour's by distance to their midlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Utils.Geometry;

/// <summary>
///     Piecewise 4-segment homography mapper built on top of <see cref="SimpleHomographyPointMapper" />.
///     Partitions the play field (as defined by a <see cref="PlayingField" />) into four geometric segments and
///     learns an independent homography for each, giving a globally non-linear but locally projectively correct
///     mapping.
///     Requires exactly 10 correspondence points (using <see cref="PlayingField.PolygonPoints" />).
/// </summary>
public sealed class MultiHomographyPointMapper : PointMapper
{
    private const string Magic = "MultiHomographyPointMapper";

    // Numerical tolerance for the blending denominator
    private const double Epsilon = 1e-9;

    // Four 4-vertex segment indices into the 10-point polygon.
    // Each row is [topLeft, topRight, bottomRight, bottomLeft] and together they tile the whole field.
    private static readonly int[][] SegmentIndices =
    [
        [0, 1, 8, 9], // left outer quarter
        [1, 2, 7, 8], // left inner quarter
        [2, 3, 6, 7], // right inner quarter
        [3, 4, 5, 6] // right outer quarter
    ];

    /// <summary>
    /// Entry s is fitted from row s of SegmentIndices, so the two arrays must keep the same length
    /// and order.
    /// </summary>
    private readonly SimpleHomographyPointMapper[] _segmentMappers =
    [
        new(),
        new(),
        new(),
        new()
    ];

    // Backing lists – kept as fields so GetPairedPoints() can reconstruct the correspondence.
    private readonly List<(double x, double y)> _srcPoints = [];
    /// <summary>
    /// Together with _srcPoints this holds the ten accepted points, which double as the source and
    /// destination polygons for the inside test and segment choice.
    /// </summary>
    private readonly List<(double x, double y)> _dstPoints = [];

    // -----------------------------------------------------------------------
    // Static helpers
    // -----------------------------------------------------------------------

    /// <summary>Returns true when <paramref name="data" /> carries this mapper's serialization prefix.</summary>
    public static bool Is(string data)
    {
        // Null, empty or whitespace-only input is never a match; otherwise the prefix is compared
        // ordinally.
        if (string.IsNullOrWhiteSpace(data))
        {
            return false;
        }

        return data.StartsWith(Magic, StringComparison.Ordinal);
    }

    /// <inheritdoc />
    public override string Serialize()
    {
        throw new NotSupportedException("Serialization is not supported by MultiHomographyPointMapper.");
    }

    // -----------------------------------------------------------------------
    // Learning
    // -----------------------------------------------------------------------

    /// <inheritdoc />
    /// <remarks>
    ///     Requires exactly 10 paired points ordered as in <see cref="PlayingField.PolygonPoints" />.
    ///     The points are split into four quadrilaterals and each is fed to its own
    ///     <see cref="SimpleHomographyPointMapper" />.
    /// </remarks>
    public override string LearnMapping(
        (double x, double y)[] sourcePoints,
        (double x, double y)[] destinationPoints)
    {
        if (sourcePoints == null || destinationPoints == null)
        {
            return "PointMapper_PointsIsNull";
        }

        // Every SegmentIndices row reaches up to index 9, so exactly ten points are needed and
        // extra points are rejected too.
        if (sourcePoints.Length != 10 || destinationPoints.Length != 10)
        {
            return "MultiHomographyPointMapper_Requires10Points";
        }

        // Learn one homography per segment
        for (var s = 0; s < 4; s++)
        {
            int[] idx = SegmentIndices[s];
            (double x, double y)[] srcSeg = idx.Select(i => sourcePoints[i]).ToArray();
            (double x, double y)[] dstSeg = idx.Select(i => destinationPoints[i]).ToArray();
            // Four-point inputs make each segment mapper solve its exact 8×8 system rather than a
            // least-squares fit.
            string err = _segmentMappers[s].LearnMapping(srcSeg, dstSeg);
            if (!string.IsNullOrEmpty(err))
            {
                // A singular fit in segment 2 yields
                // "MultiHomographyPointMapper_Segment2_PointMapper_LUPDecomposition_Error";
                // earlier segments are already refitted, but the failed one has dropped its
                // matrix, so IsLearned turns false.
                return $"MultiHomographyPointMapper_Segment{s}_{err}";
            }
        }

        // Keep flat copies so GetPairedPoints() works consistently
        _srcPoints.Clear();
        _srcPoints.AddRange(sourcePoints);
        _dstPoints.Clear();
        _dstPoints.AddRange(destinationPoints);

        return string.Empty;
    }

    // -----------------------------------------------------------------------
    // Transformation
    // -----------------------------------------------------------------------

    private static bool WindingSign(
        (double x, double y)[] polygon)
    {
        // The shoelace sum gives twice the signed area; the default PlayingField polygon gives
        // 2·105·68 = 14280, so the result is true.
        var signedArea = 0.0;
        for (var i = 0; i < polygon.Length; i++)
        {
            var j = (i + 1) % polygon.Length;
            signedArea += polygon[i].x * polygon[j].y - polygon[j].x * polygon[i].y;
        }

        return signedArea > 0;
    }

    /// <inheritdoc />
    public override (double x, double y) TransformPoint(
        (double x, double y) sourcePoint)
    {
        if (!IsLearned())
        {
            throw new InvalidOperationException("Mapping has not been learned. Call LearnMapping() first.");
        }

        (double x, double y)[] polygon = _srcPoints.ToArray();
        if (!GeometryTools.PointInsidePolygon(polygon, sourcePoint))
        {
            // Points outside the polygon get NaN rather than an extrapolated homography.
            return (double.NaN, double.NaN);
        }

        // The winding flag reverses the dividing lines in DetermineFirstSegment and flips the
        // midline test below, so the side tests keep their meaning whichever direction the polygon
        // is listed in.
        var windingSign = WindingSign(polygon);
        var segStartIdx = DetermineFirstSegment(polygon, sourcePoint, windingSign);

        int[] geoSeg = SegmentIndices[segStartIdx];
        // The midline runs from the midpoint of the row's last two vertices to the midpoint of its
        // first two; after the XOR, true is treated as the side toward the lower-indexed
        // neighbour.
        var isLeftOfSegment = GeometryTools.PointIsLeftOfLine(
            GeometryTools.Midpoint(polygon[geoSeg[2]], polygon[geoSeg[3]]),
            GeometryTools.Midpoint(polygon[geoSeg[0]], polygon[geoSeg[1]]), sourcePoint) ^ windingSign;

        // The outer half of segment 0 or segment 3 has no neighbour to blend with, so that
        // segment's homography is used alone.
        if (segStartIdx == 0 && isLeftOfSegment || segStartIdx == SegmentIndices.Length - 1 && !isLeftOfSegment)
        {
            return _segmentMappers[segStartIdx].TransformPoint(sourcePoint);
        }

        var otherSegStartIdx = segStartIdx + (isLeftOfSegment ? -1 : 1);
        otherSegStartIdx = Math.Clamp(otherSegStartIdx, 0, SegmentIndices.Length - 1);
        int[] otherSeg = SegmentIndices[otherSegStartIdx];
        // This is the distance from the point to this segment's midline; otherDist is the distance
        // to the neighbour's midline.
        var dist = GeometryTools.DistanceToLine(sourcePoint,
            GeometryTools.Midpoint(polygon[geoSeg[2]], polygon[geoSeg[3]]),
            GeometryTools.Midpoint(polygon[geoSeg[0]], polygon[geoSeg[1]]));
        var otherDist = GeometryTools.DistanceToLine(sourcePoint,
            GeometryTools.Midpoint(polygon[otherSeg[2]], polygon[otherSeg[3]]),
            GeometryTools.Midpoint(polygon[otherSeg[0]], polygon[otherSeg[1]]));
        (double x, double y) transformedGeoSeg = _segmentMappers[segStartIdx].TransformPoint(sourcePoint);
        (double x, double y) transformedOtherSeg = _segmentMappers[otherSegStartIdx].TransformPoint(sourcePoint);
        var denom = dist + otherDist;
        // Both distances are near zero only where the two midlines meet at the point; returning
        // the own result avoids dividing by zero.
        if (denom <= Epsilon)
        {
            return transformedGeoSeg; // On boundary — use first segment
        }

        // On the default field in field coordinates, the midlines lie at x = −39.375, −13.125,
        // 13.125 and 39.375. A point at x = −20 is in segment 1: dist is 6.875 and otherDist is
        // 19.375, giving t ≈ 0.262, so about 74% of segment 1's result and 26% of segment 0's.
        var t = dist / denom; // t=0 => transformedGeoSeg, t=1 => transformedOtherSeg
        return ((1 - t) * transformedGeoSeg.x + t * transformedOtherSeg.x,
            (1 - t) * transformedGeoSeg.y + t * transformedOtherSeg.y);
    }

    /// <inheritdoc />
    public override (double x, double y) InverseTransformPoint(
        (double x, double y) sourcePoint)
    {
        if (!IsLearned())
        {
            throw new InvalidOperationException("Mapping has not been learned. Call LearnMapping() first.");
        }

        (double x, double y)[] polygon = _dstPoints.ToArray();
        if (!GeometryTools.PointInsidePolygon(polygon, sourcePoint))
        {
            return (double.NaN, double.NaN);
        }

        var windingSign = WindingSign(polygon);
        var segStartIdx = DetermineFirstSegment(polygon, sourcePoint, windingSign);

        int[] geoSeg = SegmentIndices[segStartIdx];
        var isLeftOfSegment = GeometryTools.PointIsLeftOfLine(
            GeometryTools.Midpoint(polygon[geoSeg[2]], polygon[geoSeg[3]]),
            GeometryTools.Midpoint(polygon[geoSeg[0]], polygon[geoSeg[1]]), sourcePoint) ^ windingSign;

        if (segStartIdx == 0 && isLeftOfSegment || segStartIdx == SegmentIndices.Length - 1 && !isLeftOfSegment)
        {
            return _segmentMappers[segStartIdx].InverseTransformPoint(sourcePoint);
        }

        var otherSegStartIdx = segStartIdx + (isLeftOfSegment ? -1 : 1);
        otherSegStartIdx = Math.Clamp(otherSegStartIdx, 0, SegmentIndices.Length - 1);
        int[] otherSeg = SegmentIndices[otherSegStartIdx];
        var dist = GeometryTools.DistanceToLine(sourcePoint,
            GeometryTools.Midpoint(polygon[geoSeg[2]], polygon[geoSeg[3]]),
            GeometryTools.Midpoint(polygon[geoSeg[0]], polygon[geoSeg[1]]));
        var otherDist = GeometryTools.DistanceToLine(sourcePoint,
            GeometryTools.Midpoint(polygon[otherSeg[2]], polygon[otherSeg[3]]),
            GeometryTools.Midpoint(polygon[otherSeg[0]], polygon[otherSeg[1]]));
        (double x, double y) transformedGeoSeg = _segmentMappers[segStartIdx].InverseTransformPoint(sourcePoint);
        (double x, double y) transformedOtherSeg = _segmentMappers[otherSegStartIdx].InverseTransformPoint(sourcePoint);
        var denom = dist + otherDist;
        if (denom <= Epsilon)
        {
            return transformedGeoSeg; // On boundary — use first segment
        }

        var t = dist / denom; // t=0 => transformedGeoSeg, t=1 => transformedOtherSeg
        return ((1 - t) * transformedGeoSeg.x + t * transformedOtherSeg.x,
            (1 - t) * transformedGeoSeg.y + t * transformedOtherSeg.y);
    }

    /// <inheritdoc />
    public override bool IsLearned()
    {
        // Both ten-point lists and a fitted matrix in every segment are required, so a failed
        // relearn reports false even though the older lists remain.
        return _srcPoints.Count == 10 && _dstPoints.Count == 10 &&
               _segmentMappers.All(m => m.IsLearned());
    }

    /// <inheritdoc />
    public override IEnumerable<(double src_x, double src_y, double dst_x, double dst_y)> GetPairedPoints()
    {
        // Before any successful learn both lists are empty, so the result is empty; afterwards it
        // holds the ten pairs in polygon order.
        var count = Math.Min(_srcPoints.Count, _dstPoints.Count);
        var result = new List<(double, double, double, double)>(count);
        for (var i = 0; i < count; i++)
        {
            result.Add((_srcPoints[i].x, _srcPoints[i].y,
                _dstPoints[i].x, _dstPoints[i].y));
        }

        return result;
    }

    /// <summary>Returns the index (0 to 3) of the segment that contains the point.</summary>
    private static int DetermineFirstSegment(
        (double x, double y)[] polygon,
        (double x, double y) point,
        bool flip)
    {
        // The centre edge 2–7 first splits segments 0–1 from 2–3, then edge 1–8 or 3–6 picks
        // within that half. When flip is set, every edge is taken in the opposite direction.
        if (!flip)
        {
            if (GeometryTools.PointIsLeftOfLine(polygon[7], polygon[2], point))
            {
                return GeometryTools.PointIsLeftOfLine(polygon[8], polygon[1], point) ? 0 : 1;
            }

            if (GeometryTools.PointIsLeftOfLine(polygon[6], polygon[3], point))
            {
                return 2;
            }

            return 3;
        }

        if (GeometryTools.PointIsLeftOfLine(polygon[2], polygon[7], point))
        {
            return GeometryTools.PointIsLeftOfLine(polygon[1], polygon[8], point) ? 0 : 1;
        }

        if (GeometryTools.PointIsLeftOfLine(polygon[3], polygon[6], point))
        {
            return 2;
        }

        return 3;
    }
}
