namespace Core.ML;

/// <summary>
/// Raw bounding box with corners in pixel space [X1, Y1] = top left and [X2, Y2] bottom right.
/// No coordinate conversion is done here.
/// </summary>
public record DetectionBox(
    float X1,
    float Y1,
    float X2,
    float Y2,
    float Confidence,
    int ClassId,
    int ImageWidth,
    int ImageHeight)
{
    /// <summary>Center in pixels.</summary>
    public double CenterX => (X1 + X2) * 0.5;
    /// <summary>
    /// For example, Y1=10 and Y2=30 give CenterY=20.
    /// </summary>
    public double CenterY => (Y1 + Y2) * 0.5;
    
    /// <summary>Center divided by the image size; NaN when the image size is not positive.</summary>
    public double CenterU => ImageWidth > 0 ? CenterX / ImageWidth : double.NaN;
    /// <summary>
    /// For example, CenterY=20 with ImageHeight=40 gives CenterV=0.5. Values can fall outside 0 to
    /// 1 if the box extends beyond the image.
    /// </summary>
    public double CenterV => ImageHeight > 0 ? CenterY / ImageHeight : double.NaN;
}
