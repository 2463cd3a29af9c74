/*
 * Names eight pixel effect modes, each pinned to a fixed integer value.
 */
namespace CueDirector.Models;

public enum PixelEffectMode
{
    SingleColor = 0,
    SplitColors = 1,
    ScrollLeft = 2,
    ScrollRight = 3,
    SplitToCenter = 4,
    SplitFromCenter = 5,
    Sparkle = 6,
    Pulse = 7
}
