/*
 * Holds JSON-persisted output settings for four feeds: Screen 1, Screen 2, Auditorium and
 * Backstage. Each feed has an enabled flag, a broadcast name, a resolution string and a group
 * string. Every feed starts disabled, at resolution "HD" and with an empty group.
 */
using System.Text.Json.Serialization;

namespace CueDirector.Models;

/// <summary>
/// Configures which broadcast screens are exposed as NDI sender sources,
/// and their broadcast-feed names.
/// </summary>
public sealed class NdiOutputSettings
{
    [JsonPropertyName("screen1Enabled")] public bool Screen1Enabled { get; set; }
    [JsonPropertyName("screen2Enabled")] public bool Screen2Enabled { get; set; }
    [JsonPropertyName("auditoriumEnabled")] public bool AuditoriumEnabled { get; set; }
    [JsonPropertyName("backstageEnabled")] public bool BackstageEnabled { get; set; }

    /// <summary>
    /// Names, resolutions and groups are free strings. Nothing in this class checks them, so an
    /// empty or unknown value is stored exactly as given.
    /// </summary>
    [JsonPropertyName("screen1BroadcastName")] public string Screen1BroadcastName { get; set; } = "StagePlayer Screen 1";
    [JsonPropertyName("screen1Resolution")] public string Screen1Resolution { get; set; } = "HD";
    [JsonPropertyName("screen1Group")] public string Screen1Group { get; set; } = "";

    [JsonPropertyName("screen2BroadcastName")] public string Screen2BroadcastName { get; set; } = "StagePlayer Screen 2";
    [JsonPropertyName("screen2Resolution")] public string Screen2Resolution { get; set; } = "HD";
    [JsonPropertyName("screen2Group")] public string Screen2Group { get; set; } = "";

    [JsonPropertyName("auditoriumBroadcastName")] public string AuditoriumBroadcastName { get; set; } = "Auditorium";
    [JsonPropertyName("auditoriumResolution")] public string AuditoriumResolution { get; set; } = "HD";
    [JsonPropertyName("auditoriumGroup")] public string AuditoriumGroup { get; set; } = "";

    [JsonPropertyName("backstageBroadcastName")] public string BackstageBroadcastName { get; set; } = "Backstage";
    [JsonPropertyName("backstageResolution")] public string BackstageResolution { get; set; } = "HD";
    [JsonPropertyName("backstageGroup")] public string BackstageGroup { get; set; } = "";
}
