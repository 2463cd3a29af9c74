/*
 * Wraps the NDI 6 native library for a WPF app. It points .NET's DllImport probing at the
 * installed NDI runtime, initializes the library, and runs a background thread that polls an NDI
 * finder and publishes the discovered source names with their ip:port URLs. Initialize must come
 * first. RefreshDiscovery and Shutdown stop and join the discovery thread before destroying the
 * finder, and Shutdown destroys the library last. The discovery thread swaps the name list and URL
 * map under a lock that the lookup methods also take, and it raises SourcesChanged through the WPF
 * dispatcher. The receive, PTZ and send declarations and struct layouts are exposed for other
 * classes to call directly.
 */
using System.Runtime.InteropServices;

namespace CueDirector.Services;

/// <summary>
/// NDI 6 SDK P/Invoke wrapper. Handles source discovery.
/// Loads the native runtime dynamically from the NDI installer location.
/// </summary>
public static class NdiService
{
    /// <summary>
    /// Set only after NDIlib_initialize returns true. It gates StartDiscovery, RefreshDiscovery and
    /// the library destroy in Shutdown, and it is reported as IsAvailable.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Kept apart from _initialized because a failed initialize leaves _initialized false while the
    /// resolver is already installed.
    /// </summary>
    private static bool _resolverSet;
    /// <summary>
    /// Native finder handle shared with the discovery thread. IntPtr.Zero means no finder exists,
    /// and it also ends the discovery loop.
    /// </summary>
    private static IntPtr _findInstance;
    private static Thread? _discoveryThread;
    /// <summary>
    /// Volatile so the discovery thread sees the flag cleared by Shutdown or RefreshDiscovery on
    /// its next check, without taking a lock.
    /// </summary>
    private static volatile bool _running;

    // ── Public state ──────────────────────────────────────────

    /// <summary>True once the NDI runtime has been loaded and initialized.</summary>
    public static bool IsAvailable => _initialized;

    /// <summary>Current list of discovered NDI source names.</summary>
    public static IReadOnlyList<string> Sources { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Returns the IPv4 address for a source, or null if unknown.
    /// </summary>
    public static string? GetIpForSource(string ndiName)
    {
        // Reads under the same lock the discovery thread holds while it clears and refills the
        // map, so a lookup never sees it half rebuilt.
        lock (_lock)
        {
            if (!_sourceUrls.TryGetValue(ndiName, out var url)) return null;
            // url format is "ip:port" e.g. "10.1.27.103:5961"
            var colonIdx = url.IndexOf(':');
            // Only the text before the first colon is returned. A URL with no colon, or one that
            // starts with a colon, comes back whole.
            return colonIdx > 0 ? url[..colonIdx] : url;
        }
    }

    /// <summary>
    /// Returns the stored ip:port string unchanged, or null for an unknown name or for a source
    /// that was discovered without a URL.
    /// </summary>
    public static string? GetUrlForSource(string ndiName)
    {
        lock (_lock) return _sourceUrls.TryGetValue(ndiName, out var url) ? url : null;
    }

    /// <summary>
    /// Initialize NDI and start background discovery.
    /// Safe to call once at app startup.
    /// </summary>
    public static void Initialize(Models.PtzNdiSettings settings)
    {
        // Once initialized, further calls do nothing, even with different settings.
        // RefreshDiscovery is the way to apply new settings.
        if (_initialized) return;

        // Set DLL import resolver so .NET finds the NDI runtime in the right location.
        // Once only: a second set throws, and Initialize is retried while NDI is missing.
        if (!_resolverSet) NativeLibrary.SetDllImportResolver(typeof(NdiService).Assembly, ResolveDll);
        _resolverSet = true;

        // Returning before _initialized is set leaves the service retryable: a later Initialize
        // call repeats the load and initialize attempt.
        try
        {
            if (!NDIlib_initialize()) return;
        }
        catch
        {
            // Any exception here leaves IsAvailable false and starts no discovery. One case is the
            // library failing to load when ResolveDll returns IntPtr.Zero and default probing also
            // finds nothing.
            return; // NDI runtime not installed — degrade silently
        }

        _initialized = true;
        StartDiscovery(settings);
    }

    /// <summary>
    /// Tears down in dependency order: stop and join the loop, destroy the finder, then destroy the
    /// library. When nothing was started, each step finds nothing to do.
    /// </summary>
    public static void Shutdown()
    {
        _running = false;
        _discoveryThread?.Join(); // the finder must outlive the loop's wait, or it is destroyed mid-call
        if (_findInstance != IntPtr.Zero)
        {
            // Native failures during teardown are swallowed, so the handle is still cleared and
            // the library destroy is still attempted.
            try { NDIlib_find_destroy(_findInstance); } catch { }
            _findInstance = IntPtr.Zero;
        }
        if (_initialized)
        {
            try { NDIlib_destroy(); } catch { }
            _initialized = false;
        }
    }

    /// <summary>
    /// Does nothing before Initialize succeeds. Otherwise it replaces the finder with one built
    /// from the given settings and leaves the library initialized. Sources keeps its last value
    /// until the new finder reports a different list.
    /// </summary>
    public static void RefreshDiscovery(Models.PtzNdiSettings settings)
    {
        if (!_initialized) return;
        // Recreate the finder with new filter
        _running = false;
        _discoveryThread?.Join(); // the finder must outlive the loop's wait, or it is destroyed mid-call
        if (_findInstance != IntPtr.Zero)
        {
            try { NDIlib_find_destroy(_findInstance); } catch { }
            _findInstance = IntPtr.Zero;
        }
        StartDiscovery(settings);
    }

    // ── Discovery ─────────────────────────────────────────────

    private static void StartDiscovery(Models.PtzNdiSettings settings)
    {
        if (!_initialized) return;

        IntPtr extraIpsPtr = IntPtr.Zero;
        IntPtr groupsPtr = IntPtr.Zero;
        try
        {
            // Blank or whitespace-only settings pass a null pointer rather than an empty string,
            // so no group or extra-IP filter is given.
            if (!string.IsNullOrWhiteSpace(settings.ExtraIpAddresses))
                extraIpsPtr = Marshal.StringToHGlobalAnsi(settings.ExtraIpAddresses);
            if (!string.IsNullOrWhiteSpace(settings.GroupFilter))
                groupsPtr = Marshal.StringToHGlobalAnsi(settings.GroupFilter);

            // ShowLocalSources of true or null yields 1, and only false yields 0, because the test
            // is != false.
            var cfg = new NDIlib_find_create_t
            {
                show_local_sources = (byte)(settings.ShowLocalSources != false ? 1 : 0),
                p_groups = groupsPtr,
                p_extra_ips = extraIpsPtr
            };
            _findInstance = NDIlib_find_create_v2(ref cfg);
        }
        finally
        {
            // The unmanaged strings are released as soon as the create call returns, whether it
            // succeeded, failed or threw.
            if (extraIpsPtr != IntPtr.Zero) Marshal.FreeHGlobal(extraIpsPtr);
            if (groupsPtr != IntPtr.Zero) Marshal.FreeHGlobal(groupsPtr);
        }

        // With no finder, no thread is started, _running stays false and Sources keeps its
        // previous contents.
        if (_findInstance == IntPtr.Zero) return;

        _running = true;
        // A background thread, so a running loop does not keep the process alive at exit.
        _discoveryThread = new Thread(DiscoveryLoop) { IsBackground = true, Name = "NDI-Discovery" };
        _discoveryThread.Start();
    }

    // Per-PTZ sources: name → URL (ip:port) from NDI mDNS discovery
    private static readonly List<string> _sourceList = new();
    /// <summary>
    /// Rebuilt only together with _sourceList, so it always matches the scan whose name list was
    /// last published.
    /// </summary>
    private static readonly Dictionary<string, string> _sourceUrls = new();
    /// <summary>
    /// Guards _sourceList, _sourceUrls and the Sources swap between the discovery thread and
    /// callers of the lookup methods.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>
    /// Raised on the WPF UI thread. When Application.Current is null the event is not raised,
    /// though Sources is still updated.
    /// </summary>
    public static event Action<IReadOnlyList<string>>? SourcesChanged;

    /// <summary>
    /// Each pass waits for a finder change or the timeout, then re-reads the whole current source
    /// list rather than applying deltas. The list is published only if the names, or their order,
    /// differ from the last published list.
    /// </summary>
    private static void DiscoveryLoop()
    {
        while (_running && _findInstance != IntPtr.Zero)
        {
            NDIlib_find_wait_for_sources(_findInstance, 1000); // short, so a refresh or shutdown waits at most this long
            // Avoids reading sources from a finder that Shutdown or RefreshDiscovery is about to
            // destroy.
            if (!_running) break;

            var sourcePtr = NDIlib_find_get_current_sources(_findInstance, out var count);
            var list = new List<string>((int)count);
            var newUrls = new Dictionary<string, string>();
            // On x64 the struct is two 8-byte pointers, so stride is 16. For example, source i = 2
            // is read at sourcePtr + 32.
            int stride = Marshal.SizeOf<NDIlib_source_t>();
            for (uint i = 0; i < count; i++)
            {
                var srcStruct = Marshal.PtrToStructure<NDIlib_source_t>(sourcePtr + (int)(i * stride));
                var name = Marshal.PtrToStringUTF8(srcStruct.p_ndi_name);
                // Entries with a null or empty name are dropped, so Sources can hold fewer items
                // than count.
                if (!string.IsNullOrEmpty(name))
                {
                    list.Add(name);
                    // p_url_address is set for NDI Access Manager sources (e.g. "10.1.27.103:5961")
                    var url = srcStruct.p_url_address != IntPtr.Zero
                        ? Marshal.PtrToStringUTF8(srcStruct.p_url_address)
                        : null;
                    if (!string.IsNullOrEmpty(url))
                        newUrls[name] = url;
                }
            }

            bool changed;
            lock (_lock)
            {
                // Compares only the name sequence, not the URLs. A scan with the same names in the
                // same order keeps the previous URL map.
                changed = !list.SequenceEqual(_sourceList);
                if (changed)
                {
                    _sourceList.Clear();
                    _sourceList.AddRange(list);
                    _sourceUrls.Clear();
                    foreach (var kv in newUrls) _sourceUrls[kv.Key] = kv.Value;
                    // Sources gets a new read-only wrapper over the fresh list rather than over
                    // _sourceList, so a list handed out earlier is not changed by later Clear
                    // calls.
                    Sources = list.AsReadOnly();
                }
            }

            // The handler receives whatever Sources holds when the dispatcher runs it, which may
            // be a newer list than the one this pass produced.
            if (changed)
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                    SourcesChanged?.Invoke(Sources));
        }
    }

    // ── DLL Resolution ────────────────────────────────────────

    private static IntPtr ResolveDll(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning IntPtr.Zero hands every other library, and a failed NDI load, back to the
        // runtime's default probing.
        if (!libraryName.Contains("Processing.NDI", StringComparison.OrdinalIgnoreCase))
            return IntPtr.Zero;

        // Check default NDI install location first
        var installDir = Environment.GetEnvironmentVariable("NDI_RUNTIME_DIR_V6")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                            "NDI", "NDI 6 Runtime", "v6");

        var dllPath = Path.Combine(installDir, "Processing.NDI.Lib.x64.dll");
        if (File.Exists(dllPath) && NativeLibrary.TryLoad(dllPath, out var handle))
            return handle;

        return IntPtr.Zero;
    }

    // ── P/Invoke declarations ─────────────────────────────────

    private const string NdiDll = "Processing.NDI.Lib.x64";

    /// <summary>
    /// Marshals the native return value as a one-byte bool.
    /// </summary>
    [DllImport(NdiDll, EntryPoint = "NDIlib_initialize")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool NDIlib_initialize();

    [DllImport(NdiDll, EntryPoint = "NDIlib_destroy")]
    private static extern void NDIlib_destroy();

    [DllImport(NdiDll, EntryPoint = "NDIlib_find_create_v2")]
    private static extern IntPtr NDIlib_find_create_v2(ref NDIlib_find_create_t settings);

    [DllImport(NdiDll, EntryPoint = "NDIlib_find_destroy")]
    private static extern void NDIlib_find_destroy(IntPtr instance);

    /// <summary>
    /// DiscoveryLoop ignores the return value and reads the current list whether or not anything
    /// changed.
    /// </summary>
    [DllImport(NdiDll, EntryPoint = "NDIlib_find_wait_for_sources")]
    private static extern bool NDIlib_find_wait_for_sources(IntPtr instance, uint timeout_ms);

    [DllImport(NdiDll, EntryPoint = "NDIlib_find_get_current_sources")]
    private static extern IntPtr NDIlib_find_get_current_sources(IntPtr instance, out uint no_sources);

    // ── NDI structs (must match SDK exactly) ─────────────────

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct NDIlib_find_create_t
    {
        /// <summary>
        /// The explicit offsets and the 24-byte size assume 8-byte pointers, as in the x64 library
        /// named by NdiDll.
        /// </summary>
        [FieldOffset(0)] public byte show_local_sources;    // bool + 7 bytes padding
        [FieldOffset(8)] public IntPtr p_groups;            // const char*
        [FieldOffset(16)] public IntPtr p_extra_ips;        // const char*
    }

    /// <summary>
    /// Uses the default sequential layout. DiscoveryLoop takes Marshal.SizeOf of this struct as the
    /// array stride, so any added field would shift every entry after the first.
    /// </summary>
    public struct NDIlib_source_t
    {
        public IntPtr p_ndi_name;       // const char*  @ 0
        public IntPtr p_url_address;    // const char*  @ 8
    }

    // ── NDI Receive structs ───────────────────────────────────

    public struct NDIlib_tally_t
    {
        [MarshalAs(UnmanagedType.I1)] public bool on_program;
        [MarshalAs(UnmanagedType.I1)] public bool on_preview;
    }

    /// <summary>
    /// The 40-byte size holds the trailing name pointer at offset 32, after the padding that
    /// follows allow_video_fields.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    public struct NDIlib_recv_create_v3_t
    {
        [FieldOffset(0)]  public IntPtr source_ndi_name;   // const char*
        [FieldOffset(8)]  public IntPtr source_url_address; // const char*
        [FieldOffset(16)] public int color_format;          // NDIlib_recv_color_format_e
        [FieldOffset(20)] public int bandwidth;             // NDIlib_recv_bandwidth_e
        [FieldOffset(24)] public byte allow_video_fields;   // bool (1) + 7 bytes padding
        [FieldOffset(32)] public IntPtr p_ndi_recv_name;    // const char*
    }

    /// <summary>
    /// Bytes 28 to 31 are unused, so that the long timecode falls on an 8-byte boundary at offset
    /// 32.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 72)]
    public struct NDIlib_video_frame_v2_t
    {
        [FieldOffset(0)]  public int xres;
        [FieldOffset(4)]  public int yres;
        [FieldOffset(8)]  public int FourCC;
        [FieldOffset(12)] public int frame_rate_N;
        [FieldOffset(16)] public int frame_rate_D;
        [FieldOffset(20)] public float picture_aspect_ratio;
        [FieldOffset(24)] public int frame_format_type;     // 1=progressive
        [FieldOffset(32)] public long timecode;
        [FieldOffset(40)] public IntPtr p_data;             // uint8_t*
        [FieldOffset(48)] public int line_stride_in_bytes;
        [FieldOffset(56)] public IntPtr p_metadata;
        [FieldOffset(64)] public long timestamp;
    }

    /// <summary>
    /// Bytes 12 to 15 and 28 to 31 are unused, so that timecode and p_data fall on 8-byte
    /// boundaries.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64)]
    public struct NDIlib_audio_frame_v3_t
    {
        [FieldOffset(0)]  public int sample_rate;
        [FieldOffset(4)]  public int no_channels;
        [FieldOffset(8)]  public int no_samples;
        [FieldOffset(16)] public long timecode;
        [FieldOffset(24)] public int FourCC;
        [FieldOffset(32)] public IntPtr p_data;             // uint8_t*
        [FieldOffset(40)] public int channel_stride_in_bytes;
        [FieldOffset(48)] public IntPtr p_metadata;
        [FieldOffset(56)] public long timestamp;
    }

    // FourCC for 32-bit BGRA
    public const int FourCC_BGRA = 0x41524742; // 'BGRA'

    // Frame types returned by capture
    public const int FrameTypeNone  = 0;
    /// <summary>
    /// NdiVideoReceiver acts on video, audio and error results from the capture call. Any other
    /// value, including FrameTypeNone, leaves it nothing to process.
    /// </summary>
    public const int FrameTypeVideo = 1;
    public const int FrameTypeAudio = 2;
    public const int FrameTypeError = 4;

    // Color format
    public const int ColorFormat_BGRX_BGRA = 0;

    // Bandwidth setting
    public const int Bandwidth_Lowest  = 0;
    public const int Bandwidth_Highest = 100;

    // ── NDI Receive ────────────────────────────────────────────

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_create_v3")]
    public static extern IntPtr NDIlib_recv_create_v3(ref NDIlib_recv_create_v3_t create_settings);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_destroy")]
    public static extern void NDIlib_recv_destroy(IntPtr instance);

    /// <summary>
    /// Two declarations share this entry point. This one passes IntPtr.Zero for audio so none is
    /// captured, while NDIlib_recv_capture_v3_with_audio passes an audio frame by reference.
    /// </summary>
    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_capture_v3")]
    public static extern int NDIlib_recv_capture_v3(
        IntPtr instance,
        ref NDIlib_video_frame_v2_t video_frame,
        IntPtr audio_frame,
        IntPtr metadata_frame,
        uint timeout_ms);

    /// <summary>
    /// NdiVideoReceiver hands every captured video frame back through this call after copying its
    /// pixels out.
    /// </summary>
    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_free_video_v2")]
    public static extern void NDIlib_recv_free_video_v2(
        IntPtr instance,
        ref NDIlib_video_frame_v2_t video_frame);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_capture_v3")]
    public static extern int NDIlib_recv_capture_v3_with_audio(
        IntPtr instance,
        ref NDIlib_video_frame_v2_t video_frame,
        ref NDIlib_audio_frame_v3_t audio_frame,
        IntPtr metadata_frame,
        uint timeout_ms);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_free_audio_v3")]
    public static extern void NDIlib_recv_free_audio_v3(
        IntPtr instance,
        ref NDIlib_audio_frame_v3_t audio_frame);

    /// <summary>
    /// NdiVideoReceiver calls this once after creating a receiver to clear both program and preview
    /// tally.
    /// </summary>
    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_set_tally")]
    public static extern bool NDIlib_recv_set_tally(IntPtr instance, ref NDIlib_tally_t tally);

    // ── NDI PTZ ────────────────────────────────────────────────

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_is_supported")]
    public static extern bool NDIlib_recv_ptz_is_supported(IntPtr instance);

    /// <summary>
    /// The PTZ calls take a receiver handle from NDIlib_recv_create_v3, such as
    /// NdiVideoReceiver.RecvHandle.
    /// </summary>
    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_pan_tilt_speed")]
    public static extern bool NDIlib_recv_ptz_pan_tilt_speed(IntPtr instance, float pan_speed, float tilt_speed);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_zoom_speed")]
    public static extern bool NDIlib_recv_ptz_zoom_speed(IntPtr instance, float zoom_speed);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_zoom")]
    public static extern bool NDIlib_recv_ptz_zoom(IntPtr instance, float zoom_value);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_auto_focus")]
    public static extern bool NDIlib_recv_ptz_auto_focus(IntPtr instance);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_focus_speed")]
    public static extern bool NDIlib_recv_ptz_focus_speed(IntPtr instance, float focus_speed);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_white_balance_auto")]
    public static extern bool NDIlib_recv_ptz_white_balance_auto(IntPtr instance);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_white_balance_indoor")]
    public static extern bool NDIlib_recv_ptz_white_balance_indoor(IntPtr instance);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_white_balance_outdoor")]
    public static extern bool NDIlib_recv_ptz_white_balance_outdoor(IntPtr instance);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_white_balance_oneshot")]
    public static extern bool NDIlib_recv_ptz_white_balance_oneshot(IntPtr instance);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_exposure_auto")]
    public static extern bool NDIlib_recv_ptz_exposure_auto(IntPtr instance);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_exposure_manual")]
    public static extern bool NDIlib_recv_ptz_exposure_manual(IntPtr instance, float exposure_level);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_store_preset")]
    public static extern bool NDIlib_recv_ptz_store_preset(IntPtr instance, int preset_no);

    [DllImport(NdiDll, EntryPoint = "NDIlib_recv_ptz_recall_preset")]
    public static extern bool NDIlib_recv_ptz_recall_preset(IntPtr instance, int preset_no, float speed);

    // ── NDI Send (for preview relay) ───────────────────────

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct NDIlib_send_create_t
    {
        [FieldOffset(0)]  public IntPtr p_ndi_name;   // const char*
        [FieldOffset(8)]  public IntPtr p_groups;      // const char*
        /// <summary>
        /// The clock flags sit at offsets 16 and 17. The rest of the 24 bytes is padding.
        /// </summary>
        [FieldOffset(16)] public byte clock_video;     // bool
        [FieldOffset(17)] public byte clock_audio;     // bool
    }

    [DllImport(NdiDll, EntryPoint = "NDIlib_send_create")]
    public static extern IntPtr NDIlib_send_create(ref NDIlib_send_create_t create_settings);

    [DllImport(NdiDll, EntryPoint = "NDIlib_send_destroy")]
    public static extern void NDIlib_send_destroy(IntPtr instance);

    /// <summary>
    /// Takes the same video frame layout that capture fills, so one struct serves both received and
    /// sent frames.
    /// </summary>
    [DllImport(NdiDll, EntryPoint = "NDIlib_send_send_video_v2")]
    public static extern void NDIlib_send_send_video_v2(IntPtr instance, ref NDIlib_video_frame_v2_t video_frame);
}
