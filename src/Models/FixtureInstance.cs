/*
 * Holds the rig and stage-plot data types serialized to JSON: channel functions and fixture kinds
 * as enums, patched fixtures placed by universe and start address, plot graphics, saved absolute
 * lighting looks, and props with their locations. A fixture instance points at its profile by name
 * and a prop at its location by name, so matching is by string rather than by id. ShowFile's
 * legacy Fixtures and LightingStates lists hold these types for older shows.
 */
using System.Text.Json.Serialization;

namespace CueDirector.Models;

/// <summary>Channel function of a fixture profile's channel. Values 0–20 are the legacy integer order.</summary>
public enum ChannelType
{
    /// <summary>
    /// Values come from position, so Dimmer is 0 and Generic is 20; existing members must keep
    /// their place and new ones go at the end. CueLightingService treats Red, Green, Blue, White,
    /// WarmWhite, ColdWhite and Amber as level channels when a fixture has no Dimmer, but SetColor
    /// writes only Red, Green, Blue and White.
    /// </summary>
    Dimmer, Red, Green, Blue, Amber, White, Pan, Tilt, PanFine, TiltFine, Gobo, ColorWheel,
    Strobe, Focus, Zoom, Speed, Rotate, Prism, Macro, Reset, Generic,
    /// <summary>
    /// Added after Generic, so these take 21 to 24.
    /// </summary>
    WarmWhite, ColdWhite, Iris, Shutter,
}

public enum FixtureType
{
    /// <summary>
    /// Numbered by position with Generic as 0, so inserting a member renumbers every later one.
    /// </summary>
    Generic, ParCan, Fresnel, LedPar, Ellipsoidal, StripLight, Followspot,
    MovingHeadSpot, MovingHeadWash, RGBPar, Spot, StagePlayer,
}

/// <summary>A named slot range within one channel (e.g. "Open" 0–9 on a gobo wheel).</summary>
public sealed class ChannelValueRange
{
    [JsonPropertyName("name")]  public string Name  { get; set; } = string.Empty;
    [JsonPropertyName("start")] public int    Start { get; set; }
    /// <summary>
    /// Start 0 and End 255 cover the whole byte range by default. Both are ints, so nothing here
    /// keeps them within that range.
    /// </summary>
    [JsonPropertyName("end")]   public int    End   { get; set; } = 255;
}

/// <summary>One patched fixture in the rig: a profile at a universe and start address, placed on the plot.</summary>
public sealed class FixtureInstance
{
    [JsonPropertyName("id")]           public Guid    Id           { get; set; } = Guid.NewGuid();
    [JsonPropertyName("instanceName")] public string  InstanceName { get; set; } = string.Empty;
    [JsonPropertyName("profileName")]  public string  ProfileName  { get; set; } = string.Empty;
    /// <summary>
    /// Both this and StartAddress default to 1, and nothing here checks them against a universe's
    /// size.
    /// </summary>
    [JsonPropertyName("universe")]     public int     Universe     { get; set; } = 1;
    [JsonPropertyName("startAddress")] public int     StartAddress { get; set; } = 1;
    [JsonPropertyName("location")]     public string? Location     { get; set; }
    [JsonPropertyName("gelColor")]     public string? GelColor     { get; set; }
    [JsonPropertyName("canvasX")]      public double  CanvasX      { get; set; }
    [JsonPropertyName("canvasY")]      public double  CanvasY      { get; set; }
}

/// <summary>A graphic placed on the stage plot (set piece, riser, speaker…).</summary>
public sealed class PlotElement
{
    [JsonPropertyName("id")]       public Guid   Id       { get; set; } = Guid.NewGuid();
    [JsonPropertyName("typeKey")]  public string TypeKey  { get; set; } = string.Empty;
    [JsonPropertyName("x")]        public double X        { get; set; }
    [JsonPropertyName("y")]        public double Y        { get; set; }
    [JsonPropertyName("scale")]    public double Scale    { get; set; } = 1.0;
    [JsonPropertyName("rotation")] public double Rotation { get; set; }
    [JsonPropertyName("flipH")]    public bool   FlipH    { get; set; }
    [JsonPropertyName("flipV")]    public bool   FlipV    { get; set; }
    [JsonPropertyName("groupId")]  public Guid?  GroupId  { get; set; }
}

/// <summary>A saved lighting look: absolute channel values keyed "U:AAA".</summary>
public sealed class LightingState
{
    [JsonPropertyName("id")]            public Guid                     Id            { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")]          public string                   Name          { get; set; } = string.Empty;
    [JsonPropertyName("isBlackout")]    public bool                     IsBlackout    { get; set; }
    /// <summary>
    /// Holds absolute values, unlike a cue's DmxDelta, which holds only changes over the inherited
    /// state.
    /// </summary>
    [JsonPropertyName("channelValues")] public Dictionary<string, byte> ChannelValues { get; set; } = new();
}

public interface INameable
{
    string Name { get; set; }
}

public sealed class PropLocation
{
    [JsonPropertyName("name")]      public string Name      { get; set; } = string.Empty;
    [JsonPropertyName("isDefault")] public bool   IsDefault { get; set; }
}

public sealed class PropItem
{
    [JsonPropertyName("name")]         public string Name         { get; set; } = string.Empty;
    [JsonPropertyName("locationName")] public string LocationName { get; set; } = string.Empty;
    [JsonPropertyName("crewNote")]     public string CrewNote     { get; set; } = string.Empty;
}
