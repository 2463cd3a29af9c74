/*
 * Writes the current show's DMX patch to one fixed JSON file under the user's application-data
 * folder. ExportAsync calls BuildExport, which matches each fixture instance in
 * App.Current.Settings.Fixtures to a profile by name and expands it into one entry per DMX
 * channel. It then creates the folder if needed and overwrites the file with indented JSON. The
 * three sealed classes below are the serialised shape, and their JsonPropertyName attributes fix
 * the field names.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CueDirector.Models;

namespace CueDirector.Services;

public static class DmxPatchExporter
{
    public static readonly string ExportPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CueDirector", "dmx-patch.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The caller supplies the profiles, but the fixture list and show name are read from
    /// App.Current. Building and serialising both finish before the write, so a failure there
    /// leaves the previous file untouched.
    /// </summary>
    public static async Task ExportAsync(IEnumerable<FixtureProfile> allProfiles)
    {
        var export = BuildExport(allProfiles);
        Directory.CreateDirectory(Path.GetDirectoryName(ExportPath)!);
        await File.WriteAllTextAsync(ExportPath,
            JsonSerializer.Serialize(export, JsonOptions));
    }

    private static DmxPatchExport BuildExport(IEnumerable<FixtureProfile> allProfiles)
    {
        // Profiles may share a name (grandMA2 modes): the first wins, as the patch list resolves it.
        var profileMap = allProfiles.DistinctBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

        var fixtures = App.Current.Settings.Fixtures.Select(fi =>
        {
            // An instance whose profile name matches nothing keeps profile null, so it is exported
            // with one Generic channel named "Ch 1" at its start address.
            profileMap.TryGetValue(fi.ProfileName, out var profile);
            int channelCount = profile?.ChannelCount ?? 1;

            // Offsets run from 1 to channelCount and become absolute addresses by StartAddress +
            // offset - 1; for example, start 10 with 3 channels gives 10, 11, 12. An offset with
            // no definition still gets an entry, typed Generic and named "Ch N". If a profile
            // lists the same offset twice, the first definition is used.
            var channels = Enumerable.Range(1, channelCount)
                .Select(offset =>
                {
                    var def = profile?.Channels.FirstOrDefault(c => c.ChannelOffset == offset);
                    return new DmxChannelEntry
                    {
                        DmxAddress = fi.StartAddress + offset - 1,
                        ChannelOffset = offset,
                        ChannelType = def?.ChannelType.ToString() ?? "Generic",
                        ChannelName = def?.ChannelName ?? $"Ch {offset}",
                    };
                })
                .ToList();

            // IsPlacedOnCanvas is false only when both canvas coordinates are exactly 0, so a
            // fixture at the origin reads as unplaced.
            return new DmxFixturePatch
            {
                Id = fi.Id,
                InstanceName = fi.InstanceName,
                ProfileName = fi.ProfileName,
                Universe = fi.Universe,
                StartAddress = fi.StartAddress,
                ChannelCount = channelCount,
                Channels = channels,
                StageX = fi.CanvasX,
                StageY = fi.CanvasY,
                Location = fi.Location,
                IsPlacedOnCanvas = fi.CanvasX != 0 || fi.CanvasY != 0,
            };
        }).ToList();

        // With no current show, the show name is empty rather than null.
        return new DmxPatchExport
        {
            ExportedAt = DateTimeOffset.UtcNow,
            ShowName = App.Current.CurrentShow?.Name ?? string.Empty,
            Fixtures = fixtures,
        };
    }
}

public sealed class DmxPatchExport
{
    [JsonPropertyName("exportedAt")] public DateTimeOffset ExportedAt { get; set; }
    [JsonPropertyName("showName")] public string ShowName { get; set; } = string.Empty;
    [JsonPropertyName("fixtures")] public List<DmxFixturePatch> Fixtures { get; set; } = new();
}

public sealed class DmxFixturePatch
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("instanceName")] public string InstanceName { get; set; } = string.Empty;
    [JsonPropertyName("profileName")] public string ProfileName { get; set; } = string.Empty;
    [JsonPropertyName("universe")] public int Universe { get; set; }
    [JsonPropertyName("startAddress")] public int StartAddress { get; set; }
    [JsonPropertyName("channelCount")] public int ChannelCount { get; set; }
    [JsonPropertyName("channels")] public List<DmxChannelEntry> Channels { get; set; } = new();
    [JsonPropertyName("stageX")] public double StageX { get; set; }
    [JsonPropertyName("stageY")] public double StageY { get; set; }
    [JsonPropertyName("isPlacedOnCanvas")] public bool IsPlacedOnCanvas { get; set; }
    [JsonPropertyName("location")] public string Location { get; set; } = string.Empty;
}

public sealed class DmxChannelEntry
{
    [JsonPropertyName("dmxAddress")] public int DmxAddress { get; set; }
    [JsonPropertyName("channelOffset")] public int ChannelOffset { get; set; }
    [JsonPropertyName("channelType")] public string ChannelType { get; set; } = string.Empty;
    [JsonPropertyName("channelName")] public string ChannelName { get; set; } = string.Empty;
}
