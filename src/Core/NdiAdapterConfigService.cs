using System.Text.Json;
using System.Text.Json.Nodes;

namespace CueDirector.Core;

/// <summary>
/// Writes the NDI runtime's own network adapter setting (ndi.adapters.allowed in
/// ndi-config.v1.json). It is machine-wide: every NDI application reads it at start.
/// The file lives in NDI_CONFIG_DIR when set, else in ProgramData\NDI; every other key is kept.
/// </summary>
public static class NdiAdapterConfigService
{
    /// <summary>
    /// NDI_CONFIG_DIR counts only when it is non-empty; an empty variable falls back to the
    /// ProgramData folder.
    /// </summary>
    public static string ConfigPath => Path.Combine(
        Environment.GetEnvironmentVariable("NDI_CONFIG_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NDI"),
        "ndi-config.v1.json");

    /// <summary>Restricts NDI to the adapter with this IPv4 address; empty removes the restriction.</summary>
    public static void SetAllowedAdapter(string ipAddress)
    {
        var path = ConfigPath;
        // A root that is not a JSON object is replaced by an empty object and its content is
        // dropped. Text that is not valid JSON throws before anything is written.
        var root = (File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null) ?? new JsonObject();
        var ndi = root["ndi"] as JsonObject ?? new JsonObject();
        root["ndi"] = ndi;
        var adapters = ndi["adapters"] as JsonObject ?? new JsonObject();

        if (string.IsNullOrWhiteSpace(ipAddress))
            adapters.Remove("allowed");
        else
            adapters["allowed"] = new JsonArray(ipAddress.Trim());

        // An "adapters" object left empty is removed, so clearing the restriction leaves no empty
        // key behind.
        if (adapters.Count > 0) ndi["adapters"] = adapters;
        else ndi.Remove("adapters");

        // The NDI folder may not exist yet on a machine where no NDI setting was ever saved.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
