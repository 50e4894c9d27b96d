/*
 * Sets the common contract for point mappers. LearnMapping returns an empty string on success or
 * an error key, and once learned the mapper transforms points both ways and exposes its stored
 * correspondences.
 */
using System.Collections.Generic;

namespace Core.Utils.Geometry;

public abstract class PointMapper
{
    public abstract string Serialize();

    public abstract string LearnMapping((double x, double y)[] sourcePoints, (double x, double y)[] destinationPoints);

    public abstract (double x, double y) TransformPoint((double x, double y) sourcePoint);

    public abstract (double x, double y) InverseTransformPoint((double x, double y) sourcePoint);

    public abstract bool IsLearned();

    public abstract IEnumerable<(double src_x, double src_y, double dst_x, double dst_y)> GetPairedPoints();
}
