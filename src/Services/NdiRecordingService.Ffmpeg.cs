using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CueDirector.Services;

/// <summary>
/// The ffmpeg side of recording, shared by the recorder, thumbnails, previews and Publish:
/// finding the user's ffmpeg, the quality presets, recording file names and running ffmpeg
/// with progress. ffmpeg is a separate program the user installs; CueDirector never ships it.
/// </summary>
public sealed partial class NdiRecordingService
{
    public const string FfmpegMissingHint =
        "ffmpeg was not found. Install ffmpeg (ffmpeg.org) and add its folder to PATH, " +
        "or put ffmpeg in an \"ffmpeg\" folder beside CueDirector.";

    private static string? _ffmpegPath;

    /// <summary>
    /// Full path of ffmpeg: the app folder, its ffmpeg subfolder, then PATH; null when absent.
    /// A found path is cached; absence is not, so an ffmpeg installed later is picked up.
    /// </summary>
    public static string? FindFfmpeg() =>
        _ffmpegPath ??= FindFfmpeg(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("PATH"));

    internal static string? FindFfmpeg(string baseDir, string? pathVariable)
    {
        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var dirs = new[] { baseDir, Path.Combine(baseDir, "ffmpeg") }
            .Concat((pathVariable ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        foreach (var dir in dirs)
        {
            try
            {
                var candidate = Path.Combine(dir.Trim().Trim('"'), exe);
                if (File.Exists(candidate)) return candidate;
            }
            catch { /* malformed PATH entry */ }
        }
        return null;
    }

    /// <summary>x264 rate factor and preset for Settings.RecordingQuality (Low / Medium / High).
    /// The presets stay fast enough to encode 1080p live.</summary>
    internal static (int Crf, string Preset) QualityPreset(string? quality) => quality switch
    {
        "Low"  => (28, "veryfast"),
        "High" => (18, "faster"),
        _      => (23, "veryfast"),
    };

    /// <summary>"&lt;show&gt; yyyy-MM-dd HH-mm-ss.mp4", with the characters Windows forbids in file names replaced.</summary>
    internal static string RecordingFileName(string showName, DateTime start) =>
        $"{RecordingPrefix(showName)}{start:yyyy-MM-dd HH-mm-ss}.mp4";

    /// <summary>True when the file name is one of this show's recordings (or something made from one).</summary>
    internal static bool IsRecordingOf(string fileName, string showName) =>
        fileName.StartsWith(RecordingPrefix(showName), StringComparison.OrdinalIgnoreCase);

    /// <summary>When a recording started, read back from its file name; null for other names.</summary>
    internal static DateTime? RecordingStart(string fileName)
    {
        var m = Regex.Match(fileName, @"\d{4}-\d\d-\d\d \d\d-\d\d-\d\d");
        return m.Success && DateTime.TryParseExact(m.Value, "yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var start) ? start : null;
    }

    private static string RecordingPrefix(string showName)
    {
        var safe = Regex.Replace(showName ?? "", @"[<>:""/\\|?*\x00-\x1F]", "_").Trim().TrimEnd('.');
        return (safe.Length == 0 ? "Recording" : safe) + " ";
    }

    /// <summary>
    /// Runs ffmpeg to the end, reporting 0–100 % of <paramref name="total"/> from its -progress
    /// output. Returns null on success, else the last lines ffmpeg logged. Cancelling kills it.
    /// </summary>
    internal static async Task<string?> RunFfmpegAsync(string ffmpeg, IEnumerable<string> args, TimeSpan total,
        IProgress<int>? progress, CancellationToken cancel = default)
    {
        var log = new Queue<string>();
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "-hide_banner", "-nostdin", "-y", "-nostats", "-progress", "pipe:1" }.Concat(args))
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            p.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                lock (log) { log.Enqueue(e.Data); if (log.Count > 6) log.Dequeue(); }
            };
            p.OutputDataReceived += (_, e) =>
            {
                if (ParseProgress(e.Data, total) is int percent) progress?.Report(percent);
            };
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            try { await p.WaitForExitAsync(cancel); }
            catch (OperationCanceledException)
            {
                // Kill returns before the process is gone; wait so the caller can delete its output.
                try { p.Kill(true); p.WaitForExit(5000); } catch { }
                throw;
            }
            if (p.ExitCode == 0) { progress?.Report(100); return null; }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return ex.Message; }
        lock (log) return log.Count > 0 ? string.Join("\n", log) : "ffmpeg failed.";
    }

    /// <summary>Percent done from one "-progress" line (out_time_us / out_time_ms are both microseconds).</summary>
    internal static int? ParseProgress(string? line, TimeSpan total)
    {
        if (line is null || total <= TimeSpan.Zero) return null;
        var m = Regex.Match(line, @"^out_time_[mu]s=(\d+)$");
        if (!m.Success || !long.TryParse(m.Groups[1].Value, out var us)) return null;
        return (int)Math.Clamp(us / 10.0 / total.TotalMilliseconds, 0, 99);
    }

    /// <summary>Duration and whether there is an audio stream, read from ffmpeg's description of the file.</summary>
    internal static async Task<(TimeSpan? Duration, bool HasAudio)> ProbeAsync(string ffmpeg, string path)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                ArgumentList = { "-hide_banner", "-nostdin", "-i", path },
            };
            using var p = Process.Start(psi)!;
            var info = await p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            return ParseProbe(info);
        }
        catch { return (null, false); }
    }

    internal static (TimeSpan? Duration, bool HasAudio) ParseProbe(string info)
    {
        var m = Regex.Match(info, @"Duration: (\d+):(\d\d):(\d\d(?:\.\d+)?)");
        TimeSpan? duration = m.Success
            ? new TimeSpan(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), 0)
              + TimeSpan.FromSeconds(double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture))
            : null;
        return (duration, Regex.IsMatch(info, @"Stream #.*: Audio:"));
    }
}
