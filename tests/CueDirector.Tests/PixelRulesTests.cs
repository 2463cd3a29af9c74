using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Tests;

public sealed class PixelRulesTests
{
    private static readonly Guid Strand = Guid.NewGuid();

    [Fact]
    public void EffectiveState_LaterCueReplacesTheStrandsLook_AndStopsBeforeUpToIndex()
    {
        CompoundCue Cue(string color) => new() { PixelDelta = { [Strand] = new PixelLook { Colors = [color] } } };
        var cues = new List<CompoundCue> { Cue("#FF0000"), new(), Cue("#00FF00") };

        Assert.Equal("#FF0000", PixelStateService.ComputeEffectiveState(cues, 2)[Strand].Colors[0]);
        Assert.Equal("#00FF00", PixelStateService.ComputeEffectiveState(cues, 99)[Strand].Colors[0]);
        Assert.Empty(PixelStateService.ComputeEffectiveState(cues, 0));
    }

    [Fact]
    public void SplitColors_OnRgbw_WritesHalfAndHalf_WithWhiteOff()
    {
        var strand = new PixelStrand { PixelType = PixelType.Rgbw, PixelCount = 4 };
        var look = new PixelLook { Mode = PixelEffectMode.SplitColors, Colors = ["#FF0000", "#0000FF"] };

        Assert.Equal(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 0, 0, 255, 0, 0, 0, 255, 0 },
            PixelEffectRenderer.Render(strand, look, 0));
    }

    [Fact]
    public void UnparsableColours_RenderBlack()
    {
        var strand = new PixelStrand { PixelType = PixelType.Rgb, PixelCount = 2 };
        Assert.All(PixelEffectRenderer.Render(strand, new PixelLook { Colors = ["red", "#12"] }, 0), b => Assert.Equal(0, b));
    }
}
