using CueDirector.Models;

namespace CueDirector.Tests;

// The pixel-strand editor offers only start universes whose whole span is free and
// refuses strands over 4 universes; both rest on this span rule.
public class PixelStrandTests
{
    /// <summary>
    /// Only whole pixels go in a universe: 170 RGB pixels use 510 of 512 channels, and the 171st
    /// starts a second universe. Zero pixels still count as one universe.
    /// </summary>
    [Theory]
    [InlineData(0,   PixelType.Rgb,  1)]
    [InlineData(170, PixelType.Rgb,  1)]   // 170 × 3 = 510 channels
    [InlineData(171, PixelType.Rgb,  2)]
    [InlineData(128, PixelType.Rgbw, 1)]   // 128 × 4 = 512 channels
    [InlineData(129, PixelType.Rgbw, 2)]
    public void UniversesNeeded_PacksWholePixelsPerUniverse(int count, PixelType type, int expected) =>
        Assert.Equal(expected, PixelStrand.UniversesNeeded(count, type));
}
