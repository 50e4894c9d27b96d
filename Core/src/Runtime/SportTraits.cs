using System.Text.Json.Serialization;

namespace Core.Runtime;

/// <summary>
/// Only Other allows variable zoom; every named sport uses fixed zoom.
/// </summary>
public static class SportTraits
{
    /// <summary>
    /// Returns true when the sport supports variable zoom (pan + tilt + zoom).
    /// </summary>
    public static bool HasVariableZoom(Sport sport) => sport switch
    {
        Sport.Other => true,
        _ => false
    };
}
