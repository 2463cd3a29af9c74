using System.IO;
using System.Text.Json;
using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>Persists custom FixtureProfile definitions to a library JSON file.</summary>
public static class FixtureLibraryService
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CueDirector", "fixtures.json");

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// A missing or unparsable library, or a file holding JSON null, loads as an empty list.
    /// </summary>
    public static List<FixtureProfile> Load()
    {
        if (!File.Exists(FilePath)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<FixtureProfile>>(
                File.ReadAllText(FilePath), JsonOptions) ?? [];
        }
        catch
        {
            // Keep the unreadable library aside, so the next save over it loses nothing.
            try { File.Copy(FilePath, FilePath + ".unreadable", overwrite: true); } catch { }
            return [];
        }
    }

    /// <summary>Exports a specific fixture list to an arbitrary path (band library).</summary>
    public static async Task ExportAsync(List<FixtureProfile> fixtures, string path)
    {
        // File.Create truncates any existing file at path.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, fixtures, JsonOptions);
    }

    /// <summary>Imports a fixture list from a JSON file at an arbitrary path.</summary>
    public static async Task<List<FixtureProfile>> ImportAsync(string path)
    {
        // Parse errors reach the caller here, unlike in Load.
        await using var stream = File.OpenRead(path);
        var result = await JsonSerializer.DeserializeAsync<List<FixtureProfile>>(stream, JsonOptions);
        return result ?? [];
    }

    /// <summary>Writes to a temp file then atomically replaces the target.</summary>
    public static async Task SaveAsync(List<FixtureProfile> fixtures)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string tempPath = FilePath + ".tmp";
        try
        {
            // The stream is closed at the end of this block, before the temp file is moved over
            // the target.
            await using (var stream = File.Create(tempPath))
                await JsonSerializer.SerializeAsync(stream, fixtures, JsonOptions);

            if (File.Exists(FilePath))
                File.Replace(tempPath, FilePath, null);
            else
                File.Move(tempPath, FilePath);
        }
        catch
        {
            // A failure leaves no temp file behind, and the error is rethrown.
            if (File.Exists(tempPath)) File.Delete(tempPath);
            throw;
        }
    }

}
