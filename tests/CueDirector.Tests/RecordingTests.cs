/*
 * Tests recording and show-packaging helpers. CreditsRenderService builds the sections to render.
 * NdiRecordingService finds ffmpeg, parses its progress and probe output, and names recording
 * files. RecordingTagStore keeps tags in a JSON file in the recordings folder. ShowPackageService
 * plans and zips a show with its script and the media it names, in a folder layout that restores
 * by plain extraction. Each test gets its own temp folder, and Touch creates a file and its
 * folders under it.
 */
using System.IO.Compression;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Tests;

public sealed class RecordingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cd-rec-").FullName;
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Touch(params string[] parts)
    {
        var path = Path.Combine(new[] { _dir }.Concat(parts).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        return path;
    }

    private static CreditsRole Role(string name, params string[] people) =>
        new() { Name = name, People = people.Select(p => new CreditPerson { Name = p }).ToList() };

    [Fact]
    public void EffectiveCredits_KeepOnlyRolesWithPeople_InStandardOrder_WithoutTouchingTheProfile()
    {
        var profile = new CreditsProfile
        {
            Sections =
            [
                new() { Name = "Band", Roles = [Role("Keys", "Ann")] },
                new() { Name = "Crew", Roles = [Role("Sound Operator"), Role("Stage Crew", "Bo")] },
                new() { Name = "Design", Roles = [Role("Lighting Design")] },
                new() { Name = "cast", Roles = [Role("Juliet", "Cy")] },
            ],
        };

        // Design has no role with people and disappears; the remaining sections come out as cast,
        // Crew, Band rather than in profile order.
        var effective = CreditsRenderService.BuildEffectiveSections(profile);

        Assert.Equal(["cast", "Crew", "Band"], effective.Select(s => s.Name));
        Assert.Equal(["Stage Crew"], effective[1].Roles.Select(r => r.Name));
        // The profile keeps its empty role and its order, and clearing people in the result leaves
        // the profile's list intact, so the result is built from copies down to the people lists.
        Assert.Equal(2, profile.Sections[1].Roles.Count);
        Assert.Equal("Band", profile.Sections[0].Name);
        effective[0].Roles[0].People.Clear();
        Assert.Single(profile.Sections[3].Roles[0].People);
        // A null profile gives an empty list.
        Assert.Empty(CreditsRenderService.BuildEffectiveSections(null));
    }

    [Fact]
    public void FindFfmpeg_SearchesAppFolder_ItsFfmpegFolder_ThenPath_AndReportsAbsence()
    {
        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var app = Directory.CreateDirectory(Path.Combine(_dir, "app")).FullName;
        var onPath = Path.Combine(_dir, "tools");

        // Nothing exists yet, so the result is null.
        Assert.Null(NdiRecordingService.FindFfmpeg(app, onPath));
        var fromPath = Touch("tools", exe);
        // The path string is split on the platform separator, and a missing entry is passed over.
        Assert.Equal(fromPath, NdiRecordingService.FindFfmpeg(app, "nowhere" + Path.PathSeparator + onPath));
        var bundledBeside = Touch("app", "ffmpeg", exe);
        // An ffmpeg subfolder of the app folder wins over the path.
        Assert.Equal(bundledBeside, NdiRecordingService.FindFfmpeg(app, onPath));
        var inAppFolder = Touch("bin", exe); // another app folder: on Linux its "ffmpeg" would be the ffmpeg folder's name
        Assert.Equal(inAppFolder, NdiRecordingService.FindFfmpeg(Path.GetDirectoryName(inAppFolder)!, onPath));
    }

    [Fact]
    public void FfmpegOutput_GivesProgressDurationAndAudio()
    {
        var total = TimeSpan.FromSeconds(200);
        // 50,000,000 µs is 50 s of 200 s, so 25 percent.
        Assert.Equal(25, NdiRecordingService.ParseProgress("out_time_us=50000000", total));
        // 250,000,000 is past the 200 s total in either unit, and the result is capped at 99,
        // never 100.
        Assert.Equal(99, NdiRecordingService.ParseProgress("out_time_ms=250000000", total));
        // A value that is not a number gives null.
        Assert.Null(NdiRecordingService.ParseProgress("out_time_us=N/A", total));

        var (duration, hasAudio) = NdiRecordingService.ParseProbe(
            "  Duration: 01:02:03.50, start: 0.000000, bitrate: 5000 kb/s\n" +
            "  Stream #0:0: Video: h264\n  Stream #0:1(und): Audio: aac (LC), 48000 Hz, stereo");
        // The fraction after the seconds is read as hundredths of a second: .50 is 500 ms.
        Assert.Equal(new TimeSpan(0, 1, 2, 3, 500), duration);
        // Audio is reported when a stream line says Audio.
        Assert.True(hasAudio);
        Assert.False(NdiRecordingService.ParseProbe("Stream #0:0: Video: h264").HasAudio);
    }

    [Fact]
    public void RecordingNames_AreSafeFileNames_AndFindTheShowsRecordings()
    {
        var name = NdiRecordingService.RecordingFileName("Romeo: Act 1?", new DateTime(2026, 3, 4, 19, 30, 5));
        // The colon and question mark become underscores, and the start time is appended as
        // year-month-day hours-minutes-seconds before .mp4.
        Assert.Equal("Romeo_ Act 1_ 2026-03-04 19-30-05.mp4", name);
        Assert.True(NdiRecordingService.IsRecordingOf(name, "Romeo: Act 1?"));
        // A shorter title that is only a prefix of the show name does not match.
        Assert.False(NdiRecordingService.IsRecordingOf(name, "Romeo"));
        Assert.Equal(new DateTime(2026, 3, 4, 19, 30, 5), NdiRecordingService.RecordingStart(name));
        // A name without a time stamp yields null.
        Assert.Null(NdiRecordingService.RecordingStart("Romeo (Published).mp4"));
        // An empty show name falls back to "Recording".
        Assert.Equal("Recording 2026-03-04 19-30-05.mp4", NdiRecordingService.RecordingFileName("", new DateTime(2026, 3, 4, 19, 30, 5)));
    }

    [Fact]
    public void RecordingTags_PersistBesideTheRecordings_AndNoneRemovesTheEntry()
    {
        RecordingTagStore.Set(_dir, "Show 1.mp4", RecordingTag.Production);
        RecordingTagStore.Set(_dir, "Show 2.mp4", RecordingTag.Practice);
        RecordingTagStore.Set(_dir, "Show 2.mp4", RecordingTag.None);

        var tags = RecordingTagStore.Load(_dir);
        // Load matches file names ignoring case, and setting None removed the Show 2 entry.
        Assert.Equal(RecordingTag.Production, tags["show 1.mp4"]);
        Assert.False(tags.ContainsKey("Show 2.mp4"));
        // A folder without a tag file gives an empty map.
        Assert.Empty(RecordingTagStore.Load(Path.Combine(_dir, "none")));

        // A tag file it can't read (here a tag it doesn't know) is not written over with one tag.
        var file = Path.Combine(_dir, RecordingTagStore.FileName);
        File.WriteAllText(file, """{ "Show 1.mp4": "Production", "Show 3.mp4": "Rehearsal" }""");
        // Set reads the whole file before writing, so a parse failure throws and leaves the file
        // as it was.
        Assert.ThrowsAny<Exception>(() => RecordingTagStore.Set(_dir, "Show 4.mp4", RecordingTag.Practice));
        Assert.Contains("Show 3.mp4", File.ReadAllText(file));
    }

    [Fact]
    public async Task ShowPackage_PacksShowScriptAndNamedMedia_InTheRestoreLayout()
    {
        var settings = new AppSettings
        {
            PdfScriptsFolder = Path.Combine(_dir, "pdf"),
            AudioLibraryFolder = Path.Combine(_dir, "audio"),
            VideoScreen1Folder = Path.Combine(_dir, "s1"),
            VideoLibraryFolder = Path.Combine(_dir, "lib"),
            VideoScreen2Folder = Path.Combine(_dir, "s2"),
        };
        var showPath = Touch("shows", "Hamlet.cue");
        Touch("audio", "Music", "Overture.mp3");
        Touch("audio", "Unused.mp3");
        Touch("s1", "001 Castle.mp4");
        Touch("lib", "Ghost.mov");
        Touch("s2", "Sky.png");
        var show = new ShowFile
        {
            ScriptPath = Touch("pdf", "Hamlet.pdf"),
            Cues =
            [
                new() { AudioFileName = "Overture", VideoFileName = "001 Castle" },
                new()
                {
                    TimelineAudioFilePath = Touch("elsewhere", "Storm.wav"),
                    TimelineMarkers = [new() { VideoFileName = "Ghost", VideoScreen2FileName = "Sky" }],
                    VideoScreen2FileName = "Lost",
                },
                new() { AudioFileName = "overture" },
            ],
        };

        await ShowFileSerializer.SaveAsync(show, showPath);

        // Plan resolves names without extension against the settings folders, including subfolders
        // such as Music. It takes the timeline audio path as given and counts "overture" once. It
        // leaves Unused.mp3 out and returns the names it can't find.
        var (files, missing) = ShowPackageService.Plan(show, showPath, settings);
        var zipPath = Path.Combine(_dir, "Hamlet.zip");
        ShowPackageService.Export(files, zipPath);

        using var zip = ZipFile.OpenRead(zipPath);
        // Storm.wav lies outside the audio folder and lands at the top of Audio Files; other media
        // keep their path below their folder.
        Assert.Equal(
            new[] { "Audio Files/Music/Overture.mp3", "Audio Files/Storm.wav", "PDF Scripts/Hamlet.pdf",
                    "Show Files/Hamlet.cue", "Video Library/Ghost.mov", "Video Screen 1/001 Castle.mp4", "Video Screen 2/Sky.png" },
            zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        Assert.Equal(["Lost"], missing);
    }

    [Fact]
    public async Task ShowPackage_RestoredOnAnotherComputer_FindsItsScript()
    {
        var settings = new AppSettings { PdfScriptsFolder = Path.Combine(_dir, "pdf") };
        var showPath = Path.Combine(_dir, "shows", "Hamlet.cue");
        var show = new ShowFile { ScriptPath = Touch("pdf", "Acts", "Hamlet.pdf") };
        await ShowFileSerializer.SaveAsync(show, showPath);
        var zipPath = Path.Combine(_dir, "Hamlet.zip");
        ShowPackageService.Export(ShowPackageService.Plan(show, showPath, settings).Files, zipPath);

        // Restore unpacks "Show Files/" and "PDF Scripts/" into the other computer's folders of those names.
        var other = Path.Combine(_dir, "other");
        ZipFile.ExtractToDirectory(zipPath, other);
        var restored = await ShowFileSerializer.LoadAsync(Path.Combine(other, "Show Files", "Hamlet.cue"));
        // After extraction the script is found under the other computer's PDF Scripts folder, with
        // its Acts subfolder kept.
        Assert.Equal(Path.Combine(other, "PDF Scripts", "Acts", "Hamlet.pdf"), restored.ScriptPath);
    }
}
