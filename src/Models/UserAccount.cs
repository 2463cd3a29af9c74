using System.Text.Json.Serialization;

namespace CueDirector.Models;

/// <summary>A login with a PIN (stored as a salted hash) and a role.</summary>
public sealed class UserAccount
{
    [JsonPropertyName("username")]     public string   Username     { get; set; } = string.Empty;
    /// <summary>
    /// Stored as the enum's number.
    /// </summary>
    [JsonPropertyName("role")]         public UserRole Role         { get; set; }
    /// <summary>
    /// The salt is stored beside the hash; both are needed to check a PIN.
    /// </summary>
    [JsonPropertyName("passwordHash")] public string   PasswordHash { get; set; } = string.Empty;
    [JsonPropertyName("passwordSalt")] public string   PasswordSalt { get; set; } = string.Empty;
}
