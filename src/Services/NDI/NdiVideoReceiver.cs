/*
 * Connects to one NDI source and polls the NDI capture call on a background thread. Each video
 * frame is copied into a managed BGRA array and drawn into the given Image on that Image's
 * dispatcher thread. When audio is requested, each audio frame is converted from per-channel
 * blocks to interleaved floats and raised directly on the capture thread. IsConnected turns true
 * when a frame is drawn while disconnected, and false when capture reports an error. Construction
 * leaves the receiver inert if NDI is unavailable or no receiver is created; Dispose stops the
 * thread, destroys the native receiver and clears the image.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CueDirector.Services;

/// <summary>
/// Receives an NDI stream and renders it into an Image control.
/// Raises ConnectionStateChanged when signal is gained or lost.
/// Raises RawFrameAvailable with BGRA pixel data.
/// </summary>
public sealed class NdiVideoReceiver : IDisposable
{
    /// <summary>
    /// Stays IntPtr.Zero when NDI is unavailable, the name is blank or create fails. In those cases
    /// no thread runs and RecvHandle reports zero.
    /// </summary>
    private IntPtr _recvInstance;
    private Thread? _recvThread;
    private volatile bool _running;
    private bool _disposed;

    private readonly Image _targetImage;
    private readonly Dispatcher _dispatcher;
    private readonly bool _captureAudio;

    /// <summary>
    /// Reused for every frame of the same cropped size, and replaced only when the width or cropped
    /// height changes.
    /// </summary>
    private WriteableBitmap? _bitmap;
    private int _currentWidth;
    private int _currentHeight;

    public bool IsConnected { get; private set; }

    /// <summary>Raised on the UI thread when signal state changes.</summary>
    public event Action<bool>? ConnectionStateChanged;

    /// <summary>
    /// Raised on the UI thread with the raw BGRA pixel data, the (cropped) frame
    /// dimensions, and the byte stride.
    /// </summary>
    public event Action<byte[], int, int, int>? RawFrameAvailable;

    /// <summary>
    /// Raised on the NDI capture background thread with interleaved float audio captured
    /// from the source (rate + channel count match the source's native format).
    /// </summary>
    public event Action<float[], int, int>? RawAudioAvailable;

    // Pixels to crop off the bottom of every frame before rendering/dimensioning, removing
    // the tally bar some cameras draw along the bottom edge.
    private const int TallyCropRows = 24;

    // Properties exposed for callers that need to send tally back to the NDI source (e.g. preview).
    public bool IsDisposed => _disposed;
    public IntPtr RecvHandle => _recvInstance;

    /// <summary>
    /// The dispatcher is captured before the early return, so Dispose can still clear the image on
    /// an inert receiver.
    /// </summary>
    public NdiVideoReceiver(string sourceName, Image targetImage, string? sourceUrl = null, bool captureAudio = false)
    {
        _targetImage = targetImage;
        _dispatcher = targetImage.Dispatcher;
        _captureAudio = captureAudio;

        if (!NdiService.IsAvailable || string.IsNullOrWhiteSpace(sourceName)) return;

        IntPtr sourceNamePtr = IntPtr.Zero;
        IntPtr urlPtr = IntPtr.Zero;
        IntPtr recvNamePtr = IntPtr.Zero;

        try
        {
            sourceNamePtr = Marshal.StringToHGlobalAnsi(sourceName);
            recvNamePtr = Marshal.StringToHGlobalAnsi("CueDirector");
            if (!string.IsNullOrWhiteSpace(sourceUrl))
                urlPtr = Marshal.StringToHGlobalAnsi(sourceUrl);

            var create = new NdiService.NDIlib_recv_create_v3_t
            {
                source_ndi_name = sourceNamePtr,
                source_url_address = urlPtr,
                color_format = NdiService.ColorFormat_BGRX_BGRA,
                bandwidth = NdiService.Bandwidth_Highest,
                allow_video_fields = 0,
                p_ndi_recv_name = recvNamePtr
            };
            // Receives the highest bandwidth, with fields disallowed, in a BGRA-style color
            // format, which UpdateBitmap writes as Bgra32.
            _recvInstance = NdiService.NDIlib_recv_create_v3(ref create);
        }
        finally
        {
            if (sourceNamePtr != IntPtr.Zero) Marshal.FreeHGlobal(sourceNamePtr);
            if (urlPtr != IntPtr.Zero) Marshal.FreeHGlobal(urlPtr);
            if (recvNamePtr != IntPtr.Zero) Marshal.FreeHGlobal(recvNamePtr);
        }

        if (_recvInstance == IntPtr.Zero) return;

        // Clear tally on the source (neither program nor preview).
        var tally = new NdiService.NDIlib_tally_t { on_program = false, on_preview = false };
        NdiService.NDIlib_recv_set_tally(_recvInstance, ref tally);

        _running = true;
        _recvThread = new Thread(ReceiveLoop)
        {
            IsBackground = true,
            Name = "NDI-Recv-" + sourceName[..Math.Min(sourceName.Length, 30)]
        };
        _recvThread.Start();
    }

    /// <summary>
    /// Both frame structs are reused across iterations. Each is reset to default after being freed,
    /// so stale pointers never carry into the next capture.
    /// </summary>
    private void ReceiveLoop()
    {
        var videoFrame = new NdiService.NDIlib_video_frame_v2_t();
        var audioFrame = new NdiService.NDIlib_audio_frame_v3_t();

        while (_running && _recvInstance != IntPtr.Zero)
        {
            int frameType;
            try
            {
                // Waits up to 1000 ms, which also bounds how long Dispose waits for the loop to
                // notice that _running is cleared.
                frameType = _captureAudio
                    ? NdiService.NDIlib_recv_capture_v3_with_audio(_recvInstance, ref videoFrame, ref audioFrame, IntPtr.Zero, 1000)
                    : NdiService.NDIlib_recv_capture_v3(_recvInstance, ref videoFrame, IntPtr.Zero, IntPtr.Zero, 1000);
            }
            catch { break; }

            // Skips handling a frame after Dispose has begun, because the native receiver is about
            // to be destroyed.
            if (!_running) break;

            if (frameType == NdiService.FrameTypeVideo && videoFrame.p_data != IntPtr.Zero)
            {
                int width  = videoFrame.xres;
                int height = videoFrame.yres;
                int stride = videoFrame.line_stride_in_bytes;
                var srcPtr = videoFrame.p_data;

                // A frame with non-positive dimensions is still returned to NDI before it is
                // skipped.
                if (width <= 0 || height <= 0 || stride <= 0)
                {
                    try { NdiService.NDIlib_recv_free_video_v2(_recvInstance, ref videoFrame); } catch { }
                    videoFrame = new NdiService.NDIlib_video_frame_v2_t();
                    continue;
                }

                // For example, a 1920×1080 frame with a 7680-byte stride copies 8,294,400 bytes.
                // The copy is made before the frame is freed, because drawing happens later on the
                // UI thread.
                int totalBytes = height * stride;
                var pixels = new byte[totalBytes];
                try { Marshal.Copy(srcPtr, pixels, 0, totalBytes); } catch { }
                try { NdiService.NDIlib_recv_free_video_v2(_recvInstance, ref videoFrame); } catch { }
                videoFrame = new NdiService.NDIlib_video_frame_v2_t();

                // Queued rather than invoked, so the capture thread never blocks on the UI thread.
                _dispatcher.BeginInvoke(() => UpdateBitmap(pixels, width, height, stride));
            }
            else if (frameType == NdiService.FrameTypeAudio && _captureAudio && audioFrame.p_data != IntPtr.Zero)
            {
                int sampleRate   = audioFrame.sample_rate;
                int channels     = audioFrame.no_channels;
                int samples      = audioFrame.no_samples;
                int strideBytes  = audioFrame.channel_stride_in_bytes;
                nint srcPtr      = audioFrame.p_data;

                // Channels arrive as separate blocks that are strideBytes apart. With 2 channels
                // and 3 samples, the interleaved output is L0 R0 L1 R1 L2 R2.
                if (sampleRate > 0 && channels > 0 && samples > 0)
                {
                    try
                    {
                        var interleaved = new float[samples * channels];
                        var perChannel = new float[samples];
                        for (int c = 0; c < channels; c++)
                        {
                            Marshal.Copy(srcPtr + c * strideBytes, perChannel, 0, samples);
                            for (int s = 0; s < samples; s++)
                                interleaved[s * channels + c] = perChannel[s];
                        }
                        RawAudioAvailable?.Invoke(interleaved, sampleRate, channels);
                    }
                    catch { }
                }

                // Freed even when the frame was skipped or conversion threw.
                try { NdiService.NDIlib_recv_free_audio_v3(_recvInstance, ref audioFrame); } catch { }
                audioFrame = new NdiService.NDIlib_audio_frame_v3_t();
            }
            else if (frameType == NdiService.FrameTypeError)
            {
                // Only an error result marks the signal lost. Timeouts with no frame leave
                // IsConnected unchanged. The 500 ms sleep spaces out retries.
                if (IsConnected)
                {
                    IsConnected = false;
                    _dispatcher.BeginInvoke(() => ConnectionStateChanged?.Invoke(false));
                }
                Thread.Sleep(500);
            }
        }
    }

    private void UpdateBitmap(byte[] pixels, int w, int h, int stride)
    {
        // Frames queued before Dispose are dropped here, so nothing is drawn after teardown.
        if (!_running || _disposed) return;

        // Crop off the bottom tally bar. Reducing the reported height makes the bitmap and
        // any RawFrameAvailable consumers use the cropped dimensions.
        h = Math.Max(1, h - TallyCropRows);

        try
        {
            // With the crop applied, a 1920×1080 source yields a 1920×1056 bitmap. A frame of 24
            // rows or fewer still gets a height of 1.
            if (_bitmap == null || _currentWidth != w || _currentHeight != h)
            {
                _bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                _currentWidth = w;
                _currentHeight = h;
                _targetImage.Source = _bitmap;
            }

            var rect = new Int32Rect(0, 0, w, h);
            // The original stride is kept, so only the first h rows of the full buffer are written
            // and the bottom rows are ignored.
            _bitmap.WritePixels(rect, pixels, stride, 0);

            // Consumers receive the uncropped buffer together with the cropped height, so they
            // must use stride and h rather than the array length.
            RawFrameAvailable?.Invoke(pixels, w, h, stride);

            if (!IsConnected)
            {
                IsConnected = true;
                ConnectionStateChanged?.Invoke(true);
            }
        }
        catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _running = false;

        _recvThread?.Join(2000);

        if (_recvInstance != IntPtr.Zero)
        {
            try { NdiService.NDIlib_recv_destroy(_recvInstance); } catch { }
            _recvInstance = IntPtr.Zero;
        }

        // Dispatched because the Image belongs to the UI thread, while Dispose may be called from
        // elsewhere.
        _dispatcher.BeginInvoke(() => _targetImage.Source = null);
    }
}
