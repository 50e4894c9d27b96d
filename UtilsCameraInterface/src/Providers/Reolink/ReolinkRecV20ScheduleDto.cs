using System.Text.Json.Serialization;

namespace Utils.CameraInterface.Providers.Reolink;

public class ReolinkRecV20ScheduleDto
{
	[JsonPropertyName("channel")] public int Channel { get; set; }

	/// <summary>
	/// Gets or sets the weekly recording schedule table.
	/// </summary>
	[JsonPropertyName("table")] public ReolinkRecV20ScheduleTableDto? Table { get; set; }
}

public static class ReolinkScheduleConstants
{
    /// <summary>
    /// Every schedule string must be exactly this long: one character per hour of the week.
    /// </summary>
    public const int HoursInScheduleTable = 168; // 7 days * 24 hours
    public static readonly string AllOnesTable = new string('1', HoursInScheduleTable);
    public static readonly string AllZerosTable = new string('0', HoursInScheduleTable);
}

/// <summary>
/// Represents the weekly recording schedule table.
/// Each property is a string of '0's and '1's of length 168,
/// representing the 24 hours for each of the 7 days of the week.
/// '1' means enabled, '0' means disabled for that hour.
/// </summary>
public class ReolinkRecV20ScheduleTableDto
{
    /// <summary> AI People detection schedule. </summary>
    [JsonPropertyName("AI_PEOPLE")]
	public string? AIPeople { get; set; }

    /// <summary> AI Vehicle detection schedule. </summary>
    [JsonPropertyName("AI_VEHICLE")]
	public string? AIVehicle { get; set; }

    /// <summary> Motion Detection schedule. </summary>
    [JsonPropertyName("MD")]
	public string? MD { get; set; }

    /// <summary> Timing recording schedule. </summary>
    [JsonPropertyName("TIMING")]
	public string? Timing { get; set; }
}
