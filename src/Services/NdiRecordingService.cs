using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace CueDirector.Services;

/// <summary>
/// Records the program feed (the PTZ Main Output frames) with sound from the recording input device.
///
/// While recording, a writer thread pipes the latest frame as raw BGRA into ffmpeg at a constant
/// 1920×1080 / 30 fps (into a temp MKV), so the video keeps wall-clock time whatever rate the camera
/// delivers, and the input device is written to a temp WAV. Both sit in the ".incomplete" subfolder
/// of the recordings folder. <see cref="StopAsync"/> then muxes them into one MP4 (the processing pass).
/// During an intermission pause frames and audio are dropped, so the show plays straight through.
/// </summary>
public sealed partial class NdiRecordingService : IDisposable
{
    private const int Width = 1920, Height = 1080, Fps = 30;
    private const string TempFolderName = ".incomplete";

    private readonly object _frameLock = new();
    private byte[]? _latest;
    private int _latestWidth, _latestHeight, _latestStride;

    private Process? _encoder;
    private string _encoderLog = "";
    private Thread? _writer;
    private volatile bool _stopping;
    private bool _processing;
    private long _framesWritten;

    private WaveInEvent? _waveIn;
    private WaveFileWriter? _wav;
    private readonly ManualResetEventSlim _audioStopped = new(true);

    private string? _videoTemp, _audioTemp, _finalPath;

    public bool IsRecording { get; private set; }
    public bool IsPaused { get; private set; }
    public string? LastError { get; private set; }

    public bool Start(string showName)
    {
        if (IsRecording) return true;
        if (_processing)
        {
            LastError = "The last recording is still being processed; try again when it is saved.";
            return false;
        }
        LastError = null;
        var ffmpeg = FindFfmpeg();
        if (ffmpeg == null)
        {
            LastError = FfmpegMissingHint;
            return false;
        }

        try
        {
            var settings = App.Current.Settings;
            var folder = settings.VideoRecordingsFolder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CueDirector", "Recordings");
            var temp = Directory.CreateDirectory(Path.Combine(folder, TempFolderName)).FullName;
            _finalPath = Path.Combine(folder, RecordingFileName(showName, DateTime.Now));
            var stem = Path.GetFileNameWithoutExtension(_finalPath);
            _videoTemp = Path.Combine(temp, stem + ".mkv");
            _audioTemp = Path.Combine(temp, stem + ".wav");

            var (crf, preset) = QualityPreset(settings.RecordingQuality);
            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "-hide_banner", "-y", "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{Width}x{Height}",
                         "-r", $"{Fps}", "-i", "pipe:0", "-c:v", "libx264", "-preset", preset, "-crf", $"{crf}",
                         "-pix_fmt", "yuv420p", _videoTemp })
                psi.ArgumentList.Add(a);
            _encoderLog = "";
            _encoder = Process.Start(psi)!;
            _encoder.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _encoderLog = e.Data; };
            _encoder.BeginErrorReadLine();

            // The recording input falls back to the input chosen in Audio Settings.
            StartAudio(settings.RecordingAudioDeviceName is { Length: > 0 } chosen ? chosen : settings.AudioInputDeviceName);

            lock (_frameLock) _latest = null;
            _framesWritten = 0;
            _stopping = false;
            IsPaused = false;
            IsRecording = true;
            _writer = new Thread(WriteLoop) { IsBackground = true, Name = "Recording writer" };
            _writer.Start();
            return true;
        }
        catch (Exception ex)
        {
            LastError = "Recording could not start: " + ex.Message;
            FinishCapture();
            return false;
        }
    }

    /// <summary>Records from the input device named in settings (the default device when unset or gone);
    /// with no input device at all the recording has no sound.</summary>
    private void StartAudio(string deviceName)
    {
        var names = AudioDevices.InputNames();
        if (names.Count == 0) { _audioTemp = null; return; }

        int device = -1; // WAVE_MAPPER: the Windows default input
        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            device = names.FindIndex(n => n.Equals(deviceName, StringComparison.OrdinalIgnoreCase));
            if (device < 0) device = names.FindIndex(n => deviceName.StartsWith(n, StringComparison.OrdinalIgnoreCase));
        }

        var wav = new WaveFileWriter(_audioTemp, new WaveFormat(48000, 16, 2));
        // Built off the UI thread: WaveInEvent raises its events through the creating thread's
        // SynchronizationContext, and stopping waits for RecordingStopped without pumping the UI.
        var waveIn = Task.Run(() => new WaveInEvent
        {
            DeviceNumber = device,
            WaveFormat = wav.WaveFormat,
            BufferMilliseconds = 100,
        }).Result;
        waveIn.DataAvailable += (_, e) =>
        {
            if (IsPaused) return;
            lock (wav) if (_wav != null) wav.Write(e.Buffer, 0, e.BytesRecorded);
        };
        waveIn.RecordingStopped += (_, _) => _audioStopped.Set();
        _wav = wav;
        _waveIn = waveIn;
        _audioStopped.Reset();
        try { waveIn.StartRecording(); }
        catch { _audioStopped.Set(); throw; }
    }

    /// <summary>Takes a Main Output frame (BGRA); dropped while paused or not recording.</summary>
    public void PushFrame(byte[] bgra, int width, int height, int stride)
    {
        if (!IsRecording || IsPaused) return;
        lock (_frameLock)
        {
            _latest = bgra;
            _latestWidth = width;
            _latestHeight = height;
            _latestStride = stride;
        }
    }

    /// <summary>Intermission: while paused, frames and audio are dropped.</summary>
    public void SetPaused(bool paused)
    {
        if (IsRecording) IsPaused = paused;
    }

    /// <summary>Writes one frame per 1/30 s of un-paused time, repeating the latest frame as needed.</summary>
    private void WriteLoop()
    {
        var frame = new byte[Width * Height * 4];
        byte[]? shown = null;
        var clock = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        var active = TimeSpan.Zero;
        try
        {
            var stdin = _encoder!.StandardInput.BaseStream;
            while (!_stopping)
            {
                var now = clock.Elapsed;
                if (!IsPaused) active += now - last;
                last = now;
                long due = (long)(active.TotalSeconds * Fps);
                if (_framesWritten >= due) { Thread.Sleep(5); continue; }

                lock (_frameLock)
                {
                    if (_latest != null && !ReferenceEquals(_latest, shown))
                    {
                        Fit(_latest, _latestWidth, _latestHeight, _latestStride, frame);
                        shown = _latest;
                    }
                }
                while (_framesWritten < due && !_stopping)
                {
                    stdin.Write(frame, 0, frame.Length);
                    _framesWritten++;
                }
            }
        }
        catch (Exception ex)
        {
            LastError = "ffmpeg stopped taking video: " + (_encoderLog.Length > 0 ? _encoderLog : ex.Message);
        }
    }

    /// <summary>Copies a frame into the 1920×1080 output (nearest-neighbour when its size differs).</summary>
    private static void Fit(byte[] src, int w, int h, int stride, byte[] dst)
    {
        if (w <= 0 || h <= 0 || stride < w * 4 || src.Length < (long)stride * (h - 1) + w * 4) return;
        var dstPixels = MemoryMarshal.Cast<byte, int>(dst.AsSpan());
        for (int y = 0; y < Height; y++)
        {
            var srcRow = MemoryMarshal.Cast<byte, int>(src.AsSpan((y * h / Height) * stride, w * 4));
            var dstRow = dstPixels.Slice(y * Width, Width);
            if (w == Width) { srcRow.CopyTo(dstRow); continue; }
            for (int x = 0; x < Width; x++) dstRow[x] = srcRow[x * w / Width];
        }
    }

    /// <summary>
    /// Ends the capture, then muxes video and audio into the final MP4, reporting the processing
    /// pass in percent (a new recording can't start until it is done). Returns the file's path, or null (see <see cref="LastError"/>); on failure the
    /// temp files stay in the ".incomplete" folder so nothing is lost.
    /// </summary>
    public async Task<string?> StopAsync(IProgress<int>? progress)
    {
        if (!IsRecording) return null;
        _processing = true;
        try
        {
            var videoOk = await Task.Run(FinishCapture);
            var (video, audio, final) = (_videoTemp!, _audioTemp, _finalPath!);
            var total = TimeSpan.FromSeconds(_framesWritten / (double)Fps);
            if (!videoOk)
            {
                LastError ??= "ffmpeg could not write the video: " + _encoderLog;
                return null;
            }
            var ffmpeg = FindFfmpeg();
            if (ffmpeg == null) { LastError = FfmpegMissingHint; return null; }

            bool hasAudio = audio != null && File.Exists(audio) && new FileInfo(audio).Length > 44;
            var args = new List<string> { "-i", video };
            if (hasAudio) args.AddRange(new[] { "-i", audio!, "-map", "0:v", "-map", "1:a", "-c:a", "aac", "-b:a", "192k" });
            args.AddRange(new[] { "-c:v", "copy", "-movflags", "+faststart", final });

            var error = await RunFfmpegAsync(ffmpeg, args, total, progress);
            if (error != null)
            {
                LastError = "Processing failed: " + error;
                return null;
            }
            TryDelete(video);
            TryDelete(audio);
            return final;
        }
        finally { _processing = false; }
    }

    /// <summary>Stops the writer, the audio and the encoder; true when the temp video was written.</summary>
    private bool FinishCapture()
    {
        IsRecording = false;
        IsPaused = false;
        _stopping = true;
        _writer?.Join();
        _writer = null;

        if (_waveIn != null)
        {
            try { _waveIn.StopRecording(); } catch { }
            _audioStopped.Wait(5000);
            _waveIn.Dispose();
            _waveIn = null;
        }
        if (_wav != null)
        {
            var wav = _wav;
            lock (wav) { _wav = null; wav.Dispose(); }
        }

        var encoder = _encoder;
        _encoder = null;
        if (encoder == null) return false;
        try
        {
            try { encoder.StandardInput.Close(); } catch { }
            if (!encoder.WaitForExit(60000)) { try { encoder.Kill(true); } catch { } return false; }
            return encoder.ExitCode == 0 && File.Exists(_videoTemp);
        }
        finally { encoder.Dispose(); }
    }

    private static void TryDelete(string? path)
    {
        try { if (path != null) File.Delete(path); } catch { }
    }

    /// <summary>Closing mid-recording ends the capture cleanly; its temp files stay in ".incomplete".</summary>
    public void Dispose()
    {
        if (IsRecording) FinishCapture();
        _audioStopped.Dispose();
    }
}
