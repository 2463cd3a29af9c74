using System.Text.Json;
using System.Text.Json.Serialization;

namespace CueDirector.Services;

/// <summary>
/// Keeps each recording's <see cref="RecordingTag"/> in recording-tags.json beside the recordings,
/// keyed by file name, so the tags travel with the folder (and its backups).
/// </summary>
public static class RecordingTagStore
{
    public const string FileName = "recording-tags.json";

    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The folder's tags; none when the file is missing or (unless <paramref name="throwIfUnreadable"/>) unreadable.</summary>
    public static Dictionary<string, RecordingTag> Load(string folder, bool throwIfUnreadable = false)
    {
        try
        {
            var tags = JsonSerializer.Deserialize<Dictionary<string, RecordingTag>>(
                File.ReadAllText(Path.Combine(folder, FileName)), JsonOptions);
            // The deserializer builds a case-sensitive dictionary, so copy it to make name lookups
            // ignore case. A JSON null becomes an empty set.
            return new(tags ?? new(), StringComparer.OrdinalIgnoreCase);
        }
        catch when (!throwIfUnreadable || !File.Exists(Path.Combine(folder, FileName))) { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>Sets one recording's tag; None removes its entry (also used when a recording is deleted).</summary>
    public static void Set(string folder, string recordingFileName, RecordingTag tag)
    {
        // Load throws only when the file exists but cannot be read or parsed, so a corrupt file
        // stops the write and is never replaced by a file holding just this one tag.
        var tags = Load(folder, throwIfUnreadable: true); // never write over tags it could not read
        if (tag == RecordingTag.None) tags.Remove(recordingFileName);
        else tags[recordingFileName] = tag;
        // Rewrites the whole file every time, including its indentation and the enum names.
        File.WriteAllText(Path.Combine(folder, FileName), JsonSerializer.Serialize(tags, JsonOptions));
    }
}
