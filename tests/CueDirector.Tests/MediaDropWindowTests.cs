/*
 * Tests MediaDropWindow.CopyInto, which copies dropped files into a zone's folder. It copies only
 * allowed extensions and returns the (copied, skipped) counts. In a numbered zone each file gets a
 * three-digit prefix: it keeps its own number when that number is free and otherwise takes the
 * lowest free one. A plain zone keeps names and creates its folder.
 */
using CueDirector.Views;

namespace CueDirector.Tests;

public sealed class MediaDropWindowTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("mediadrop").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Source(string fileName)
    {
        // Each source file holds its own name as content, so a replaced file can be told from the
        // older one.
        var dir = Directory.CreateDirectory(Path.Combine(_root, "src")).FullName;
        var path = Path.Combine(dir, fileName);
        File.WriteAllText(path, fileName);
        return path;
    }

    private string[] Library(string folder) =>
        Directory.GetFiles(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray()!;

    [Fact]
    public void NumberedZoneKeepsFreeNumbersAndRenumbersTheRest()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "Screen 1")).FullName;
        File.WriteAllText(Path.Combine(folder, "001 Intro.mp4"), "old");
        File.WriteAllText(Path.Combine(folder, "003 Song.mp4"), "old");
        var zone = new MediaDropWindow.Zone("Screen 1", folder, [".mp4", ".png"], true);

        var result = MediaDropWindow.CopyInto(zone, [
            Source("001 Other.mp4"),  // number taken → lowest free (2)
            Source("003 Song.mp4"),   // same file again → keeps its number, replaces it
            Source("Backdrop.PNG"),   // no number → next free (4)
            Source("010 Finale.mp4"), // free number → kept
            Source("20240517193000 Clip.mp4"), // date-time stamp, too long for a number → next free (5)
            Source("notes.txt"),      // wrong type → skipped
        ]);

        // Five copied, and notes.txt skipped.
        Assert.Equal((5, 1), result);
        // Backdrop.PNG is accepted against ".png" and keeps its upper-case extension in the new
        // name.
        Assert.Equal(["001 Intro.mp4", "002 Other.mp4", "003 Song.mp4", "004 Backdrop.PNG", "005 20240517193000 Clip.mp4", "010 Finale.mp4"], Library(folder));
        // The content is the dropped file's name, so the drop replaced the old "old" file.
        Assert.Equal("003 Song.mp4", File.ReadAllText(Path.Combine(folder, "003 Song.mp4")));
    }

    [Fact]
    public void PlainZoneCreatesItsFolderAndKeepsNames()
    {
        var folder = Path.Combine(_root, "Audio", "Sound Effects");
        var zone = new MediaDropWindow.Zone("Sound Effects", folder, [".mp3"], false);

        var result = MediaDropWindow.CopyInto(zone, [Source("01 Thunder.MP3")]);

        Assert.Equal((1, 0), result);
        Assert.Equal(["01 Thunder.MP3"], Library(folder));
    }
}
