namespace CueDirector.Views;

public enum MediaCategory { Music, SoundEffects, Other }

public enum LicenseGateResult { DemoMode, Licensed, Closed }
