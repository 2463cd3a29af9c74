/*
 * Tests PIN hashing and the stored user list. A hash and salt from HashPassword must verify only
 * the same PIN, and a stored hash that is not valid Base64 must simply fail. The save and load
 * test points XDG_CONFIG_HOME at a temporary folder, so the user file is written there, and
 * restores the variable afterwards.
 */
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Tests;

public sealed class UserServiceTests
{
    [Fact]
    public void HashedPin_VerifiesAndAWrongPinDoesNot()
    {
        var (hash, salt) = UserService.HashPassword("1234");
        var user = new UserAccount { Username = "op", PasswordHash = hash, PasswordSalt = salt };

        Assert.True(UserService.VerifyPassword(user, "1234"));
        Assert.False(UserService.VerifyPassword(user, "4321"));
        // Hashing the same PIN again must give a different hash, since each call makes a new salt.
        Assert.NotEqual(hash, UserService.HashPassword("1234").Hash); // salted
    }

    /// <summary>
    /// Verification must return false, not throw, when the stored hash is not Base64.
    /// </summary>
    [Fact]
    public void CorruptStoredHash_DoesNotVerify() =>
        Assert.False(UserService.VerifyPassword(new UserAccount { PasswordHash = "not base64!", PasswordSalt = "" }, "1234"));

    [Fact]
    public void Users_SurviveSaveAndLoad()
    {
        var dir = Directory.CreateTempSubdirectory("cd-users").FullName;
        // Kept so the process-wide variable can be restored in finally.
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir); // AppData on Linux
        try
        {
            // With no user file yet in the fresh folder, the list is empty.
            Assert.Empty(UserService.LoadUsers());
            var (hash, salt) = UserService.HashPassword("9999");
            UserService.SaveUsers([new UserAccount { Username = "stage", Role = UserRole.OperatorOnly, PasswordHash = hash, PasswordSalt = salt }]);
            UserService.SaveUsers(UserService.LoadUsers()); // replaces the existing file

            var user = Assert.Single(UserService.LoadUsers());
            Assert.Equal(("stage", UserRole.OperatorOnly), (user.Username, user.Role));
            Assert.True(UserService.VerifyPassword(user, "9999"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            Directory.Delete(dir, recursive: true);
        }
    }
}
