/*
 * Each icon is a static readonly StreamGeometry parsed once from SVG-style path syntax when the
 * class is first used, and every control that binds a field shares that one instance. Closed
 * shapes end with z and open strokes are left open, so round caps finish line ends. Full circles
 * are written as two half arcs, because an arc whose start and end points coincide draws nothing.
 * A malformed string makes the type initializer throw, so no icon in the class can be read.
 */
using Avalonia.Media;

namespace GUI.Controls;

/// <summary>
/// Path data for the icons used across the UI. Every path lives in a 24x24
/// ViewBox and is drawn with a round-capped, round-joined stroke, so icons
/// inherit their size and colour from the control that hosts them.
/// </summary>
public static class Icons
{
    // --- Chrome ---
    public static readonly StreamGeometry ChevronDown  = StreamGeometry.Parse("M6 9 L12 15 L18 9");
    /// <summary>
    /// ChevronUp is ChevronDown mirrored about y=12: same x points, with y 9 and 15 swapped.
    /// ChevronLeft and ChevronRight swap x the same way.
    /// </summary>
    public static readonly StreamGeometry ChevronUp    = StreamGeometry.Parse("M6 15 L12 9 L18 15");
    public static readonly StreamGeometry ChevronLeft  = StreamGeometry.Parse("M15 6 L9 12 L15 18");
    public static readonly StreamGeometry ChevronRight = StreamGeometry.Parse("M9 6 L15 12 L9 18");
    /// <summary>
    /// The short leg runs from (5,13) to (9,17), then the long leg rises to (19,7).
    /// </summary>
    public static readonly StreamGeometry Check        = StreamGeometry.Parse("M5 13 L9 17 L19 7");

    // --- Folder / file / search ---
    public static readonly StreamGeometry Folder = StreamGeometry.Parse(
        "M22 19 a2 2 0 0 1 -2 2 H4 a2 2 0 0 1 -2 -2 V5 a2 2 0 0 1 2 -2 h5 l2 3 h9 a2 2 0 0 1 2 2 z");
    /// <summary>
    /// The lens is a radius-8 circle centred at (11,11), and the handle runs from (21,21) to
    /// (16.65,16.65).
    /// </summary>
    public static readonly StreamGeometry Search = StreamGeometry.Parse(
        "M11 3 a8 8 0 1 0 0 16 a8 8 0 1 0 0 -16 M21 21 L16.65 16.65");

    // --- Eye ---
    public static readonly StreamGeometry Eye = StreamGeometry.Parse(
        "M1 12 C4 6 8 4 12 4 C16 4 20 6 23 12 C20 18 16 20 12 20 C8 20 4 18 1 12 z " +
        "M12 9 a3 3 0 1 0 0 6 a3 3 0 1 0 0 -6");
    /// <summary>
    /// EyeOff repeats Eye's outline and pupil strings verbatim and adds the diagonal (4,3)-(20,21),
    /// so edits to Eye must be copied here.
    /// </summary>
    public static readonly StreamGeometry EyeOff = StreamGeometry.Parse(
        "M1 12 C4 6 8 4 12 4 C16 4 20 6 23 12 C20 18 16 20 12 20 C8 20 4 18 1 12 z " +
        "M12 9 a3 3 0 1 0 0 6 a3 3 0 1 0 0 -6 M4 3 L20 21");

    // --- Playback ---
    public static readonly StreamGeometry Play   = StreamGeometry.Parse("M8 5 L19 12 L8 19 z");
    /// <summary>
    /// Pause is two open vertical strokes at x=9 and x=15, while Play and Stop are closed with z.
    /// </summary>
    public static readonly StreamGeometry Pause  = StreamGeometry.Parse("M9 5 L9 19 M15 5 L15 19");
    public static readonly StreamGeometry Stop   = StreamGeometry.Parse("M7 7 H17 V17 H7 z");
    /// <summary>
    /// Radius-6 circle centred at (12,12), drawn as two half arcs.
    /// </summary>
    public static readonly StreamGeometry Record = StreamGeometry.Parse("M12 6 a6 6 0 1 0 0 12 a6 6 0 1 0 0 -12");
    /// <summary>
    /// Plus and X are each two separate M subpaths, one per stroke.
    /// </summary>
    public static readonly StreamGeometry Plus   = StreamGeometry.Parse("M12 5 L12 19 M5 12 L19 12");
    public static readonly StreamGeometry X      = StreamGeometry.Parse("M6 6 L18 18 M18 6 L6 18");

    // --- Sources / viewer modes ---
    public static readonly StreamGeometry Camera = StreamGeometry.Parse(
        "M23 19 a2 2 0 0 1 -2 2 H3 a2 2 0 0 1 -2 -2 V8 a2 2 0 0 1 2 -2 h4 l2 -3 h6 l2 3 h4 a2 2 0 0 1 2 2 z " +
        "M12 9 a4 4 0 1 0 0 8 a4 4 0 1 0 0 -8");
    /// <summary>
    /// The second link is nearly the first mirrored through (12,12): (10,13) maps to (14,11) and
    /// each relative offset flips sign, except the last segment, -1.72/1.71 against 1.71/-1.71.
    /// </summary>
    public static readonly StreamGeometry Link = StreamGeometry.Parse(
        "M10 13 a5 5 0 0 0 7.54 0.54 l3 -3 a5 5 0 0 0 -7.07 -7.07 l-1.72 1.71 " +
        "M14 11 a5 5 0 0 0 -7.54 -0.54 l-3 3 a5 5 0 0 0 7.07 7.07 l1.71 -1.71");
    /// <summary>
    /// The frame returns to (5,3) without z, then a radius-1.5 circle centred at (8.5,9.5) and the
    /// open line (21,15)-(16,10)-(5,21) follow.
    /// </summary>
    public static readonly StreamGeometry Image = StreamGeometry.Parse(
        "M5 3 h14 a2 2 0 0 1 2 2 v14 a2 2 0 0 1 -2 2 H5 a2 2 0 0 1 -2 -2 V5 a2 2 0 0 1 2 -2 " +
        "M8.5 8 a1.5 1.5 0 1 0 0 3 a1.5 1.5 0 1 0 0 -3 M21 15 l-5 -5 L5 21");
    /// <summary>
    /// The dot is a segment 0.01 long at (12,17), which the round cap turns into a visible dot.
    /// </summary>
    public static readonly StreamGeometry QuestionCircle = StreamGeometry.Parse(
        "M12 2 a10 10 0 1 0 0 20 a10 10 0 1 0 0 -20 M9.09 9 a3 3 0 0 1 5.83 1 c0 2 -3 3 -3 3 M12 17 L12.01 17");
    /// <summary>
    /// Closed ten-vertex outline starting at the top point (12,2).
    /// </summary>
    public static readonly StreamGeometry Star = StreamGeometry.Parse(
        "M12 2 l3.09 6.26 L22 9.27 l-5 4.87 L18.18 21.02 L12 17.77 L5.82 21.02 L7 14.14 L2 9.27 l6.91 -1.01 z");
    /// <summary>Single-source mode pill.</summary>
    public static readonly StreamGeometry RigSingle = StreamGeometry.Parse(
        "M15 5 H9 L7 8 H4 a1 1 0 0 0 -1 1 v9 a1 1 0 0 0 1 1 h16 a1 1 0 0 0 1 -1 V9 a1 1 0 0 0 -1 -1 h-3 z " +
        "M8.5 13 a3.5 3.5 0 1 0 7 0 a3.5 3.5 0 1 0 -7 0");
    /// <summary>Overlap/stitch mode pill.</summary>
    public static readonly StreamGeometry RigStitch = StreamGeometry.Parse(
        "M4 7 h5 a1.5 1.5 0 0 1 1.5 1.5 v7 a1.5 1.5 0 0 1 -1.5 1.5 H4 a1.5 1.5 0 0 1 -1.5 -1.5 v-7 a1.5 1.5 0 0 1 1.5 -1.5 z " +
        "M15 7 h5 a1.5 1.5 0 0 1 1.5 1.5 v7 a1.5 1.5 0 0 1 -1.5 1.5 h-5 a1.5 1.5 0 0 1 -1.5 -1.5 v-7 a1.5 1.5 0 0 1 1.5 -1.5 z " +
        "M10.5 12 h3");

    // --- Sports ---
    public static readonly StreamGeometry SportSoccer = StreamGeometry.Parse(
        "M3 12 a9 9 0 1 0 18 0 a9 9 0 1 0 -18 0 " +
        "M12 7.5 L8 10.4 l1.5 4.6 h5 L16 10.4 z " +
        "M12 3 v4.5 M4 9 l4 1.4 M6 19 l3.5 -3.9 M18 19 l-3.5 -3.9 M20 9 l-4 1.4");
    /// <summary>
    /// Identical to Globe's path string, so both icons render the same shape.
    /// </summary>
    public static readonly StreamGeometry SportBasketball = StreamGeometry.Parse(
        "M3 12 a9 9 0 1 0 18 0 a9 9 0 1 0 -18 0 " +
        "M3 12 h18 M12 3 c3 2.6 3 15.4 0 18 M12 3 c-3 2.6 -3 15.4 0 18");
    /// <summary>
    /// Four curved seams: two top-bottom pairs bowing toward the centre.
    /// </summary>
    public static readonly StreamGeometry SportHandball = StreamGeometry.Parse(
        "M3 12 a9 9 0 1 0 18 0 a9 9 0 1 0 -18 0 M7 5 c2 3 8 3 10 0 M7 19 c2 -3 8 -3 10 0 M5 8 c3 2 11 2 14 0 M5 16 c3 -2 11 -2 14 0");
    /// <summary>
    /// Smaller ball centred at (12,9) with radius 6.5 and a pentagon smaller than SportSoccer's,
    /// above a floor line at y=20.5.
    /// </summary>
    public static readonly StreamGeometry SportFutsal = StreamGeometry.Parse(
        "M5.5 9 a6.5 6.5 0 1 0 13 0 a6.5 6.5 0 1 0 -13 0 M12 5.75 L9.1 7.85 l1.1 3.35 h3.6 L14.9 7.85 z M3 20.5 h18");
    /// <summary>
    /// Circle with three spokes through (12,12): one vertical, two diagonal.
    /// </summary>
    public static readonly StreamGeometry SportOther = StreamGeometry.Parse(
        "M3 12 a9 9 0 1 0 18 0 a9 9 0 1 0 -18 0 M12 7 v10 M7.7 9.5 l8.6 5 M16.3 9.5 l-8.6 5");

    // --- Misc ---
    public static readonly StreamGeometry Undo = StreamGeometry.Parse("M9 14 L4 9 L9 4 M4 9 h11 a5 5 0 0 1 0 10 h-3");
    /// <summary>
    /// Arrow pointing down to (12,15) over an open tray whose walls start at y=17.
    /// </summary>
    public static readonly StreamGeometry Tray = StreamGeometry.Parse(
        "M12 3 v12 M12 15 l4 -4 M12 15 l-4 -4 M4 17 v2 a2 2 0 0 0 2 2 h12 a2 2 0 0 0 2 -2 v-2");
    /// <summary>Framing plan mode: broadcast view.</summary>
    public static readonly StreamGeometry FramingBroadcast = StreamGeometry.Parse(
        "M4 8 V6 a2 2 0 0 1 2 -2 h2 M16 4 h2 a2 2 0 0 1 2 2 v2 M20 16 v2 a2 2 0 0 1 -2 2 h-2 M8 20 H6 a2 2 0 0 1 -2 -2 v-2 M12 8.8 a3.2 3.2 0 1 0 0 6.4 a3.2 3.2 0 1 0 0 -6.4 M12 6.5 v2 M12 15.5 v2 M6.5 12 h2 M15.5 12 h2");
    /// <summary>
    /// Rounded field with a halfway line at x=12, a centre circle of radius 2.4 and goal boxes
    /// drawn as open strokes on both sides.
    /// </summary>
    public static readonly StreamGeometry FramingTactical = StreamGeometry.Parse(
        "M4 6 h16 a1.5 1.5 0 0 1 1.5 1.5 v9 a1.5 1.5 0 0 1 -1.5 1.5 H4 a1.5 1.5 0 0 1 -1.5 -1.5 v-9 A1.5 1.5 0 0 1 4 6 z M12 6 v12 M12 9.6 a2.4 2.4 0 1 0 0 4.8 a2.4 2.4 0 1 0 0 -4.8 M2.5 9.5 h3 v5 h-3 M21.5 9.5 h-3 v5 h3");
    /// <summary>
    /// Three slider rows; each line has a gap where a radius-2 knob sits: gap 7–11 with knob at x=9
    /// on y=7, gap 13–17 with knob at x=15 on y=12, and gap 5–9 with knob at x=7 on y=17.
    /// </summary>
    public static readonly StreamGeometry FramingCustom = StreamGeometry.Parse(
        "M4 7 h3 M11 7 h9 M4 12 h9 M17 12 h3 M4 17 h1 M9 17 h11 M9 5 a2 2 0 1 0 0 4 a2 2 0 1 0 0 -4 M15 10 a2 2 0 1 0 0 4 a2 2 0 1 0 0 -4 M7 15 a2 2 0 1 0 0 4 a2 2 0 1 0 0 -4");
    /// <summary>
    /// The camera body stops at (12,17.5) and at y=9.5 on the right, leaving room for the padlock
    /// drawn at the lower right.
    /// </summary>
    public static readonly StreamGeometry FramingFixed = StreamGeometry.Parse(
        "M12 17.5 H3.5 a1.5 1.5 0 0 1 -1.5 -1.5 V8 a1.5 1.5 0 0 1 1.5 -1.5 h2.5 l1.5 -2.5 h4.5 l1.5 2.5 h2.5 a1.5 1.5 0 0 1 1.5 1.5 v1 M10 8.5 a3 3 0 1 0 0 6 a3 3 0 1 0 0 -6 M15 15 h6 a1 1 0 0 1 1 1 v4.5 a1 1 0 0 1 -1 1 h-6 a1 1 0 0 1 -1 -1 v-4.5 a1 1 0 0 1 1 -1 z M16 15 v-2 a2 2 0 0 1 4 0 v2 M18 17.5 v1.5");
    /// <summary>Software-update banner (circled up-chevron).</summary>
    public static readonly StreamGeometry Update = StreamGeometry.Parse(
        "M12 3 a9 9 0 1 0 0 18 a9 9 0 1 0 0 -18 M12 16 V8 M8.5 11.5 L12 8 L15.5 11.5");
    /// <summary>Signal arcs over a mast.</summary>
    public static readonly StreamGeometry Broadcast = StreamGeometry.Parse(
        "M5 12 a7 7 0 0 1 14 0 M2 12 a10 10 0 0 1 20 0 M8.5 12 a3.5 3.5 0 0 1 7 0 M12 12 v8");
    /// <summary>Globe.</summary>
    public static readonly StreamGeometry Globe = StreamGeometry.Parse(
        "M3 12 a9 9 0 1 0 18 0 a9 9 0 1 0 -18 0 M3 12 h18 M12 3 c3 2.6 3 15.4 0 18 M12 3 c-3 2.6 -3 15.4 0 18");
    /// <summary>Disk badge.</summary>
    public static readonly StreamGeometry Save = StreamGeometry.Parse(
        "M5 3 h11 l3 3 v13 a2 2 0 0 1 -2 2 H5 a2 2 0 0 1 -2 -2 V5 a2 2 0 0 1 2 -2 M8 3 v6 h8 V3 M7 14 h10 v7 H7 z");
}
