using System.Text.Json.Serialization;

namespace CueDirector.Models;

/// <summary>A show's credits: categories of roles, each with its people, and a closing message.</summary>
public sealed class CreditsProfile
{
    /// <summary>
    /// Sections and roles keep their list order.
    /// </summary>
    [JsonPropertyName("sections")]        public List<CreditsSection> Sections        { get; set; } = new();
    /// <summary>
    /// Null when the show has no closing message.
    /// </summary>
    [JsonPropertyName("thankYouMessage")] public string?              ThankYouMessage { get; set; }

    /// <summary>The usual theatre categories and roles, with nobody in them yet.</summary>
    public static CreditsProfile CreateDefaultTemplate() => new()
    {
        Sections =
        [
            Section("Cast"),
            Section("Production", "Director", "Producer", "Stage Manager"),
            Section("Design", "Lighting Design", "Sound Design", "Set Design", "Costume Design"),
            Section("Crew", "Lighting Operator", "Sound Operator", "Stage Crew"),
        ],
    };

    /// <summary>
    /// Each call builds new lists, so no two templates share a section or role. Cast starts with no
    /// roles at all.
    /// </summary>
    private static CreditsSection Section(string name, params string[] roles) =>
        new() { Name = name, Roles = roles.Select(r => new CreditsRole { Name = r }).ToList() };
}

public sealed class CreditsSection
{
    [JsonPropertyName("name")]  public string            Name  { get; set; } = string.Empty;
    [JsonPropertyName("roles")] public List<CreditsRole> Roles { get; set; } = new();
}

public sealed class CreditsRole
{
    /// <summary>
    /// Role name; a person's Part, when set, is shown in its place.
    /// </summary>
    [JsonPropertyName("name")]   public string             Name   { get; set; } = string.Empty;
    [JsonPropertyName("people")] public List<CreditPerson> People { get; set; } = new();
}

public sealed class CreditPerson
{
    [JsonPropertyName("name")] public string  Name { get; set; } = string.Empty;
    /// <summary>The part played; when set it stands in for the role name.</summary>
    [JsonPropertyName("part")] public string? Part { get; set; }
}
