/*
 * Reads a GrandMA fixture XML file and turns each FixtureType element into a FixtureProfile with
 * one channel definition per coarse DMX channel. Import walks every FixtureType in the root's
 * default namespace and hands each to ImportFixtureType, which drops the type if it has more than
 * one Instance, no Module or no coarse channels. Only the first Module is read. Each channel's
 * type comes from AttributeMap, and only non-continuous attributes get named value ranges from
 * BuildValueRanges. The profile's category is chosen afterwards from whether pan, tilt or colour
 * channels were seen and from the module's beam type.
 */
using System.IO;
using System.Xml.Linq;
using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// Imports GrandMA3 Fixture Type XML and converts it to Cue Director
/// FixtureProfile objects. Multi-instance Fixture Types are discarded
/// per product decision.
/// </summary>
public static class GrandMaFixtureImportService
{
    /// <summary>
    /// Lookup ignores case, and several keys share a type: COLORRGB1 and COLORADD_R both give Red,
    /// and GOBO1 and GOBO2 both give Gobo. Any attribute not listed becomes Generic.
    /// </summary>
    private static readonly Dictionary<string, ChannelType> AttributeMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DIM"]            = ChannelType.Dimmer,
        ["SHUTTER"]        = ChannelType.Shutter,
        ["COLORRGB1"]      = ChannelType.Red,
        ["COLORRGB2"]      = ChannelType.Green,
        ["COLORRGB3"]      = ChannelType.Blue,
        ["COLORRGB4"]      = ChannelType.Amber,
        ["COLORRGB5"]      = ChannelType.White,
        ["COLORADD_R"]     = ChannelType.Red,
        ["COLORADD_G"]     = ChannelType.Green,
        ["COLORADD_B"]     = ChannelType.Blue,
        ["COLORADD_A"]     = ChannelType.Amber,
        ["COLORADD_W"]     = ChannelType.White,
        ["PAN"]            = ChannelType.Pan,
        ["TILT"]           = ChannelType.Tilt,
        ["PANFINE"]        = ChannelType.PanFine,
        ["TILTFINE"]       = ChannelType.TiltFine,
        ["GOBO1"]          = ChannelType.Gobo,
        ["GOBO2"]          = ChannelType.Gobo,
        ["COLOR1"]         = ChannelType.ColorWheel,
        ["COLORWHEEL"]     = ChannelType.ColorWheel,
        ["FOCUS"]          = ChannelType.Focus,
        ["ZOOM"]           = ChannelType.Zoom,
        ["IRIS"]           = ChannelType.Iris,
        ["PRISM1"]         = ChannelType.Prism,
        ["ROTATE1"]        = ChannelType.Rotate,
        ["MACRO"]          = ChannelType.Macro,
        ["RESET"]          = ChannelType.Reset,
    };

    // Attributes whose physical range is inherently 0–255 continuous.
    // Having named value ranges on these breaks the smooth fader experience.
    private static bool IsContinuous(string attribute) =>
        attribute.Equals("DIM",     StringComparison.OrdinalIgnoreCase) ||
        attribute.StartsWith("COLORRGB",   StringComparison.OrdinalIgnoreCase) ||
        attribute.StartsWith("COLORADD_",  StringComparison.OrdinalIgnoreCase) ||
        attribute.ToUpperInvariant() is "PAN" or "TILT" or
            "PANFINE" or "TILTFINE" or "FOCUS" or "ZOOM";

    /// <summary>
    /// XDocument.Load throws on a missing or malformed file, and no profile is returned in that
    /// case. A file with no usable fixture types gives an empty list.
    /// </summary>
    public static List<FixtureProfile> Import(string path)
    {
        var doc = XDocument.Load(path);
        var root = doc.Root ?? throw new InvalidDataException("Not a valid XML file.");

        // Detect namespace
        XNamespace ns = root.GetDefaultNamespace();

        var profiles = new List<FixtureProfile>();

        // Descendants finds FixtureType elements at any depth, and element names only match within
        // the root's default namespace.
        var fixtureTypes = doc.Descendants(ns + "FixtureType");
        foreach (var ft in fixtureTypes)
        {
            // A null result only skips that fixture type; the rest of the file is still imported.
            var profile = ImportFixtureType(ft, ns);
            if (profile is not null)
                profiles.Add(profile);
        }

        return profiles;
    }

    private static FixtureProfile? ImportFixtureType(XElement fixtureType, XNamespace ns)
    {
        string name = (string?)fixtureType.Attribute("name") ?? "Imported Fixture";
        string mode = (string?)fixtureType.Attribute("mode") ?? "";
        string mfr  = fixtureType.Element(ns + "manufacturer")?.Value.Trim() ?? "";

        // Multi-instance rule: check <Instance> child count
        var instances = fixtureType.Element(ns + "Instances")
            ?.Elements(ns + "Instance").ToList()
            ?? [];

        // A missing Instances element counts as zero instances, so such a type is kept.
        if (instances.Count > 1)
            return null; // discard per product decision

        // Only the first Module is read; any further modules are ignored.
        var module = fixtureType.Element(ns + "Modules")
            ?.Element(ns + "Module");
        if (module is null) return null;

        string beamType = (string?)module.Attribute("beamtype") ?? "";

        var channelDefs = new List<FixtureChannelDefinition>();
        bool hasColor = false, hasPan = false, hasTilt = false;

        foreach (var ct in module.Elements(ns + "ChannelType"))
        {
            // The explicit int cast throws on text that is not an integer, which ends the whole
            // import. Coarse values 0 or less, or a missing attribute, skip the channel.
            int coarse = (int?)ct.Attribute("coarse") ?? 0;
            if (coarse <= 0) continue; // skip fine/virtual channels

            string attr = (string?)ct.Attribute("attribute") ?? "";
            var ctype = AttributeMap.GetValueOrDefault(attr, ChannelType.Generic);

            // Colour is detected by prefix, so an unmapped attribute such as COLORRGB6 still marks
            // the profile as coloured even though its own channel type is Generic.
            if (attr.StartsWith("COLORRGB", StringComparison.OrdinalIgnoreCase) ||
                attr.StartsWith("COLORADD_", StringComparison.OrdinalIgnoreCase))
                hasColor = true;
            if (attr.Equals("PAN",  StringComparison.OrdinalIgnoreCase)) hasPan  = true;
            if (attr.Equals("TILT", StringComparison.OrdinalIgnoreCase)) hasTilt = true;

            // The channel name comes from the first ChannelFunction's attribute_user_name, then
            // its subattribute_user_name, then the raw attribute text, which may be empty.
            var functions = ct.Elements(ns + "ChannelFunction").ToList();

            // Prefer attribute-level friendly name over subattribute names
            string channelName =
                functions.FirstOrDefault()?.Attribute("attribute_user_name")?.Value ??
                functions.FirstOrDefault()?.Attribute("subattribute_user_name")?.Value ??
                attr;

            // Continuous attributes have no meaningful named values in the 0–255 range
            var valueRanges = IsContinuous(attr)
                ? new List<ChannelValueRange>()
                : BuildValueRanges(functions, ns);

            // The coarse number becomes the offset directly. Two ChannelTypes with the same coarse
            // value both stay, because nothing merges them.
            channelDefs.Add(new FixtureChannelDefinition
            {
                ChannelOffset = coarse,
                ChannelName   = channelName,
                ChannelType   = ctype,
                RangeStart    = 0,
                RangeEnd      = 255,
                ValueRanges   = valueRanges
            });
        }

        // Every channel was skipped or none existed, so the fixture type is dropped.
        if (channelDefs.Count == 0) return null;

        // Sort channels by offset
        channelDefs = channelDefs.OrderBy(c => c.ChannelOffset).ToList();

        // Pan and tilt together win over colour. For example, a colour mover whose beam type
        // contains "Wash" becomes MovingHeadWash, while a fixed fixture with colour becomes RGBPar
        // even if its beam type says "Spot".
        var profileType = hasPan && hasTilt
                ? (beamType.Contains("Wash", StringComparison.OrdinalIgnoreCase)
                    ? FixtureType.MovingHeadWash
                    : FixtureType.MovingHeadSpot)
            : hasColor ? FixtureType.RGBPar
            : beamType.Contains("Spot", StringComparison.OrdinalIgnoreCase) ? FixtureType.Spot
            : FixtureType.Generic;

        // ChannelCount is the highest offset, not the number of definitions; coarse 1, 2 and 5
        // give 5, and the exporter then fills offsets 3 and 4 as Generic "Ch N" entries.
        return new FixtureProfile
        {
            Name        = name,
            Manufacturer = mfr,
            ModeName    = mode,
            ChannelCount = channelDefs.Max(c => c.ChannelOffset),
            FixtureType = profileType,
            Channels    = channelDefs,
            IsBuiltIn   = false
        };
    }

    /// <summary>
    /// Produces at most one range per ChannelFunction, in document order and unsorted.
    /// </summary>
    private static List<ChannelValueRange> BuildValueRanges(
        List<XElement> functions, XNamespace ns)
    {
        var ranges = new List<ChannelValueRange>();
        foreach (var fn in functions)
        {
            var sets = fn.Elements(ns + "ChannelSet").ToList();
            if (sets.Count == 0) continue;

            // Combine all ChannelSets: use min(from_dmx) as start, max(to_dmx) as end
            // so functions with multiple sets produce a single named range rather than just the first.
            int start = sets.Min(s => (int?)s.Attribute("from_dmx") ?? 0);
            // Ranges of all sets are merged, so sets 0–9 and 10–19 give 0–19. A set with no
            // from_dmx pulls the start to 0, and one with no to_dmx contributes the start value.
            int end   = sets.Max(s => (int?)s.Attribute("to_dmx")   ?? start);

            // The function's own name is used first, then the first set's name, then the user
            // names.
            string rangeName = (string?)fn.Attribute("name")
                            ?? (string?)sets[0].Attribute("name")
                            ?? (string?)fn.Attribute("subattribute_user_name")
                            ?? (string?)fn.Attribute("attribute_user_name")
                            ?? "";
            // Functions with no usable name are left out, even when they have DMX ranges.
            if (string.IsNullOrWhiteSpace(rangeName)) continue;

            ranges.Add(new ChannelValueRange { Name = rangeName, Start = start, End = end });
        }
        return ranges;
    }
}
