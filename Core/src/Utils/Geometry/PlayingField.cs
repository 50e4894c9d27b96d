using System;

namespace Core.Utils.Geometry;

/// <summary>
///     Rectangular playing field described by its total length and its width. It provides the ten-point
///     polygon used as correspondence points by <see cref="MultiHomographyPointMapper" />.
///     The near side lies on y = 0 and is centred on x = 0; the far side lies on y = <see cref="Width" />.
/// </summary>
public sealed class PlayingField
{
    /// <summary>
    ///     Creates a new <see cref="PlayingField" /> from its total length and its width.
    /// </summary>
    /// <param name="length">Total length of the playing field.</param>
    /// <param name="width">Width of the playing field.</param>
    public PlayingField(double length = 105.0, double width = 68.0)
    {
        // Zero or negative sizes are rejected, so the ten points always form a polygon that is not
        // degenerate.
        if (length <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "Half-length must be positive.");
        }

        if (width <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Width must be positive.");
        }

        Length = length;
        Width = width;

        // Offset of the inner segment boundaries from the centre line.
        var shortHalfLength = HalfLength * 0.5;
        // The order matters: points 0 to 4 run along the near side and 5 to 9 come back along the
        // far side, so index i on the near side pairs with 9 - i on the far side, as
        // SegmentIndices expects.
        PolygonPoints = new (double, double)[10];

        // Near side (y = 0), from left to right
        PolygonPoints[0] = (x: -HalfLength, y: 0);
        PolygonPoints[1] = (x: -shortHalfLength, y: 0);
        PolygonPoints[2] = (x: 0, y: 0);
        PolygonPoints[3] = (x: shortHalfLength, y: 0);
        PolygonPoints[4] = (x: HalfLength, y: 0);

        // Far side (y = width), from right to left
        PolygonPoints[5] = (x: HalfLength, y: width);
        PolygonPoints[6] = (x: shortHalfLength, y: width);
        PolygonPoints[7] = (x: 0, y: width);
        PolygonPoints[8] = (x: -shortHalfLength, y: width);
        PolygonPoints[9] = (x: -HalfLength, y: width);
    }

    /// <summary>Half of the total length of the playing field.</summary>
    public double HalfLength => Length * 0.5;

    /// <summary>
    ///     Width of the playing field.
    /// </summary>
    public double Width { get; }

    /// <summary>
    ///     Total length of the playing field.
    /// </summary>
    public double Length { get; }

    /// <summary>
    ///     Camera reference point: the centre of the near side, i.e. the index-2 point of the ten.
    /// </summary>
    public (double x, double y) CameraReferencePoint => PolygonPoints[2];

    /// <summary>
    ///     Distance from the camera reference point to the far corner at (<see cref="HalfLength" />,
    ///     <see cref="Width" />).
    /// </summary>
    public double CameraToFarCornerDistance
    {
        // With the defaults: √(52.5² + 68²), about 85.9.
        get => GeometryTools.Distance(CameraReferencePoint, (HalfLength, Width));
    }

    /// <summary>
    ///     Ten polygon vertices of the complete playing field: five along the near side from left to right,
    ///     followed by five along the far side from right to left.
    /// </summary>
    public (double x, double y)[] PolygonPoints { get; }
}
