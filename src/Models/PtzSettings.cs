/*
 * Holds the JSON-persisted PTZ camera setup. PtzNdiSettings carries the shared NDI options and a
 * list of cameras, and each PtzCameraConfig has connection, image and home settings plus its own
 * numbered PtzPreset slots.
 */
using System.Text.Json.Serialization;

namespace CueDirector.Models;

public class PtzCameraConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("ndiSourceName")] public string NdiSourceName { get; set; } = string.Empty;
    [JsonPropertyName("manualIpAddress")] public string ManualIpAddress { get; set; } = string.Empty;
    [JsonPropertyName("viscaIpAddress")] public string ViscaIpAddress { get; set; } = string.Empty;
    /// <summary>
    /// These defaults apply to new cameras and to any property missing from the JSON, because the
    /// serializer keeps initializer values for absent keys.
    /// </summary>
    [JsonPropertyName("viscaPort")] public int ViscaPort { get; set; } = 5678;
    [JsonPropertyName("connectionTimeoutMs")] public int ConnectionTimeoutMs { get; set; } = 5000;
    [JsonPropertyName("autoFocus")] public bool AutoFocus { get; set; } = true;
    [JsonPropertyName("whiteBalance")] public string WhiteBalance { get; set; } = "Auto";
    [JsonPropertyName("autoExposure")] public bool AutoExposure { get; set; } = true;
    [JsonPropertyName("moveSpeed")] public double MoveSpeed { get; set; } = 0.5;
    [JsonPropertyName("presets")] public List<PtzPreset> Presets { get; set; } = new();
    [JsonPropertyName("homePreset")] public int HomePreset { get; set; } = -1;
    [JsonPropertyName("homeZoom")] public double HomeZoom { get; set; } = -1.0;
    [JsonPropertyName("homeViscaPosition")] public string HomeViscaPosition { get; set; } = string.Empty;
    [JsonPropertyName("nextAutoPreset")] public int NextAutoPreset { get; set; } = 10;
}

public class PtzNdiSettings
{
    [JsonPropertyName("showLocalSources")] public bool ShowLocalSources { get; set; }
    /// <summary>
    /// Unlike the camera class, these strings and the Cameras list have no initializers. They are
    /// null on a new instance and stay null when their keys are absent from the JSON.
    /// </summary>
    [JsonPropertyName("extraIpAddresses")] public string ExtraIpAddresses { get; set; }
    [JsonPropertyName("groupFilter")] public string GroupFilter { get; set; }
    [JsonPropertyName("externalRelaySourceName")] public string ExternalRelaySourceName { get; set; }
    /// <summary>
    /// OutputCameraIndex is a plain int and is not checked against the bounds of Cameras here.
    /// </summary>
    [JsonPropertyName("outputCameraIndex")] public int OutputCameraIndex { get; set; }
    [JsonPropertyName("tiltReversed")] public bool TiltReversed { get; set; }
    [JsonPropertyName("networkAdapterIp")] public string NetworkAdapterIp { get; set; } = "";
    [JsonPropertyName("cameras")] public List<PtzCameraConfig> Cameras { get; set; }
}

public class PtzPreset
{
    [JsonPropertyName("number")] public int Number { get; set; }
    [JsonPropertyName("isSet")] public bool IsSet { get; set; }
    /// <summary>
    /// A new preset has IsSet false and Speed 0.5, the same as a camera's default MoveSpeed.
    /// </summary>
    [JsonPropertyName("speed")] public double Speed { get; set; } = 0.5;
}
