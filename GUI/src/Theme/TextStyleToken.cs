namespace GUI.Theme;

/// <summary>
/// A typography token: point size, weight, foreground brush, and optional
/// letter-spacing / uppercase flags.
///
/// Foreground is an <see cref="Avalonia.Media.IImmutableSolidColorBrush"/>
/// so callers can pass either a brand-static <c>SolidColorBrush</c> or
/// <c>SolidColorBrush.Parse("#…")</c> without lossy conversion.
/// </summary>
public readonly record struct TextStyleToken(
    double Size,
    Avalonia.Media.FontWeight Weight,
    Avalonia.Media.IImmutableSolidColorBrush Foreground,
    double LetterSpacing = 0,
    bool Uppercase = false);
