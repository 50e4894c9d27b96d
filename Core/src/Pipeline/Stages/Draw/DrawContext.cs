/*
 * Names the four image corners and declares a factory that builds a DrawContext for a frame.
 */
using System.Runtime.CompilerServices;
using SkiaSharp;
using Core.Utils.Media;

namespace Core.Pipeline.Stages.Draw;

public enum DrawImageCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

public interface IDrawContextFactory
{
    DrawContext Create(Frame frame);
}
