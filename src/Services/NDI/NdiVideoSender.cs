using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CueDirector.Services;

public sealed class NdiVideoSender : IDisposable
{
    private IntPtr _sendInstance;
    private readonly object _sendLock = new(); // held by each frame send and by Dispose's destroy, so no send outlives the instance
    private volatile bool _disposed;

    // ── MediaPlayer playback ──────────────────────────────────────────────────────
    private MediaPlayer?              _player;
    private DispatcherTimer?          _timer;
    private RenderTargetBitmap?       _rtb;
    private DrawingVisual?            _dv;
    private int     _width, _height, _stride;
    private float   _aspectRatio;
    private bool    _loops;
    private int     _fpsN, _fpsD;
    private string    _resolution    = "HD";
    private byte[][]? _buffers;
    private int       _bufIdx;
    private volatile bool _sendPending;

    // ── Intensity ─────────────────────────────────────────────────────────────────
    private byte[]? _intensityBuf;
    private float   _intensity = 1f;

    // ── Image mode ────────────────────────────────────────────────────────────────
    private bool    _isImage;
    private byte[]? _imageFrame;

    // ── First-loop frame caching ─────────────────────────────────────────────────
    private byte[][]? _cachedFrames;
    private int       _captureCount;
    private bool      _capturingFirstLoop;
    private bool      _preDecoded;
    private int       _frameIndex;

    // ── Warm-on-preview cache ────────────────────────────────────────────────────
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, WarmEntry> s_warmCache
        = new(StringComparer.OrdinalIgnoreCase);

    private sealed record WarmEntry(
        bool     IsImage,
        byte[]?  ImgFrame,
        byte[][]? Frames,
        int      FrameCount,
        long     SizeBytes,
        DateTime LastAccessedUtc);

    // Image extensions recognised by the sender.  Only these files use the still-image
    // path (FrameWorker / FreezePictureOnCond); all others go through MediaPlayer/FFmpeg.
    private static readonly System.Collections.Generic.HashSet<string> s_imageExts =
        new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp" };

    /// <summary>True when <paramref name="path"/> has an image extension the sender handles natively.</summary>
    public static bool IsImageFile(string path) =>
        s_imageExts.Contains(System.IO.Path.GetExtension(path));

    // Tracked so StopMedia can store a WarmEntry with the correct warm key.
    private string _currentFilePath  = "";
    private string _currentResolution = "HD";

    /// <summary>Raised when caching progresses.  Value 1.0 = pre-decoded and ready to loop.</summary>
    public event Action<double>? CachingProgressChanged;

    // ── Init ──────────────────────────────────────────────────────────────────────

    public NdiVideoSender(string ndiName, string group = "")
    {
        // Without NDI the handle stays zero, and every send path returns early.
        if (!NdiService.IsAvailable) return;

        IntPtr pName  = Marshal.StringToHGlobalAnsi(ndiName);
        // An empty or whitespace group is passed as a null pointer.
        IntPtr pGroup = string.IsNullOrWhiteSpace(group) ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(group);
        try
        {
            var settings = new NdiService.NDIlib_send_create_t
            {
                p_ndi_name    = pName,
                p_groups      = pGroup,
                clock_video   = 0,
                clock_audio   = 0
            };
            _sendInstance = NdiService.NDIlib_send_create(ref settings);
        }
        finally
        {
            Marshal.FreeHGlobal(pName);
            if (pGroup != IntPtr.Zero) Marshal.FreeHGlobal(pGroup);
        }
    }

    // ── Resolution lookup ─────────────────────────────────────────────────────────

    /// <summary>Canonical resolution string used throughout qlist files and the UI combobox.</summary>
    public static (int w, int h) ResolutionOf(string resolution) => resolution switch
    {
        "4K" => (3840, 2160),
        _    => (1920, 1080)   // "HD" and any unrecognised value
    };

    /// <summary>Playback frame rate in fps for the given resolution.</summary>
    public static double FrameRateOf(string resolution) => resolution switch
    {
        "4K" => 15.0,
        _    => 25.0          // "HD" and any unrecognised value
    };

    /// <summary>
    /// Rational rate: 25000/1000 gives 25 fps and 15000/1000 gives 15 fps, matching FrameRateOf.
    /// </summary>
    private static (int N, int D) FpsRational(string resolution) => resolution switch
    {
        "4K" => (15 * 1000, 1000),
        _    => (25 * 1000, 1000)   // "HD" and any unrecognised value
    };

    // ── Public API ────────────────────────────────────────────────────────────────

    /// <param name="resolution">"HD" or "4K"</param>
    public void Play(string filePath, string resolution, bool loops, byte intensity = 255)
    {
        if (_disposed || _sendInstance == IntPtr.Zero)
            return;
        // When unlicensed, nothing is stopped and nothing is started.
        if (!CueDirector.App.Current.IsLicensed) return;

        // Must run before the fields below change, so the previous clip's warm entry is saved
        // under its own path and resolution.
        StopMedia();

        (_width, _height) = ResolutionOf(resolution);
        // HD: 7680-byte stride and 8,294,400-byte buffers. 4K: 15,360-byte stride and
        // 33,177,600-byte buffers.
        _stride      = _width * 4;
        _aspectRatio = (float)_width / _height;
        _loops       = loops;
        _resolution  = resolution;
        _bufIdx      = 0;
        _buffers     = [new byte[_height * _stride], new byte[_height * _stride]];
        (_fpsN, _fpsD) = FpsRational(resolution);

        _intensity    = intensity / 255f;
        // 255 maps to 1.0 and needs no scaling buffer; 128 maps to about 0.502.
        _intensityBuf = _intensity < 0.999f ? new byte[_height * _stride] : null;

        // ── Warm cache lookup (on-demand, no pre-warm loop) ─────────────────────
        _isImage     = s_imageExts.Contains(Path.GetExtension(filePath));
        _currentFilePath  = filePath;
        _currentResolution = resolution;
        string key = WarmKey(filePath, resolution);

        if (s_warmCache.TryGetValue(key, out var entry))
        {
            // Refreshing the access time makes this entry the last one TrimWarmCache evicts.
            s_warmCache[key] = entry with { LastAccessedUtc = DateTime.UtcNow };
            // If the entry fits neither branch, nothing is loaded and each tick returns without
            // sending.
            if (entry.IsImage && entry.ImgFrame != null)
            {
                _isImage    = true;
                _imageFrame = entry.ImgFrame;
            }
            else if (!entry.IsImage && entry.Frames != null && entry.FrameCount > 0)
            {
                // Warm hit: skip live MediaPlayer and go straight to playback.
                _cachedFrames = entry.Frames;
                _captureCount = entry.FrameCount;
                _preDecoded   = true;
                _frameIndex   = 0;
                // Posted at Background priority on the calling thread's dispatcher, so handlers
                // run after Play has returned.
                Dispatcher.CurrentDispatcher.BeginInvoke(() =>
                    CachingProgressChanged?.Invoke(1.0), DispatcherPriority.Background);
            }
        }
        else if (_isImage)
        {
            BakeImageFrame(filePath);
        }
        else
        {
            _rtb        = new RenderTargetBitmap(_width, _height, 96, 96, PixelFormats.Pbgra32);
            _dv         = new DrawingVisual();
            _player     = new MediaPlayer();
            _player.MediaOpened += OnMediaOpened;
            _player.MediaEnded  += OnMediaEnded;
            _player.MediaFailed += OnMediaFailed;
            try
            {
                _player.Open(new Uri(filePath, UriKind.Absolute));
            }
            catch
            {
                // A bad path leaves no player and no timer. Progress 1.0 clears any caching
                // indicator.
                _player.MediaOpened -= OnMediaOpened;
                _player.MediaEnded  -= OnMediaEnded;
                _player.MediaFailed -= OnMediaFailed;
                _player = null;
                CachingProgressChanged?.Invoke(1.0);
                return;
            }
        }

        double fps = FrameRateOf(resolution);
        // HD ticks every 40 ms; 4K ticks about every 66.7 ms.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / fps)
        };
        _timer.Tick += OnTick;
        _timer.Start();
    }

    /// <summary>Updates the live intensity. Takes effect on the next timer tick.</summary>
    public void SetIntensity(byte intensity)
    {
        _intensity = intensity / 255f;
        // Before any Play or PushFrame the width is 0, so only the value is stored; Play allocates
        // the buffer.
        if (_width > 0 && _height > 0)
        {
            if (_intensity < 0.999f && _intensityBuf == null)
                _intensityBuf = new byte[_height * _stride];
            else if (_intensity >= 0.999f)
                _intensityBuf = null;
        }
    }

    public void Stop()
    {
        StopMedia();
        // The black frame is sent after StopMedia and uses the last size set by Play or PushFrame.
        SendBlackFrame();
    }

    /// <summary>
    /// Sends a single all-black frame at the currently configured resolution.
    /// Called on Stop so the NDI stream goes dark rather than holding the last
    /// composited frame (which may include the horizontal bar strip).
    /// </summary>
    void SendBlackFrame()
    {
        if (_disposed || _sendInstance == IntPtr.Zero || _width <= 0 || _height <= 0) return;

        int stride = _width * 4;
        var black  = new byte[_height * stride];
        // NDIlib_FourCC_type_BGRA; opaque alpha in every pixel.
        for (int i = 3; i < black.Length; i += 4) black[i] = 255;

        int   w      = _width;
        int   h      = _height;
        float aspect = _aspectRatio > 0 ? _aspectRatio : (float)w / h;
        // With no rate set by Play, 30000/1000 (30 fps) is advertised.
        int   fpsN   = _fpsN > 0 ? _fpsN : 30 * 1000;
        int   fpsD   = _fpsD > 0 ? _fpsD : 1000;
        IntPtr inst  = _sendInstance;

        _ = Task.Run(() =>
        {
            try
            {
                // Pinned so the array cannot move while the native send reads it.
                var handle = GCHandle.Alloc(black, GCHandleType.Pinned);
                try
                {
                    var frame = new NdiService.NDIlib_video_frame_v2_t
                    {
                        xres                 = w,
                        yres                 = h,
                        FourCC               = NdiService.FourCC_BGRA,
                        frame_rate_N         = fpsN,
                        frame_rate_D         = fpsD,
                        picture_aspect_ratio = aspect,
                        frame_format_type    = 1,       // Progressive
                        timecode             = long.MinValue,
                        p_data               = handle.AddrOfPinnedObject(),
                        line_stride_in_bytes = stride,
                        p_metadata           = IntPtr.Zero,
                        timestamp            = 0L,
                    };
                    // The handle is re-checked under the lock, so a send never runs after Dispose
                    // has destroyed the instance.
                    lock (_sendLock) if (_sendInstance != IntPtr.Zero) NdiService.NDIlib_send_send_video_v2(inst, ref frame);
                }
                finally { handle.Free(); }
            }
            catch { /* best-effort */ }
        });
    }

    /// <summary>
    /// Push one pre-composed BGRA frame to the NDI output.  Called by FrameWorker to send
    /// the multi-slot canvas (video pane + overlay buffer bars).  Does NOT touch the
    /// MediaPlayer pipeline — the caller owns frame generation.
    /// </summary>
    public void PushFrame(byte[] pixels, int w, int h, int stride)
    {
        if (_disposed || _sendInstance == IntPtr.Zero || pixels is null || w <= 0 || h <= 0) return;
        if (!CueDirector.App.Current.IsLicensed) return;

        float aspect = (float)w / h;
        IntPtr inst  = _sendInstance;
        // Recorded so a later SendBlackFrame matches the size last pushed.
        _width       = w;
        _height      = h;
        _aspectRatio = aspect;

        // The array is read later on a thread-pool thread, so the caller must not modify it after
        // pushing.
        _ = Task.Run(() =>
        {
            try
            {
                var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    var frame = new NdiService.NDIlib_video_frame_v2_t
                    {
                        xres                 = w,
                        yres                 = h,
                        FourCC               = NdiService.FourCC_BGRA,
                        frame_rate_N         = 30_000,
                        frame_rate_D         = 1_000,
                        picture_aspect_ratio = aspect,
                        frame_format_type    = 1,
                        timecode             = long.MinValue,
                        p_data               = handle.AddrOfPinnedObject(),
                        line_stride_in_bytes = stride,
                        p_metadata           = IntPtr.Zero,
                        timestamp            = 0L,
                    };
                    lock (_sendLock) if (_sendInstance != IntPtr.Zero) NdiService.NDIlib_send_send_video_v2(inst, ref frame);
                }
                finally { handle.Free(); }
            }
            catch { }
        });
    }

    // ── Internal ──────────────────────────────────────────────────────────────────

    private void StopMedia()
    {
        // Clear the caching indicator on stop AND transition.
        if (_capturingFirstLoop)
        {
            _capturingFirstLoop = false;
            CachingProgressChanged?.Invoke(1.0);
        }

        // Save warm entry so subsequent Play calls for this clip skip MF decoding.
        if (!string.IsNullOrEmpty(_currentFilePath))
        {
            string key = WarmKey(_currentFilePath, _currentResolution);
            var now = DateTime.UtcNow;
            if (_isImage && _imageFrame != null)
            {
                s_warmCache[key] = new WarmEntry(
                    IsImage: true, ImgFrame: _imageFrame, Frames: null, FrameCount: 0,
                    SizeBytes: _imageFrame.Length, LastAccessedUtc: now);
            }
            else if (_preDecoded && _cachedFrames != null && _captureCount > 0)
            {
                long total = 0;
                // Null slots count as zero bytes.
                for (int i = 0; i < _captureCount; i++) total += _cachedFrames[i]?.Length ?? 0;
                s_warmCache[key] = new WarmEntry(
                    IsImage: false, ImgFrame: null, Frames: _cachedFrames, FrameCount: _captureCount,
                    SizeBytes: total, LastAccessedUtc: now);
            }
            TrimWarmCache();
        }

        // The timer is stopped before the player closes, so no tick draws a closed player.
        if (_timer != null) { _timer.Stop(); _timer.Tick -= OnTick; _timer = null; }
        if (_player != null)
        {
            _player.MediaOpened -= OnMediaOpened;
            _player.MediaEnded  -= OnMediaEnded;
            _player.MediaFailed -= OnMediaFailed;
            _player.Close();
            _player = null;
        }
        _rtb        = null;
        _dv         = null;
        _buffers    = null;
        _imageFrame = null;
        _isImage    = false;
        _cachedFrames       = null;
        _captureCount       = 0;
        _capturingFirstLoop = false;
        _preDecoded         = false;
        _frameIndex         = 0;
        _intensityBuf       = null;
        _intensity          = 1f;
        // Clearing the path keeps a repeated StopMedia, such as Stop followed by Play, from saving
        // the entry again.
        _currentFilePath    = "";
    }

    // ── Warm cache helpers ────────────────────────────────────────────────────────────

    private static string WarmKey(string path, string resolution)
        => path.ToLowerInvariant() + "|" + resolution;

    /// <summary>Public alias of <see cref="WarmKey"/> for use by EnginePage and AddClipControl.</summary>
    public static string MakeWarmKey(string path, string resolution)
        => path.ToLowerInvariant() + "|" + resolution;

    /// <summary>
    /// Returns <see langword="true"/> if a fully pre-decoded frame cache already exists for
    /// the given file + resolution.  Used by the payload tester to skip re-pre-warming a
    /// clip on every button press.
    /// </summary>
    public static bool IsWarmed(string path, string resolution)
        => s_warmCache.ContainsKey(WarmKey(path, resolution));

    /// <summary>Removes a file+resolution entry from the warm cache immediately.
    /// Called before re-warming to prevent the old cache from being returned by
    /// the background warmer's IsWarmed check.</summary>
    public static void EvictFromCache(string warmKey)
        => s_warmCache.TryRemove(warmKey, out _);

    /// <summary>Clears every warm-cache entry regardless of file path.
    /// Called after SaveInventoriesToDisk so deleted clips release their RAM and
    /// so any newly-added clips in the Direct folder are eligible for warming.</summary>
    public static void EvictAll()
        => s_warmCache.Clear();

    /// <summary>
    /// The budget is a third of the memory available to the GC; for example, 16 GB gives about 5.33
    /// GB. The least recently accessed entries go first until the total fits. The list is a
    /// snapshot, so removal during the loop is allowed.
    /// </summary>
    private static void TrimWarmCache()
    {
        var gcInfo   = GC.GetGCMemoryInfo();
        long budget  = gcInfo.TotalAvailableMemoryBytes / 3;
        long total   = s_warmCache.Values.Sum(v => v.SizeBytes);
        if (total <= budget) return;
        foreach (var kvp in s_warmCache.OrderBy(kvp => kvp.Value.LastAccessedUtc).ToList())
        {
            if (total <= budget) break;
            if (s_warmCache.TryRemove(kvp.Key, out var removed))
                total -= removed.SizeBytes;
        }
    }

    /// <summary>
    /// The image is stretched to fill the whole frame, so its aspect ratio is not preserved. On
    /// failure _imageFrame stays null and ticks send nothing.
    /// </summary>
    private void BakeImageFrame(string filePath)
    {
        try
        {
            var src = new BitmapImage();
            src.BeginInit();
            src.UriSource   = new Uri(filePath, UriKind.Absolute);
            // OnLoad reads the file fully during EndInit, so the file is not kept open.
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.EndInit();
            src.Freeze();
            var rtb = new RenderTargetBitmap(_width, _height, 96, 96, PixelFormats.Pbgra32);
            var dv  = new DrawingVisual();
            using (var dc = dv.RenderOpen())
                dc.DrawImage(src, new Rect(0, 0, _width, _height));
            rtb.Render(dv);
            _imageFrame = new byte[_height * _stride];
            rtb.CopyPixels(_imageFrame, _stride, 0);
        }
        catch { }
    }

    private void OnMediaOpened(object? sender, EventArgs e)
    {
        if (_player is null) return;
        _player.Play();
        // Without a known duration, no cache is set up and every tick renders live.
        if (!_player.NaturalDuration.HasTimeSpan) return;

        // Size buffer generously: total frames in the natural duration rounded up,
        // plus a few spare slots so the wrap-around case never overflows.
        double fps        = FrameRateOf(_resolution);
        // Example: 10 s at 25 fps gives 250 + 4 = 254 slots; at HD that is 254 x 8,294,400 bytes,
        // about 2.1 GB.
        int    totalFrames = (int)(_player.NaturalDuration.TimeSpan.TotalSeconds * fps) + 4;
        long   estimated  = (long)totalFrames * _stride * _height;
        long   available  = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Caching is skipped if the estimate is not positive or exceeds half the available memory.
        if (estimated <= 0 || estimated > available / 2) return; // RAM guard

        _cachedFrames       = new byte[totalFrames][];
        _captureCount       = 0;
        _capturingFirstLoop = true;
    }

    private void OnMediaFailed(object? sender, ExceptionEventArgs e)
    {
        _capturingFirstLoop = false;
        CachingProgressChanged?.Invoke(1.0);  // clear caching indicator on missing/corrupt file
    }

    private void OnMediaEnded(object? sender, EventArgs e)
    {
        if (_disposed || _player is null) return;

        if (_capturingFirstLoop)
        {
            _capturingFirstLoop = false;
            // If no frame was captured, this falls through to ordinary looping or completion.
            if (_captureCount > 0)
            {
                // First full decode complete — switch to pre-decoded playback.
                _preDecoded = true;
                _frameIndex = 0;
                CachingProgressChanged?.Invoke(1.0);
                return;
            }
        }

        if (_loops)
        {
            _player.Position = TimeSpan.Zero;
            _player.Play();
            return;
        }
        CachingProgressChanged?.Invoke(1.0);  // signal completion (clear caching indicator)
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // While a send is still in flight, the tick's frame is dropped rather than queued.
        if (_disposed || _sendInstance == IntPtr.Zero || _sendPending) return;

        byte[]? src;

        if (_isImage)
        {
            src = _imageFrame;
            if (src == null) return;
        }
        else if (_preDecoded && _cachedFrames != null && _captureCount > 0)
        {
            // Serve pre-decoded frame — no MediaPlayer.Position check needed.
            src        = _cachedFrames[_frameIndex];
            // Looping wraps to frame 0; otherwise playback holds on the last frame.
            if (_loops)
                _frameIndex = (_frameIndex + 1) % _captureCount;
            else if (_frameIndex < _captureCount - 1)
                _frameIndex++;
        }
        else
        {
            if (_dv is null || _rtb is null || _player is null || _buffers is null) return;

            // Manual loop outside the first-cache pass: Play() resets Position to Zero at wrap.
            if (_loops && !_capturingFirstLoop && _player.NaturalDuration.HasTimeSpan)
            {
                var remaining = _player.NaturalDuration.TimeSpan - _player.Position;
                if (remaining.TotalMilliseconds > 0 && remaining.TotalMilliseconds < 200)
                {
                    _player.Position = TimeSpan.Zero;
                    _player.Play();
                }
            }
            try
            {
                using (var dc = _dv.RenderOpen())
                    dc.DrawVideo(_player, new Rect(0, 0, _width, _height));
                _rtb.Clear();
                _rtb.Render(_dv);
                byte[] buf = _buffers[_bufIdx];
                _rtb.CopyPixels(buf, _stride, 0);
                // Alternates between the two buffers on each tick.
                _bufIdx = 1 - _bufIdx;

                // Capture first-loop frame for subsequent pre-decoded playback.
                if (_capturingFirstLoop && _cachedFrames != null && _captureCount < _cachedFrames.Length)
                {
                    // A copy is needed because this buffer is overwritten two ticks later.
                    var copy = new byte[_stride * _height];
                    Array.Copy(buf, copy, buf.Length);
                    _cachedFrames[_captureCount++] = copy;
                    // Example: 127 of 254 slots reports 0.5.
                    CachingProgressChanged?.Invoke((double)_captureCount / _cachedFrames.Length);
                }

                src = buf;
            }
            catch { return; }
        }

        if (src == null) return;

        // Scaling writes into a separate buffer, so cached and image frames keep full brightness
        // for later ticks.
        if (_intensityBuf != null && _intensity < 0.999f)
            ApplyIntensity(src, _intensityBuf, _intensity);

        // Fields are snapshotted on the UI thread before the send moves to the thread pool.
        int   w      = _width;
        int   h      = _height;
        int   stride = _stride;
        float aspect = _aspectRatio;
        int   fpsN   = _fpsN;
        int   fpsD   = _fpsD;
        IntPtr inst  = _sendInstance;

        byte[] sendPixels = _intensityBuf ?? src;
        _sendPending = true;
        _ = Task.Run(() =>
        {
            try
            {
                var handle = GCHandle.Alloc(sendPixels, GCHandleType.Pinned);
                try
                {
                    var frame = new NdiService.NDIlib_video_frame_v2_t
                    {
                        xres                   = w,
                        yres                   = h,
                        FourCC                 = NdiService.FourCC_BGRA,
                        frame_rate_N           = fpsN,
                        frame_rate_D           = fpsD,
                        picture_aspect_ratio   = aspect,
                        frame_format_type      = 1,
                        timecode               = long.MinValue,
                        p_data                 = handle.AddrOfPinnedObject(),
                        line_stride_in_bytes   = stride,
                        p_metadata             = IntPtr.Zero,
                        timestamp              = 0L,
                    };
                    lock (_sendLock) if (_sendInstance != IntPtr.Zero) NdiService.NDIlib_send_send_video_v2(inst, ref frame);
                }
                finally { handle.Free(); }
            }
            catch { }
            finally   { _sendPending = false; }
        });
    }

    /// <summary>
    /// Example: 200 at f = 0.5 becomes 100; fractions are truncated. Alpha is always written as
    /// 255.
    /// </summary>
    private static void ApplyIntensity(byte[] src, byte[] dst, float f)
    {
        // BGRA layout; scale B, G, R by intensity; force A to 255 (NDI BGRA needs non-zero alpha).
        for (int i = 0; i < src.Length - 3; i += 4)
        {
            dst[i]     = (byte)(src[i]     * f);
            dst[i + 1] = (byte)(src[i + 1] * f);
            dst[i + 2] = (byte)(src[i + 2] * f);
            dst[i + 3] = 255;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopMedia();
        // Waits for any in-flight send to finish before destroying the instance.
        lock (_sendLock)
        {
            if (_sendInstance != IntPtr.Zero)
            {
                NdiService.NDIlib_send_destroy(_sendInstance);
                _sendInstance = IntPtr.Zero;
            }
        }
    }
}
