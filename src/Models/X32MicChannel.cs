using System.Text.Json.Serialization;

namespace CueDirector.Models;

/// <summary>One X32 input strip used as a show mic ("ch/01"–"ch/32", "auxin/01"–"auxin/08").</summary>
public class X32MicChannel
{
    /// <summary>
    /// Ids use two-digit numbers, e.g. "ch/07" and "auxin/03".
    /// </summary>
    [JsonPropertyName("channelId")] public string ChannelId { get; set; } = "";
    [JsonPropertyName("label")]     public string Label     { get; set; } = "";
    [JsonPropertyName("name")]      public string Name      { get; set; } = "";
    /// <summary>
    /// CreateDefaultList makes all 40 strips (32 channels, 8 aux inputs) inactive. Aux labels are
    /// unpadded ("Aux 3") while their ids are padded.
    /// </summary>
    [JsonPropertyName("active")]    public bool   Active    { get; set; }
    [JsonPropertyName("ensemble")]  public bool   Ensemble  { get; set; }
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    [JsonPropertyName("iconIndex")] public int    IconIndex { get; set; } = 1;
    /// <summary>Strip that takes over when this mic fails (a spare pack), or null.</summary>
    [JsonPropertyName("backupChannelId")] public string? BackupChannelId { get; set; }

    /// <summary>Every input strip of the console, all inactive.</summary>
    public static List<X32MicChannel> CreateDefaultList() =>
        Enumerable.Range(1, 32).Select(i => new X32MicChannel { ChannelId = $"ch/{i:D2}", Label = $"Ch {i:D2}" })
            .Concat(Enumerable.Range(1, 8).Select(i => new X32MicChannel { ChannelId = $"auxin/{i:D2}", Label = $"Aux {i}" }))
            .ToList();
}
