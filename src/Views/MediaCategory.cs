/*
 * Names the three media categories: music, sound effects, and everything else.
 */
namespace CueDirector.Views;

public enum MediaCategory { Music, SoundEffects, Other }
