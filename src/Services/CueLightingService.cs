using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// The rules of the cue lighting editor. A fixture is handed in as its channels — (type, "U:AAA" key)
/// pairs built with DmxStateService.Key / AbsAddress from its profile — and its level and colour are
/// written into the cue's DmxDelta. Channels the cue doesn't set read from the inherited state
/// (DmxStateService.ComputeEffectiveState up to the cue).
/// </summary>
public static class CueLightingService
{
    // Channels that carry a fixture's output when it has no Dimmer: its colour and white channels.
    private static bool IsColor(ChannelType t) => t is ChannelType.Red or ChannelType.Green or ChannelType.Blue
        or ChannelType.White or ChannelType.WarmWhite or ChannelType.ColdWhite or ChannelType.Amber;

    /// <summary>
    /// The cue's own value wins over the inherited one; a key in neither reads 0.
    /// </summary>
    public static byte Value(CompoundCue cue, IReadOnlyDictionary<string, byte> inherited, string key) =>
        cue.DmxDelta.TryGetValue(key, out var v) ? v : inherited.GetValueOrDefault(key);

    // Level channels: the Dimmer channels, or the colour channels of a fixture without a Dimmer.
    private static List<string> LevelKeys(IReadOnlyList<(ChannelType Type, string Key)> channels)
    {
        // One Dimmer is enough to exclude every colour channel. A fixture with neither Dimmer nor
        // colour has no level keys, so HasLevel is false.
        bool dimmer = channels.Any(c => c.Type == ChannelType.Dimmer);
        return channels.Where(c => dimmer ? c.Type == ChannelType.Dimmer : IsColor(c.Type)).Select(c => c.Key).ToList();
    }

    public static bool HasLevel(IReadOnlyList<(ChannelType Type, string Key)> channels) => LevelKeys(channels).Count > 0;

    /// <summary>
    /// Only R, G or B count; a fixture with just White or Amber has no colour.
    /// </summary>
    public static bool HasColor(IReadOnlyList<(ChannelType Type, string Key)> channels) =>
        channels.Any(c => c.Type is ChannelType.Red or ChannelType.Green or ChannelType.Blue);

    /// <summary>
    /// The brightest level channel, or 0 with none. For example, R=200 and G=50 give 200.
    /// </summary>
    public static byte Level(CompoundCue cue, IReadOnlyDictionary<string, byte> inherited,
                             IReadOnlyList<(ChannelType Type, string Key)> channels) =>
        LevelKeys(channels).Select(k => Value(cue, inherited, k)).DefaultIfEmpty().Max();

    /// <summary>Sets the Dimmer channels to <paramref name="level"/>; without a Dimmer, scales the current
    /// colour so its brightest channel is the level (all colour channels at the level when dark).</summary>
    public static void SetLevel(CompoundCue cue, IReadOnlyDictionary<string, byte> inherited,
                                IReadOnlyList<(ChannelType Type, string Key)> channels, byte level)
    {
        var keys = LevelKeys(channels);
        bool dimmer = channels.Any(c => c.Type == ChannelType.Dimmer);
        // max stays 0 for Dimmer fixtures, so each Dimmer gets the level as is. Without one,
        // R=200, G=100, B=0 at level 100 gives 100, 50, 0. The result never exceeds the level, so
        // the byte cast can't overflow.
        int max = dimmer ? 0 : keys.Select(k => (int)Value(cue, inherited, k)).DefaultIfEmpty().Max();
        foreach (var k in keys)
            cue.DmxDelta[k] = max == 0 ? level : (byte)Math.Round(Value(cue, inherited, k) * level / (double)max);
    }

    public static (byte R, byte G, byte B, byte W) Color(CompoundCue cue, IReadOnlyDictionary<string, byte> inherited,
                                                         IReadOnlyList<(ChannelType Type, string Key)> channels)
    {
        // The first channel of that type, or 0 when the fixture lacks it.
        byte Get(ChannelType t) => channels.Where(c => c.Type == t).Select(c => Value(cue, inherited, c.Key)).FirstOrDefault();
        return (Get(ChannelType.Red), Get(ChannelType.Green), Get(ChannelType.Blue), Get(ChannelType.White));
    }

    /// <summary>Writes an RGBW colour to the fixture's Red, Green, Blue and White channels (those it has).</summary>
    public static void SetColor(CompoundCue cue, IReadOnlyList<(ChannelType Type, string Key)> channels,
                                byte r, byte g, byte b, byte w)
    {
        // Every channel of each type is set. Amber, WarmWhite and ColdWhite are never touched.
        foreach (var (type, key) in channels)
        {
            switch (type)
            {
                case ChannelType.Red:   cue.DmxDelta[key] = r; break;
                case ChannelType.Green: cue.DmxDelta[key] = g; break;
                case ChannelType.Blue:  cue.DmxDelta[key] = b; break;
                case ChannelType.White: cue.DmxDelta[key] = w; break;
            }
        }
    }

    public static void SetSelected(CompoundCue cue, Guid fixtureId, bool selected)
    {
        // This may be the cue's own list, changed in place. Remove before Add keeps the id from
        // appearing twice.
        var ids = cue.LightingFixtureIds ?? new List<Guid>();
        ids.Remove(fixtureId);
        if (selected) ids.Add(fixtureId);
        // An empty selection goes back to null.
        cue.LightingFixtureIds = ids.Count > 0 ? ids : null;
    }

    /// <summary>A saved scene or group: its channel snapshot is laid over the cue's delta and its
    /// fixtures become the cue's fixtures.</summary>
    public static void ApplyPreset(CompoundCue cue, LightingPreset preset)
    {
        // Snapshot values overwrite matching keys; other keys in the delta stay.
        foreach (var (k, v) in preset.ChannelSnapshot)
            cue.DmxDelta[k] = v;
        // A preset with no fixtures keeps the current selection. The copy keeps later edits to the
        // cue out of the preset.
        if (preset.FixtureIds.Count > 0)
            cue.LightingFixtureIds = new List<Guid>(preset.FixtureIds);
    }

    /// <summary>
    /// LightsActive is not changed here; UpdateActive recomputes it.
    /// </summary>
    public static void Clear(CompoundCue cue)
    {
        cue.DmxDelta.Clear();
        cue.PixelDelta.Clear();
        cue.LightingFixtureIds = null;
        cue.LightingAction = null;
        cue.LightingFxEnabled = false;
        cue.LightingFxDurationSeconds = 0;
        cue.DimmerFadeDirection = DimmerFadeDirection.None;
        cue.DimmerFadeDurationSeconds = 0;
    }

    /// <summary>LightsActive follows whether the cue carries any lighting data.</summary>
    public static void UpdateActive(CompoundCue cue) =>
        cue.LightsActive = cue.DmxDelta.Count > 0 || cue.PixelDelta.Count > 0 || cue.LightingFixtureIds is { Count: > 0 }
                           || cue.LightingFxEnabled || cue.DimmerFadeDirection != DimmerFadeDirection.None;
}
