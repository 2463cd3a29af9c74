/*
 * Stateless helpers that work out what a cue list has built up by a given position: DMX levels
 * from the cue deltas applied in order, and video settings inherited from the latest cue that
 * names a file.
 */
using CueDirector.Models;

namespace CueDirector.Services;

public static class DmxStateService
{
    /// <summary>
    /// The address is zero-padded to three digits, so (1, 7) gives "1:007".
    /// </summary>
    public static string Key(int universe, int address) => $"{universe}:{address:D3}";

    public static int AbsAddress(FixtureInstance fi, FixtureChannelDefinition ch)
        => fi.StartAddress + ch.ChannelOffset - 1;

    /// <summary>
    /// Cues before upToIndex are applied in order, and a later cue overwrites an earlier value for
    /// the same key. An index past the end stops at the last cue, and 0 or less gives an empty
    /// state.
    /// </summary>
    public static Dictionary<string, byte> ComputeEffectiveState(
        IList<CompoundCue> cues, int upToIndex)
    {
        var state = new Dictionary<string, byte>(StringComparer.Ordinal);
        for (int i = 0; i < upToIndex && i < cues.Count; i++)
        {
            var delta = cues[i].DmxDelta;
            if (delta is { Count: > 0 })
                foreach (var (k, v) in delta)
                    state[k] = v;
        }

        return state;
    }

    public static (string? Screen1File, string? Screen2File, byte Loop1, byte Loop2, byte Intensity1, byte Intensity2) ComputeInheritedVideo(
        IList<CompoundCue> cues, int upToIndex)
    {
        // The search runs backward from the cue just before upToIndex. The nearest cue with a
        // non-blank file supplies all six values, including its screen-2 file even when that is
        // empty. If no cue has a file, the defaults are null files, loops 0 and intensities 255.
        for (int i = upToIndex - 1; i >= 0; i--)
        {
            var cue = cues[i];
            if (!string.IsNullOrWhiteSpace(cue.VideoFileName))
                return (cue.VideoFileName, cue.VideoScreen2FileName,
                        cue.VideoLoop1, cue.VideoLoop2,
                        cue.VideoIntensity1, cue.VideoIntensity2);
        }

        return (null, null, 0, 0, 255, 255);
    }

    /// <summary>
    /// A custom profile is consulted only when the built-in lookup returns null.
    /// </summary>
    public static FixtureProfile? ResolveProfile(FixtureInstance fi)
    {
        return BuiltInFixtures.FindByName(fi.ProfileName)
            ?? App.Current.CustomFixtures
                   .FirstOrDefault(p => string.Equals(p.Name, fi.ProfileName,
                       StringComparison.OrdinalIgnoreCase));
    }
}
