/*
 * Tests CueLightingService, which edits a cue's lighting. It sets level and colour against a
 * fixture given as (channel type, DMX key) pairs, lays presets over a cue, and keeps LightsActive
 * in step with the cue's lighting data. Reads take an inherited state, the channel values in force
 * before the cue, and read the cue's own DmxDelta over it.
 */
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Tests;

public class LightingEditorTests
{
    // A dimmer + RGB fixture at U1·001 and an RGBW par without dimmer at U1·010.
    private static readonly List<(ChannelType Type, string Key)> DimmerRgb =
        [(ChannelType.Dimmer, "1:001"), (ChannelType.Red, "1:002"), (ChannelType.Green, "1:003"), (ChannelType.Blue, "1:004")];
    private static readonly List<(ChannelType Type, string Key)> Rgbw =
        [(ChannelType.Red, "1:010"), (ChannelType.Green, "1:011"), (ChannelType.Blue, "1:012"), (ChannelType.White, "1:013")];

    [Fact]
    public void Level_writes_the_dimmer_or_scales_the_inherited_colour_of_a_fixture_without_one()
    {
        var cue = new CompoundCue();
        var inherited = new Dictionary<string, byte> { ["1:010"] = 200, ["1:011"] = 100, ["1:002"] = 50 };

        // A fixture with a dimmer gets only its dimmer key written; inherited 1:002 stays out of
        // the delta.
        CueLightingService.SetLevel(cue, inherited, DimmerRgb, 128);
        // With no dimmer, the inherited colour is scaled so its brightest channel reaches the
        // level: 200 and 100 become 100 and 50. Blue and white, not inherited, are written as 0.
        CueLightingService.SetLevel(cue, inherited, Rgbw, 100);

        Assert.Equal(new Dictionary<string, byte>
        {
            ["1:001"] = 128,
            ["1:010"] = 100, ["1:011"] = 50, ["1:012"] = 0, ["1:013"] = 0,
        }, cue.DmxDelta);
        // Level for a dimmerless fixture reads back its brightest colour channel, 100.
        Assert.Equal(100, CueLightingService.Level(cue, inherited, Rgbw));

        // A dark fixture without dimmer comes up with every colour channel at the level.
        var dark = new CompoundCue();
        CueLightingService.SetLevel(dark, new Dictionary<string, byte>(), Rgbw, 60);
        Assert.All(Rgbw, c => Assert.Equal(60, dark.DmxDelta[c.Key]));
    }

    [Fact]
    public void Colour_writes_the_channels_the_fixture_has_and_reads_back_over_the_inherited_state()
    {
        var cue = new CompoundCue();
        // White 99 is dropped because DimmerRgb has no white channel, and the dimmer key is not
        // written.
        CueLightingService.SetColor(cue, DimmerRgb, 255, 10, 20, 99);

        Assert.Equal(new Dictionary<string, byte> { ["1:002"] = 255, ["1:003"] = 10, ["1:004"] = 20 }, cue.DmxDelta);
        var inherited = new Dictionary<string, byte> { ["1:002"] = 1, ["1:013"] = 7 };
        // Each channel is read from the delta first, then from the inherited state, else 0; for
        // Rgbw the delta holds nothing, so only inherited white 7 shows.
        Assert.Equal(((byte)255, (byte)10, (byte)20, (byte)0), CueLightingService.Color(cue, inherited, DimmerRgb));
        Assert.Equal(((byte)0, (byte)0, (byte)0, (byte)7), CueLightingService.Color(cue, inherited, Rgbw));
    }

    [Fact]
    public void Preset_lays_its_snapshot_over_the_delta_and_selects_its_fixtures_when_it_has_any()
    {
        var kept = Guid.NewGuid();
        var cue = new CompoundCue { DmxDelta = { ["1:001"] = 10, ["1:002"] = 20 }, LightingFixtureIds = [kept] };

        // A preset with no fixture ids leaves the selection alone; its snapshot overwrites 1:002
        // and keeps 1:001.
        CueLightingService.ApplyPreset(cue, new LightingPreset { ChannelSnapshot = { ["1:002"] = 255 } });
        Assert.Equal([kept], cue.LightingFixtureIds);

        var group = new LightingPreset { FixtureIds = [Guid.NewGuid(), Guid.NewGuid()] };
        // A preset with fixture ids replaces the selection.
        CueLightingService.ApplyPreset(cue, group);
        Assert.Equal(group.FixtureIds, cue.LightingFixtureIds);
        Assert.Equal(new Dictionary<string, byte> { ["1:001"] = 10, ["1:002"] = 255 }, cue.DmxDelta);
    }

    [Fact]
    public void LightsActive_follows_the_lighting_data_and_clear_removes_it_all()
    {
        var id = Guid.NewGuid();
        var cue = new CompoundCue();
        CueLightingService.SetSelected(cue, id, true);
        CueLightingService.UpdateActive(cue);
        Assert.True(cue.LightsActive);

        CueLightingService.SetSelected(cue, id, false);
        CueLightingService.UpdateActive(cue);
        // Deselecting the last fixture leaves null, not an empty list.
        Assert.Null(cue.LightingFixtureIds);
        Assert.False(cue.LightsActive);

        cue.PixelDelta[id] = new PixelLook();
        cue.DimmerFadeDirection = DimmerFadeDirection.FadeUp;
        cue.LightingFxEnabled = true;
        CueLightingService.SetColor(cue, Rgbw, 1, 2, 3, 4);
        // Clear resets the DMX and pixel deltas, the fade direction and the effects flag.
        CueLightingService.Clear(cue);
        CueLightingService.UpdateActive(cue);
        Assert.False(cue.LightsActive);
        Assert.Empty(cue.DmxDelta);
        Assert.Empty(cue.PixelDelta);
        Assert.Equal(DimmerFadeDirection.None, cue.DimmerFadeDirection);
        Assert.False(cue.LightingFxEnabled);
    }
}
