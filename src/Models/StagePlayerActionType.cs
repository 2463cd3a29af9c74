/*
 * Four stage player action kinds, explicitly numbered zero through three.
 */
namespace CueDirector.Models;

public enum StagePlayerActionType { Play = 0, Stop = 1, Pause = 2, GoToClip = 3 }
