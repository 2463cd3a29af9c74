/*
 * Tests the pixel path. PixelStateService folds the cues' PixelDelta looks per strand up to an
 * index. PixelEffectRenderer turns a strand, a look and a time in seconds into bytes, three or
 * four per pixel depending on PixelType.
 */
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

        // Index 2 excludes the cue at index 2, so red holds; the empty middle cue changes nothing.
        // An index past the end takes all cues, and index 0 takes none.
        Assert.Equal("#FF0000", PixelStateService.ComputeEffectiveState(cues, 2)[Strand].Colors[0]);
        Assert.Equal("#00FF00", PixelStateService.ComputeEffectiveState(cues, 99)[Strand].Colors[0]);
        Assert.Empty(PixelStateService.ComputeEffectiveState(cues, 0));
    }

    [Fact]
    public void SplitColors_OnRgbw_WritesHalfAndHalf_WithWhiteOff()
    {
        var strand = new PixelStrand { PixelType = PixelType.Rgbw, PixelCount = 4 };
        var look = new PixelLook { Mode = PixelEffectMode.SplitColors, Colors = ["#FF0000", "#0000FF"] };

        // Four RGBW pixels: the first two red, the last two blue, with the white byte 0
        // throughout.
        Assert.Equal(new byte[] { 255, 0, 0, 0, 255, 0, 0, 0, 0, 0, 255, 0, 0, 0, 255, 0 },
            PixelEffectRenderer.Render(strand, look, 0));
    }

    [Fact]
    public void Scroll_MovesBandsTheWayItsNameSays()
    {
        // Red, green, blue bands 20 px wide; half a second at Speed 100 is 15 px of travel.
        var strand = new PixelStrand { PixelType = PixelType.Rgb, PixelCount = 60 };
        PixelLook Look(PixelEffectMode mode) => new() { Mode = mode, Speed = 100, ColorWidth = 20, Colors = ["#FF0000", "#00FF00", "#0000FF"] };

        // The green band that began at pixel index 20 now begins at 5 (left) or 35 (right).
        Assert.Equal(new byte[] { 0, 255, 0 }, PixelEffectRenderer.Render(strand, Look(PixelEffectMode.ScrollLeft), 0.5)[15..18]);
        // Byte offsets are the pixel index × 3: pixel 5 is bytes 15–17 and pixel 35 bytes 105–107.
        Assert.Equal(new byte[] { 0, 255, 0 }, PixelEffectRenderer.Render(strand, Look(PixelEffectMode.ScrollRight), 0.5)[105..108]);
    }

    [Fact]
    public void UnparsableColours_RenderBlack()
    {
        var strand = new PixelStrand { PixelType = PixelType.Rgb, PixelCount = 2 };
        // Neither a colour name nor a too-short hex code parses, so both pixels come out 0.
        Assert.All(PixelEffectRenderer.Render(strand, new PixelLook { Colors = ["red", "#12"] }, 0), b => Assert.Equal(0, b));
    }
}
