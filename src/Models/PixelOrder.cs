/*
 * Two pixel ordering directions; LeftToRight is zero, so it is the default.
 */
namespace CueDirector.Models;

public enum PixelOrder { LeftToRight = 0, RightToLeft = 1 }
