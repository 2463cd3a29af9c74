/*
 * Provides a fixed catalogue of six generic fixture profiles and a case-insensitive lookup by
 * profile name. The list is built once, in the static property initializer, and every caller
 * shares it. Each profile is marked IsBuiltIn and lists its channels with 1-based offsets, and
 * their number matches ChannelCount. FindByName returns these same instances each time, so a
 * change made to one is seen by every later caller.
 */
namespace CueDirector.Models;

/// <summary>
/// The class has no fields of its own beyond All. The list is read-only, but the profiles and their
/// Channels lists are ordinary mutable objects.
/// </summary>
public static class BuiltInFixtures
{
    /// <summary>
    /// The two LED Par profiles share FixtureType.LedPar and are told apart only by name, mode name
    /// and channel count, so code that needs a particular one must look it up by name.
    /// </summary>
    public static IReadOnlyList<FixtureProfile> All { get; } =
    [
        new FixtureProfile
        {
            // Offsets start at 1 and run up to ChannelCount, so single-channel profiles like this
            // one put their only channel at offset 1.
            Name        = "Fresnel",
            Manufacturer = "Generic",
            ModeName    = "1-Channel",
            ChannelCount = 1,
            FixtureType = FixtureType.Fresnel,
            IsBuiltIn   = true,
            Channels    =
            [
                new FixtureChannelDefinition { ChannelOffset = 1, ChannelName = "Dimmer", ChannelType = ChannelType.Dimmer }
            ],
        },
        new FixtureProfile
        {
            Name        = "Ellipsoidal",
            Manufacturer = "Generic",
            ModeName    = "1-Channel",
            ChannelCount = 1,
            FixtureType = FixtureType.Ellipsoidal,
            IsBuiltIn   = true,
            Channels    =
            [
                new FixtureChannelDefinition { ChannelOffset = 1, ChannelName = "Dimmer", ChannelType = ChannelType.Dimmer }
            ],
        },
        new FixtureProfile
        {
            Name        = "LED Par (RGBW)",
            Manufacturer = "Generic",
            ModeName    = "4-Channel",
            ChannelCount = 4,
            FixtureType = FixtureType.LedPar,
            IsBuiltIn   = true,
            Channels    =
            [
                new FixtureChannelDefinition { ChannelOffset = 1, ChannelName = "Red",   ChannelType = ChannelType.Red },
                new FixtureChannelDefinition { ChannelOffset = 2, ChannelName = "Green",  ChannelType = ChannelType.Green },
                new FixtureChannelDefinition { ChannelOffset = 3, ChannelName = "Blue",   ChannelType = ChannelType.Blue },
                new FixtureChannelDefinition { ChannelOffset = 4, ChannelName = "White",  ChannelType = ChannelType.White },
            ],
        },
        new FixtureProfile
        {
            Name        = "LED Par (RGB)",
            Manufacturer = "Generic",
            ModeName    = "3-Channel",
            ChannelCount = 3,
            FixtureType = FixtureType.LedPar,
            IsBuiltIn   = true,
            Channels    =
            [
                new FixtureChannelDefinition { ChannelOffset = 1, ChannelName = "Red",   ChannelType = ChannelType.Red },
                new FixtureChannelDefinition { ChannelOffset = 2, ChannelName = "Green",  ChannelType = ChannelType.Green },
                new FixtureChannelDefinition { ChannelOffset = 3, ChannelName = "Blue",   ChannelType = ChannelType.Blue },
            ],
        },
        new FixtureProfile
        {
            Name        = "Spot",
            Manufacturer = "Generic",
            ModeName    = "1-Channel",
            ChannelCount = 1,
            FixtureType = FixtureType.Spot,
            IsBuiltIn   = true,
            Channels    =
            [
                new FixtureChannelDefinition { ChannelOffset = 1, ChannelName = "Dimmer", ChannelType = ChannelType.Dimmer }
            ],
        },
        new FixtureProfile
        {
            Name        = "StagePlayer",
            Manufacturer = "CueDirector",
            ModeName    = "3-Channel",
            ChannelCount = 3,
            FixtureType = FixtureType.StagePlayer,
            IsBuiltIn   = true,
            Channels    =
            [
                new FixtureChannelDefinition { ChannelOffset = 1, ChannelName = "Media",  ChannelType = ChannelType.Generic },
                new FixtureChannelDefinition { ChannelOffset = 2, ChannelName = "Dimmer", ChannelType = ChannelType.Dimmer },
                new FixtureChannelDefinition { ChannelOffset = 3, ChannelName = "Loop",   ChannelType = ChannelType.Generic },
            ],
        },
    ];

    /// <summary>
    /// Compares with OrdinalIgnoreCase, so "fresnel" finds "Fresnel". A name with no match,
    /// including null, returns null rather than throwing.
    /// </summary>
    public static FixtureProfile? FindByName(string name) =>
        All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
}
