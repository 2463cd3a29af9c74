/*
 * Three recording tags; None is zero, so it is the default.
 */
namespace CueDirector.Services;

public enum RecordingTag { None = 0, Practice = 1, Production = 2 }
