using System.Windows.Media.Imaging;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

public partial class FixtureCanvasPanel : UserControl
{
    // Helper: runs a tick action and swallows exceptions.
    // A null timer or unexpected state on any poll cycle would otherwise crash the app.
    private static void SafeTick(Action tick) { try { tick(); } catch { } }

    // Always-visible fixture indicator tokens, so the operator can see where each "light"
    // sits on the wall/stage. Pan/zoom on the canvas.

    // Fires when the operator clicks the Detach/Attach button in the toolbar.
    // MainWindow subscribes so it can move this panel between the docked tab and
    // a floating window without owning the toolbar UI.
    public event EventHandler? DetachToggleRequested;

    // Fires when the operator drags an empty part of the toolbar (header).
    // MainWindow begins a window drag in response so the floating window can be
    // moved by its title bar area when borders/caption are hidden.
    public event EventHandler? ToolbarDragRequested;

    // Fires whenever pan or zoom changes so the parent can persist the view.
    public event EventHandler? ViewChanged;

    // Exposed for show save/restore
    public double CurrentZoom  => _zoomLevel;
    /// <summary>
    /// Pan values come straight from the CanvasPan translate, in screen pixels, not canvas units.
    /// </summary>
    public double CurrentPanX  => CanvasPan.X;
    public double CurrentPanY  => CanvasPan.Y;

    /// <summary>
    /// These five dictionaries keyed by fixture Id must stay in step. Every removal path in Refresh
    /// removes an id from all five together.
    /// </summary>
    private readonly Dictionary<Guid, Border>         _tokens      = [];    // outer cursor-bearing border
    private readonly Dictionary<Guid, System.Windows.Shapes.Ellipse>    _circles     = [];    // colour-coded circle
    private readonly Dictionary<Guid, TextBlock>      _labels      = [];    // text label ("Left wash · U1·001")
    /// <summary>
    /// Set once when the token is created; the lit state uses it, the off state uses OffBrush.
    /// </summary>
    private readonly Dictionary<Guid, System.Windows.Media.Color>       _accentColors= [];    // baked-in colour for the ON state
    /// <summary>
    /// Feeds GetContentBounds so FitToView can frame the placed fixtures.
    /// </summary>
    private readonly Dictionary<Guid, Point>          _tokenCenters = [];   // current CanvasX/Y per fixture for content bounds
    /// <summary>
    /// Plot elements and pixel strands have their own maps, separate from fixture tokens, and are
    /// removed only by their own refresh methods.
    /// </summary>
    private readonly Dictionary<Guid, FrameworkElement> _plotElements = [];
    private readonly Dictionary<Guid, FrameworkElement> _pixelStrandTokens = [];
    /// <summary>
    /// One shared generator for the strobe preview, so consecutive strobes don't reuse the same
    /// toggle pattern.
    /// </summary>
    private readonly Random _strobeRandom = new();

    // Off brush computed once at startup
    private static readonly System.Windows.Media.SolidColorBrush OffBrush =
        new(System.Windows.Media.Color.FromRgb(0x28, 0x28, 0x28));

    // Stage plot element library
    // (typeKey, fileName under Images/fixtures/, display size in canvas pixels)
    private static readonly (string Key, string File, double Size)[] s_plotTypes =
    [
        ("truss",      "Truss_white.png",      240),
        ("par",        "Par_Can_white.png",     64),
        ("led_par",    "LED_Par_white.png",     64),
        ("spot",       "spot_white.png",        64),
        ("spot2",      "spot-2_white.png",      64),
        ("mh",         "MH_white.png",          64),
        ("mh_spot",    "MH_Spot_white.png",     64),
        ("mh_wash",    "MH_Wash_white.png",     64),
        ("bar1",       "Light_Bar_white.png",   64),
        ("bar2",       "LED_Bar2_white.png",    64),
        ("projector",  "projector_white.png",   64),
        ("led_screen", "led_screen_white.png",  64),
        ("fog",        "fog_white.png",         64),
        ("ptz",        "ptz_white.png",         64),
        ("pixels",     "pixels_white.png",      64),
    ];

    // Per-profile colour stripe so a glance at the canvas tells you which fixtures are the same model
    // without needing to read every label. Picks the next palette colour the first time a profile name is seen.
    private static readonly System.Windows.Media.Color[] Palette =
    [
        System.Windows.Media.Color.FromRgb(0x00, 0x8B, 0x8B),  // dark cyan
        System.Windows.Media.Color.FromRgb(0x7B, 0x68, 0xEE),  // medium slate blue
        System.Windows.Media.Color.FromRgb(0xCD, 0x85, 0x3F),  // peru
        System.Windows.Media.Color.FromRgb(0x3C, 0xB3, 0x71),  // medium sea green
        System.Windows.Media.Color.FromRgb(0xBC, 0x8F, 0x8F),  // rosy brown
        System.Windows.Media.Color.FromRgb(0x46, 0x82, 0xB4),  // steel blue
        System.Windows.Media.Color.FromRgb(0xDA, 0x70, 0xD6),  // orchid
        System.Windows.Media.Color.FromRgb(0xF0, 0xE6, 0x8C),  // khaki
    ];
    /// <summary>
    /// Static, so every panel instance and every refresh gives the same profile name the same
    /// colour for the life of the process. Keys use the default comparer, so names that differ only
    /// in case get separate colours.
    /// </summary>
    private static readonly Dictionary<string, int> _profileIndexCache = [];
    /// <summary>
    /// Only ever increases. The ninth distinct profile gets 8 % 8 = 0 and shares the first palette
    /// colour.
    /// </summary>
    private static int _nextIndex;

    /// <summary>
    /// Zoom is a plain scale factor (1.0 = 100%). ApplyZoom clamps it to 0.05–5.0.
    /// </summary>
    private double _zoomLevel = 1.0;
    /// <summary>
    /// The step is additive, not multiplicative: 1.00 → 1.15 → 1.30, and 0.20 → 0.05 at the bottom.
    /// </summary>
    private const double ZoomStep = 0.15;
    private const double ZoomMin = 0.05;
    private const double ZoomMax = 5.0;
    /// <summary>
    /// Token circles are 18 px in canvas units; CurrentCanvasHalfSize uses half of this (9) to
    /// centre them.
    /// </summary>
    private const double CircleBaseSize = 18;

    // Pan state
    private bool _isPanning;
    /// <summary>
    /// Mouse position and pan offset at press time. Moves are applied as deltas from these, so no
    /// drift builds up during a drag.
    /// </summary>
    private Point _panOriginScreen;
    private double _panStartX;
    private double _panStartY;

    // Fade-preview animation: smoothly ramps LightingState values over DimmerFadeDurationSeconds.
    private DispatcherTimer? _fadePreviewTimer;

    // Main-track audio state
    private DispatcherTimer? _audioTimer;
    private bool _mainAudioLoop;
    private bool _advanceEnabled;
    private double _advanceSeconds;
    private bool _advanceFired;
    private CompoundCue? _currentAudioCue;
    /// <summary>
    /// Generation counter. It is bumped by every new main track, by a cue with no audio and by
    /// StopAudio, and a fade callback only starts its track if the counter still matches.
    /// </summary>
    private int _audioTransitionToken;
    private readonly List<System.Windows.Media.MediaPlayer> _overlayAudioPlayers = [];
    /// <summary>
    /// The fade runs in 20 volume steps over this time, one step every 0.1 s.
    /// </summary>
    private const double FadeOutSeconds = 2.0;

    // NDI senders and live sources
    private NdiVideoSender? _ndiSender1;
    private NdiVideoSender? _ndiSender2;
    private NdiVideoSender? _ndiAuditorium;
    private NdiVideoSender? _ndiBackstage;
    private NdiVideoSender? _preloadSender1;
    private NdiVideoSender? _preloadSender2;
    private ScreenStreamService? _screenStream;
    private NdiSourceRelayService? _ndiSourceRelay;
    private string? _screen1ImagePath;
    private string? _screen2ImagePath;

    // Video preview double-buffering
    private bool _videoLoops = true;
    /// <summary>
    /// True means VideoPreviewA is the visible (front) element for Screen 1. SetScreenVideo flips
    /// it when it swaps in a pre-buffered element.
    /// </summary>
    private bool _scr1UsingA = true;
    private bool _scr2UsingA = true;

    // Look-ahead media preloading
    private const int LookAheadCount = 4;
    private ShowFile? _lookAheadShow;
    /// <summary>
    /// -1 means no look-ahead has run for the current show, so the first PlayCueMedia always queues
    /// one.
    /// </summary>
    private int _lookAheadCueIndex = -1;
    private CancellationTokenSource? _preloadCts;
    private int _preloadDone;
    private int _preloadTotal;
    private int _preloadConsecutiveOpenFailures;
    /// <summary>
    /// After three preload items in a row time out without any progress, the rest of the queue is
    /// abandoned. With the 15 s watchdog that gives up after about 45 s.
    /// </summary>
    private const int PreloadCircuitBreakerThreshold = 3;

    // Timeline marker playback
    private DispatcherTimer? _timelineMarkerTimer;
    private List<TimelineMarker> _timelineMarkers = [];
    private int _timelineMarkerIndex;
    private CompoundCue? _timelineCue;
    private string? _timelineCurrentVideoScr1;
    private string? _timelineCurrentVideoScr2;
    /// <summary>
    /// The pre-cue lighting state the timeline starts from. Markers change only
    /// _timelineRunningState.
    /// </summary>
    private Dictionary<string, byte> _timelineInheritedState = [];
    private Dictionary<string, byte> _timelineRunningState = [];

    /// <summary>
    /// Loaded and Unloaded fire each time the control enters or leaves a visual tree, for example
    /// when moving between the docked tab and a floating window. Senders and the settings
    /// subscription are therefore rebuilt and released in pairs.
    /// </summary>
    public FixtureCanvasPanel()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            Refresh();
            InitNdiSenders();
            App.NdiSettingsChanged += InitNdiSenders;
        };
        Unloaded += (_, _) =>
        {
            // Unsubscribing here keeps repeated Loaded events from stacking duplicate
            // NdiSettingsChanged handlers.
            App.NdiSettingsChanged -= InitNdiSenders;
            // The stream, relay and images end with the senders: say so, as InitNdiSenders does.
            if (_screenStream?.IsStreaming == true) ScreenStreamStateChanged?.Invoke(false);
            if (_ndiSourceRelay?.IsRelaying == true) NdiSourceRelayStateChanged?.Invoke(false);
            if (_screen1ImagePath != null) { _screen1ImagePath = null; Screen1ImageStateChanged?.Invoke(false); }
            if (_screen2ImagePath != null) { _screen2ImagePath = null; Screen2ImageStateChanged?.Invoke(false); }
            // The stream and relay services were built on _ndiSender1, so they are disposed before
            // the senders they use.
            _screenStream?.Dispose(); _screenStream = null;
            _ndiSourceRelay?.Dispose(); _ndiSourceRelay = null;
            _ndiSender1?.Dispose(); _ndiSender1 = null;
            _ndiSender2?.Dispose(); _ndiSender2 = null;
            _ndiAuditorium?.Dispose(); _ndiAuditorium = null;
            _ndiBackstage?.Dispose(); _ndiBackstage = null;
            _preloadSender1?.Dispose(); _preloadSender1 = null;
            _preloadSender2?.Dispose(); _preloadSender2 = null;
        };
    }

    // NDI video senders

    private void InitNdiSenders()
    {
        // Tear down existing senders (any running video keeps going on the new senders)
        if (_screenStream?.IsStreaming == true) { _screenStream.Stop(); ScreenStreamStateChanged?.Invoke(false); }
        _screenStream?.Dispose(); _screenStream = null;
        if (_ndiSourceRelay?.IsRelaying == true) { _ndiSourceRelay.Stop(); NdiSourceRelayStateChanged?.Invoke(false); }
        _ndiSourceRelay?.Dispose(); _ndiSourceRelay = null;
        if (_screen1ImagePath != null) { _screen1ImagePath = null; Screen1ImageStateChanged?.Invoke(false); }
        if (_screen2ImagePath != null) { _screen2ImagePath = null; Screen2ImageStateChanged?.Invoke(false); }
        _ndiSender1?.Dispose(); _ndiSender1 = null;
        _ndiSender2?.Dispose(); _ndiSender2 = null;
        _ndiAuditorium?.Dispose(); _ndiAuditorium = null;
        _ndiBackstage?.Dispose(); _ndiBackstage = null;
        _preloadSender1?.Dispose(); _preloadSender1 = null;
        _preloadSender2?.Dispose(); _preloadSender2 = null;

        // Settings are re-read on every call, so a NdiSettingsChanged event picks up new broadcast
        // names and groups.
        var ndi = App.Current.Settings.NdiOutput;

        if (ndi.Screen1Enabled)
        {
            _ndiSender1 = new NdiVideoSender(ndi.Screen1BroadcastName, ndi.Screen1Group);
            // Only the Screen 1 sender reports caching progress to the loading indicator.
            _ndiSender1.CachingProgressChanged += p => VideoLoadingProgress?.Invoke(p);
        }
        // Screen 2 only gets an NDI sender when actually configured.
        if (ndi.Screen2Enabled)
        {
            _ndiSender2 = new NdiVideoSender(ndi.Screen2BroadcastName, ndi.Screen2Group);
        }

        // The two preload senders are created whatever the output settings, because warming in
        // WarmEntireShow and AdvanceLookAhead runs through them.
        _preloadSender1 = new NdiVideoSender("_S2S_Preload1_", "");
        _preloadSender2 = new NdiVideoSender("_S2S_Preload2_", "");

        if (ndi.AuditoriumEnabled)
            _ndiAuditorium = new NdiVideoSender(ndi.AuditoriumBroadcastName, ndi.AuditoriumGroup);
        if (ndi.BackstageEnabled)
            _ndiBackstage = new NdiVideoSender(ndi.BackstageBroadcastName, ndi.BackstageGroup);

        // Counts only the four operator-facing outputs (0–4); the preload senders are never
        // included.
        int activeCount = (_ndiSender1 != null ? 1 : 0) + (_ndiSender2 != null ? 1 : 0)
                        + (_ndiAuditorium != null ? 1 : 0) + (_ndiBackstage != null ? 1 : 0);
        NdiSendersActiveChanged?.Invoke(activeCount);
    }

    // Rebuild + reposition. Cheap on any reasonably sized fixture list. Only fixtures with a
    // position land on the canvas; everything else stays in the patch list. Tokens whose
    // fixture is no longer patched are removed.

    public void Refresh()
    {
        var fixtures = App.Current.Settings.Fixtures;
        var show = App.Current.CurrentShow;

        // Fixed stage dimensions
        double width = 800;
        double height = 500;
        
        StageCanvas.Width = width;
        StageCanvas.Height = height;

        // Ids of fixtures still patched; any token whose id is missing here is removed below.
        var currentIds = fixtures.Select(f => f.Id).ToHashSet();

        // Remove tokens for fixtures that are no longer in the patch list
        foreach (var id in _tokens.Keys.Where(id => !currentIds.Contains(id)).ToList())
        {
            StageCanvas.Children.Remove(_tokens[id]);
            _tokens.Remove(id);
            _circles.Remove(id);
            _labels.Remove(id);
            _accentColors.Remove(id);
            _tokenCenters.Remove(id);
        }

        foreach (var fi in fixtures)
        {
            // (0, 0) is the "not placed" marker. A fixture placed exactly on the canvas origin is
            // treated as unplaced and gets no token.
            if (fi.CanvasX == 0 && fi.CanvasY == 0)
            {
                // Explicitly unpositioned: ensure token is removed / absent
                if (_tokens.TryGetValue(fi.Id, out var stale))
                {
                    StageCanvas.Children.Remove(stale);
                    _tokens.Remove(fi.Id);
                    _circles.Remove(fi.Id);
                    _labels.Remove(fi.Id);
                    _accentColors.Remove(fi.Id);
                    _tokenCenters.Remove(fi.Id);
                }
                continue;
            }

            // Tokens are reused across refreshes so their current fill survives; only new fixtures
            // get a token.
            if (!_tokens.TryGetValue(fi.Id, out var token))
            {
                token = CreateToken(fi);
                _tokens[fi.Id] = token;
                StageCanvas.Children.Add(token);
            }
            _tokenCenters[fi.Id] = new Point(fi.CanvasX, fi.CanvasY);

            // Position token centred on (CanvasX, CanvasY)
            var hw = CurrentCanvasHalfSize();
            Canvas.SetLeft(token, fi.CanvasX - hw);
            Canvas.SetTop (token, fi.CanvasY - hw);
            // Fixtures draw above plot elements and pixel strands, which use Z 5.
            Panel.SetZIndex(token, 10);

            // Refresh label text (in case profile changed)
            if (token.Child is System.Windows.Controls.StackPanel sp && sp.Children.Count > 1
                && sp.Children[1] is TextBlock note)
            {
                note.Text = FormatLabel(fi);
            }
        }

        RefreshPlotElements();
        UpdateEmptyState();

        // The canvas was just sized above; fit it to the viewport (or restore a saved
        // pan/zoom) once layout has settled.
        Dispatcher.InvokeAsync(() => {
            var s = App.Current.Settings;
            if (s.StagePlotZoom > 0.0)
            {
                CanvasPan.X = s.StagePlotPanX;
                CanvasPan.Y = s.StagePlotPanY;
                ApplyZoom(s.StagePlotZoom);
            }
            else
            {
                FitToView();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RefreshPlotElements()
    {
        // Plot elements have no "unplaced" marker; every element in settings is drawn, including
        // one at (0, 0).
        var elements = App.Current.Settings.PlotElements;
        var currentIds = elements.Select(e => e.Id).ToHashSet();

        foreach (var id in _plotElements.Keys.ToList())
        {
            if (!currentIds.Contains(id))
            {
                StageCanvas.Children.Remove(_plotElements[id]);
                _plotElements.Remove(id);
            }
        }

        foreach (var el in elements)
        {
            if (!_plotElements.TryGetValue(el.Id, out var visual))
            {
                visual = CreatePlotImage(el);
                _plotElements[el.Id] = visual;
                StageCanvas.Children.Add(visual);
            }
            else
            {
                // Existing elements are resized and re-transformed on every refresh because scale,
                // rotation or flips may have changed in settings.
                var matched = Array.Find(s_plotTypes, t => t.Key == el.TypeKey);
                // Array.Find returns the default tuple when no key matches, which falls back to 64
                // px. A truss at Scale 0.5 becomes 240 × 0.5 = 120 px.
                visual.Width = visual.Height = (matched == default ? 64 : matched.Size) * el.Scale;
                ApplyPlotTransform(visual, el);
            }

            // Positioned by the untransformed box: a 64 px element at X 200 gets Left 168.
            // Rotation and flips happen around the centre, so the centre stays at (X, Y).
            var hw = visual.Width / 2;
            Canvas.SetLeft(visual, el.X - hw);
            Canvas.SetTop(visual, el.Y - visual.Height / 2);
            Panel.SetZIndex(visual, 5);
        }

        RefreshPixelStrands();
    }

    private void RefreshPixelStrands()
    {
        var strands = App.Current.Settings.PixelStrands;
        var currentIds = strands.Select(s => s.Id).ToHashSet();

        foreach (var id in _pixelStrandTokens.Keys.ToList())
        {
            if (!currentIds.Contains(id))
            {
                StageCanvas.Children.Remove(_pixelStrandTokens[id]);
                _pixelStrandTokens.Remove(id);
            }
        }

        foreach (var strand in strands)
        {
            // Same (0, 0) "not placed" rule as fixtures.
            if (strand.CanvasX == 0 && strand.CanvasY == 0)
            {
                // Explicitly unpositioned: ensure token is removed / absent
                if (_pixelStrandTokens.TryGetValue(strand.Id, out var stale))
                {
                    StageCanvas.Children.Remove(stale);
                    _pixelStrandTokens.Remove(strand.Id);
                }
                continue;
            }

            if (!_pixelStrandTokens.TryGetValue(strand.Id, out var visual))
            {
                // A failed image load leaves the token without a source rather than stopping the
                // refresh.
                ImageSource? pixelSource = null;
                try
                {
                    pixelSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Images/fixtures/pixels_white.png"));
                }
                catch { }

                // Strand tokens are always 40 px, unlike plot elements they ignore any scale. They
                // are not hit-testable, so clicks pass through to the canvas.
                var image = new System.Windows.Controls.Image
                {
                    Source      = pixelSource,
                    Width       = 40,
                    Height      = 40,
                    Stretch     = Stretch.Uniform,
                    IsHitTestVisible = false,
                    ToolTip     = strand.Name,
                };
                visual = image;

                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

                _pixelStrandTokens[strand.Id] = image;
                StageCanvas.Children.Add(image);
            }

            // Position pixel strand token centred on strand.CanvasX/CanvasY
            Canvas.SetLeft(visual, strand.CanvasX - visual.Width / 2);
            Canvas.SetTop(visual, strand.CanvasY - visual.Height / 2);
            Panel.SetZIndex(visual, 5);
        }
    }

    // Builds the image for a stage plot element; unknown type keys fall back to a generic par at 64 px.
    private static FrameworkElement CreatePlotImage(PlotElement el)
    {
        // Unknown type keys fall back to 64 px and a generic par image.
        var matched = Array.Find(s_plotTypes, t => t.Key == el.TypeKey);
        var size    = matched == default ? 64 : matched.Size;
        var name    = $"pack://application:,,,/Images/fixtures/{(matched == default ? "par_white.png" : matched.File)}";

        // The Image element fills its square bounding box with the bitmap, scaled by the element's Scale.
        ImageSource? imgSource = null;
        try { imgSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(name)); }
        catch { }

        var image = new System.Windows.Controls.Image
        {
            Source  = imgSource,
            Width   = size * el.Scale,
            Height  = size * el.Scale,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
            // Rotate/flip around the centre so a rotated element spins in place
            // instead of orbiting its own top-left corner.
            RenderTransformOrigin = new Point(0.5, 0.5),
        };

        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        ApplyPlotTransform(image, el);
        return image;
    }

    // Rotation composed with flips in one TransformGroup (flips applied first, both around the
    // element's centre origin). Canvas.Left/Top in RefreshPlotElements positions by the
    // element's unrotated bounding box; rotating around that same center keeps it anchored there.
    private static void ApplyPlotTransform(FrameworkElement fe, PlotElement el)
    {
        // Flip before rotate. In the other order a mirrored element would rotate the opposite way
        // for the same Rotation value.
        var group = new TransformGroup();
        group.Children.Add(new ScaleTransform(el.FlipH ? -1 : 1, el.FlipV ? -1 : 1));
        group.Children.Add(new RotateTransform(el.Rotation));
        fe.RenderTransform = group;
    }

    private Border CreateToken(FixtureInstance fi)
    {
        // Deterministic palette per profile distinguishing each component visually
        var accent = PickAccentColor(fi.ProfileName);
        // The accent is stored per fixture so ApplyLightingState(LightingState) can repaint it
        // without looking up the profile again.
        _accentColors[fi.Id] = accent;

        var circle = new System.Windows.Shapes.Ellipse
        {
            Width  = CircleBaseSize,
            Height = CircleBaseSize,
            Fill   = OffBrush
        };
        _circles[fi.Id] = circle;

        // The label starts collapsed; token size and centring assume only the circle is visible.
        var note = new TextBlock
        {
            Text = FormatLabel(fi),
            FontSize = 9,
            Foreground = System.Windows.Media.Brushes.White,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 64,
            Margin = new Thickness(0, 3, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _labels[fi.Id] = note;

        // Outer cursor-bearing border with circle + label children
        var inner = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        inner.Children.Add(circle);
        inner.Children.Add(note);

        // Tokens are display-only: the outer border is not hit-testable.
        var outer = new Border
        {
            Tag = fi.Id,
            Cursor = Cursors.Arrow,
            IsHitTestVisible = false,
            ToolTip = $"{fi.ProfileName}  U{fi.Universe}·{fi.StartAddress:D3}" +
                      (string.IsNullOrWhiteSpace(fi.Location) ? "" : $"\n{fi.Location}"),
            Child = inner
        };

        return outer;
    }

    // Two-line label: location on top, "U<n>·<addr>" footer below.
    private static string FormatLabel(FixtureInstance fi)
    {
        var title = string.IsNullOrWhiteSpace(fi.Location) ? fi.ProfileName : fi.Location;
        return $"{title}\n" +
               $"U{fi.Universe}·{fi.StartAddress}";
    }

    /// <summary>
    /// Returns the same colour for the same name across calls.
    /// </summary>
    private static System.Windows.Media.Color PickAccentColor(string profileName)
    {
        if (!_profileIndexCache.TryGetValue(profileName, out var idx))
        {
            // idx is already reduced modulo the palette length here, so the modulo on the return
            // line never changes it.
            idx = _nextIndex++ % Palette.Length;
            _profileIndexCache[profileName] = idx;
        }
        return Palette[idx % Palette.Length];
    }

    // Apply a cue snapshot's lighting state to every fixture's dimmer indicator.
    // - Blackout: every fixture forced to OFF brush.
    // - Per fixture: lit if any address in its sampled range holds a non-zero value.
    public void ApplyLightingState(LightingState? state)
    {
        // A null state counts as blackout, so every indicator goes to the off colour.
        var blackout = state?.IsBlackout ?? true;

        foreach (var fi in App.Current.Settings.Fixtures)
        {
            if (!_circles.TryGetValue(fi.Id, out var circle)) continue;

            bool any = false;
            if (!blackout && state != null)
            {
                // Sample the fixture's channels, starting at its StartAddress
                for (int addr = fi.StartAddress; addr < fi.StartAddress + Math.Max(1, DmxStateService.ResolveProfile(fi)?.ChannelCount ?? 1); addr++)
                {
                    var key = $"{fi.Universe}:{addr:D3}";
                    if (state.ChannelValues.TryGetValue(key, out var v) && v > 0) { any = true; break; }
                    key = $"{fi.Universe}:{addr}";
                    if (state.ChannelValues.TryGetValue(key, out v)      && v > 0) { any = true; break; }
                }
            }

            // A lit fixture shows its profile accent colour rather than the actual DMX colour;
            // that detail is only in the dictionary overload of ApplyLightingState.
            circle.Fill = any && _accentColors.TryGetValue(fi.Id, out var accent)
                ? new System.Windows.Media.SolidColorBrush(accent)
                : OffBrush;

            // Label color matches state
            if (_labels.TryGetValue(fi.Id, out var note))
                note.Foreground = any
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xFF, 0x72))
                    : System.Windows.Media.Brushes.White;
        }
    }

    // Preview a cue's effective Pixel Mapping look, without sending DMX.
    // Mirrors ShowCueLightingState: compute the inherited look from the previous cue,
    // layer this cue's own PixelDelta on top, and hand the result to the pixel service.
    public void ShowCuePixelState(CompoundCue cue)
    {
        var show = App.Current.CurrentShow;
        if (show == null) return;

        var cues     = show.Cues;
        int cueIndex = cues.IndexOf(cue);
        // The inherited look comes from earlier cues. The cue's own PixelDelta entries then
        // replace it address by address.
        var state    = PixelStateService.ComputeEffectiveState(cues, cueIndex);

        // Layer the cue's own delta on top of the inherited state.
        var delta = cue.PixelDelta;
        if (delta != null && delta.Count > 0)
        {
            foreach (var (addr, look) in cue.PixelDelta)
                state[addr] = look;
        }

        App.Current.Pixels.ApplyCueState(state);
    }

    // Apply a cue's effective lighting state to the fixture indicators.
    // This is the cue-aware blackout test: compute the inherited+overridden state
    // via DmxStateService, then paint the indicator from each fixture's bulb channels.
    public void ShowCueLightingState(CompoundCue cue)
    {
        // Stop any in-flight preview animation before painting a new state.
        _fadePreviewTimer?.Stop();
        // Strobe previews run on this same timer, so this stops either kind of preview before a
        // new one starts.
        _fadePreviewTimer = null;

        // Clear manual look overrides so the cue state shows cleanly.
        App.Current.DmxOverride.ClearAll();

        var show = App.Current.CurrentShow;
        if (show == null) return;

        // Mic mutes are sent before any lighting work, so they apply even when the strobe or fade
        // branches below return early.
        ApplyMicState(cue, show);

        var cues     = show.Cues;
        int cueIndex = cues.IndexOf(cue);

        // Target = the inherited state with this cue's DmxDelta written over it.
        var targetState = DmxStateService.ComputeEffectiveState(cues, cueIndex);
        var delta = cue.DmxDelta;
        if (delta != null && delta.Count > 0)
        {
            foreach (var (addr, val) in cue.DmxDelta)
                targetState[addr] = val;
        }

        // Lighting FX preview (strobe only)
        if (cue.LightingFxEnabled && cue.LightingFxDurationSeconds > 0 &&
            cue.LightingFixtureIds != null && cue.LightingFixtureIds.Count > 0 &&
            cue.LightingFxType == LightingFxType.Strobe)
        {
            // Strobe takes precedence: when it runs, this cue's dimmer fade settings are ignored.
            RunStrobeEffect(cue, targetState);
            return;
        }

        // Dimmer fade preview
        if (cue.DimmerFadeDirection == DimmerFadeDirection.Off || cue.DimmerFadeDurationSeconds <= 0)
        {
            ApplyLightingState(targetState);
            return;
        }

        // Snapshot the inherited state as the animation start point.
        var startState = new Dictionary<string, byte>(
            DmxStateService.ComputeEffectiveState(cues, cueIndex), StringComparer.Ordinal);

        // Start dimmers at the correct endpoint before the timer fires,
        // so the fixture is already in the right state on the first rendered frame.
        foreach (var fi in App.Current.Settings.Fixtures)
        {
            var profile = DmxStateService.ResolveProfile(fi);
            if (profile == null) continue;
            // A fade-down touches only the cue's selected fixtures. A fade-up considers every
            // fixture that has a profile.
            if (cue.DimmerFadeDirection == DimmerFadeDirection.FadeDown &&
                !(cue.LightingFixtureIds != null && cue.LightingFixtureIds.Contains(fi.Id)))
                continue;

            // The Dimmer channel if the profile has one, otherwise the colour and tinted-white
            // channels (see IsMasterTrackedChannel).
            foreach (var ch in profile.Channels.Where(c => IsMasterTrackedChannel(profile, c.ChannelType)))
            {
                var key = DmxStateService.Key(fi.Universe, DmxStateService.AbsAddress(fi, ch));
                if (cue.DimmerFadeDirection == DimmerFadeDirection.FadeUp)
                {
                    // Only channels this cue sets start from 0. Inherited channels keep equal
                    // start and end values and do not animate. Example: the cue sets 255 → the
                    // channel fades 0 → 255.
                    if (cue.DmxDelta != null && cue.DmxDelta.ContainsKey(key))
                        startState[key] = 0;
                }
                else // FadeDown
                {
                    // Channels that are lit at the start fade to 0, even if the cue's delta gave
                    // them a value. Channels already at 0 are left alone.
                    startState.TryGetValue(key, out var cur);
                    if (cur != 0) targetState[key] = 0;
                }
            }
        }

        // Interpolate each channel from start to end over the configured duration.
        const double tickHz  = 30.0;
        var workingState = new Dictionary<string, byte>(startState, StringComparer.Ordinal);
        // For example 2.5 s at 30 Hz → 75 ticks. Very short fades still get one tick, which jumps
        // straight to the target.
        int totalTicks   = Math.Max(1, (int)(cue.DimmerFadeDurationSeconds * tickHz));
        int tick         = 0;

        _fadePreviewTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1000.0 / tickHz)
        };
        _fadePreviewTimer.Tick += (_, _) => SafeTick(() =>
        {
            // Linear ramp. Math.Round rounds halves to even: a = 0, b = 255 at t = 0.5 gives 127.5
            // → 128.
            double t = Math.Clamp(++tick / (double)totalTicks, 0, 1);
            // Only keys present in targetState are interpolated. Keys that exist only in
            // startState keep their start value in workingState.
            foreach (var key in targetState.Keys)
            {
                startState.TryGetValue(key, out var a);
                targetState.TryGetValue(key, out var b);
                workingState[key] = (byte)Math.Round(a + (b - a) * t);
            }
            ApplyLightingState(workingState);
            // On the last tick the value equals the target exactly, and the timer clears itself so
            // a later call doesn't stop a finished timer.
            if (tick >= totalTicks) { _fadePreviewTimer?.Stop(); _fadePreviewTimer = null; }
        });

        // Paint the start state immediately (avoids a one-tick endpoint flash),
        // then start the interpolation timer.
        ApplyLightingState(workingState);
        _fadePreviewTimer.Start();
    }

    /// <summary>
    /// True when any channel of the profile is a Dimmer.
    /// </summary>
    private static bool HasDimmerChannel(FixtureProfile profile) =>
        profile.Channels.Any(c => c.ChannelType == ChannelType.Dimmer);

    // Channels tracked when a fixture has no dedicated Dimmer: the colour channels and the tinted whites.
    private static bool IsMasterTrackedChannel(FixtureProfile profile, ChannelType type) =>
        HasDimmerChannel(profile)
            ? type == ChannelType.Dimmer
            : type is ChannelType.Red or ChannelType.Green or ChannelType.Blue
                   or ChannelType.WarmWhite or ChannelType.ColdWhite or ChannelType.Amber;

    /// <summary>
    /// Inherited mute state always goes out. The cue's own MicDelta is layered on only when
    /// FxActive is set. A cue not in the show sends nothing.
    /// </summary>
    private void ApplyMicState(CompoundCue cue, ShowFile show)
    {
        int cueIndex = show.Cues.IndexOf(cue);
        if (cueIndex < 0) return;

        var micState = MicStateService.ComputeEffectiveState(show.Cues, cueIndex);
        var delta = cue.MicDelta;
        if (cue.FxActive && delta != null && delta.Count > 0)
        {
            foreach (var (key, val) in cue.MicDelta)
                micState[key] = val;
        }
        App.Current.X32.ApplyMuteState(micState);
    }

    /// <summary>
    /// Each selected fixture toggles independently. The channel set here includes plain White,
    /// which the fade preview does not track.
    /// </summary>
    private void RunStrobeEffect(CompoundCue cue, Dictionary<string, byte> targetState)
    {
        var selectedFixtureIds = new HashSet<Guid>(cue.LightingFixtureIds!);

        // Collect the dimmer and colour channel keys of each selected fixture.
        var fixtureKeys = new List<List<string>>();
        foreach (var fi in App.Current.Settings.Fixtures)
        {
            if (!selectedFixtureIds.Contains(fi.Id)) continue;
            var profile = DmxStateService.ResolveProfile(fi);
            if (profile == null) continue;

            var keys = new List<string>();
            foreach (var ch in profile.Channels)
            {
                if (ch.ChannelType is not ChannelType.Dimmer and not ChannelType.White and not ChannelType.Red
                                        and not ChannelType.Green and not ChannelType.Blue
                                        and not ChannelType.WarmWhite and not ChannelType.ColdWhite and not ChannelType.Amber)
                    continue;
                keys.Add(DmxStateService.Key(fi.Universe, DmxStateService.AbsAddress(fi, ch)));
            }
            // Fixtures with none of these channel types are skipped. If none remain, the target is
            // painted without a strobe.
            if (keys.Count > 0) fixtureKeys.Add(keys);
        }

        if (fixtureKeys.Count == 0) { ApplyLightingState(targetState); return; }

        const double tickHz = 30.0;
        int totalTicks = Math.Max(1, (int)(cue.LightingFxDurationSeconds * tickHz));
        int tick = 0;

        var isOn = new bool[fixtureKeys.Count];
        var nextToggleTick = new int[fixtureKeys.Count];
        for (int i = 0; i < fixtureKeys.Count; i++)
        {
            // All fixtures start on, so the first painted frame is the cue's target look.
            isOn[i] = true;
            // Random.Next's upper bound is exclusive: the first toggle comes after 1–3 ticks, and
            // later ones every 1–4 ticks (about 33–133 ms at 30 Hz).
            nextToggleTick[i] = _strobeRandom.Next(1, 4);
        }

        var workingState = new Dictionary<string, byte>(targetState, StringComparer.Ordinal);

        _fadePreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000.0 / tickHz) };
        _fadePreviewTimer.Tick += (_, _) => SafeTick(() =>
        {
            tick++;
            for (int i = 0; i < fixtureKeys.Count; i++)
            {
                if (tick >= nextToggleTick[i])
                {
                    isOn[i] = !isOn[i];
                    nextToggleTick[i] = tick + _strobeRandom.Next(1, 5);
                }
                foreach (var key in fixtureKeys[i])
                {
                    targetState.TryGetValue(key, out var target);
                    // "Off" writes 0; "on" restores the cue's target value, not full.
                    workingState[key] = isOn[i] ? target : (byte)0;
                }
            }
            ApplyLightingState(workingState);
            if (tick >= totalTicks)
            {
                _fadePreviewTimer?.Stop();
                _fadePreviewTimer = null;
                // The final paint uses the target, so the preview ends on the cue's look whatever
                // phase each fixture was in.
                ApplyLightingState(targetState);
            }
        });

        ApplyLightingState(workingState);
        _fadePreviewTimer.Start();
    }

    /// <summary>
    /// Unlike the LightingState overload, this one paints the actual colour from each channel and
    /// also sends the state to all DMX outputs.
    /// </summary>
    private void ApplyLightingState(Dictionary<string, byte> state)
    {
        foreach (var fi in App.Current.Settings.Fixtures)
        {
            if (!_circles.TryGetValue(fi.Id, out var circle)) continue;

            var profile = DmxStateService.ResolveProfile(fi);
            if (profile == null) { circle.Fill = OffBrush; continue; }

            // dim starts at 255, so a fixture without a Dimmer channel shows its colour at full.
            byte r = 0, g = 0, b = 0, white = 0, dim = 255;
            bool hasColor = false, hasDimmer = false;
            foreach (var ch in profile.Channels)
            {
                var key   = DmxStateService.Key(fi.Universe, DmxStateService.AbsAddress(fi, ch));
                state.TryGetValue(key, out var v);
                // Red, Green and Blue overwrite while the white and amber tints add, so channel
                // order in the profile matters: a Red listed after Warm White replaces the warm
                // tint's red.
                switch (ch.ChannelType)
                {
                    case ChannelType.Red:
                        r       = v;
                        hasColor = true;
                        break;
                    case ChannelType.Green:
                        g       = v;
                        hasColor = true;
                        break;
                    case ChannelType.Blue:
                        b       = v;
                        hasColor = true;
                        break;
                    case ChannelType.White:
                        white = v;
                        break;
                    case ChannelType.WarmWhite:
                        // Warm white (3200K) — amber-yellow tint
                        r = (byte)Math.Min(255, r + v);
                        // For example Warm White 200 adds r 200, g 170, b 120.
                        g = (byte)Math.Min(255, g + (int)(v * 0.85));
                        b = (byte)Math.Min(255, b + (int)(v * 0.60));
                        hasColor = true;
                        break;
                    case ChannelType.ColdWhite:
                        // Cold white (6000K) — blue-white tint
                        r = (byte)Math.Min(255, r + (int)(v * 0.80));
                        g = (byte)Math.Min(255, g + (int)(v * 0.90));
                        b = (byte)Math.Min(255, b + v);
                        hasColor = true;
                        break;
                    case ChannelType.Amber:
                        // Amber — deep gold tint
                        r = (byte)Math.Min(255, r + v);
                        // Amber adds no blue: 200 adds r 200, g 120.
                        g = (byte)Math.Min(255, g + (int)(v * 0.60));
                        hasColor = true;
                        break;
                    case ChannelType.Dimmer:
                        dim       = v;
                        hasDimmer = true;
                        break;
                }
            }

            if (hasColor || white > 0)
            {
                // Additive color/white blend, clipped to 255.
                byte r2 = (byte)Math.Min(255, r + white);
                byte g2 = (byte)Math.Min(255, g + white);
                byte b2 = (byte)Math.Min(255, b + white);

                // A dimmer channel, when present, scales the blended colour.
                byte rr = r2, gg = g2, bb = b2;

                // Dimmer 128 scales by about 0.502, so 255 → 128 after truncation.
                double f = hasDimmer ? dim / 255.0 : 1.0;
                rr = (byte)(rr * f); gg = (byte)(gg * f); bb = (byte)(bb * f);
                // The off grey is 40,40,40, the same colour as OffBrush.
                circle.Fill = rr == 0 && gg == 0 && bb == 0
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x28, 0x28, 0x28))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(rr, gg, bb));
            }
            else if (hasDimmer)
            {
                // Dimmer-only fixtures show their gel colour scaled by the dimmer if one parses,
                // otherwise a grey of the dimmer level.
                if (dim == 0)
                    circle.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x28, 0x28, 0x28));
                else if (TryParseGelColor(fi.GelColor, out var gel))
                    circle.Fill = new System.Windows.Media.SolidColorBrush(TintByDimmer(gel, dim));
                else
                    circle.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(dim, dim, dim));
            }
            else circle.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x28, 0x28, 0x28));

            // Update label colour to match indicator state
            var isLit = circle.Fill is System.Windows.Media.SolidColorBrush sb
                && sb.Color != System.Windows.Media.Color.FromRgb(0x28, 0x28, 0x28);
            if (_labels.TryGetValue(fi.Id, out var label))
                label.Foreground = isLit
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xFF, 0x72))
                    : System.Windows.Media.Brushes.White;
        }

        // The canvas shows the cue state above. Manual overrides are merged only into what goes
        // out on the wire.
        state = App.Current.DmxOverride.ApplyTo(state);
        // Patched channels that no cue up to here sets go out at 0, as the canvas paints them.
        foreach (var fi in App.Current.Settings.Fixtures)
            foreach (var ch in DmxStateService.ResolveProfile(fi)?.Channels ?? [])
                state.TryAdd(DmxStateService.Key(fi.Universe, DmxStateService.AbsAddress(fi, ch)), 0);
        // The same state goes to sACN, Art-Net and the Enttec output, in that order.
        App.Current.Sacn.SendState(state);
        App.Current.ArtNet.SendState(state);
        App.Current.Enttec.SendState(state);
    }

    private static bool TryParseGelColor(string? hex, out System.Windows.Media.Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        // ColorConverter takes forms like "#RRGGBB", "#AARRGGBB" or a named colour. Anything it
        // rejects reports false instead of throwing.
        try { color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!; return true; }
        catch { return false; }
    }

    private static System.Windows.Media.Color TintByDimmer(System.Windows.Media.Color gel, byte dim)
    {
        // Gel (255, 128, 0) at dimmer 128 → (128, 64, 0); the byte casts truncate.
        double t = dim / 255.0;
        return System.Windows.Media.Color.FromRgb(
            (byte)(gel.R * t), (byte)(gel.G * t), (byte)(gel.B * t));
    }

    private void UpdateEmptyState()
    {
        // Pixel strands alone do not hide the empty-state message.
        var hasContent = _tokens.Count > 0 || _plotElements.Count > 0;
        CanvasEmptyState.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
    }

    // Zoom / pan controls

    private void BtnZoomOut_Click(object sender, RoutedEventArgs e) => ApplyZoom(_zoomLevel - ZoomStep);
    private void BtnZoomIn_Click (object sender, RoutedEventArgs e) => ApplyZoom(_zoomLevel + ZoomStep);
    private void BtnFit_Click    (object sender, RoutedEventArgs e) => FitToView();
    private void BtnDetach_Click (object sender, RoutedEventArgs e) => DetachToggleRequested?.Invoke(this, EventArgs.Empty);

    // Detect header drag (anywhere on the toolbar that isn't an actual button/control)
    // and forward up to MainWindow so the floating window can be dragged by its title strip.
    private void Toolbar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks on buttons and on the zoom label do not start a window drag.
        if (e.OriginalSource is System.Windows.Controls.Button) return;
        if (e.OriginalSource is System.Windows.Controls.TextBlock tb && tb.Name == "ZoomLabel") return;
        ToolbarDragRequested?.Invoke(this, EventArgs.Empty);
    }

    // Update the Detach button tooltip to match whether the panel is currently docked or floating.
    public void SetDetachButtonMode(bool detached)
    {
        BtnDetach.ToolTip = detached ? "Dock back to main window" : "Detach to floating window";
    }

    // Restore a previously-saved pan/zoom on startup. The pan is applied after a layout pass.
    public void RestoreView(double zoom, double panX, double panY)
    {
        // Zoom applies at once. The pan waits until Render priority, after the new scale has gone
        // through layout.
        ApplyZoom(zoom);
        Dispatcher.InvokeAsync(() =>
        {
            CanvasPan.X = panX;
            CanvasPan.Y = panY;
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    // Z menu: pick an exact zoom % and center the position for consistency.
    public void ZoomTo(double zoom)
    {
        ApplyZoom(zoom);
        Dispatcher.InvokeAsync(() =>
        {
            // The same 4 px slack is subtracted in FitToView, so both compute the same fit.
            var availW = CanvasScrollViewer.ActualWidth - 4;
            var availH = CanvasScrollViewer.ActualHeight - 4;

            double cw = StageCanvas.Width  > 0 ? StageCanvas.Width  : 800;
            double ch = StageCanvas.Height > 0 ? StageCanvas.Height : 500;
            var scW   = cw * _zoomLevel;
            var scH   = ch * _zoomLevel;

            // If content fits entirely within the viewport, keep it centered.
            if (scW <= availW && scH <= availH)
            {
                // When the scaled canvas fits, zero pan leaves it centred in the viewport.
                CanvasPan.X = 0;
                CanvasPan.Y = 0;
                return;
            }

            // Scrolls the centre into view: 800 px at 2.0x = 1600 wide in a 996 px viewport gives
            // a horizontal offset of 302.
            CanvasScrollViewer.ScrollToHorizontalOffset((scW - availW) / 2);
            CanvasScrollViewer.ScrollToVerticalOffset  ((scH - availH) / 2);
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    // Canvas is a fixed 800x500 coordinate space scaled by ScaleTransform.
    private double CurrentCanvasHalfSize() { return CircleBaseSize / 2.0; }

    private void ApplyZoom(double newZoom)
    {
        // Clamped to 0.05–5.0. The label rounds to whole percent, so 0.05 shows "5%".
        _zoomLevel = Math.Clamp(newZoom, ZoomMin, ZoomMax);
        CanvasScale.ScaleX = _zoomLevel;
        CanvasScale.ScaleY = _zoomLevel;
        ZoomLabel.Text = $"{(int)Math.Round(_zoomLevel * 100)}%";
        // Fires on every zoom change, restores and fits included, so listeners persist the latest
        // view.
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    public void FitToView()
    {
        var availW = CanvasScrollViewer.ActualWidth  - 4;
        var availH = CanvasScrollViewer.ActualHeight - 4;
        // Before the first layout the viewport has no size; fitting then would give a zero or
        // negative scale.
        if (availW <= 0 || availH <= 0) return;

        double cw = StageCanvas.Width  > 0 ? StageCanvas.Width  : 800;
        double ch = StageCanvas.Height > 0 ? StageCanvas.Height : 500;

        var bounds = GetContentBounds();

        double targetW, targetH, cx, cy;
        // Content under 10 px in either dimension falls back to framing the whole canvas. Each
        // fixture adds a 40 px box, so fixtures alone never trigger this.
        if (!bounds.IsEmpty && bounds.Width > 10 && bounds.Height > 10)
        {
            // 40 px padding on each side: 300x200 content in a 996x596 viewport → target 380x280 →
            // scale min(2.62, 2.13) = 2.13.
            const double pad = 40;
            targetW = bounds.Width  + pad * 2;
            targetH = bounds.Height + pad * 2;
            cx = bounds.X + bounds.Width  / 2;
            cy = bounds.Y + bounds.Height / 2;
        }
        else
        {
            targetW = cw; targetH = ch; cx = cw / 2; cy = ch / 2;
        }

        // The smaller ratio fits both dimensions; ApplyZoom then clamps it to the allowed range.
        double scale = Math.Min(availW / targetW, availH / targetH);
        ApplyZoom(scale);

        // Recompute extents with new zoom
        var scW = cw * _zoomLevel;
        var scH = ch * _zoomLevel;

        // If the whole canvas fits inside the viewport, pan so the content's centre
        // sits in the middle of the view.
        if (scW <= availW && scH <= availH)
        {
            // Shifts the content centre onto the canvas centre: cx 300 against centre 400 at 1.5x
            // → pan X 150.
            CanvasPan.X = (cw / 2 - cx) * _zoomLevel;
            CanvasPan.Y = (ch / 2 - cy) * _zoomLevel;
            return;
        }

        CanvasPan.X = 0;
        CanvasPan.Y = 0;

        // When scrolling is needed, pan is zeroed and the scroll is deferred until the new scale
        // has updated the scroll extent.
        Dispatcher.InvokeAsync(() =>
        {
            CanvasScrollViewer.ScrollToHorizontalOffset(cx * _zoomLevel - availW / 2);
            CanvasScrollViewer.ScrollToVerticalOffset  (cy * _zoomLevel - availH / 2);
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    private Rect GetContentBounds()
    {
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        foreach (var fe in _plotElements.Values)
        {
            double l = Canvas.GetLeft(fe), t = Canvas.GetTop(fe);
            if (!double.IsNaN(l) && !double.IsNaN(t) && fe.Width > 0 && fe.Height > 0)
            {
                minX = Math.Min(minX, l);  minY = Math.Min(minY, t);
                maxX = Math.Max(maxX, l + fe.Width);  maxY = Math.Max(maxY, t + fe.Height);
            }
        }

        foreach (var pt in _tokenCenters.Values)
        {
            // (0, 0) tokens are skipped, matching the "not placed" rule in Refresh.
            if (pt.X != 0 || pt.Y != 0)
            {
                // Each fixture contributes a 40x40 box around its centre so a single fixture still
                // has an area.
                minX = Math.Min(minX, pt.X - 20);  minY = Math.Min(minY, pt.Y - 20);
                maxX = Math.Max(maxX, pt.X + 20);  maxY = Math.Max(maxY, pt.Y + 20);
            }
        }

        // Rect.Empty when nothing is placed; FitToView then frames the whole canvas.
        return minX != double.MaxValue
            ? new Rect(minX, minY, maxX - minX, maxY - minY)
            : Rect.Empty;
    }

    // Ctrl+wheel zoom
    private void CanvasScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Control on its own zooms (Ctrl+Shift does not). Unhandled wheel events scroll
        // normally.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            ApplyZoom(_zoomLevel + (e.Delta > 0 ? ZoomStep : -ZoomStep));
            e.Handled = true;
        }
    }

    // Middle-mouse-button (or Ctrl+left) pan
    private void CanvasScrollViewer_PanMouseDown(object sender, MouseButtonEventArgs e)
    {
        bool middle = e.MiddleButton == MouseButtonState.Pressed;
        // Unlike the wheel's exact match, any combination that includes Control counts for
        // Ctrl+left panning.
        bool ctrlLeft = e.LeftButton == MouseButtonState.Pressed && (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (!middle && !ctrlLeft) return;

        _isPanning = true;
        _panOriginScreen = e.GetPosition(CanvasScrollViewer);
        _panStartX = CanvasPan.X;
        _panStartY = CanvasPan.Y;
        // Capture keeps moves and the release arriving while the pointer is outside the viewer.
        CanvasScrollViewer.CaptureMouse();
        CanvasScrollViewer.Cursor = Cursors.ScrollAll;
        e.Handled = true;
    }

    private void CanvasScrollViewer_PanMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning) return;
        var p = e.GetPosition(CanvasScrollViewer);
        // Content grid is centered in the ScrollViewer, so 1 screen pixel
        // equals 1 content pixel. Pan directly in those units.
        CanvasPan.X = _panStartX + (p.X - _panOriginScreen.X);
        CanvasPan.Y = _panStartY + (p.Y - _panOriginScreen.Y);
    }

    private void CanvasScrollViewer_PanMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanning) return;
        // The pan ends once either the middle or the left button reports released.
        if (e.MiddleButton != MouseButtonState.Released && e.LeftButton != MouseButtonState.Released) return;
        _isPanning = false;
        CanvasScrollViewer.ReleaseMouseCapture();
        CanvasScrollViewer.Cursor = null;
        // ViewChanged fires once at the end of a drag, not on every move.
        ViewChanged?.Invoke(this, EventArgs.Empty);
    }

    // Screen + video state

    public event Action<double>? VideoLoadingProgress;
    public event Action<string>? VideoLoadingFileChanged;     // fires with file name (no extension) as each file starts caching
    public event Action<int>?    NdiSendersActiveChanged;
    public event Action? AudioAdvanceRequested;
    public event Action<Uri?, Uri?, bool>? VideoSourceChanged; // screen1src, screen2src, loop

    // Hides the video overlay (and its hit testing) without stopping playback.
    public void SetVideoOverlaySuppressed(bool suppressed)
    {
        // Opacity 0 instead of Collapsed keeps the elements laid out and playing while hidden.
        VideoOverlay.Opacity         = suppressed ? 0 : 1;
        VideoOverlay.IsHitTestVisible = !suppressed;
    }

    private void ShowVideoOverlay()      => VideoOverlay.Visibility     = Visibility.Visible;
    private void ShowVideoPreview2Wrap() => VideoPreview2Wrap.Visibility = Visibility.Visible;

    public (Uri? Screen1Source, Uri? Screen2Source) CurrentVideoSources =>
        (ScreenFront(1).Source, ScreenFront(2).Source);

    public bool VideoLoops => _videoLoops;

    // ---- Screen A/B double-buffering helpers ----

    // currFG = the element currently visible to the viewer; it holds the current cue's video.
    // currBG = the hidden element; it pre-loads the NEXT cue's video to eliminate black frames
    //          when advancing. SetScreenVideo keeps the two elements in the right roles.
    private MediaElement ScreenFront(int screen) =>
        screen == 1 ? (_scr1UsingA ? VideoPreviewA : VideoPreviewB)
                    : (_scr2UsingA ? VideoPreview2A : VideoPreview2B);

    private MediaElement ScreenBack(int screen) =>
        screen == 1 ? (_scr1UsingA ? VideoPreviewB : VideoPreviewA)
                    : (_scr2UsingA ? VideoPreview2B : VideoPreview2A);

    // Set the currFG's video to `path`, pre-buffering `nextPath` into currBG.
    // If currBG already has the right file, swaps the live/buffered roles for a zero-gap switch.
    private void SetScreenVideo(int screen, string? path, string? nextPath)
    {
        var front = ScreenFront(screen);
        var back  = ScreenBack(screen);

        // A null path clears both front and back, so no buffered file is swapped in later.
        if (path == null) { front.Stop(); front.Source = null; back.Stop(); back.Source = null; return; }

        var uri     = new Uri(path, UriKind.Absolute);
        // We know a buffered element has real bytes when our "ready" tag is present.
        bool bufferedReady = back.Source?.AbsoluteUri == uri.AbsoluteUri
                             && back.Tag is "ready";

        // Same file already on the front: resume and unmute without restarting.
        if (front.Source?.AbsoluteUri == uri.AbsoluteUri)
        {
            front.IsMuted = false; front.Play();  // synced — resume if paused, ensure audible
        }
        else if (bufferedReady)
        {
            // The back element becomes the front from frame 0. The old front is hidden, muted and
            // emptied, and the flag flip makes ScreenFront/ScreenBack return the new roles.
            back.IsMuted = false; back.Position = TimeSpan.Zero; back.Play();
            back.Opacity = 1; back.IsHitTestVisible = true;
            front.IsMuted = true; front.Opacity = 0; front.IsHitTestVisible = false;
            front.Stop(); front.Source = null; front.Tag = null;
            if (screen == 1) _scr1UsingA = !_scr1UsingA; else _scr2UsingA = !_scr2UsingA;
            // swap local refs so the pre-buffer section below uses the correct elements
            (back, front) = (front, back);
        }
        else
        {
            // Cache miss: assign directly to the front element for a fast start.
            front.IsMuted = false; front.Opacity = 1; front.IsHitTestVisible = true;
            front.Stop();
            front.Tag    = null;
            front.Source = uri;
        }

        // Pre-buffer the hidden element with the next cue's video.
        if (!string.IsNullOrEmpty(nextPath) && nextPath != path)
        {
            var nextUri = new Uri(nextPath, UriKind.Absolute);
            if (back.Source?.AbsoluteUri != nextUri.AbsoluteUri)
            {
                back.IsMuted = true; back.Stop(); back.Tag = null; back.Source = nextUri;
            }
        }
        else if (back.Source != null)
        {
            back.Stop(); back.Tag = null; back.Source = null;
        }
    }

    public void ConnectMirrorPreview(ScreenPreviewWindow preview)
    {
        preview.SetMirrorVisuals(VideoPreviewWrap, VideoPreview2Wrap);
        // The loop flag is always passed as true here, whatever _videoLoops holds.
        preview.UpdateSources(ScreenFront(1).Source, ScreenFront(2).Source, true);
    }


    // Library/show preload: warm each media file through the hidden preload senders
    // before the operator fires the cue. The visible preview elements are left untouched.
    public void PreloadShowMedia(ShowFile show)
    {
        _lookAheadShow     = show;
        // -1 makes the first PlayCueMedia for this show run a look-ahead.
        _lookAheadCueIndex = -1;
        // A new show starts with a clean failure streak.
        _preloadConsecutiveOpenFailures = 0;
        NdiVideoSender.EvictAll(); // release old-show senders; keeps NDI identities warm
        WarmEntireShow(show);
    }

    /// <summary>
    /// Warms EVERY unique media slot in the whole show so no cue stalls when fired.
    /// Called from PreloadShowMedia (load / import).
    /// </summary>
    private void WarmEntireShow(ShowFile show)
    {
        var settings = App.Current.Settings;
        var ndi      = settings.NdiOutput;
        // The warm-key set is case-insensitive, so a file reused by several cues or markers at the
        // same resolution is queued once.
        var queued   = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue    = new Queue<(NdiVideoSender? sender, string filePath, string displaySetting, int cueIndex)>();

        void Consider(string? fileName1, string? fileName2)
        {
            if (!string.IsNullOrWhiteSpace(fileName1))
            {
                // Screen 1 falls back to the video library folder; Screen 2 looks only in its own
                // folder.
                var path = ResolveMediaFile(fileName1, settings.VideoScreen1Folder)
                           ?? ResolveMediaFile(fileName1, settings.VideoLibraryFolder);
                if (path != null)
                {
                    string k = NdiVideoSender.MakeWarmKey(path, ndi.Screen1Resolution);
                    if (queued.Add(k) && !NdiVideoSender.IsWarmed(path, ndi.Screen1Resolution))
                        queue.Enqueue((_preloadSender1, path, ndi.Screen1Resolution, -1));
                }
            }
            if (!string.IsNullOrWhiteSpace(fileName2))
            {
                var path = ResolveMediaFile(fileName2, settings.VideoScreen2Folder);
                if (path != null)
                {
                    string k = NdiVideoSender.MakeWarmKey(path, ndi.Screen2Resolution);
                    if (queued.Add(k) && !NdiVideoSender.IsWarmed(path, ndi.Screen2Resolution))
                        queue.Enqueue((_preloadSender2, path, ndi.Screen2Resolution, -1));
                }
            }
        }

        foreach (var cue in show.Cues)
        {
            Consider(cue.VideoFileName, cue.VideoScreen2FileName);
            // Marker media is warmed only for cues whose timeline is active.
            if (cue.TimelineActive)
                foreach (var m in cue.TimelineMarkers)
                    Consider(m.VideoFileName, m.VideoScreen2FileName);
        }

        // Nothing to warm reports completion at once and leaves any running queue untouched.
        if (queue.Count == 0) { VideoLoadingProgress?.Invoke(1.0); return; }

        // Cancelling the old token ends its in-flight item through the ct.Register callback in
        // ProcessPreloadQueue before the new queue starts.
        _preloadCts?.Cancel();
        _preloadCts = new CancellationTokenSource();
        _preloadDone  = 0;
        _preloadTotal = queue.Count;
        // A small non-zero value shows that loading has started.
        VideoLoadingProgress?.Invoke(0.01);
        ProcessPreloadQueue(queue, _preloadCts.Token);
    }

    // Warms the media of the cues from the new cue index up to LookAheadCount cues ahead.
    // Called after a cue fires.
    private void AdvanceLookAhead(int newCueIndex)
    {
        if (_lookAheadShow == null) return;
        _lookAheadCueIndex = newCueIndex;

        var s   = App.Current.Settings;
        var ndi = s.NdiOutput;

        // Build list of (sender, filePath, displaySetting) for cues newCueIndex .. newCueIndex+4
        var cues = _lookAheadShow.Cues;
        var queued = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue  = new Queue<(NdiVideoSender? sender, string filePath, string displaySetting, int cueIndex)>();

        // Example: index 3 in a 6-cue show warms cues 3 to 5; in a longer show, 3 to 7.
        for (int i = newCueIndex; i <= newCueIndex + LookAheadCount && i < cues.Count; i++)
        {
            var la = cues[i];

            // Screen 1
            if (!string.IsNullOrWhiteSpace(la.VideoFileName))
            {
                var p1 = ResolveMediaFile(la.VideoFileName, s.VideoScreen1Folder)
                         ?? ResolveMediaFile(la.VideoFileName, s.VideoLibraryFolder);
                if (p1 != null)
                {
                    string k = NdiVideoSender.MakeWarmKey(p1, ndi.Screen1Resolution);
                    if (queued.Add(k) && !NdiVideoSender.IsWarmed(p1, ndi.Screen1Resolution))
                        queue.Enqueue((_preloadSender1, p1, ndi.Screen1Resolution, i));
                }
            }
            // Screen 2
            if (!string.IsNullOrWhiteSpace(la.VideoScreen2FileName))
            {
                var p2 = ResolveMediaFile(la.VideoScreen2FileName, s.VideoScreen2Folder);
                if (p2 != null)
                {
                    string k = NdiVideoSender.MakeWarmKey(p2, ndi.Screen2Resolution);
                    if (queued.Add(k) && !NdiVideoSender.IsWarmed(p2, ndi.Screen2Resolution))
                        queue.Enqueue((_preloadSender2, p2, ndi.Screen2Resolution, i));
                }
            }
        }

        if (queue.Count == 0) { VideoLoadingProgress?.Invoke(1.0); return; }

        _preloadCts?.Cancel();
        _preloadCts       = new CancellationTokenSource();
        _preloadDone      = 0;
        _preloadTotal     = queue.Count;
        VideoLoadingProgress?.Invoke(0.01);
        ProcessPreloadQueue(queue, _preloadCts.Token);
    }

    /// <summary>
    /// Items run one at a time. The next one starts from that item's completion callback, not from
    /// a loop, and each item adds to _preloadDone at most once.
    /// </summary>
    private void ProcessPreloadQueue(
        Queue<(NdiVideoSender? sender, string filePath, string displaySetting, int cueIndex)> queue,
        CancellationToken ct)
    {
        // A cancelled or drained queue reports completion.
        if (ct.IsCancellationRequested || queue.Count == 0)
        {
            VideoLoadingProgress?.Invoke(1.0);
            return;
        }

        var (sender, path, displaySetting, _) = queue.Dequeue();
        VideoLoadingFileChanged?.Invoke(System.IO.Path.GetFileNameWithoutExtension(path));

        // A disabled preload sender still counts the item as done, so progress reaches 1.0.
        if (sender == null)
        {
            _preloadDone++;
            VideoLoadingProgress?.Invoke((double)_preloadDone / _preloadTotal);
            ProcessPreloadQueue(queue, ct);
            return;
        }

        // Images open synchronously, so they are played and stopped at once without waiting for
        // progress events.
        if (NdiVideoSender.IsImageFile(path))
        {
            sender.Play(path, displaySetting, false, 255);
            sender.Stop();
            _preloadDone++;
            VideoLoadingProgress?.Invoke((double)_preloadDone / _preloadTotal);
            ProcessPreloadQueue(queue, ct);
            return;
        }

        // Guard against double-processing: progress can hit 1.0 and later fire again
        // (or the same event fire twice) which would advance _preloadDone twice and
        // cause the next dequeue to throw InvalidOperationException on an empty queue.
        bool itemDone = false;

        // Progress comes from the sender's CachingProgressChanged events.
        bool everProgressed = false;

        // Declared before assignment so the watchdog and the handler itself can unsubscribe it.
        Action<double> handler = null!;

        // Watchdog: arms when an item starts, resets on every progress tick,
        // fires if no progress for 15s so a stalled or unopenable file doesn't block the queue.
        System.Windows.Threading.DispatcherTimer? watchdog = null;
        watchdog = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        watchdog.Tick += (_, _) =>
        {
            watchdog.Stop();
            if (itemDone) return;
            itemDone = true;
            sender.CachingProgressChanged -= handler;
            sender.Stop();
            _preloadDone++;
            if (everProgressed)
            {
                // Cue was warmed but then stalled — not an open-failure, just a slow file.
                // Reset the streak so good files aren't killed by one stall elsewhere.
                _preloadConsecutiveOpenFailures = 0;
                ProcessPreloadQueue(queue, ct);
            }
            else
            {
                _preloadConsecutiveOpenFailures++;
                // On the third consecutive open failure the queue is cleared and reported
                // complete.
                if (_preloadConsecutiveOpenFailures >= PreloadCircuitBreakerThreshold)
                {
                    queue.Clear();
                    VideoLoadingProgress?.Invoke(1.0);
                }
                else ProcessPreloadQueue(queue, ct);
            }
        };

        handler = p =>
        {
            if (itemDone) return;
            everProgressed = true;
            // A cancelled item neither counts as done nor starts the next one; the replacing queue
            // owns progress from here.
            if (ct.IsCancellationRequested)
            {
                itemDone = true;
                watchdog.Stop();
                sender.CachingProgressChanged -= handler;
                // Stop the sender so a cancelled warm doesn't keep running.
                sender.Stop();
                VideoLoadingProgress?.Invoke(1.0);
                return;
            }
            // Restarts the 15 s window on every progress event.
            watchdog.Stop(); watchdog.Start();
            // Overall progress counts the current item's fraction: 2 of 5 done with the current
            // one at 0.5 → 0.5.
            VideoLoadingProgress?.Invoke((_preloadDone + p) / _preloadTotal);

            if (p >= 1.0)
            {
                itemDone = true;
                watchdog.Stop();
                sender.CachingProgressChanged -= handler;
                sender.Stop();
                _preloadDone++;
                _preloadConsecutiveOpenFailures = 0; // open succeeded — reset the streak
                ProcessPreloadQueue(queue, ct);
            }
        };
        sender.CachingProgressChanged += handler;
        watchdog.Start();
        // End this item as the cancel comes, before a new queue plays on the same sender.
        ct.Register(() => handler(0));
        // Play comes after subscribing and arming the watchdog, so early progress events are not
        // missed.
        sender.Play(path, displaySetting, false, 255);
    }

    // Cue on-switch: play

    public void PlayCueMedia(CompoundCue cue)
    {
        PlayAudioForCue(cue);
        // Cues with active timeline markers get their video from the marker timer, which starts
        // with the main audio track.
        if (!cue.TimelineActive || cue.TimelineMarkers.Count == 0)
            PlayVideoForCue(cue);
        if (_lookAheadShow != null)
        {
            int ci = _lookAheadShow.Cues.IndexOf(cue);
            // Skips the look-ahead when this window was already queued, for example when the same
            // cue fires again.
            if (ci >= 0 && ci + 1 != _lookAheadCueIndex)
                AdvanceLookAhead(ci + 1);
        }
    }

    /// <summary>Shows the cue's video (its own or inherited) without a fade, and none of its audio.</summary>
    public void ShowCueVideo(CompoundCue cue) => PlayVideoForCue(cue, allowFade: false);

    private void PlayAudioForCue(CompoundCue cue)
    {
        // Order of preference: the audio action's file if it exists, then the timeline audio file
        // if the timeline is active, then AudioFileName looked up in the audio library.
        string? path = null;
        if (!string.IsNullOrWhiteSpace(cue.AudioAction?.AudioFilePath) &&
            File.Exists(cue.AudioAction.AudioFilePath))
            path = cue.AudioAction.AudioFilePath;
        else if (cue.TimelineActive && !string.IsNullOrWhiteSpace(cue.TimelineAudioFilePath) &&
                 File.Exists(cue.TimelineAudioFilePath))
            path = cue.TimelineAudioFilePath;
        else if (!string.IsNullOrWhiteSpace(cue.AudioFileName))
            path = ResolveMediaFile(cue.AudioFileName, App.Current.Settings.AudioLibraryFolder);

        if (path == null)
        {
            // No audio on this cue, invalidate any in-flight transition so it
            // doesn't start playback after the cue has been replaced.
            _audioTransitionToken++;
            return;
        }

        // Overlay audio plays alongside the main track and changes neither the main player nor the
        // transition token.
        if (cue.AudioOverlay)
        {
            PlayOverlayAudio(path, cue.AudioLoop, cue.AudioVolume);
            return;
        }

        // Capture our token before any fade starts – the callback is a no-op if a
        // newer cue fires while the current track is fading out (user hit Next twice quickly).
        var myToken = ++_audioTransitionToken;
        var prevCue = _currentAudioCue;
        // The previous track fades only when its cue asked for a fade-out and something is loaded;
        // otherwise it is cut.
        if (prevCue is { AudioFadeOutEnabled: true } && AudioPlayer.Source is not null)
        {
            FadeOutCurrentTrack(() =>
            {
                if (myToken != _audioTransitionToken) return;
                StartMainAudioTrack(cue, path);
            });
        }
        else
        {
            AudioPlayer.Stop();
            StartMainAudioTrack(cue, path);
        }
    }

    private void StartMainAudioTrack(CompoundCue cue, string path)
    {
        _currentAudioCue  = cue;
        _mainAudioLoop    = cue.AudioLoop;
        _advanceEnabled   = cue.AudioAdvanceEnabled;
        // A negative advance time becomes 0, which fires on the first tick once the track's
        // duration is known.
        _advanceSeconds   = Math.Max(0, cue.AudioAdvanceSeconds);
        _advanceFired     = false;

        AudioPlayer.Source = new Uri(path, UriKind.Absolute);
        // Cue volume 0–100 maps to 0.0–1.0; values outside are clamped.
        AudioPlayer.Volume = Math.Clamp(cue.AudioVolume, 0, 100) / 100.0;
        AudioPlayer.Play();

        AudioTrackLabel.Text = System.IO.Path.GetFileNameWithoutExtension(path);
        AudioPlayPauseBtn.Content = "⏸";
        AudioOverlay.Visibility = Visibility.Visible;
        AudioProgress.Value = 0;
        AudioTimeLabel.Text = "";

        // The old tick timer is stopped before it is replaced so two timers never update the UI.
        _audioTimer?.Stop();
        _audioTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _audioTimer.Tick += AudioTimer_Tick;
        _audioTimer.Start();

        // Markers start with the track, so their times are measured against this track's position.
        if (cue.TimelineActive && cue.TimelineMarkers.Count > 0)
            StartTimelineMarkers(cue);
    }

    private void PlayOverlayAudio(string path, bool loop, int volume)
    {
        var player = new System.Windows.Media.MediaPlayer
        {
            Volume = Math.Clamp(volume, 0, 100) / 100.0
        };
        // Kept in the list so StopAllAudio can stop it.
        _overlayAudioPlayers.Add(player);

        player.MediaEnded += (_, _) =>
        {
            // A looping overlay never leaves the list on its own; only StopAllAudio removes it.
            if (loop) { player.Position = TimeSpan.Zero; player.Play(); }
            else { _overlayAudioPlayers.Remove(player); player.Close(); }
        };

        player.Open(new Uri(path, UriKind.Absolute));
        player.Play();
    }

    // Fade out: hands the current track to a separate player at the same position and
    // ramps its volume down over FadeOutSeconds in 20 steps. When the fade finishes, calls
    // onComplete if supplied; PlayAudioForCue uses it to start the new track only after
    // the old one is gone.
    private void FadeOutCurrentTrack(Action? onComplete = null)
    {
        var src = AudioPlayer.Source;
        if (src is null) { onComplete?.Invoke(); return; }

        // The main player stops at once. The fade player resumes from the captured position only
        // after it opens, so a short gap is possible.
        var startPos = AudioPlayer.Position;
        var startVol = AudioPlayer.Volume;

        var fadePlayer = new System.Windows.Media.MediaPlayer { Volume = startVol };
        _overlayAudioPlayers.Add(fadePlayer);
        void FadeOpenedHandler(object? sender, EventArgs e)
        {
            fadePlayer.Position = startPos;
            fadePlayer.Play();
        }
        fadePlayer.MediaOpened += FadeOpenedHandler;
        fadePlayer.Open(src);

        AudioPlayer.Stop();

        // 2 s / 20 = 0.1 s per step. Start volume 0.8 reaches 0.4 at tick 10 and 0 at tick 20.
        var fadeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(FadeOutSeconds / 20.0) };
        int tick = 0;
        fadeTimer.Tick += (_, _) =>
        {
            tick++;
            fadePlayer.Volume = Math.Max(0, startVol * (1.0 - tick / 20.0));
            if (tick >= 20)
            {
                fadeTimer.Stop();
                fadePlayer.Stop(); fadePlayer.Close();
                _overlayAudioPlayers.Remove(fadePlayer);
                // onComplete runs only after the fade player is closed. PlayAudioForCue's callback
                // then checks the token before starting the new track.
                onComplete?.Invoke();
            }
        };
        fadeTimer.Start();
    }

    private void AudioTimer_Tick(object? sender, EventArgs e)
    {
        if (AudioPlayer.NaturalDuration.HasTimeSpan)
        {
            var total = AudioPlayer.NaturalDuration.TimeSpan;
            var pos   = AudioPlayer.Position;
            var rem   = total - pos;
            // Progress uses a 0–1000 scale: 30 s into a 120 s track → 250.
            AudioProgress.Value = total.TotalSeconds > 0
                ? pos.TotalSeconds / total.TotalSeconds * 1000
                : 0;
            // The colon is escaped because TimeSpan custom formats treat ':' as a literal only
            // when escaped.
            AudioTimeLabel.Text = $"-{rem:mm\\:ss}";

            // Fires once per track start; _advanceFired is reset only in StartMainAudioTrack.
            if (_advanceEnabled && !_advanceFired && pos.TotalSeconds >= _advanceSeconds)
            {
                _advanceFired = true;
                AudioAdvanceRequested?.Invoke();
            }
        }
    }

    private void AudioPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        // Looping restarts the track but leaves _timelineMarkerIndex where it was, so markers
        // already passed do not fire again.
        if (_mainAudioLoop)
        {
            AudioPlayer.Stop();
            AudioPlayer.Position = TimeSpan.Zero;
            AudioPlayer.Play();
        }
        else
        {
            StopAudio();
        }
    }

    private void StopAudio()
    {
        // Bumping the token makes a pending fade callback skip starting its track.
        _audioTransitionToken++;       // cancels any in-flight fade callback
        _audioTimer?.Stop(); _audioTimer = null;
        _mainAudioLoop  = false;
        _currentAudioCue = null;
        AudioPlayer.Stop();
        AudioPlayer.Source          = null;
        AudioOverlay.Visibility     = Visibility.Collapsed;
        StopTimelineMarkers();
    }

    public void StopAllAudio()
    {
        StopAudio();
        // The list is snapshotted because stopping and closing players can change it.
        foreach (var p in _overlayAudioPlayers.ToList()) { p.Stop(); p.Close(); }
        _overlayAudioPlayers.Clear();
    }

    // Timeline markers: mid-cue video swaps

    private void StartTimelineMarkers(CompoundCue cue)
    {
        StopTimelineMarkers();

        var show = App.Current.CurrentShow;
        if (show == null) return;

        // Seed the DMX running state with the inherited pre-cue state.
        var cues     = show.Cues;
        int cueIndex = cues.IndexOf(cue);
        // The inherited state is painted and sent at once so outputs match the pre-cue look at t =
        // 0.
        _timelineInheritedState = DmxStateService.ComputeEffectiveState(cues, cueIndex);
        _timelineRunningState   = new Dictionary<string, byte>(
            _timelineInheritedState, StringComparer.Ordinal);
        ApplyLightingState(_timelineRunningState);

        // Seed the running video state from the inherited pre-cue video
        // (the first two values are the Screen 1 and Screen 2 file names).
        var (inheritScr1, inheritScr2, _, _, _, _) = DmxStateService.ComputeInheritedVideo(cues, cueIndex);
        _timelineCurrentVideoScr1 = inheritScr1; // may be null = no inherited video
        _timelineCurrentVideoScr2 = inheritScr2;

        _timelineCue     = cue;
        // OrderBy is stable, so markers with equal times keep their authored order.
        _timelineMarkers = cue.TimelineMarkers.OrderBy(m => m.TimeSeconds).ToList();
        _timelineMarkerIndex = 0;

        var settings = App.Current.Settings;

        // Pre-buffer targets: the first marker that carries any video.
        string? n1BufPath = null;
        string? n2BufPath = null;
        // The first marker with any video is buffered ahead so its switch can be a swap instead of
        // a cold load.
        var firstVideoMarker = _timelineMarkers
            .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.VideoFileName)
                              || !string.IsNullOrWhiteSpace(m.VideoScreen2FileName));
        if (firstVideoMarker != null)
        {
            if (!string.IsNullOrWhiteSpace(firstVideoMarker.VideoFileName))
                n1BufPath = ResolveMediaFile(firstVideoMarker.VideoFileName, settings.VideoScreen1Folder)
                            ?? ResolveMediaFile(firstVideoMarker.VideoFileName, settings.VideoLibraryFolder);
            if (!string.IsNullOrWhiteSpace(firstVideoMarker.VideoScreen2FileName))
                n2BufPath = ResolveMediaFile(firstVideoMarker.VideoScreen2FileName, settings.VideoScreen2Folder);
        }

        // Apply inherited video immediately so the display is correct at t=0.
        if (!string.IsNullOrWhiteSpace(_timelineCurrentVideoScr1))
        {
            var src1 = ResolveMediaFile(_timelineCurrentVideoScr1, settings.VideoScreen1Folder)
                       ?? ResolveMediaFile(_timelineCurrentVideoScr1, settings.VideoLibraryFolder);
            if (src1 != null)
            {
                ShowVideoOverlay();
                SetScreenVideo(1, src1, n1BufPath);
            }
        }
        if (!string.IsNullOrWhiteSpace(_timelineCurrentVideoScr2))
        {
            var src2 = ResolveMediaFile(_timelineCurrentVideoScr2, settings.VideoScreen2Folder);
            if (src2 != null)
            {
                ShowVideoPreview2Wrap();
                SetScreenVideo(2, src2, n2BufPath);
            }
        }

        // A 50 ms poll, so markers can fire up to about 50 ms late.
        _timelineMarkerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _timelineMarkerTimer.Tick += (_, _) => SafeTick(() =>
        {
            // Time comes from the main audio player, so pausing the audio also pauses the markers.
            var pos = AudioPlayer.Position.TotalSeconds;

            // The while loop fires every marker already passed in one tick, for example after a
            // pause or a slow tick.
            while (_timelineMarkerIndex < _timelineMarkers.Count &&
                   _timelineMarkers[_timelineMarkerIndex].TimeSeconds <= pos)
            {
                var marker = _timelineMarkers[_timelineMarkerIndex];

                if ((!string.IsNullOrWhiteSpace(marker.VideoFileName) ||
                     !string.IsNullOrWhiteSpace(marker.VideoScreen2FileName)) &&
                    _timelineCue != null)
                {
                    // Track the running video state.
                    _timelineCurrentVideoScr1 = marker.VideoFileName        ?? _timelineCurrentVideoScr1;
                    _timelineCurrentVideoScr2 = marker.VideoScreen2FileName ?? _timelineCurrentVideoScr2;
                    ApplyMarkerVideo(marker, _timelineCue);
                }

                // Marker deltas accumulate on the running state; they are not reset between
                // markers.
                if (marker.DmxDelta.Count > 0)
                {
                    foreach (var (key, val) in marker.DmxDelta)
                        _timelineRunningState[key] = val;
                    ApplyLightingState(_timelineRunningState);
                }

                _timelineMarkerIndex++;
            }
        });
        _timelineMarkerTimer.Start();
    }

    private void StopTimelineMarkers()
    {
        _timelineMarkerTimer?.Stop();
        _timelineMarkerTimer = null;
        _timelineMarkers     = [];
        _timelineMarkerIndex = 0;
        // The inherited state is left as is; StartTimelineMarkers replaces it on the next start.
        _timelineRunningState = [];
        _timelineCue             = null;
        _timelineCurrentVideoScr1 = null;
        _timelineCurrentVideoScr2 = null;
    }

    // Called by the timeline marker timer at each marker that has video.
    // Preloads the next upcoming marker's video into the now-hidden back element
    // while the new file renders in the front element.
    private void ApplyMarkerVideo(TimelineMarker marker, CompoundCue cue)
    {
        var settings = App.Current.Settings;
        var src1 = string.IsNullOrWhiteSpace(marker.VideoFileName) ? null
            : ResolveMediaFile(marker.VideoFileName, settings.VideoScreen1Folder)
              ?? ResolveMediaFile(marker.VideoFileName, settings.VideoLibraryFolder);
        var src2 = string.IsNullOrWhiteSpace(marker.VideoScreen2FileName) ? null
            : ResolveMediaFile(marker.VideoScreen2FileName, settings.VideoScreen2Folder);

        if (src1 == null && src2 == null) return;

        var ndi = App.Current.Settings.NdiOutput;

        // Find the next upcoming marker that also has a video file
        string? n1NextPath = null;
        string? n2NextPath = null;
        // Runs before the timer advances the index, so Skip(index + 1) skips the marker being
        // applied now.
        var nextVideoMarker = _timelineMarkers
            .Skip(_timelineMarkerIndex + 1)
            .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.VideoFileName)
                              || !string.IsNullOrWhiteSpace(m.VideoScreen2FileName));
        if (nextVideoMarker != null)
        {
            if (!string.IsNullOrWhiteSpace(nextVideoMarker.VideoFileName))
                n1NextPath = ResolveMediaFile(nextVideoMarker.VideoFileName, settings.VideoScreen1Folder)
                             ?? ResolveMediaFile(nextVideoMarker.VideoFileName, settings.VideoLibraryFolder);
            if (!string.IsNullOrWhiteSpace(nextVideoMarker.VideoScreen2FileName))
                n2NextPath = ResolveMediaFile(nextVideoMarker.VideoScreen2FileName, settings.VideoScreen2Folder);
        }

        if (src1 != null)
        {
            ShowVideoOverlay();
            // Marker video shows at the cue's intensity with no fade.
            VideoPreviewWrap.Opacity = cue.VideoIntensity1 / 255.0;
            // The relay and the still image share sender 1, so they are stopped before the marker
            // video plays on it.
            if (ndi.Screen1Enabled) { StopNdiSourceRelay(); StopScreen1Image(); _ndiSender1?.Play(src1, ndi.Screen1Resolution, _videoLoops, cue.VideoIntensity1); }
            SetScreenVideo(1, src1, n1NextPath);
        }

        if (src2 != null)
        {
            VideoPreview2Wrap.Opacity = cue.VideoIntensity2 / 255.0;
            ShowVideoPreview2Wrap();
            if (ndi.Screen2Enabled) { StopScreen2Image(); _ndiSender2?.Play(src2, ndi.Screen2Resolution, _videoLoops, cue.VideoIntensity2); }
            SetScreenVideo(2, src2, n2NextPath);
        }

        VideoSourceChanged?.Invoke(src1 is not null ? new Uri(src1, UriKind.Absolute) : null,
                                   src2 is not null ? new Uri(src2, UriKind.Absolute) : null,
                                   _videoLoops);
    }

    private void AudioPlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (AudioPlayPauseBtn.Content is "⏸")
        {
            AudioPlayer.Pause();
            _audioTimer?.Stop();
            AudioPlayPauseBtn.Content = "▶";
        }
        else
        {
            AudioPlayer.Play();
            _audioTimer?.Start();
            AudioPlayPauseBtn.Content = "⏸";
        }
    }

    // Video preview

    // Walks backwards through the show from the given cue to find the last cue that
    // had a video file. Returns null if none found (first cue / all blackouts).
    private CompoundCue? FindInheritedVideo(CompoundCue cue)
    {
        var cues = _lookAheadShow?.Cues ?? App.Current.CurrentShow?.Cues;
        if (cues == null) return null;
        int idx = cues.IndexOf(cue);
        if (idx <= 0) return null;
        for (int i = idx - 1; i >= 0; i--)
        {
            var prev = cues[i];
            if (!string.IsNullOrWhiteSpace(prev.VideoFileName)
                || prev.VideoScreen1Blackout || prev.VideoScreen2Blackout || prev.VideoBlackout)
                return prev;
        }
        return null;
    }

    // Resolve the video file a cue will *start* playing when fired cold — either its own
    // video, or, if its own Video 1 field is empty, its first timeline video marker.
    // Used to pre-seed the look-ahead buffer so the next cue hot-swaps instead of
    // starting from an empty MediaElement at fire time.
    private (string? screen1, string? screen2) ResolveCueStartingVideo(CompoundCue cue)
    {
        var s = App.Current.Settings;

        if (!string.IsNullOrWhiteSpace(cue.VideoFileName))
        {
            var p1 = ResolveMediaFile(cue.VideoFileName, s.VideoScreen1Folder)
                     ?? ResolveMediaFile(cue.VideoFileName, s.VideoLibraryFolder);
            var p2 = string.IsNullOrWhiteSpace(cue.VideoScreen2FileName) ? null
                     : ResolveMediaFile(cue.VideoScreen2FileName, s.VideoScreen2Folder);
            return (p1, p2);
        }

        if (cue.TimelineActive && cue.TimelineMarkers.Count > 0)
        {
            var first = cue.TimelineMarkers.OrderBy(m => m.TimeSeconds)
                .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.VideoFileName)
                                  || !string.IsNullOrWhiteSpace(m.VideoScreen2FileName));
            if (first != null)
            {
                var p1 = string.IsNullOrWhiteSpace(first.VideoFileName) ? null
                         : ResolveMediaFile(first.VideoFileName, s.VideoScreen1Folder)
                           ?? ResolveMediaFile(first.VideoFileName, s.VideoLibraryFolder);
                var p2 = string.IsNullOrWhiteSpace(first.VideoScreen2FileName) ? null
                         : ResolveMediaFile(first.VideoScreen2FileName, s.VideoScreen2Folder);
                return (p1, p2);
            }
        }

        return (null, null);
    }

    private void PlayVideoForCue(CompoundCue cue, bool allowFade = true)
    {
        // Firing a cue cancels any warm queue so playback does not compete with preloading.
        _preloadCts?.Cancel();
        _preloadCts = null;

        // Blackout: clear video
        if (cue.VideoBlackout) { ClearVideo(); return; }

        // Inherit: if no own video, walk back to find the last cue with one
        bool hasSelfVideo = !string.IsNullOrWhiteSpace(cue.VideoFileName)
                         || cue.VideoScreen1Blackout || cue.VideoScreen2Blackout;
        CompoundCue videoSource = cue;
        if (!hasSelfVideo)
        {
            var inherited = FindInheritedVideo(cue);
            if (inherited == null) { ClearVideo(); return; }
            videoSource = inherited;
            allowFade = false; // inherited video: don't re-fade, just ensure it's shown
        }

        var settings = App.Current.Settings;
        // VideoLoop1 below 128 loops: 0 loops, 200 plays once and holds the last frame.
        _videoLoops = videoSource.VideoLoop1 < 128;

        var src1 = (!videoSource.VideoScreen1Blackout && !videoSource.VideoBlackout
                    && !string.IsNullOrWhiteSpace(videoSource.VideoFileName))
            ? ResolveMediaFile(videoSource.VideoFileName, settings.VideoScreen1Folder)
              ?? ResolveMediaFile(videoSource.VideoFileName, settings.VideoLibraryFolder) : null;
        var src2 = (!videoSource.VideoScreen2Blackout && !videoSource.VideoBlackout
                    && !string.IsNullOrWhiteSpace(videoSource.VideoScreen2FileName))
            ? ResolveMediaFile(videoSource.VideoScreen2FileName, settings.VideoScreen2Folder) : null;

        // When files don't resolve and no blackout is set, the current video keeps running.
        if (src1 == null && src2 == null)
        {
            // Both screens blacked out (or no video resolvable) — clear
            if (videoSource.VideoScreen1Blackout || videoSource.VideoScreen2Blackout || videoSource.VideoBlackout)
                ClearVideo();
            return;
        }

        // Show the overlay container (both screens share the visibility toggle)
        ShowVideoOverlay();

        // Screen 1 opacity
        if (src1 == null)
        {
            // Clearing the animation first lets the direct assignment take effect; a running
            // animation's value would otherwise win.
            VideoPreviewWrap.BeginAnimation(UIElement.OpacityProperty, null);
            VideoPreviewWrap.Opacity = 0.0;
        }
        else if (allowFade && videoSource.VideoDimmer1FadeSeconds > 0)
        {
            // Intensity 255 → opacity 1.0, 128 → about 0.50. A fade up goes from 0 to that value,
            // a fade down the other way.
            double from = videoSource.VideoDimmer1FadeUp ? 0.0 : videoSource.VideoIntensity1 / 255.0;
            double to   = videoSource.VideoDimmer1FadeUp ? videoSource.VideoIntensity1 / 255.0 : 0.0;
            VideoPreviewWrap.Opacity = from;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(
                from, to,
                new Duration(TimeSpan.FromSeconds(videoSource.VideoDimmer1FadeSeconds)));
            VideoPreviewWrap.BeginAnimation(UIElement.OpacityProperty, anim);
        }
        else
        {
            VideoPreviewWrap.BeginAnimation(UIElement.OpacityProperty, null);
            // Without a fade, a fade-down cue lands on its end value (0), so re-showing inherited
            // video does not flash it back up.
            VideoPreviewWrap.Opacity = (!allowFade && videoSource.VideoDimmer1FadeSeconds > 0 && !videoSource.VideoDimmer1FadeUp)
                ? 0.0
                : videoSource.VideoIntensity1 / 255.0;
        }

        // Screen 2 opacity
        if (src2 == null)
        {
            VideoPreview2Wrap.BeginAnimation(UIElement.OpacityProperty, null);
            VideoPreview2Wrap.Opacity = 0.0;
        }
        else if (allowFade && videoSource.VideoDimmer2FadeSeconds > 0)
        {
            double from = videoSource.VideoDimmer2FadeUp ? 0.0 : videoSource.VideoIntensity2 / 255.0;
            double to   = videoSource.VideoDimmer2FadeUp ? videoSource.VideoIntensity2 / 255.0 : 0.0;
            VideoPreview2Wrap.Opacity = from;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(
                from, to,
                new Duration(TimeSpan.FromSeconds(videoSource.VideoDimmer2FadeSeconds)));
            VideoPreview2Wrap.BeginAnimation(UIElement.OpacityProperty, anim);
        }
        else
        {
            VideoPreview2Wrap.BeginAnimation(UIElement.OpacityProperty, null);
            VideoPreview2Wrap.Opacity = (!allowFade && videoSource.VideoDimmer2FadeSeconds > 0 && !videoSource.VideoDimmer2FadeUp)
                ? 0.0
                : videoSource.VideoIntensity2 / 255.0;
        }

        // Route each screen's video to its NDI sender.
        var ndi = App.Current.Settings.NdiOutput;
        if (ndi.Screen1Enabled)
        {
            // The relay and the still image share sender 1 and are stopped before the cue video
            // plays on it.
            if (src1 != null) { StopNdiSourceRelay(); StopScreen1Image(); _ndiSender1?.Play(src1, ndi.Screen1Resolution, _videoLoops, videoSource.VideoIntensity1); }
            else _ndiSender1?.Stop();
        }
        if (ndi.Screen2Enabled)
        {
            if (src2 != null) { StopScreen2Image(); _ndiSender2?.Play(src2, ndi.Screen2Resolution, _videoLoops, videoSource.VideoIntensity2); }
            else _ndiSender2?.Stop();
        }

        // Pre-buffer the element that is NOT on-air with the next cue's starting video
        // (its own Video 1/2 fields or its first timeline video). SetScreenVideo swaps
        // elements when already pre-buffered, else loads cold.
        string? nextN1Path = null, nextN2Path = null;
        if (_lookAheadShow != null)
        {
            int ci = _lookAheadShow.Cues.IndexOf(cue);
            // The next cue's starting video is buffered on the hidden element so the next fire can
            // swap instead of loading cold.
            if (ci >= 0 && ci + 1 < _lookAheadShow.Cues.Count)
            {
                var nextCue = _lookAheadShow.Cues[ci + 1];
                (nextN1Path, nextN2Path) = ResolveCueStartingVideo(nextCue);
            }
        }
        if (src1 != null) SetScreenVideo(1, src1, nextN1Path);
        else SetScreenVideo(1, null, null);
        if (src2 != null)
        {
            ShowVideoPreview2Wrap();
            SetScreenVideo(2, src2, nextN2Path);
        }
        else
        {
            SetScreenVideo(2, null, null);
            // With no Screen 2 video the whole second preview is collapsed, not just faded out.
            VideoPreview2Wrap.Visibility = Visibility.Collapsed;
        }

        VideoSourceChanged?.Invoke(src1 is not null ? new Uri(src1, UriKind.Absolute) : null,
                                   src2 is not null ? new Uri(src2, UriKind.Absolute) : null,
                                   _videoLoops);
    }

    // Resolves a filename-without-extension to a full path in a specific folder (or subfolders).
    // Folder must be configured in Settings (Audio / Video 1 / Video 2 library folder slots).
    private static string? ResolveMediaFile(string nameNoExt, string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
        try
        {
            // Searches subfolders on every call. When several files share the name, the first one
            // enumerated wins. Any IO error reports "not found".
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .FirstOrDefault(f => string.Equals(
                    System.IO.Path.GetFileNameWithoutExtension(f), nameNoExt,
                    StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    private void VideoPreview_MediaOpened(object sender, RoutedEventArgs e)
    {
        var mel = (MediaElement)sender;
        // Zero opacity marks the hidden back element; playing then pausing at 0 lets it decode its
        // first frame without running on.
        mel.Play();
        // A zero-opacity element is the pre-buffered back element. Pause immediately after
        // Play() so the decoder pre-fetches the first frame without playing on.
        if (mel.Opacity == 0)
        {
            mel.Pause();
            mel.Position = TimeSpan.Zero;
            mel.Tag = "ready"; // only mark ready once the decoder has truly pre-fetched
        }
    }

    private void VideoPreview_MediaEnded(object sender, RoutedEventArgs e)
    {
        var mel = (MediaElement)sender;
        // A zero-opacity element is the hidden pre-buffered one; leave it alone.
        if (mel.Opacity == 0) return;

        // With looping off, the last frame stays up.
        if (!_videoLoops) return; // "Loop video: off" — leave the last frame up
        mel.Position = TimeSpan.Zero;
        mel.Play();
    }

    public void ClearVideo()
    {
        _ndiSender1?.Stop();
        _ndiSender2?.Stop();
        if (_screen1ImagePath != null) { _screen1ImagePath = null; Screen1ImageStateChanged?.Invoke(false); }
        if (_screen2ImagePath != null) { _screen2ImagePath = null; Screen2ImageStateChanged?.Invoke(false); }
        SetScreenVideo(1, null, null);
        SetScreenVideo(2, null, null);
        VideoPreview2Wrap.Visibility = Visibility.Collapsed;
        VideoOverlay.Visibility      = Visibility.Collapsed;
        // Reports "no video" with the default loop flag of true.
        VideoSourceChanged?.Invoke(null, null, true);
    }

    // Screen stream

    public event Action<bool>? ScreenStreamStateChanged;
    public bool IsStreamingScreen => _screenStream?.IsStreaming == true;

    public void ToggleScreenStream()
    {
        if (_screenStream?.IsStreaming == true)
        {
            _screenStream.Stop();
            ScreenStreamStateChanged?.Invoke(false);
            return;
        }

        if (_ndiSender1 == null)
        {
            System.Windows.MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                "Enable NDI Screen 1 output in Setup before streaming.",
                "Stream Screen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        StopNdiSourceRelay();
        StopScreen1Image();
        // The service is reused while it exists. It was built on _ndiSender1, so InitNdiSenders
        // disposes it along with the senders.
        _screenStream ??= new ScreenStreamService(_ndiSender1);
        _screenStream.Start();
        ScreenStreamStateChanged?.Invoke(true);
    }

    // Relays a named external NDI source through the Screen 1 sender.

    public event Action<bool>? NdiSourceRelayStateChanged;
    public bool    IsNdiSourceRelayActive => _ndiSourceRelay?.IsRelaying == true;
    public string? NdiSourceRelayName     => _ndiSourceRelay?.SourceName;

    public void StartNdiSourceRelay(string sourceName, string? sourceUrl)
    {
        if (_ndiSender1 == null)
        {
            System.Windows.MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                "Enable NDI Screen 1 output in Setup before relaying an external source.",
                "External Source Relay", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Stop any screen stream (shares the same sender while active)
        if (_screenStream?.IsStreaming == true)
        {
            _screenStream.Stop();
            ScreenStreamStateChanged?.Invoke(false);
        }

        StopScreen1Image();
        // The relay is built once on sender 1 and torn down with the senders in InitNdiSenders and
        // Unloaded.
        _ndiSourceRelay ??= new NdiSourceRelayService(_ndiSender1);
        _ndiSourceRelay.Start(sourceName, sourceUrl);
        NdiSourceRelayStateChanged?.Invoke(true);
    }

    public void StopNdiSourceRelay()
    {
        // Does nothing unless a relay is running, so callers can call it before any sender-1
        // playback.
        if (_ndiSourceRelay?.IsRelaying != true) return;
        _ndiSourceRelay.Stop();
        NdiSourceRelayStateChanged?.Invoke(false);
    }

    // Screen 1 still image

    public event Action<bool>? Screen1ImageStateChanged;
    public bool IsScreen1ImageActive => _screen1ImagePath != null;

    public void PlayScreen1Image(string filePath)
    {
        if (_ndiSender1 == null)
        {
            System.Windows.MessageBox.Show(
                Window.GetWindow(this),
                "Enable NDI Screen 1 output in Setup before showing an image.",
                "Screen 1 Image", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_screenStream?.IsStreaming == true)
        {
            _screenStream.Stop();
            ScreenStreamStateChanged?.Invoke(false);
        }
        StopNdiSourceRelay();

        var ndi = App.Current.Settings.NdiOutput;
        // Stills play with looping on, so the image stays up until stopped.
        _ndiSender1.Play(filePath, ndi.Screen1Resolution, true, 255);
        _screen1ImagePath = filePath;
        Screen1ImageStateChanged?.Invoke(true);
    }

    public void StopScreen1Image()
    {
        if (_screen1ImagePath == null) return;
        _screen1ImagePath = null;
        _ndiSender1?.Stop();
        Screen1ImageStateChanged?.Invoke(false);
    }

    // NDI Screen 2 still image

    public event Action<bool>? Screen2ImageStateChanged;
    public bool IsScreen2ImageActive => _screen2ImagePath != null;

    public void PlayScreen2Image(string filePath)
    {
        if (_ndiSender2 == null)
        {
            System.Windows.MessageBox.Show(
                Window.GetWindow(this),
                "Enable NDI Screen 2 output in Setup before showing an image.",
                "Screen 2 Image", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The screen stream and the relay only use sender 1, so nothing else needs stopping before
        // sender 2 plays.
        var ndi = App.Current.Settings.NdiOutput;
        _ndiSender2.Play(filePath, ndi.Screen2Resolution, true, 255);
        _screen2ImagePath = filePath;
        Screen2ImageStateChanged?.Invoke(true);
    }

    public void StopScreen2Image()
    {
        if (_screen2ImagePath == null) return;
        _screen2ImagePath = null;
        _ndiSender2?.Stop();
        Screen2ImageStateChanged?.Invoke(false);
    }

    // Per-screen intensity

    public void UpdateVideoIntensity(byte intensity1, byte intensity2)
    {
        // Running fades are removed first so the new intensities take effect at once.
        VideoPreviewWrap.BeginAnimation(UIElement.OpacityProperty, null);
        VideoPreview2Wrap.BeginAnimation(UIElement.OpacityProperty, null);
        VideoPreviewWrap.Opacity  = intensity1 / 255.0;
        VideoPreview2Wrap.Opacity = intensity2 / 255.0;
        _ndiSender1?.SetIntensity(intensity1);
        _ndiSender2?.SetIntensity(intensity2);
    }

    // Mirror relay

    public void RelayMirrorFrame(byte[] pixels, int w, int h, int stride)
    {
        // The same frame goes to both mirror outputs; either one may be disabled.
        _ndiAuditorium?.PushFrame(pixels, w, h, stride);
        _ndiBackstage?.PushFrame(pixels, w, h, stride);
    }
}
