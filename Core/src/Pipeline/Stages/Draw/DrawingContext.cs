/*
 * Carries each frame's id, timestamp and pixel size to draw elements, which use Width and Height
 * to turn normalized coordinates into pixels; the default factory copies these fields straight
 * from a Frame.
 */
using Core.Utils.Media;

namespace Core.Pipeline.Stages.Draw;

public class DrawContext
{
    public DrawContext(long frameId, double timestampSeconds, int width, int height)
    {
        FrameId = frameId;
        TimestampSeconds = timestampSeconds;
        Width = width;
        Height = height;
    }

    public long FrameId { get; }
    public double TimestampSeconds { get; }
    public int Width { get; }
    public int Height { get; }
}

public sealed class DefaultDrawContextFactory : IDrawContextFactory
{
    public DrawContext Create(Frame frame)
    {
        return new DrawContext(frame.FrameId, frame.Timestamp, frame.Width, frame.Height);
    }
}
