using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CueDirector.Models;

/// <summary>
/// One show (.cue file): its script, its cues, its mics and credits.
/// Fixtures, lighting states and <see cref="Settings"/> are legacy fields kept so that
/// older show files still hand their rig and settings over to <see cref="AppSettings"/>.
/// </summary>
public sealed class ShowFile
{
    /// <summary>
    /// Files without the key load as version 1.
    /// </summary>
    [JsonPropertyName("version")]        public int                 Version        { get; set; } = 1;
    [JsonPropertyName("name")]           public string              Name           { get; set; } = string.Empty;
    [JsonPropertyName("scriptPath")]     public string?             ScriptPath     { get; set; }
    [JsonPropertyName("startPage")]      public int                 StartPage      { get; set; }
    [JsonPropertyName("isTrainingShow")] public bool                IsTrainingShow { get; set; }
    [JsonPropertyName("cues")]           public List<CompoundCue>   Cues           { get; set; } = new();
    [JsonPropertyName("x32Mics")]        public List<X32MicChannel> X32Mics        { get; set; } = new();
    /// <summary>
    /// Null for a show without credits; CreditsProfile.CreateDefaultTemplate gives a starting set.
    /// </summary>
    [JsonPropertyName("credits")]        public CreditsProfile?     Credits        { get; set; }

    // ── Legacy (pre-AppSettings) ────────────────────────────────────────
    [JsonPropertyName("fixtures")]       public List<FixtureInstance> Fixtures       { get; set; } = new();
    [JsonPropertyName("lightingStates")] public List<LightingState>   LightingStates { get; set; } = new();
    /// <summary>
    /// Null in shows saved after settings moved to AppSettings.
    /// </summary>
    [JsonPropertyName("settings")]       public ShowSettings?         Settings       { get; set; }
}

/// <summary>The settings that older show files carried inside them; read once by <see cref="AppSettingsSerializer.MigrateFrom"/>.</summary>
public sealed class ShowSettings
{
    [JsonPropertyName("sacnEnabled")]            public bool    SacnEnabled            { get; set; }
    [JsonPropertyName("sacnUniverse1IpAddress")] public string  SacnUniverse1IpAddress { get; set; } = string.Empty;
    [JsonPropertyName("sacnUniverse2IpAddress")] public string  SacnUniverse2IpAddress { get; set; } = string.Empty;
    [JsonPropertyName("enttecEnabled")]          public bool    EnttecEnabled          { get; set; }
    [JsonPropertyName("enttecUniverse1Port")]    public string  EnttecUniverse1Port    { get; set; } = string.Empty;
    [JsonPropertyName("enttecUniverse2Port")]    public string  EnttecUniverse2Port    { get; set; } = string.Empty;
    [JsonPropertyName("stagePlayerIpAddress")]   public string  StagePlayerIpAddress   { get; set; } = string.Empty;
    /// <summary>
    /// Defaults: port 8080 and a 40 by 30 ft stage; a legacy file without these keys migrates with
    /// them.
    /// </summary>
    [JsonPropertyName("stagePlayerPort")]        public int     StagePlayerPort        { get; set; } = 8080;
    [JsonPropertyName("stageWidthFeet")]         public double  StageWidthFeet         { get; set; } = 40.0;
    [JsonPropertyName("stageDepthFeet")]         public double  StageDepthFeet         { get; set; } = 30.0;
    [JsonPropertyName("showFilesFolder")]        public string? ShowFilesFolder        { get; set; }
    [JsonPropertyName("audioLibraryFolder")]     public string? AudioLibraryFolder     { get; set; }
    [JsonPropertyName("videoLibraryFolder")]     public string? VideoLibraryFolder     { get; set; }
    [JsonPropertyName("videoScreen1Folder")]     public string? VideoScreen1Folder     { get; set; }
    [JsonPropertyName("videoScreen2Folder")]     public string? VideoScreen2Folder     { get; set; }
}

/// <summary>Reads and writes .cue show files (JSON).</summary>
public static class ShowFileSerializer
{
    /// <summary>
    /// Same named-float handling as settings, so NaN and Infinity in a show load instead of
    /// throwing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented        = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        NumberHandling       = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    /// Starts with no script, cues, mics or credits.
    /// </summary>
    public static ShowFile CreateNew(string name) => new() { Name = name };

    public static async Task<ShowFile> LoadAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        // A file holding the JSON literal null becomes InvalidDataException. Malformed JSON and a
        // missing file throw from the reader itself.
        var show = await JsonSerializer.DeserializeAsync<ShowFile>(stream, JsonOptions)
                   ?? throw new InvalidDataException($"{Path.GetFileName(path)} is not a show file.");
        // A relative script path (the bundled demo show's) is relative to the show file's folder.
        if (!string.IsNullOrEmpty(show.ScriptPath) && !Path.IsPathRooted(show.ScriptPath))
            show.ScriptPath = Path.GetFullPath(show.ScriptPath, Path.GetDirectoryName(Path.GetFullPath(path))!);
        return show;
    }

    /// <summary>Writes to a temp file, then replaces the target, so a failed save never truncates the show.</summary>
    public static async Task SaveAsync(ShowFile show, string path)
    {
        // The full path makes a bare file name resolve to the current folder. Otherwise
        // GetDirectoryName would give an empty string, and CreateDirectory throws on that.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tempPath = path + ".tmp";
        try
        {
            await using (var stream = File.Create(tempPath))
                await JsonSerializer.SerializeAsync(stream, show, JsonOptions);
            // One move with overwrite swaps the new file in, so the old show stays whole until
            // then.
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // The .tmp is removed and the error rethrown; the target file is not touched on this
            // path.
            if (File.Exists(tempPath)) File.Delete(tempPath);
            throw;
        }
    }
}
