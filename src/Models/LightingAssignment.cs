namespace CueDirector.Models;

public enum LightingFxType { Strobe = 0 }
