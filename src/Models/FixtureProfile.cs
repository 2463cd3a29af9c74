/*
 * Defines the JSON shape of a fixture profile and its channels, plus a converter that reads
 * ChannelType from either an enum name or a legacy integer code. On read, names match
 * case-insensitively, integers index a fixed table, and anything unrecognized becomes Generic. On
 * write, the name is always emitted, so a file saved again moves from integer codes to names. Only
 * the channelType property of FixtureChannelDefinition uses the converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CueDirector.Models;

/// <summary>
/// Accepts both the legacy integer enum values and the new string names
/// already present in existing project files on disk.
/// </summary>
internal sealed class ChannelTypeJsonConverter : JsonConverter<ChannelType>
{
    // Maps legacy integer values → string names
    private static readonly ChannelType[] LegacyMap =
    [
        ChannelType.Dimmer,      // 0
        ChannelType.Red,         // 1
        ChannelType.Green,       // 2
        ChannelType.Blue,        // 3
        ChannelType.Amber,       // 4
        ChannelType.White,       // 5
        ChannelType.Pan,         // 6
        ChannelType.Tilt,        // 7
        ChannelType.PanFine,     // 8
        ChannelType.TiltFine,    // 9
        ChannelType.Gobo,        // 10
        ChannelType.ColorWheel,  // 11
        ChannelType.Strobe,      // 12
        ChannelType.Focus,       // 13
        ChannelType.Zoom,        // 14
        ChannelType.Speed,       // 15
        ChannelType.Rotate,      // 16
        ChannelType.Prism,       // 17
        ChannelType.Macro,       // 18
        ChannelType.Reset,       // 19
        ChannelType.Generic,     // 20
    ];

    public override ChannelType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A string that names no ChannelType member fails TryParse and falls through to the
        // Generic return below rather than throwing.
        if (reader.TokenType == JsonTokenType.String &&
            Enum.TryParse<ChannelType>(reader.GetString(), ignoreCase: true, out var named))
            return named;

        if (reader.TokenType == JsonTokenType.Number)
        {
            // GetInt32 throws for a number that doesn't fit an int, such as 2.5, so such a value
            // fails the whole read.
            int n = reader.GetInt32();
            // Casting to uint turns negatives into huge values, so one comparison rejects both
            // ends: 4 maps to Amber, while -1 or 21 map to Generic.
            return (uint)n < (uint)LegacyMap.Length ? LegacyMap[n] : ChannelType.Generic;
        }

        // Null, boolean and other token kinds also read as Generic.
        return ChannelType.Generic;
    }

    public override void Write(Utf8JsonWriter writer, ChannelType value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

public sealed class FixtureProfile
{
    [JsonPropertyName("name")]         public string               Name         { get; set; } = string.Empty;
    [JsonPropertyName("manufacturer")] public string               Manufacturer { get; set; } = string.Empty;
    [JsonPropertyName("modeName")]     public string               ModeName     { get; set; } = string.Empty;
    /// <summary>
    /// ChannelCount is stored on its own and is not checked against Channels.Count.
    /// </summary>
    [JsonPropertyName("channelCount")] public int                  ChannelCount { get; set; }
    [JsonPropertyName("channels")]     public List<FixtureChannelDefinition> Channels { get; set; } = [];
    [JsonPropertyName("fixtureType")]  public FixtureType          FixtureType  { get; set; }
    [JsonPropertyName("isBuiltIn")]    public bool                 IsBuiltIn    { get; set; }
}

public sealed class FixtureChannelDefinition
{
    [JsonPropertyName("channelOffset")] public int         ChannelOffset { get; set; }
    [JsonPropertyName("channelName")]   public string      ChannelName   { get; set; } = string.Empty;
    [JsonPropertyName("channelType")]   [JsonConverter(typeof(ChannelTypeJsonConverter))] public ChannelType ChannelType { get; set; }
    [JsonPropertyName("rangeStart")]    public int         RangeStart    { get; set; }
    /// <summary>
    /// Without values in the JSON, a channel's range defaults to 0 through 255.
    /// </summary>
    [JsonPropertyName("rangeEnd")]      public int         RangeEnd      { get; set; } = 255;
    [JsonPropertyName("isHidden")]      public bool        IsHidden      { get; set; }
    [JsonPropertyName("valueRanges")]   public List<ChannelValueRange> ValueRanges { get; set; } = [];
}
