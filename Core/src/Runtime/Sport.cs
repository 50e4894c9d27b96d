namespace Core.Runtime;

/// <summary>
/// Sports supported by Autocam. This is game context: callers pass/select a
/// sport per game/video, and the system applies the game-specific processing
/// and artistic profile for that sport.
/// </summary>
public enum Sport
{
    /// <summary>Association football. Game field: 105 m × 68 m.</summary>
    Soccer,
    /// <summary>Basketball. Game field: 28 m × 15 m.</summary>
    Basketball,
    /// <summary>Indoor handball. Game field: 40 m × 20 m.</summary>
    Handball,
    /// <summary>Futsal (small-sided indoor football). Game field: 40 m × 20 m.</summary>
    Futsal,
    /// <summary>Unknown sport or neutral fallback.</summary>
    Other,

}
