/*
 * Blends two colour-match fits as from + (to - from) * t, giving from at t = 0 and to at t = 1.
 */
using static Nornevia.Cyren;

namespace Core.Pipeline.Stages.ColorMatch;

public sealed partial class ColorMatchStage
{
    /// <summary>Blends two fits: luma tables rounded and clamped to bytes, chroma coefficients linear.</summary>
    private static unsafe CyrenColorTables Lerp(in CyrenColorTables from, in CyrenColorTables to, float t)
    {
        CyrenColorTables result = default;
        // t is unchecked, so the clamp bounds extrapolation: a = 200, b = 250, t = 2 gives 300,
        // stored as 255.
        fixed (byte* a = from.YLut, b = to.YLut)
            for (var i = 0; i < 512; i++)
                result.YLut[i] = (byte)Math.Clamp(MathF.Round(a[i] + (b[i] - a[i]) * t), 0, 255);
        fixed (float* a = from.Uv, b = to.Uv)
            for (var i = 0; i < 12; i++)
                result.Uv[i] = a[i] + (b[i] - a[i]) * t;
        return result;
    }
}
