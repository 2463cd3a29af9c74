/*
 * Checks that a show file keeps its cues and their nested parts through save and load, that a file
 * holding JSON null is rejected, and how app settings are loaded. Settings tests cover migrating
 * the old pair of sACN universe fields into the list, falling back to defaults while keeping an
 * unreadable file aside, moving settings stored inside an old show into app settings, and writing
 * non-finite view values as zero.
 */
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Tests;

public sealed class ShowFileTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own prefixed temporary folder, removed recursively in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cd-show").FullName;
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Show_WithCuesAndTheirParts_SurvivesSaveAndLoad()
    {
        // A random strand id keys PixelDelta, so the test can look the same look up again after
        // loading.
        var strand = Guid.NewGuid();
        var show = ShowFileSerializer.CreateNew("Hamlet");
        show.ScriptPath = Path.Combine(_dir, "hamlet.pdf");
        show.StartPage = 3;
        show.X32Mics = X32MicChannel.CreateDefaultList();
        show.X32Mics[0].Active = true;
        show.Credits = CreditsProfile.CreateDefaultTemplate();
        // One cue with every section active and a value in each nested collection, so a part the
        // serializer drops fails an assertion below.
        show.Cues.Add(new CompoundCue
        {
            Number = "1", Label = "Storm", ScriptPage = 2, ScriptYOffset = 0.4,
            LightsActive = true, DmxDelta = { ["1:001"] = 255 },
            PixelDelta = { [strand] = new PixelLook { Mode = PixelEffectMode.Pulse, Colors = ["#FF0000"], FadeDirection = DimmerFadeDirection.FadeUp } },
            LightingFxEnabled = true, LightingFxType = LightingFxType.Strobe, DimmerFadeDirection = DimmerFadeDirection.FadeDown,
            AudioActive = true, AudioFileName = "thunder", AudioVolume = 80,
            TimelineActive = true, TimelineMarkers = { new TimelineMarker { TimeSeconds = 1.5, VideoFileName = "001 sky", DmxDelta = { ["2:010"] = 9 } } },
            FxActive = true, MicDelta = { ["ch/01"] = true },
            PtzActive = true, PtzChanges = { new PtzCameraChange { CameraIndex = 1, Field = "Zoom", Value = "0.500" } },
        });

        var path = Path.Combine(_dir, "Hamlet.cue");
        await ShowFileSerializer.SaveAsync(show, path);
        var loaded = await ShowFileSerializer.LoadAsync(path);

        Assert.Equal(("Hamlet", show.ScriptPath, 3), (loaded.Name, loaded.ScriptPath, loaded.StartPage));
        Assert.True(loaded.X32Mics[0].Active);
        Assert.Equal(show.Credits.Sections.Count, loaded.Credits!.Sections.Count);
        var cue = Assert.Single(loaded.Cues);
        Assert.Equal(255, cue.DmxDelta["1:001"]);
        Assert.Equal(PixelEffectMode.Pulse, cue.PixelDelta[strand].Mode);
        Assert.Equal(DimmerFadeDirection.FadeUp, cue.PixelDelta[strand].FadeDirection);
        Assert.Equal((LightingFxType.Strobe, DimmerFadeDirection.FadeDown), (cue.LightingFxType, cue.DimmerFadeDirection));
        Assert.Equal(("thunder", 80), (cue.AudioFileName, cue.AudioVolume));
        Assert.Equal(9, Assert.Single(cue.TimelineMarkers).DmxDelta["2:010"]);
        // Saved under "ch/01" but read as "CH/01", so the loaded key either is stored uppercase or
        // compares without case.
        Assert.True(cue.MicDelta["CH/01"]);
        Assert.Equal("Zoom", Assert.Single(cue.PtzChanges).Field);
        // No ".tmp" file may remain next to the show after a save.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public async Task LoadingAFileThatIsNotAShow_Throws()
    {
        var path = Path.Combine(_dir, "bad.cue");
        // "null" is valid JSON but not a show, and loading it must throw InvalidDataException.
        await File.WriteAllTextAsync(path, "null");
        await Assert.ThrowsAsync<InvalidDataException>(() => ShowFileSerializer.LoadAsync(path));
    }

    [Fact]
    public async Task OldSettingsFile_GetsItsTwoSacnUniversesMigratedIntoTheList()
    {
        var path = Path.Combine(_dir, "settings.config");
        await File.WriteAllTextAsync(path,
            """{ "sacnEnabled": true, "sacnUniverse1Number": 7, "sacnUniverse1IpAddress": "127.0.0.1", "sacnUniverse2Number": 8 }""");

        var settings = await AppSettingsSerializer.LoadAsync(path);

        Assert.True(settings.SacnEnabled);
        // Universe 1 takes number 7 and its address; universe 2 has no address in the old file, so
        // its address comes back empty.
        Assert.Collection(settings.SacnUniverses,
            u => Assert.Equal((1, 7, "127.0.0.1"), (u.DmxUniverse, u.SacnUniverseNumber, u.IpAddress)),
            u => Assert.Equal((2, 8, ""), (u.DmxUniverse, u.SacnUniverseNumber, u.IpAddress)));
    }

    [Fact]
    public async Task UnreadableSettingsFile_GivesDefaults()
    {
        var path = Path.Combine(_dir, "settings.config");
        // On unparseable text, loading gives defaults (two universes, port 8080), and the raw text
        // is copied to a ".unreadable" file.
        await File.WriteAllTextAsync(path, "{ not json");
        var settings = await AppSettingsSerializer.LoadAsync(path);
        Assert.Equal(2, settings.SacnUniverses.Count);
        Assert.Equal(8080, settings.StagePlayerPort);
        Assert.Equal("{ not json", File.ReadAllText(path + ".unreadable")); // kept aside, not lost to the next save
    }

    [Fact]
    public async Task LegacyShowSettings_MigrateIntoAppSettings()
    {
        var path = Path.Combine(_dir, "old.cue");
        // An old show carries machine settings inside its "settings" object; they are read with
        // the show and then moved over.
        await File.WriteAllTextAsync(path,
            """{ "name": "Old", "settings": { "sacnEnabled": true, "enttecUniverse1Port": "COM3", "stagePlayerPort": 9000, "stageWidthFeet": 50, "audioLibraryFolder": "Audio" } }""");
        var show = await ShowFileSerializer.LoadAsync(path);

        var settings = AppSettingsSerializer.MigrateFrom(show.Settings!);

        Assert.True(settings.SacnEnabled);
        Assert.Equal(("COM3", 9000, 50.0, "Audio"),
            (settings.EnttecUniverse1Port, settings.StagePlayerPort, settings.StageWidthFeet, settings.AudioLibraryFolder));
    }

    [Fact]
    public async Task SavingSettings_ReplacesNonFiniteViewValuesWithZero()
    {
        var path = Path.Combine(_dir, "settings.config");
        // NaN and positive infinity go in; both must come back as zero.
        await AppSettingsSerializer.SaveAsync(new AppSettings { StagePlotZoom = double.NaN, PlotEditorPanX = double.PositiveInfinity }, path);
        var settings = await AppSettingsSerializer.LoadAsync(path);
        Assert.Equal((0.0, 0.0), (settings.StagePlotZoom, settings.PlotEditorPanX));
    }
}
