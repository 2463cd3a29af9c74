namespace CueDirector.Services;

/// <summary>
/// Gives the Publish trim preview a file MediaElement can play. CueDirector's own recordings are
/// already MP4 and play as they are; anything else is remuxed once by ffmpeg into an MP4 cached at
/// %LOCALAPPDATA%\CueDirector\RecordingPreviews\&lt;sha&gt;.mp4, keyed on path + last-write time
/// like the thumbnails, so an edited or moved file gets a fresh copy.
/// </summary>
public static class RecordingPreviewCacheService
{
    static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CueDirector", "RecordingPreviews");

    public static async Task<(string? Path, string? Error)> GetPlayablePathAsync(string recordingPath)
    {
        if (!File.Exists(recordingPath)) return (null, "the recording no longer exists.");
        if (Path.GetExtension(recordingPath).Equals(".mp4", StringComparison.OrdinalIgnoreCase))
            return (Path.GetFullPath(recordingPath), null);

        var ffmpeg = NdiRecordingService.FindFfmpeg();
        if (ffmpeg == null) return (null, NdiRecordingService.FfmpegMissingHint);

        var cachePath = CachePathFor(recordingPath);
        if (File.Exists(cachePath)) return (cachePath, null);

        Directory.CreateDirectory(CacheDir);
        var partPath = cachePath + ".part.mp4";
        var error = await NdiRecordingService.RunFfmpegAsync(ffmpeg,
            new[] { "-i", recordingPath, "-c:v", "copy", "-c:a", "aac", "-movflags", "+faststart", partPath },
            TimeSpan.Zero, null);
        if (error != null)
        {
            try { File.Delete(partPath); } catch { }
            return (null, error);
        }
        File.Move(partPath, cachePath, overwrite: true);
        return (cachePath, null);
    }

    static string CachePathFor(string videoPath) =>
        Path.Combine(CacheDir, VideoThumbnailService.CacheKey(videoPath) + ".mp4");
}
