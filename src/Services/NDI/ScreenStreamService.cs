/*
 * Captures the primary screen on a background thread and sends it through the NDI sender as BGRA
 * frames. Start reads the screen 1 resolution from settings, gets the frame size and rate from
 * NdiVideoSender, and launches CaptureLoop. Stop clears the volatile flag, joins the thread, then
 * stops the sender. CaptureLoop creates its own GDI handles and releases them in its finally
 * block.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CueDirector.Services;

/// <summary>
/// Streams the primary screen over an NDI sender (the "Stream Screen" presentation mode).
/// A background thread grabs the desktop with GDI, scaled to fit the sender's resolution
/// (letterboxed), at the sender's frame rate, and pushes each frame as BGRA.
/// </summary>
public sealed class ScreenStreamService : IDisposable
{
    private readonly NdiVideoSender _sender;
    private Thread? _thread;
    /// <summary>
    /// Volatile because the capture thread polls it while Start and Stop set it from another
    /// thread.
    /// </summary>
    private volatile bool _running;

    public bool IsStreaming => _running;

    public ScreenStreamService(NdiVideoSender sender)
    {
        _sender = sender;
    }

    public void Start()
    {
        // Prevents a second capture thread; while streaming, calling Start again keeps the
        // resolution it began with.
        if (_running) return;
        string resolution = App.Current.Settings.NdiOutput.Screen1Resolution;
        var (w, h) = NdiVideoSender.ResolutionOf(resolution);
        double fps = NdiVideoSender.FrameRateOf(resolution);

        _running = true;
        _thread = new Thread(() => CaptureLoop(w, h, fps)) { IsBackground = true, Name = "Screen stream" };
        _thread.Start();
    }

    public void Stop()
    {
        if (!_running) return;
        // Cleared before Join so the loop exits after its current frame; the sender is stopped
        // only once the thread can no longer push.
        _running = false;
        _thread?.Join();
        _thread = null;
        _sender.Stop();
    }

    public void Dispose() => Stop();

    private void CaptureLoop(int w, int h, double fps)
    {
        int stride = w * 4;
        // PushFrame sends asynchronously, so frames rotate through a few buffers.
        var buffers = new[] { new byte[h * stride], new byte[h * stride], new byte[h * stride] };
        var header = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = -h, // top-down
            biPlanes = 1, biBitCount = 32,
        };

        IntPtr screenDc = GetDC(IntPtr.Zero);
        IntPtr memDc    = CreateCompatibleDC(screenDc);
        // When this fails it returns zero, the loop condition then runs no frames, and finally
        // still releases the DCs.
        IntPtr dib      = CreateDIBSection(screenDc, ref header, 0, out IntPtr bits, IntPtr.Zero, 0);
        IntPtr oldBmp   = SelectObject(memDc, dib);
        SetStretchBltMode(memDc, HALFTONE);
        var clock = Stopwatch.StartNew();
        // Whole milliseconds, e.g. 30 fps gives 1000 / 30 = 33 ms per frame.
        int interval = (int)(1000 / fps);
        try
        {
            for (long frame = 0; _running && dib != IntPtr.Zero; frame++)
            {
                long started = clock.ElapsedMilliseconds;
                // Read on every frame so a change of screen resolution is followed.
                int sw = GetSystemMetrics(SM_CXSCREEN), sh = GetSystemMetrics(SM_CYSCREEN);
                // Letterbox fit, e.g. a 2560×1600 screen into 1920×1080: scale = min(0.75, 0.675)
                // = 0.675, giving 1728×1080 drawn at x = 96.
                double scale = Math.Min((double)w / sw, (double)h / sh);
                int dw = (int)(sw * scale), dh = (int)(sh * scale);
                StretchBlt(memDc, (w - dw) / 2, (h - dh) / 2, dw, dh, screenDc, 0, 0, sw, sh, SRCCOPY);
                // Drawing may be batched, so it must finish before the DIB bits are read directly.
                GdiFlush();

                // Three buffers in turn (frame % 3), so a buffer is not overwritten while an
                // earlier push may still be sending it.
                var pixels = buffers[frame % buffers.Length];
                Marshal.Copy(bits, pixels, 0, pixels.Length);
                for (int i = 3; i < pixels.Length; i += 4) pixels[i] = 255; // GDI leaves alpha at 0
                _sender.PushFrame(pixels, w, h, stride);

                // Sleeps only for what is left of the interval; a frame that took longer than the
                // interval is followed at once by the next.
                int wait = interval - (int)(clock.ElapsedMilliseconds - started);
                if (wait > 0) Thread.Sleep(wait);
            }
        }
        finally
        {
            SelectObject(memDc, oldBmp);
            DeleteObject(dib);
            DeleteDC(memDc);
            ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    // ── GDI ───────────────────────────────────────────────────

    private const int SM_CXSCREEN = 0, SM_CYSCREEN = 1, HALFTONE = 4;
    private const uint SRCCOPY = 0x00CC0020;

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hDc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hDc);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hDc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(IntPtr hDc, int mode);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr hDc, ref BITMAPINFOHEADER header, uint usage,
                                                  out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(IntPtr dest, int xDest, int yDest, int wDest, int hDest,
                                          IntPtr src, int xSrc, int ySrc, int wSrc, int hSrc, uint rop);
}
