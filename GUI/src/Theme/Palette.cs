/*
 * Colour tokens parsed once from hex strings, grouped as greens, dark surfaces, text inks, status
 * hues and translucent variants, with one immutable solid brush cached for each colour so controls
 * reuse it instead of creating their own. Each translucent entry repeats a base colour's six RGB
 * digits behind a leading alpha byte, and the number in its name gives that alpha as a rough
 * percentage. Alpha 0x40 is 64 of 255, about 25%, which is where GreenA25 gets its name.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace GUI.Theme;

/// <summary>Colour tokens; hex values are #RRGGBB or #AARRGGBB.</summary>
public static class Palette
{
    // Green
    public static readonly Color Green = Color.Parse("#23D186");
    public static readonly Color GreenButton = Color.Parse("#00A75E");
    public static readonly Color GreenDark = Color.Parse("#006B3C");

    // Surface
    public static readonly Color BgHeader = Color.Parse("#121212");
    public static readonly Color BgDeep = Color.Parse("#191B1C");
    public static readonly Color ButtonDark = Color.Parse("#222324");
    public static readonly Color BgContent = Color.Parse("#272829");
    public static readonly Color Surface = Color.Parse("#303133");
    public static readonly Color SurfaceHigh = Color.Parse("#333537");
    public static readonly Color Line = Color.Parse("#35383A");
    public static readonly Color InputBg = Color.Parse("#484A4C");
    public static readonly Color InputUnchecked = Color.Parse("#45484A");
    public static readonly Color ToggleTrack = Color.Parse("#1D1D1E");
    public static readonly Color Disabled = Color.Parse("#5A5B5D");
    public static readonly Color Carve = Color.Parse("#202022");
    public static readonly Color CarveLine = Color.Parse("#2E2F31");

    // Ink
    public static readonly Color Text = Color.Parse("#FFFFFF");
    /// <summary>
    /// Text is opaque white; TextInput, TextHigh, Text2 and Text3 are progressively greyer inks for
    /// less prominent text.
    /// </summary>
    public static readonly Color TextInput = Color.Parse("#E9EAEA");
    public static readonly Color TextHigh = Color.Parse("#DDE0E1");
    public static readonly Color Text2 = Color.Parse("#A6ABAE");
    public static readonly Color Text3 = Color.Parse("#7F8486");

    // Status
    public static readonly Color Red = Color.Parse("#EC2310");
    /// <summary>
    /// Status hues each have one or more translucent variants in the alpha group below that reuse
    /// their RGB digits.
    /// </summary>
    public static readonly Color Amber = Color.Parse("#FFC124");
    public static readonly Color Blue = Color.Parse("#0E9DE4");
    public static readonly Color Orange = Color.Parse("#C48824");

    // Alpha
    public static readonly Color GreenA06 = Color.Parse("#0F23D186");
    /// <summary>
    /// Alpha 0x0F, 0x1A and 0x1F are 15, 26 and 31 of 255, roughly 6%, 10% and 12%, all applied to
    /// Green's RGB 23D186.
    /// </summary>
    public static readonly Color GreenA10 = Color.Parse("#1A23D186");
    public static readonly Color GreenA12 = Color.Parse("#1F23D186");
    /// <summary>
    /// Alpha 0x40 is 64 of 255, about 25%; AutocamTheme uses this colour's brush as the TextBox
    /// selection fill.
    /// </summary>
    public static readonly Color GreenA25 = Color.Parse("#4023D186");
    /// <summary>
    /// Alpha bytes 0x1A, 0x24 and 0x2E are 26, 36 and 46 of 255, about 10%, 14% and 18%, applied to
    /// GreenDark's RGB 006B3C.
    /// </summary>
    public static readonly Color GreenDarkA10 = Color.Parse("#1A006B3C");
    public static readonly Color GreenDarkA14 = Color.Parse("#24006B3C");
    public static readonly Color GreenDarkA18 = Color.Parse("#2E006B3C");
    /// <summary>
    /// Alpha 0x14 is 20 of 255, about 8%, and 0x1F is 31, about 12%, both applied to Red's RGB.
    /// </summary>
    public static readonly Color RedA08 = Color.Parse("#14EC2310");
    public static readonly Color RedA12 = Color.Parse("#1FEC2310");
    public static readonly Color AmberA12 = Color.Parse("#1FFFC124");
    public static readonly Color BlueA08 = Color.Parse("#140E9DE4");
    /// <summary>
    /// Alpha 0x59 is 89 of 255, about 35%, applied to Blue's RGB.
    /// </summary>
    public static readonly Color BlueA35 = Color.Parse("#590E9DE4");
    /// <summary>
    /// Black at alpha 0x9E, which is 158 of 255 or about 62%; unlike the other translucent entries,
    /// its name carries no percentage.
    /// </summary>
    public static readonly Color Scrim = Color.Parse("#9E000000");
    /// <summary>
    /// Alpha and RGB are all zero, so this colour is fully transparent.
    /// </summary>
    public static readonly Color Clear = Color.Parse("#00000000");

    // Cached brushes
    public static readonly IImmutableSolidColorBrush GreenBrush = new ImmutableSolidColorBrush(Green);
    /// <summary>
    /// Static readonly fields are initialised in declaration order, so each colour above is already
    /// parsed when its brush is built here. Moving a brush above its colour would capture
    /// default(Color), which is transparent. Immutable brushes cannot be changed after
    /// construction, so one instance can be shared by every control that uses it.
    /// </summary>
    public static readonly IImmutableSolidColorBrush GreenButtonBrush = new ImmutableSolidColorBrush(GreenButton);
    public static readonly IImmutableSolidColorBrush GreenDarkBrush = new ImmutableSolidColorBrush(GreenDark);
    public static readonly IImmutableSolidColorBrush BgHeaderBrush = new ImmutableSolidColorBrush(BgHeader);
    public static readonly IImmutableSolidColorBrush BgDeepBrush = new ImmutableSolidColorBrush(BgDeep);
    public static readonly IImmutableSolidColorBrush ButtonDarkBrush = new ImmutableSolidColorBrush(ButtonDark);
    public static readonly IImmutableSolidColorBrush BgContentBrush = new ImmutableSolidColorBrush(BgContent);
    public static readonly IImmutableSolidColorBrush SurfaceBrush = new ImmutableSolidColorBrush(Surface);
    public static readonly IImmutableSolidColorBrush SurfaceHighBrush = new ImmutableSolidColorBrush(SurfaceHigh);
    public static readonly IImmutableSolidColorBrush LineBrush = new ImmutableSolidColorBrush(Line);
    public static readonly IImmutableSolidColorBrush InputBgBrush = new ImmutableSolidColorBrush(InputBg);
    public static readonly IImmutableSolidColorBrush InputUncheckedBrush = new ImmutableSolidColorBrush(InputUnchecked);
    public static readonly IImmutableSolidColorBrush ToggleTrackBrush = new ImmutableSolidColorBrush(ToggleTrack);
    public static readonly IImmutableSolidColorBrush DisabledBrush = new ImmutableSolidColorBrush(Disabled);
    public static readonly IImmutableSolidColorBrush CarveBrush = new ImmutableSolidColorBrush(Carve);
    public static readonly IImmutableSolidColorBrush CarveLineBrush = new ImmutableSolidColorBrush(CarveLine);
    public static readonly IImmutableSolidColorBrush TextBrush = new ImmutableSolidColorBrush(Text);
    public static readonly IImmutableSolidColorBrush TextInputBrush = new ImmutableSolidColorBrush(TextInput);
    public static readonly IImmutableSolidColorBrush TextHighBrush = new ImmutableSolidColorBrush(TextHigh);
    public static readonly IImmutableSolidColorBrush Text2Brush = new ImmutableSolidColorBrush(Text2);
    public static readonly IImmutableSolidColorBrush Text3Brush = new ImmutableSolidColorBrush(Text3);
    public static readonly IImmutableSolidColorBrush RedBrush = new ImmutableSolidColorBrush(Red);
    public static readonly IImmutableSolidColorBrush AmberBrush = new ImmutableSolidColorBrush(Amber);
    public static readonly IImmutableSolidColorBrush BlueBrush = new ImmutableSolidColorBrush(Blue);
    public static readonly IImmutableSolidColorBrush OrangeBrush = new ImmutableSolidColorBrush(Orange);
    public static readonly IImmutableSolidColorBrush GreenA06Brush = new ImmutableSolidColorBrush(GreenA06);
    public static readonly IImmutableSolidColorBrush GreenA10Brush = new ImmutableSolidColorBrush(GreenA10);
    public static readonly IImmutableSolidColorBrush GreenA12Brush = new ImmutableSolidColorBrush(GreenA12);
    public static readonly IImmutableSolidColorBrush GreenA25Brush = new ImmutableSolidColorBrush(GreenA25);
    public static readonly IImmutableSolidColorBrush GreenDarkA10Brush = new ImmutableSolidColorBrush(GreenDarkA10);
    public static readonly IImmutableSolidColorBrush GreenDarkA14Brush = new ImmutableSolidColorBrush(GreenDarkA14);
    public static readonly IImmutableSolidColorBrush GreenDarkA18Brush = new ImmutableSolidColorBrush(GreenDarkA18);
    public static readonly IImmutableSolidColorBrush RedA08Brush = new ImmutableSolidColorBrush(RedA08);
    public static readonly IImmutableSolidColorBrush RedA12Brush = new ImmutableSolidColorBrush(RedA12);
    public static readonly IImmutableSolidColorBrush AmberA12Brush = new ImmutableSolidColorBrush(AmberA12);
    public static readonly IImmutableSolidColorBrush BlueA08Brush = new ImmutableSolidColorBrush(BlueA08);
    public static readonly IImmutableSolidColorBrush BlueA35Brush = new ImmutableSolidColorBrush(BlueA35);
    public static readonly IImmutableSolidColorBrush ScrimBrush = new ImmutableSolidColorBrush(Scrim);
    public static readonly IImmutableSolidColorBrush ClearBrush = new ImmutableSolidColorBrush(Clear);
}
