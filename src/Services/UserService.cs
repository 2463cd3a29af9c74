/*
 * Stores user accounts as camel-case JSON in users.json under the roaming application data folder,
 * and turns PINs into salted PBKDF2-SHA256 hashes. HashPassword makes a fresh 16-byte salt on each
 * call and returns the hash and salt as Base64. VerifyPassword re-derives the hash with the stored
 * salt and compares the two in fixed time, so both methods depend on Derive keeping the same
 * settings. LoadUsers returns an empty list when the file is absent, unreadable or malformed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// Persists user accounts to users.json in the AppData CueDirector folder and
/// hashes their PINs with salted PBKDF2.
/// </summary>
public static class UserService
{
    /// <summary>
    /// Changing Iterations or HashBytes makes every stored hash stop matching, because Derive must
    /// reproduce the saved bytes exactly.
    /// </summary>
    private const int SaltBytes = 16, HashBytes = 32, Iterations = 100_000;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CueDirector", "users.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static List<UserAccount> LoadUsers()
    {
        if (!File.Exists(FilePath)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<UserAccount>>(File.ReadAllText(FilePath), JsonOptions) ?? [];
        }
        catch { return []; }
    }

    /// <summary>Writes to a temp file then atomically replaces the target.</summary>
    public static void SaveUsers(List<UserAccount> users)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(users, JsonOptions));
            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead.
            if (File.Exists(path))
                File.Replace(tempPath, path, null);
            else
                File.Move(tempPath, path);
        }
        catch
        {
            // Deleting the temp file stops a failed write from leaving a stray .tmp behind; the
            // exception is rethrown so callers still see it.
            if (File.Exists(tempPath)) File.Delete(tempPath);
            throw;
        }
    }

    public static (string Hash, string Salt) HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        return (Convert.ToBase64String(Derive(password, salt)), Convert.ToBase64String(salt));
    }

    public static bool VerifyPassword(UserAccount user, string password)
    {
        try
        {
            // A hash or salt that is not valid Base64 throws FormatException, which the catch
            // below reports as a failed match.
            var expected = Convert.FromBase64String(user.PasswordHash);
            var actual = Derive(password, Convert.FromBase64String(user.PasswordSalt));
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException) { return false; }
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
}
