using System.Text.Json.Serialization;
using Core.Json;
using static Core.Math.Constants;

namespace Core.Runtime;

/// <summary>
/// Only Unspecified and Other allow variable zoom; every named sport uses fixed zoom.
/// </summary>
public static class SportTraits
{
    /// <summary>
    /// Returns true when the sport supports variable zoom (pan + tilt + zoom).
    /// </summary>
    public static bool HasVariableZoom(Sport sport) => sport switch
    {
        Sport.Unspecified or Sport.Other => true,
        _ => false
    };
}
