using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using CueDirector.Models;

namespace CueDirector.Services;

/// <summary>
/// A show package: one zip with the show's .cue, its PDF script and the media its cues name.
/// It uses the backup archive's layout ("Show Files/", "PDF Scripts/", "Audio Files/",
/// "Video Screen 1/", "Video Library/", "Video Screen 2/"), so Media Libraries → Restore reads
/// it back into the receiving computer's folders. Media keep their names and their subfolder
/// inside the library, since cues find media by name.
/// </summary>
public static class ShowPackageService
{
    public sealed record PackageFile(string SourcePath, string EntryName);

    /// <summary>The files to pack, and the names (media or script) that no folder has.</summary>
    public static (List<PackageFile> Files, List<string> Missing) Plan(ShowFile show, string showPath, AppSettings settings)
    {
        var files = new List<PackageFile>();
        var missing = new List<string>();
        var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string source, string archive, string? library)
        {
            var rel = library != null && IsInside(library, source)
                ? Path.GetRelativePath(library, source)
                : Path.GetFileName(source);
            var entry = archive + "/" + rel.Replace('\\', '/');
            if (entries.Add(entry)) files.Add(new PackageFile(source, entry));
        }
        void Missing(string name)
        {
            if (!missing.Contains(name, StringComparer.OrdinalIgnoreCase)) missing.Add(name);
        }
        // A full path stored on the cue.
        void AddPath(string? path, string archive, string? library)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            if (File.Exists(path)) Add(path, archive, library);
            else Missing(Path.GetFileName(path));
        }
        // A name without extension, looked up in the library folders in turn (as playback does).
        void AddNamed(string? name, params (string? Folder, string Archive)[] libraries)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            foreach (var (folder, archive) in libraries)
                if (ResolveMediaFile(name, folder) is { } path) { Add(path, archive, folder); return; }
            Missing(name);
        }

        Add(showPath, "Show Files", null);
        AddPath(show.ScriptPath, "PDF Scripts", settings.PdfScriptsFolder);

        (string? Folder, string Archive) audio = (settings.AudioLibraryFolder, "Audio Files");
        (string? Folder, string Archive) screen2 = (settings.VideoScreen2Folder, "Video Screen 2");
        var screen1 = new (string?, string)[] { (settings.VideoScreen1Folder, "Video Screen 1"), (settings.VideoLibraryFolder, "Video Library") };
        foreach (var cue in show.Cues)
        {
            AddNamed(cue.AudioFileName, audio);
            AddPath(cue.AudioAction?.AudioFilePath, audio.Archive, audio.Folder);
            AddPath(cue.TimelineAudioFilePath, audio.Archive, audio.Folder);
            AddNamed(cue.VideoFileName, screen1);
            AddNamed(cue.VideoScreen2FileName, screen2);
            foreach (var marker in cue.TimelineMarkers)
            {
                AddNamed(marker.VideoFileName, screen1);
                AddNamed(marker.VideoScreen2FileName, screen2);
            }
        }
        return (files, missing);
    }

    /// <summary>
    /// Writes the zip (through a temp file, so a failed export leaves no half package). The packed show
    /// names its script relative to itself, as Restore lays them out, so it finds it on any computer.
    /// </summary>
    public static void Export(IEnumerable<PackageFile> files, string zipPath)
    {
        var tempPath = zipPath + ".tmp";
        var script = files.FirstOrDefault(f => f.EntryName.StartsWith("PDF Scripts/"));
        try
        {
            using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
                foreach (var f in files)
                {
                    if (script == null || !f.EntryName.StartsWith("Show Files/"))
                    {
                        zip.CreateEntryFromFile(f.SourcePath, f.EntryName, CompressionLevel.Fastest);
                        continue;
                    }
                    var show = JsonNode.Parse(File.ReadAllText(f.SourcePath))!;
                    show["scriptPath"] = "../" + script.EntryName;
                    using var writer = new StreamWriter(zip.CreateEntry(f.EntryName, CompressionLevel.Fastest).Open());
                    writer.Write(show.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                }
            File.Move(tempPath, zipPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    // Same lookup as FixtureCanvasPanel.ResolveMediaFile: base name, any extension, any subfolder.
    private static string? ResolveMediaFile(string nameNoExt, string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        try
        {
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), nameNoExt,
                    StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    private static bool IsInside(string folder, string path)
    {
        var rel = Path.GetRelativePath(Path.GetFullPath(folder), Path.GetFullPath(path));
        return !rel.StartsWith("..") && !Path.IsPathRooted(rel);
    }
}
