/*
 * Stateless 2D helpers on (x, y) tuples: distance, angle, midpoint, side-of-line tests and
 * even-odd point-in-polygon tests, with PointInsideAnyPolygon looping over PointInsidePolygon.
 */
namespace Core.Utils.Geometry;

public static class GeometryTools
{
    /// <summary>
    /// Length below which a line counts as a point, and the nudge added to the crossing denominator
    /// in PointInsidePolygon.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static double Distance((double x, double y) a, (double x, double y) b)
    {
        double dx = b.x - a.x;
        double dy = b.y - a.y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public static double LineAngle((double x, double y) point1, (double x, double y) point2, bool degrees = false)
    {
        // The y difference is point1 minus point2, so the angle grows as y decreases; e.g. (0,0)
        // to (1,-1) gives Atan2(1, 1) = π/4, or 45 degrees.
        double rad = Math.Atan2(point1.y - point2.y, point2.x - point1.x);
        return degrees ? rad * (180.0 / Math.PI) : rad;
    }

    public static (double x, double y) Midpoint((double x, double y) a, (double x, double y) b)
    {
        return ((a.x + b.x) * 0.5, (a.y + b.y) * 0.5);
    }

    public static bool PointIsLeftOfLine((double x, double y) lineStart, (double x, double y) lineEnd, (double x, double y) point)
    {
        double crossProduct = (lineEnd.x - lineStart.x) * (point.y - lineStart.y) -
                              (lineEnd.y - lineStart.y) * (point.x - lineStart.x);

        // Collinear points give zero and return false.
        return crossProduct > 0;
    }

    public static double DistanceToLine((double x, double y) point, (double x, double y) lineStart, (double x, double y) lineEnd)
    {
        double dx = lineEnd.x - lineStart.x;
        double dy = lineEnd.y - lineStart.y;
        double denominator = Math.Sqrt(dx * dx + dy * dy);

        // A line with no length has no direction, so the distance to its start point is returned
        // instead of dividing by near zero.
        if (denominator <= Epsilon)
        {
            double ox = point.x - lineStart.x;
            double oy = point.y - lineStart.y;
            return Math.Sqrt(ox * ox + oy * oy);
        }

        // Distance to the infinite line, not the segment: line (0,0)-(2,0) with point (1,3) gives
        // |0 - 6 + 0 - 0| / 2 = 3.
        double numerator = Math.Abs(
            dy * point.x - dx * point.y +
            lineEnd.x * lineStart.y - lineEnd.y * lineStart.x);

        return numerator / denominator;
    }

    public static bool PointInsidePolygon((double x, double y)[]? polygon, (double x, double y) point)
    {
        if (polygon == null || polygon.Length < 3)
            return false;

        bool isInside = false;
        int i = 0;
        int j = polygon.Length - 1;

        while (i < polygon.Length)
        {
            var pi = polygon[i];
            var pj = polygon[j];

            // An edge counts only if it straddles the point's y and the point lies left of where
            // it crosses that y; each such crossing flips isInside.
            if ((pi.y > point.y) != (pj.y > point.y) &&
                point.x < (pj.x - pi.x) * (point.y - pi.y) / (pj.y - pi.y + Epsilon) + pi.x)
            {
                isInside = !isInside;
            }

            // j trails i and starts at the last vertex, so the closing edge from last to first
            // vertex is tested too.
            j = i++;
        }

        return isInside;
    }

    public static bool PointInsideAnyPolygon((double x, double y)[][] polygons, (double x, double y) point)
    {
        foreach (var polygon in polygons)
        {
            if (PointInsidePolygon(polygon, point))
                return true;
        }

        return false;
    }
}
