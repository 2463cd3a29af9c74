namespace CueDirector.Models;

public enum LightingFxType { Strobe = 0 }

/// <summary>Legacy per-cue lighting assignment (a saved <see cref="LightingState"/>); cues now carry DmxDelta.</summary>
public sealed class LightingAssignment
{
    [System.Text.Json.Serialization.JsonPropertyName("lightingStateId")] public Guid? LightingStateId { get; set; }
}
