/*
 * Links a DCA number and label to a list of channel ID strings, stored under camelCase JSON names.
 */
using System.Text.Json.Serialization;

namespace CueDirector.Models;

public class X32DcaAssignment
{
    [JsonPropertyName("dcaNumber")]  public int          DcaNumber  { get; set; }
    [JsonPropertyName("dcaLabel")]   public string       DcaLabel   { get; set; } = "";
    [JsonPropertyName("channelIds")] public List<string> ChannelIds { get; set; } = new();
}
