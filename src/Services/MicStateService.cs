using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// Computes the effective X32 mic state at any cue index by walking the cue list and
/// applying each compound cue's <c>MicDelta</c> (channel id → on) on top of an empty base.
/// Later cues override earlier ones per channel. Cues whose mic part is switched off
/// (<c>FxActive == false</c>) are skipped: clearing the part leaves its delta in place.
/// </summary>
public static class MicStateService
{
    /// <param name="upToIndex">Compute state for cues [0..upToIndex) — the cue at
    /// <paramref name="upToIndex"/> itself is not applied.</param>
    public static Dictionary<string, bool> ComputeEffectiveState(IList<CompoundCue> cues, int upToIndex)
    {
        // Channel ids that differ only in case share one entry.
        var state = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < upToIndex && i < cues.Count; i++)
        {
            var cue = cues[i];
            // A cue with no mic delta is skipped just like an inactive one.
            if (!cue.FxActive || cue.MicDelta == null) continue;
            foreach (var (channelId, on) in cue.MicDelta)
                state[channelId] = on;
        }
        return state;
    }
}
