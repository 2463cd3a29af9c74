/*
 * Loads and saves the application settings as indented JSON in a fixed-name file inside the show
 * files folder, and builds new settings from an older ShowSettings object. GetPath turns the
 * folder into the path that LoadAsync and SaveAsync take. LoadAsync falls back to default settings
 * when the file is missing, holds JSON null, or can't be parsed, and rebuilds SacnUniverses before
 * returning. SaveAsync clears non-finite view values, then writes through a temporary file, so an
 * existing file is swapped only after the new content is fully written. The two entry classes are
 * plain JSON records that map a universe number to an IP address.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CueDirector.Models;

public sealed class SacnUniverseEntry
{
    [JsonPropertyName("dmxUniverse")]      public int    DmxUniverse      { get; set; } = 1;
    [JsonPropertyName("sacnUniverseNumber")] public int   SacnUniverseNumber { get; set; } = 1;
    [JsonPropertyName("ipAddress")]        public string IpAddress         { get; set; } = string.Empty;
}

public sealed class ArtNetUniverseEntry
{
    /// <summary>
    /// ArtNetUniverse has no initializer, so it starts at 0, while both DmxUniverse fields start at
    /// 1.
    /// </summary>
    [JsonPropertyName("artNetUniverse")] public int    ArtNetUniverse { get; set; }
    [JsonPropertyName("dmxUniverse")]    public int    DmxUniverse    { get; set; } = 1;
    [JsonPropertyName("ipAddress")]      public string IpAddress     { get; set; } = string.Empty;
}

/// <summary>
/// Reads, writes, and migrates settings.config in the show files folder.
/// </summary>
public static class AppSettingsSerializer
{
    /// <summary>
    /// LoadAsync and SaveAsync share these options, so names and number handling match in both
    /// directions. Named floating-point literals let NaN and Infinity be read and written as JSON
    /// strings instead of failing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented           = true,
        PropertyNamingPolicy    = JsonNamingPolicy.CamelCase,
        NumberHandling          = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    private const string FileName = "settings.config";

    /// <summary>
    /// Returns null for a null, empty or whitespace folder; otherwise folder "Shows" gives "Shows",
    /// a separator and settings.config.
    /// </summary>
    public static string GetPath(string showFilesFolder) =>
        string.IsNullOrWhiteSpace(showFilesFolder)
            ? null
            : Path.Combine(showFilesFolder, FileName);

    public static async Task<AppSettings> LoadAsync(string path)
    {
        AppSettings settings;
        if (!File.Exists(path))
        {
            settings = new AppSettings();
        }
        else
        {
            try
            {
                await using var stream = File.OpenRead(path);
                // A file whose whole content is the JSON literal null deserializes to null and
                // gets defaults here; empty or malformed content throws and goes to the catch.
                settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, JsonOptions)
                           ?? new AppSettings();
            }
            catch
            {
                // Keep the unreadable file aside, so saving these defaults over it loses nothing;
                // a file that can't even be copied throws, and the caller keeps it as it is.
                File.Copy(path, path + ".unreadable", overwrite: true);
                settings = new AppSettings();
            }
        }

        // Migrate old 2-universe fields into the unified list
        settings.SacnUniverses = settings.EffectiveSacnUniverses();

        return settings;
    }

    /// <summary>
    /// Mutates the passed settings: the six view values are changed on the caller's object before
    /// it is written.
    /// </summary>
    public static async Task SaveAsync(AppSettings settings, string path)
    {
        // Replace NaN or Infinity view values with 0 before saving.
        settings.StagePlotZoom     = FiniteOrZero(settings.StagePlotZoom);
        settings.StagePlotPanX     = FiniteOrZero(settings.StagePlotPanX);
        settings.StagePlotPanY     = FiniteOrZero(settings.StagePlotPanY);
        settings.PlotEditorZoom    = FiniteOrZero(settings.PlotEditorZoom);
        settings.PlotEditorPanX    = FiniteOrZero(settings.PlotEditorPanX);
        settings.PlotEditorPanY    = FiniteOrZero(settings.PlotEditorPanY);

        // The folder is created first because File.Create for the temporary file fails when the
        // folder doesn't exist. CreateDirectory does nothing if it already exists.
        var dir = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(dir);
        var tempPath = path + ".tmp";
        try
        {
            // The inner using block closes the temporary file before it is swapped in, so Replace,
            // Copy and Move see finished, closed content.
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, settings, JsonOptions);
            }
            if (File.Exists(path))
            {
                try
                {
                    // Swaps the new content over the existing file without keeping a backup; if
                    // Replace throws, the copy-then-delete fallback overwrites the file in place.
                    File.Replace(tempPath, path, destinationBackupFileName: null);
                }
                catch
                {
                    File.Copy(tempPath, path, overwrite: true);
                    File.Delete(tempPath);
                }
            }
            else
            {
                // With no existing file there is nothing to replace, so the temporary file is
                // simply renamed.
                File.Move(tempPath, path);
            }
        }
        catch
        {
            // Any failure, including one in the fallback, removes the leftover temporary file and
            // rethrows to the caller.
            if (File.Exists(tempPath)) File.Delete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// For example, PositiveInfinity or NaN becomes 0.0, while 1.5 stays 1.5.
    /// </summary>
    internal static double FiniteOrZero(double v) => double.IsFinite(v) ? v : 0.0;

    /// <summary>
    /// Copies the connection, stage and folder fields one to one. Members not listed keep whatever
    /// a new AppSettings holds, and a null argument throws NullReferenceException on the first
    /// read.
    /// </summary>
    public static AppSettings MigrateFrom(ShowSettings old)
    {
        return new AppSettings
        {
            SacnEnabled               = old.SacnEnabled,
            SacnUniverse1IpAddress    = old.SacnUniverse1IpAddress,
            SacnUniverse2IpAddress    = old.SacnUniverse2IpAddress,
            EnttecEnabled             = old.EnttecEnabled,
            EnttecUniverse1Port       = old.EnttecUniverse1Port,
            EnttecUniverse2Port       = old.EnttecUniverse2Port,
            StagePlayerIpAddress      = old.StagePlayerIpAddress,
            StagePlayerPort           = old.StagePlayerPort,
            StageWidthFeet            = old.StageWidthFeet,
            StageDepthFeet            = old.StageDepthFeet,
            ShowFilesFolder           = old.ShowFilesFolder,
            AudioLibraryFolder        = old.AudioLibraryFolder,
            VideoLibraryFolder        = old.VideoLibraryFolder,
            VideoScreen1Folder        = old.VideoScreen1Folder,
            VideoScreen2Folder        = old.VideoScreen2Folder,
        };
    }
}
