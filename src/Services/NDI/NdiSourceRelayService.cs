using System.Windows.Controls;
using NAudio.Wave;

namespace CueDirector.Services;

/// <summary>
/// Headlessly relays any NDI source over an outgoing NDI stream, optionally with audio
/// routed to a system output device. Used to make "Sources" (not PTZ cameras) appear in
/// the Video tab and on configured preview outputs that can't directly reach the source.
/// </summary>
public sealed class NdiSourceRelayService : IDisposable
{
    private readonly NdiVideoSender _sender;
    private NdiVideoReceiver? _receiver;
    private WaveOutEvent? _waveOut;
    private BufferedWaveProvider? _waveProvider;
    private int _audioSampleRate;
    private int _audioChannels;

    // Some sources briefly cut out both NDI video and audio. Rather than going black the
    // relay holds the last frame and keeps re-pushing it ~10/sec during any gap so downstream
    // receivers keep getting frames and never flip to "No Input". (Audio remains silent
    // during the gap — it's absent from the source itself.)
    private System.Threading.Timer? _keepAliveTimer;
    private byte[]? _lastFramePixels;
    private int _lastFrameW, _lastFrameH, _lastFrameStride;
    private long _lastPushTicksUtc;
    /// <summary>
    /// 100 ms is 1,000,000 ticks at 100 ns per tick. A re-push happens only after at least this
    /// long without any push.
    /// </summary>
    private static readonly long KeepAliveTicks = TimeSpan.FromMilliseconds(100).Ticks;

    public bool IsRelaying { get; private set; }
    public string? SourceName { get; private set; }

    // Headless receiver still needs an Image target to schedule writes onto the UI dispatcher.
    private readonly Image _headlessTarget = new();

    public NdiSourceRelayService(NdiVideoSender sender)
    {
        _sender = sender;
    }

    public void Start(string sourceName, string? sourceUrl)
    {
        // A blank name is ignored, and any relay already running keeps going.
        if (string.IsNullOrWhiteSpace(sourceName)) return;
        // The previous receiver, timer and audio device are released before a new receiver is
        // created.
        Stop();

        _receiver = new NdiVideoReceiver(
            sourceName,
            _headlessTarget,
            sourceUrl: sourceUrl,
            captureAudio: true);
        _receiver.RawFrameAvailable += OnVideoFrame;
        _receiver.RawAudioAvailable += OnAudioFrame;

        SourceName = sourceName;
        IsRelaying = true;

        // Ticks run on a thread-pool thread every 100 ms, starting after 100 ms. RepushLastFrame
        // decides on each tick whether a frame is actually sent.
        _keepAliveTimer = new System.Threading.Timer(_ => RepushLastFrame(), null, 100, 100);
    }

    public void Stop()
    {
        if (!IsRelaying) return;

        _keepAliveTimer?.Dispose();
        _keepAliveTimer = null;
        // Cleared under the same lock OnVideoFrame writes under, so a later tick finds nothing to
        // re-push.
        lock (_lastFrameLock) _lastFramePixels = null;

        _receiver?.Dispose();
        _receiver = null;

        IsRelaying = false;
        SourceName = null;

        _sender.Stop();
        StopAudio();
    }

    private readonly object _lastFrameLock = new();

    private void OnVideoFrame(byte[] pixels, int w, int h, int stride)
    {
        lock (_lastFrameLock)
        {
            // Keeps a reference, not a copy. The receiver allocates a fresh array for every frame,
            // so this one is not overwritten later.
            _lastFramePixels = pixels;
            _lastFrameW = w;
            _lastFrameH = h;
            _lastFrameStride = stride;
        }
        _sender.PushFrame(pixels, w, h, stride);
        // Stamped after the push so the keep-alive timer measures the gap since real video last
        // went out.
        Interlocked.Exchange(ref _lastPushTicksUtc, DateTime.UtcNow.Ticks);
    }

    /// <summary>
    /// Re-pushes the most recent captured frame if the feed has actually gone quiet.
    /// Fires every ~100 ms.
    /// </summary>
    private void RepushLastFrame()
    {
        var last = Interlocked.Read(ref _lastPushTicksUtc);
        // Example: a last push 40 ms ago returns here; a last push 120 ms ago re-sends the held
        // frame.
        if (DateTime.UtcNow.Ticks - last < KeepAliveTicks) return;

        byte[]? pixels;
        int w, h, stride;
        lock (_lastFrameLock)
        {
            pixels = _lastFramePixels;
            w = _lastFrameW;
            h = _lastFrameH;
            stride = _lastFrameStride;
        }
        if (pixels == null) return;

        _sender.PushFrame(pixels, w, h, stride);
        Interlocked.Exchange(ref _lastPushTicksUtc, DateTime.UtcNow.Ticks);
    }

    private void OnAudioFrame(float[] interleaved, int sampleRate, int channels)
    {
        // The first audio frame opens the device. A change of rate or channel count rebuilds the
        // output for the new format.
        if (_waveProvider == null || _audioSampleRate != sampleRate || _audioChannels != channels)
        {
            StopAudio();
            _audioSampleRate = sampleRate;
            _audioChannels = channels;
            // Holds up to 2 s of audio. When full, incoming samples are dropped instead of
            // throwing.
            _waveProvider = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels))
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(2)
            };
            _waveOut = new WaveOutEvent { DeviceNumber = AudioDevices.PlaybackDeviceNumber };
            _waveOut.Init(_waveProvider);
            _waveOut.Play();
        }

        // Example: 960 stereo samples are 1920 floats, which gives 7680 bytes.
        var bytes = new byte[interleaved.Length * sizeof(float)];
        Buffer.BlockCopy(interleaved, 0, bytes, 0, bytes.Length);
        _waveProvider.AddSamples(bytes, 0, bytes.Length);
    }

    private void StopAudio()
    {
        try { _waveOut?.Stop(); } catch { /* device may already be gone */ }
        _waveOut?.Dispose();
        _waveOut = null;
        _waveProvider = null;
        // Zero never matches a real rate, so the next audio frame rebuilds the output.
        _audioSampleRate = 0;
        _audioChannels = 0;
    }

    public void Dispose() => Stop();
}
