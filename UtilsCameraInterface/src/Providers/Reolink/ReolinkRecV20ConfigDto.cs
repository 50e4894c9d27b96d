using System.Text.Json.Serialization;

namespace Utils.CameraInterface.Providers.Reolink;

/// <summary>
/// Represents the overall recording configuration (channel 0) including the weekly schedule.
/// </summary>
public class ReolinkRecV20ConfigDto
{
    /// <summary> Overall recording enable status (0: disable, 1: enable). </summary>
    [JsonPropertyName("enable")]
	public int Enable { get; set; }

    /// <summary> The channel number for this configuration. </summary>
    [JsonPropertyName("channel")]
	public int Channel { get; set; }

    /// <summary> Recording rewrite policy when storage is full (0: stop, 1: overwrite). </summary>
    [JsonPropertyName("overwrite")]
	public int Overwrite { get; set; }

    /// <summary> Packaging time similar `10s,30s,60s,120s,300s,600s,900s,1800s,3600s`. </summary>
    [JsonPropertyName("packTime")]
	public string? PackTime { get; set; }

    /// <summary>  Post-record-time in seconds (`0s,15s,30s,60s,120s,300s`). </summary>
    [JsonPropertyName("postRec")]
	public string? PostRec { get; set; }

    /// <summary> Pre-record-time in seconds (0: 0s, 1: 15s, 2: 30s, 3: 60s). </summary>
    [JsonPropertyName("preRec")]
	public int PreRec { get; set; }

    /// <summary> Days to save video (0 = unlimited, 1-31 days). </summary>
    [JsonPropertyName("saveDay")]
	public int SaveDay { get; set; }

    /// <summary> The weekly recording schedule. </summary>
    [JsonPropertyName("schedule")]
	public ReolinkRecV20ScheduleDto? Schedule { get; set; }
}
