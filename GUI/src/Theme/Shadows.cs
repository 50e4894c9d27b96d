/*
 * Box-shadow strings parsed once into BoxShadows values: X offset, Y offset, blur, an optional
 * spread (Button uses -8), then an #AARRGGBB colour.
 */
using Avalonia.Media;

namespace GUI.Theme;

/// <summary>Drop-shadow tokens, parsed once.</summary>
public static class Shadows
{
    public static readonly BoxShadows Button = BoxShadows.Parse("0 10 16 -8 #8C050505");
    public static readonly BoxShadows Menu = BoxShadows.Parse("0 12 32 #73000000");
    public static readonly BoxShadows Toast = BoxShadows.Parse("0 10 30 #80000000");
}
