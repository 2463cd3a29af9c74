/*
 * Checks that the demo content shipped with the app hangs together. The demo show must load as a
 * training show whose script resolves to an existing PDF, and every DMX key and fixture id its
 * cues use must belong to the patched demo rig. A second test loads the rig JSON files and
 * requires each scene, group and colour to name at least one patched fixture, and each plot
 * element to carry a type key.
 */
using System.Text.Json;
using CueDirector.Models;

namespace CueDirector.Tests;

public class DemoContentTests
{
    // src/DemoContent is copied beside the test binaries, as it is beside the exe.
    private static readonly string Demo = Path.Combine(AppContext.BaseDirectory, "DemoContent");

    // Read without options, as App.LoadDemoJson does: names must match the [JsonPropertyName]s.
    private static List<T> LoadRig<T>(string file) =>
        JsonSerializer.Deserialize<List<T>>(File.ReadAllText(Path.Combine(Demo, file)))!;

    [Fact]
    public async Task DemoShow_IsATrainingShowWhoseScriptResolvesAndWhoseCuesDriveThePatchedRig()
    {
        var show = await ShowFileSerializer.LoadAsync(Path.Combine(Demo, "Show Files", "The Last Toast.cue"));

        Assert.True(show.IsTrainingShow);
        // The loaded ScriptPath must equal the absolute path of the PDF under DemoContent, not a
        // relative one.
        Assert.Equal(Path.GetFullPath(Path.Combine(Demo, "PDF Scripts", "The Last Toast.pdf")), show.ScriptPath);
        Assert.True(File.Exists(show.ScriptPath));

        var fixtures = LoadRig<FixtureInstance>("demo-fixtures.json");
        // Builds every patched channel key as "universe:address" with a three-digit address;
        // offset 1 is the start address itself, so a fixture at 10 with offsets 1–3 covers 1:010,
        // 1:011 and 1:012. A profile name missing from BuiltInFixtures fails the test with a null
        // reference.
        var patched = fixtures.SelectMany(f => BuiltInFixtures.FindByName(f.ProfileName)!.Channels
            .Select(ch => $"{f.Universe}:{f.StartAddress + ch.ChannelOffset - 1:D3}")).ToHashSet();
        var keys = show.Cues.SelectMany(c => c.DmxDelta.Keys).ToHashSet();
        Assert.NotEmpty(keys);
        // xUnit's Subset takes the superset first: each cue key must lie in the patched set, not
        // the other way round.
        Assert.Subset(patched, keys);
        // Cues with no fixture selection hold null, which ?? [] turns into nothing to check.
        Assert.Subset(fixtures.Select(f => f.Id).ToHashSet(),
            show.Cues.SelectMany(c => c.LightingFixtureIds ?? []).ToHashSet());
    }

    [Fact]
    public void RigFiles_ScenesGroupsAndColoursPointAtThePatchedFixtures()
    {
        var ids = LoadRig<FixtureInstance>("demo-fixtures.json").Select(f => f.Id).ToHashSet();
        var presets = LoadRig<LightingPreset>("demo-lighting-scenes.json")
            .Concat(LoadRig<LightingPreset>("demo-lighting-groups.json")).ToList();
        var colours = LoadRig<LightingColor>("demo-lighting-colors.json");

        Assert.All(presets.Select(p => p.FixtureIds).Concat(colours.Select(c => c.FixtureIds)),
            list => { Assert.NotEmpty(list); Assert.Subset(ids, list.ToHashSet()); });
        Assert.All(LoadRig<PlotElement>("demo-plot-elements.json"), e => Assert.NotEmpty(e.TypeKey));
    }
}
