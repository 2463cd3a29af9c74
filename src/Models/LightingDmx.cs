/*
 * Defines two JSON-serialized lighting records, presets and colours, each carrying a Guid created
 * at construction, a name and a list of fixture ids. On load the stored id overwrites the fresh
 * Guid, so ids persist. LightingColor adds JsonIgnore display properties computed from its channel
 * bytes, which are never written out.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace CueDirector.Models
{
    public class LightingPreset : INameable
    {
        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonPropertyName("name")]
        public string Name { get; set; } = "Untitled";

        [JsonPropertyName("fixtureIds")]
        public List<Guid> FixtureIds { get; set; } = new();

        /// <summary>
        /// Maps a string key to a byte level, so each stored value is limited to 0–255.
        /// </summary>
        [JsonPropertyName("channelSnapshot")]
        public Dictionary<string, byte> ChannelSnapshot { get; set; } = new();
    }

    public class LightingColor : INameable
    {
        [JsonPropertyName("r")] public byte R { get; set; }
        [JsonPropertyName("g")] public byte G { get; set; }
        [JsonPropertyName("b")] public byte B { get; set; }
        [JsonPropertyName("w")] public byte W { get; set; }

        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("fixtureIds")]
        public List<Guid> FixtureIds { get; set; } = new();

        /// <summary>
        /// Falls back to RgbwText when Name is null, empty or whitespace.
        /// </summary>
        [JsonIgnore]
        public string Label => !string.IsNullOrWhiteSpace(Name) ? Name : RgbwText;
        /// <summary>
        /// D3 pads each channel to three digits, so R=5 shows as "R:005".
        /// </summary>
        [JsonIgnore]
        public string RgbwText => $"R:{R:D3}  G:{G:D3}  B:{B:D3}  W:{W:D3}";
        /// <summary>
        /// The swatch uses only red, green and blue; the white channel has no effect on it.
        /// </summary>
        [JsonIgnore]
        public Color ChipColor => Color.FromRgb(R, G, B);
    }
}
