/*
 * Defines the JSON shape of one cue and the small types it owns, which ShowFile keeps in its Cues
 * list and ShowFileSerializer reads and writes. Every property names its JSON key explicitly, so
 * the serializer's camel-case policy never picks a key, and renaming a C# property leaves saved
 * shows readable. The serializer has no string enum converter, so every enum here is written as
 * its number. Keys missing from a file keep the initializer values shown, which is how older shows
 * pick up defaults such as volume 100 and intensity 255. CueLightingService edits the lighting
 * part and derives LightsActive from it.
 */
using System.Text.Json.Serialization;

namespace CueDirector.Models;

/// <summary>
/// Saved as 0, 1 or 2, so reordering or renumbering these members changes what every saved cue's
/// status reads back as.
/// </summary>
public enum CueStatus { Pending = 0, Active = 1, Done = 2 }

/// <summary>Fade direction of a dimmer fade (cue lights, pixel looks).</summary>
public enum DimmerFadeDirection { None = 0, Off = None, FadeUp = 1, FadeDown = 2 }

/// <summary>
/// One cue on the script: a flag on a page that fires lights, pixel looks, audio, video,
/// timeline markers, mics and PTZ moves together.
/// </summary>
public sealed class CompoundCue
{
    /// <summary>
    /// A new cue gets a fresh Guid, and a loaded cue takes its id from the file. A file without an
    /// id gets a new random one on every load.
    /// </summary>
    [JsonPropertyName("id")]            public Guid      Id            { get; set; } = Guid.NewGuid();
    [JsonPropertyName("number")]        public string    Number        { get; set; } = string.Empty;
    [JsonPropertyName("label")]         public string    Label         { get; set; } = string.Empty;
    [JsonPropertyName("status")]        public CueStatus Status        { get; set; }
    [JsonPropertyName("scriptPage")]    public int       ScriptPage    { get; set; }
    [JsonPropertyName("scriptXOffset")] public double    ScriptXOffset { get; set; }
    [JsonPropertyName("scriptYOffset")] public double    ScriptYOffset { get; set; }

    // ── Lights ──────────────────────────────────────────────────────────
    [JsonPropertyName("lightsActive")]              public bool                   LightsActive              { get; set; }
    [JsonPropertyName("lightingAction")]            public LightingAssignment?    LightingAction            { get; set; }
    /// <summary>
    /// CueLightingService.SetSelected sets this to null rather than leaving an empty list, and
    /// UpdateActive treats null and empty alike, so both mean no fixtures are chosen.
    /// </summary>
    [JsonPropertyName("lightingFixtureIds")]        public List<Guid>?            LightingFixtureIds        { get; set; }
    /// <summary>
    /// Holds only the channels this cue changes, keyed as DmxStateService.Key builds them. A
    /// channel absent here reads its inherited value in CueLightingService.Value, so removing a key
    /// reverts that channel rather than zeroing it.
    /// </summary>
    [JsonPropertyName("dmxDelta")]                  public Dictionary<string, byte> DmxDelta                { get; set; } = new();
    /// <summary>
    /// Keyed by Guid, which System.Text.Json writes as the property names of a JSON object.
    /// CueLightingService.Clear empties it, and a non-empty map alone is enough for UpdateActive to
    /// set LightsActive.
    /// </summary>
    [JsonPropertyName("pixelDelta")]                public Dictionary<Guid, PixelLook> PixelDelta           { get; set; } = new();
    [JsonPropertyName("lightingFxEnabled")]         public bool                   LightingFxEnabled         { get; set; }
    [JsonPropertyName("lightingFxType")]            public LightingFxType         LightingFxType            { get; set; }
    [JsonPropertyName("lightingFxDurationSeconds")] public double                 LightingFxDurationSeconds { get; set; }
    /// <summary>
    /// None is the value UpdateActive tests against. Off is the same member under another name, and
    /// both are written as 0.
    /// </summary>
    [JsonPropertyName("dimmerFadeDirection")]       public DimmerFadeDirection    DimmerFadeDirection       { get; set; }
    [JsonPropertyName("dimmerFadeDurationSeconds")] public double                 DimmerFadeDurationSeconds { get; set; }

    // ── Audio ───────────────────────────────────────────────────────────
    [JsonPropertyName("audioActive")]          public bool          AudioActive         { get; set; }
    [JsonPropertyName("audioAction")]          public AudioAction?  AudioAction         { get; set; }
    [JsonPropertyName("audioFileName")]        public string?       AudioFileName       { get; set; }
    [JsonPropertyName("audioLoop")]            public bool          AudioLoop           { get; set; }
    [JsonPropertyName("audioOverlay")]         public bool          AudioOverlay        { get; set; }
    /// <summary>
    /// Defaults to 100, so a file without this key loads with 100 rather than 0.
    /// </summary>
    [JsonPropertyName("audioVolume")]          public int           AudioVolume         { get; set; } = 100;
    [JsonPropertyName("audioAdvanceEnabled")]  public bool          AudioAdvanceEnabled { get; set; }
    [JsonPropertyName("audioAdvanceSeconds")]  public double        AudioAdvanceSeconds { get; set; }
    [JsonPropertyName("audioFadeOutEnabled")]  public bool          AudioFadeOutEnabled { get; set; }

    // ── Video ───────────────────────────────────────────────────────────
    [JsonPropertyName("videoActive")]             public bool    VideoActive             { get; set; }
    [JsonPropertyName("videoFileName")]           public string? VideoFileName           { get; set; }
    [JsonPropertyName("videoScreen2FileName")]    public string? VideoScreen2FileName    { get; set; }
    [JsonPropertyName("videoBlackout")]           public bool    VideoBlackout           { get; set; }
    [JsonPropertyName("videoScreen1Blackout")]    public bool    VideoScreen1Blackout    { get; set; }
    [JsonPropertyName("videoScreen2Blackout")]    public bool    VideoScreen2Blackout    { get; set; }
    [JsonPropertyName("videoLoop1")]              public byte    VideoLoop1              { get; set; }
    [JsonPropertyName("videoLoop2")]              public byte    VideoLoop2              { get; set; }
    /// <summary>
    /// 255 is the byte maximum, the value each screen gets when its key is absent.
    /// </summary>
    [JsonPropertyName("videoIntensity1")]         public byte    VideoIntensity1         { get; set; } = 255;
    [JsonPropertyName("videoIntensity2")]         public byte    VideoIntensity2         { get; set; } = 255;
    /// <summary>
    /// Defaults to true on both screens, so a missing key loads as true rather than the bool
    /// default.
    /// </summary>
    [JsonPropertyName("videoDimmer1FadeUp")]      public bool    VideoDimmer1FadeUp      { get; set; } = true;
    [JsonPropertyName("videoDimmer1FadeSeconds")] public double  VideoDimmer1FadeSeconds { get; set; }
    [JsonPropertyName("videoDimmer2FadeUp")]      public bool    VideoDimmer2FadeUp      { get; set; } = true;
    [JsonPropertyName("videoDimmer2FadeSeconds")] public double  VideoDimmer2FadeSeconds { get; set; }

    // ── Timeline ────────────────────────────────────────────────────────
    [JsonPropertyName("timelineActive")]        public bool                 TimelineActive        { get; set; }
    [JsonPropertyName("timelineAudioFilePath")] public string?              TimelineAudioFilePath { get; set; }
    /// <summary>
    /// A file that omits the key keeps this empty list, so callers see no markers rather than null.
    /// </summary>
    [JsonPropertyName("timelineMarkers")]       public List<TimelineMarker> TimelineMarkers       { get; set; } = new();

    // ── Mics (X32) ──────────────────────────────────────────────────────
    [JsonPropertyName("fxActive")] public bool                     FxActive { get; set; }
    /// <summary>
    /// Populate makes the deserializer fill this existing case-insensitive dictionary instead of
    /// replacing it with a new one. That way lookups such as "CH/01" and "ch/01" still reach the
    /// same entry after a load.
    /// </summary>
    [JsonPropertyName("micDelta"), JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)] public Dictionary<string, bool> MicDelta { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // ── PTZ ─────────────────────────────────────────────────────────────
    [JsonPropertyName("ptzActive")]  public bool                  PtzActive  { get; set; }
    [JsonPropertyName("ptzChanges")] public List<PtzCameraChange> PtzChanges { get; set; } = new();

    // ── Stage Player ────────────────────────────────────────────────────
    [JsonPropertyName("stagePlayerAction")] public StagePlayerAction? StagePlayerAction { get; set; }
}

/// <summary>Legacy per-cue audio assignment: a full path to the file to play.</summary>
public sealed class AudioAction
{
    [JsonPropertyName("audioFilePath")] public string? AudioFilePath { get; set; }
}

/// <summary>Legacy per-cue Stage Player command.</summary>
public sealed class StagePlayerAction
{
    [JsonPropertyName("actionType")] public StagePlayerActionType ActionType { get; set; }
}

/// <summary>A point in a cue's timeline audio that switches video and adds DMX.</summary>
public sealed class TimelineMarker
{
    /// <summary>
    /// Kept as a plain double. Nothing here sorts the markers or checks this value against the
    /// audio's length.
    /// </summary>
    [JsonPropertyName("timeSeconds")]          public double                   TimeSeconds          { get; set; }
    [JsonPropertyName("note")]                 public string                   Note                 { get; set; } = string.Empty;
    [JsonPropertyName("videoFileName")]        public string?                  VideoFileName        { get; set; }
    [JsonPropertyName("videoScreen2FileName")] public string?                  VideoScreen2FileName { get; set; }
    /// <summary>
    /// The marker's own channel map, separate from the cue's DmxDelta. A file without the key loads
    /// an empty map.
    /// </summary>
    [JsonPropertyName("dmxDelta")]             public Dictionary<string, byte> DmxDelta             { get; set; } = new();
}

/// <summary>One saved PTZ property change of a cue (a preset recall, zoom, exposure…).</summary>
public sealed class PtzCameraChange
{
    [JsonPropertyName("cameraIndex")] public int    CameraIndex { get; set; }
    [JsonPropertyName("field")]       public string Field       { get; set; } = string.Empty;
    /// <summary>
    /// Always stored as text, whatever the Field is. Converting it to a number or a preset is left
    /// to whatever applies the change.
    /// </summary>
    [JsonPropertyName("value")]       public string Value       { get; set; } = string.Empty;
}

/// <summary>A complete colours-and-pattern recipe for one pixel strand.</summary>
public sealed class PixelLook
{
    [JsonPropertyName("mode")]                public PixelEffectMode     Mode                { get; set; }
    /// <summary>
    /// Colour entries are kept as plain strings and their format isn't checked here. A look loads
    /// with none when the key is absent.
    /// </summary>
    [JsonPropertyName("colors")]              public List<string>        Colors              { get; set; } = new();
    /// <summary>
    /// This default of 1 and Speed's default of 50 apply only when a file omits the keys. Nothing
    /// here bounds either value.
    /// </summary>
    [JsonPropertyName("colorWidth")]          public int                 ColorWidth          { get; set; } = 1;
    [JsonPropertyName("speed")]               public int                 Speed               { get; set; } = 50;
    [JsonPropertyName("sparkleCount")]        public int                 SparkleCount        { get; set; }
    /// <summary>
    /// Shares DimmerFadeDirection with the cue-level fade, so a stored 0 loads as None, which Off
    /// also names.
    /// </summary>
    [JsonPropertyName("fadeDirection")]       public DimmerFadeDirection FadeDirection       { get; set; }
    [JsonPropertyName("fadeDurationSeconds")] public double              FadeDurationSeconds { get; set; }
}
