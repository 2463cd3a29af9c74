using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace CueDirector.Services;

/// <summary>
/// Extracts a single PNG frame from a recorded video via the local ffmpeg
/// binary and caches the result on disk so repeated opens of the library are
/// instant. Cache lives at %LOCALAPPDATA%\CueDirector\RecordingThumbs\<sha>.png,
/// keyed on file path + last-write timestamp so editing/moving a file
/// invalidates the thumb automatically.
/// </summary>
public static class VideoThumbnailService
{
    static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CueDirector", "RecordingThumbs");

    /// <summary>
    /// Returns a thumbnail for the given video, generating it on demand if it
    /// isn't already cached. Returns null if ffmpeg is missing or extraction
    /// fails — caller decides on a placeholder.
    /// </summary>
    public static async Task<BitmapImage?> GetThumbnailAsync(string videoPath, int width = 320)
    {
        var ffmpeg = NdiRecordingService.FindFfmpeg();
        if (ffmpeg == null) return null;

        var cachePath = CachePathFor(videoPath);
        if (!File.Exists(cachePath))
        {
            Directory.CreateDirectory(CacheDir);
            if (!await Task.Run(() => GrabFrame(ffmpeg, videoPath, cachePath, width)))
                return null;
        }

        try
        {
            var bytes = await File.ReadAllBytesAsync(cachePath);
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Drop the cached thumbnail so the next call regenerates it.</summary>
    public static void InvalidateCache(string videoPath)
    {
        try { File.Delete(CachePathFor(videoPath)); } catch { }
    }

    /// <summary>
    /// Pull one frame ~1 second in (cheap, skips black fade-ins) and scale to
    /// the requested width while preserving aspect ratio (-1).
    /// </summary>
    static bool GrabFrame(string ffmpegPath, string videoPath, string outputPngPath, int width)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList =
                {
                    "-y",
                    "-ss", "00:00:01",
                    "-i", videoPath,
                    "-frames:v", "1",
                    "-vf", $"scale={width}:-1",
                    outputPngPath
                }
            };
            using var p = Process.Start(startInfo);
            if (p == null) return false;
            p.OutputDataReceived += (_, __) => { };
            p.ErrorDataReceived += (_, __) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(15000))
            {
                try { p.Kill(true); } catch { }
                return false;
            }
            return File.Exists(outputPngPath);
        }
        catch
        {
            return false;
        }
    }

    static string CachePathFor(string videoPath) => Path.Combine(CacheDir, CacheKey(videoPath) + ".png");

    /// <summary>A cache file name for a video: its path and last write time, hashed.</summary>
    internal static string CacheKey(string videoPath)
    {
        DateTime modified;
        try { modified = File.GetLastWriteTimeUtc(videoPath); }
        catch { modified = DateTime.MinValue; }
        var key = $"{videoPath}|{modified:O}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
    }
}
