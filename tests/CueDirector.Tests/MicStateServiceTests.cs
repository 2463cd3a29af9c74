/*
 * Tests MicStateService.ComputeEffectiveState, which folds the MicDelta of the cues before
 * upToIndex into one on/off value per mic id.
 */
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Tests;

public class MicStateServiceTests
{
    private static CompoundCue Cue(bool fx, params (string Id, bool On)[] mics)
    {
        var cue = new CompoundCue { FxActive = fx };
        foreach (var (id, on) in mics) cue.MicDelta[id] = on;
        return cue;
    }

    [Fact]
    public void LaterCueWinsPerChannelAndKeysIgnoreCase()
    {
        var cues = new List<CompoundCue> { Cue(true, ("ch01", true), ("ch02", true)), Cue(true, ("CH01", false)) };

        // Ids compare ignoring case, so CH01 off in the later cue replaces ch01 on, leaving two
        // keys.
        var state = MicStateService.ComputeEffectiveState(cues, cues.Count);

        Assert.Equal(2, state.Count);
        Assert.False(state["Ch01"]);
        Assert.True(state["ch02"]);
    }

    [Fact]
    public void SkipsCuesWithoutFxAndTheCueAtUpToIndex()
    {
        var cues = new List<CompoundCue> { Cue(true, ("ch01", true)), Cue(false, ("ch01", false)), Cue(true, ("ch02", true)) };

        // Only cues 0 and 1 count, and cue 1 lacks FxActive, so ch01 stays on and ch02 from cue 2
        // is absent.
        var state = MicStateService.ComputeEffectiveState(cues, 2);

        Assert.True(state["ch01"]);
        Assert.False(state.ContainsKey("ch02"));
    }
}
