/*
 * Two pixel channel layouts; Rgb is zero, so it is the default.
 */
namespace CueDirector.Models;

public enum PixelType { Rgb = 0, Rgbw = 1 }
