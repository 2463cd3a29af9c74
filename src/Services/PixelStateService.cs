using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// Computes the effective pixel state at any cue index by walking the cue list and
/// applying each compound cue's <c>PixelDelta</c> dictionary on top of an empty base. Later cues
/// override earlier ones per-strand. A pixel look is a complete colours-and-pattern recipe, so
/// per-strand replacement is the rule. Missing entries keep the strand on its previous look (or
/// off, if no earlier cue touched it); there is no explicit back-to-black operation.
/// </summary>
public static class PixelStateService
{
    /// <param name="upToIndex">Compute state for cues [0..upToIndex) — the cue at
    /// <paramref name="upToIndex"/> itself is not applied. Pass <c>cues.Count</c> (or higher) to
    /// get the state at the end of the list.</param>
    public static Dictionary<Guid, PixelLook> ComputeEffectiveState(IList<CompoundCue> cues, int upToIndex)
    {
        var state = new Dictionary<Guid, PixelLook>();
        // Bounding by cues.Count lets callers pass any large index; zero or a negative index
        // yields an empty state.
        for (int i = 0; i < upToIndex && i < cues.Count; i++)
        {
            var delta = cues[i].PixelDelta;
            // A cue without pixel changes leaves every strand on its previous look.
            if (delta == null || delta.Count == 0) continue;
            foreach (var (strandId, look) in delta)
                state[strandId] = look;
        }
        return state;
    }
}
