/*
 * Tests the ways fixture profiles come in: a JSON round trip through FixtureLibraryService export
 * and import, reading older JSON that stores channel types as numbers, and converting an XML
 * fixture file with GrandMaFixtureImportService. Each test writes into its own temp folder, which
 * is deleted recursively in Dispose.
 */
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Tests;

public class FixtureLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cd-fixtures-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ExportThenImport_GivesBackTheProfiles()
    {
        var profile = new FixtureProfile
        {
            Name = "Spot 7", Manufacturer = "Acme", ModeName = "Std", ChannelCount = 2,
            FixtureType = FixtureType.Spot,
            Channels =
            [
                new() { ChannelOffset = 1, ChannelName = "Dim", ChannelType = ChannelType.Dimmer },
                new() { ChannelOffset = 2, ChannelName = "Gobo", ChannelType = ChannelType.Gobo,
                        ValueRanges = [new() { Name = "Open", Start = 0, End = 9 }] },
            ],
        };
        string path = Path.Combine(_dir, "band.json");

        await FixtureLibraryService.ExportAsync([profile], path);
        // Single both asserts exactly one profile came back and returns it.
        var back = Assert.Single(await FixtureLibraryService.ImportAsync(path));

        Assert.Equal(("Spot 7", "Acme", "Std", FixtureType.Spot), (back.Name, back.Manufacturer, back.ModeName, back.FixtureType));
        Assert.Equal([ChannelType.Dimmer, ChannelType.Gobo], back.Channels.Select(c => c.ChannelType));
        var range = Assert.Single(back.Channels[1].ValueRanges);
        Assert.Equal(("Open", 0, 9), (range.Name, range.Start, range.End));
    }

    [Fact]
    public async Task Import_ReadsLegacyNumericChannelTypes()
    {
        string path = Path.Combine(_dir, "old.json");
        // camelCase property names with numeric types: 3 must read as Blue, and 99, which has no
        // named value, as Generic.
        File.WriteAllText(path, """[{"name":"Old","channels":[{"channelOffset":1,"channelType":3},{"channelOffset":2,"channelType":99}]}]""");

        var old = Assert.Single(await FixtureLibraryService.ImportAsync(path));

        Assert.Equal([ChannelType.Blue, ChannelType.Generic], old.Channels.Select(c => c.ChannelType));
    }

    [Fact]
    public void GrandMaImport_ConvertsChannels_AndDropsMultiInstanceTypes()
    {
        string path = Path.Combine(_dir, "ma.xml");
        // The first type has one instance and channel types listed out of coarse order. The DIM
        // entry with coarse 0 and a fine channel must not become a channel of its own. The second
        // type has two instances and must be dropped.
        File.WriteAllText(path, """
            <?xml version="1.0" encoding="utf-8"?>
            <MA xmlns="http://schemas.malighting.de/grandma2/xml/MA" major_vers="3" minor_vers="9">
              <FixtureType name="LED Par" mode="5ch">
                <manufacturer>Acme</manufacturer>
                <Instances><Instance index="0" /></Instances>
                <Modules>
                  <Module index="0" beamtype="Wash">
                    <ChannelType attribute="COLORRGB3" coarse="4" />
                    <ChannelType attribute="DIM" coarse="1">
                      <ChannelFunction attribute_user_name="Intensity">
                        <ChannelSet name="Closed" from_dmx="0" to_dmx="0" />
                      </ChannelFunction>
                    </ChannelType>
                    <ChannelType attribute="COLORRGB1" coarse="2" />
                    <ChannelType attribute="COLORRGB2" coarse="3" />
                    <ChannelType attribute="DIM" coarse="0" fine="6" />
                    <ChannelType attribute="STROBE_RATIO" coarse="5">
                      <ChannelFunction name="Open"><ChannelSet from_dmx="0" to_dmx="7" /></ChannelFunction>
                      <ChannelFunction name="Strobe"><ChannelSet from_dmx="8" to_dmx="100" /><ChannelSet from_dmx="101" to_dmx="255" /></ChannelFunction>
                    </ChannelType>
                  </Module>
                </Modules>
              </FixtureType>
              <FixtureType name="Bar">
                <Instances><Instance index="0" /><Instance index="1" /></Instances>
                <Modules><Module index="0"><ChannelType attribute="DIM" coarse="1" /></Module></Modules>
              </FixtureType>
            </MA>
            """);

        var p = Assert.Single(GrandMaFixtureImportService.Import(path));

        // The Wash module with red, green and blue channels comes out as RGBPar, with five
        // channels.
        Assert.Equal(("LED Par", "Acme", "5ch", FixtureType.RGBPar, 5), (p.Name, p.Manufacturer, p.ModeName, p.FixtureType, p.ChannelCount));
        // Channels come out ordered by coarse number 1–5, whatever their order in the file.
        Assert.Equal([1, 2, 3, 4, 5], p.Channels.Select(c => c.ChannelOffset));
        Assert.Equal([ChannelType.Dimmer, ChannelType.Red, ChannelType.Green, ChannelType.Blue, ChannelType.Generic],
            p.Channels.Select(c => c.ChannelType));
        // The channel name comes from attribute_user_name.
        Assert.Equal("Intensity", p.Channels[0].ChannelName);
        Assert.Empty(p.Channels[0].ValueRanges);        // continuous attribute: no named ranges
        // Each ChannelFunction becomes one range named after the function and spanning its sets:
        // Strobe's 8–100 and 101–255 merge into 8–255.
        Assert.Equal([("Open", 0, 7), ("Strobe", 8, 255)], p.Channels[4].ValueRanges.Select(r => (r.Name, r.Start, r.End)));
    }
}
