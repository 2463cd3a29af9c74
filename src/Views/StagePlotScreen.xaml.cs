/*
 * Hosts an editor for placing fixtures, pixel strands and icon elements on a 1000 by 650 canvas,
 * where they can be dragged, rotated, scaled, aligned and deleted; every position is written
 * straight into App.Current.Settings. Each kind keeps a dictionary from id to its canvas element,
 * and a fixture or strand whose CanvasX and CanvasY are both zero counts as not placed. Two
 * selection sets, one for fixture tokens and one for icons, drive dragging, aligning, deleting and
 * the yellow bounding box. Most edits to fixtures and icons take an undo snapshot first and call
 * SaveAll afterwards. Refresh rebuilds the lists and tokens from settings and runs when the
 * control loads.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.Generic;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

public partial class StagePlotScreen : UserControl
{
    // ── Fixture profile color assignment ──
    static readonly Color[] Palette = new[]
    {
        Color.FromRgb(  0, 139, 139),  // DarkCyan
        Color.FromRgb(123, 104, 238),  // MediumSlateBlue
        Color.FromRgb(205, 133,  63),  // Peru
        Color.FromRgb( 60, 179, 113),  // MediumSeaGreen
        Color.FromRgb(188, 143, 143),  // RosyBrown
        Color.FromRgb( 70, 130, 180),  // SteelBlue
        Color.FromRgb(218, 112, 214),  // Orchid
        Color.FromRgb(240, 230, 140),  // Khaki
    };

    /// <summary>
    /// Next palette slot to hand out. It is static, so the count is shared by every StagePlotScreen
    /// instance for the life of the process.
    /// </summary>
    static int                                  s_colorIdx;
    private static readonly Dictionary<string, int> s_colorCache = new();   // profile name → palette slot

    /// <summary>
    /// Gives each distinct profile name a lasting palette color. The first call for a name takes
    /// the next slot and stores it, and later calls reuse that slot. With eight colors the ninth
    /// new name wraps to slot 8 % 8 = 0, so two profiles can share a color.
    /// </summary>
    private static Color PickColor(string profileName)
    {
        if (!s_colorCache.TryGetValue(profileName, out var idx))
        {
            idx = s_colorIdx++ % Palette.Length;
            s_colorCache[profileName] = idx;
        }
        return Palette[idx % Palette.Length];
    }

    /// <summary>
    /// One entry in the icon picker. TypeKey is stored on PlotElement and used to find this entry
    /// again, PackUri lets CreatePlotBorder retry a failed load, and BaseSize is the token's
    /// unscaled width and height.
    /// </summary>
    private sealed class PlotTypeOption
    {
        public ImageSource? Icon { get; init; }
        public string TypeKey    { get; init; } = "";
        public string Label      { get; init; } = "";
        public string PackUri    { get; init; } = "";
        public double BaseSize   { get; init; } = BasePlotSize;
    }

    // Size in logical pixels of each icon at scale 1.0
    private const double BasePlotSize = 64;

    /// <summary>
    /// Step and bounds for the per-element Scale changed by the scale buttons. ScalePlotSelection
    /// clamps to 0.25..4.0, so an element at 0.5 stops at 0.25 after one down-click and stays there
    /// on the next.
    /// </summary>
    private const double ScaleStep = 0.25;
    private const double MinScale  = 0.25;
    private const double MaxScale  = 4.0;

    /// <summary>
    /// Fixture tokens are positioned by their center minus this radius. A fixture at CanvasX 100
    /// therefore gets Left 91.5 and is 17 pixels wide.
    /// </summary>
    private const double CircleRadius = 8.5;

    /// <summary>
    /// Builds a pack URI under Images/fixtures and tries to load the bitmap once. A load failure
    /// leaves Icon null instead of throwing during static initialization, and CreatePlotBorder
    /// retries with PackUri later.
    /// </summary>
    private static PlotTypeOption MakeOption(string key, string label, string file, double size = BasePlotSize)
    {
        string uri = $"pack://application:,,,/Images/fixtures/{file}";
        ImageSource? icon = null;
        try { icon = new BitmapImage(new Uri(uri)); } catch { }
        return new PlotTypeOption { TypeKey = key, Label = label, PackUri = uri, Icon = icon, BaseSize = size };
    }

    /// <summary>
    /// Built once by the static initializer. The array order is the order shown in
    /// FixtureTypePicker, and TypeKey lookups search it with FirstOrDefault.
    /// </summary>
    private static readonly PlotTypeOption[] s_plotTypes = BuildPlotTypes();

    /// <summary>
    /// Truss is the only entry given its own base size (240). Every other entry uses the 64-pixel
    /// default.
    /// </summary>
    private static PlotTypeOption[] BuildPlotTypes() => new[]
    {
        MakeOption("truss",     "Truss",          "Truss_white.png",      240),
        MakeOption("par",       "Fresnel",        "Par_Can_white.png"),
        MakeOption("led_par",   "LED Par",        "LED_Par_white.png"),
        MakeOption("spot",      "Ellipsoidal",    "spot_white.png"),
        MakeOption("spot2",     "Spot",           "spot-2_white.png"),
        MakeOption("mh",        "Moving Head",    "MH_white.png"),
        MakeOption("mh_spot",   "Moving Head - Spot", "MH_Spot_white.png"),
        MakeOption("mh_wash",   "Moving Head - Wash", "MH_Wash_white.png"),
        MakeOption("bar1",      "Light Bar - Wash 1", "Light_Bar_white.png"),
        MakeOption("bar2",      "Light Bar - Wash 2", "LED_Bar2_white.png"),
        MakeOption("projector", "Projector",      "projector_white.png"),
        MakeOption("led_screen", "LED Screen",     "led_screen_white.png"),
        MakeOption("fog", "Fog/Haze",       "fog_white.png"),
        MakeOption("ptz", "PTZ Camera",     "ptz_white.png"),
    };

    /// <summary>
    /// Starting Scale for a newly added element of each type; unknown keys get 1.0. Combined with
    /// the base size, a new "par" is 64 × 0.75 = 48 pixels across and a truss is 240 × 1.0.
    /// </summary>
    private static double DefaultScale(string typeKey) => typeKey switch
    {
        "truss"     => 1.0,
        "par"       => 0.75,
        "led_par"   => 0.5,
        "spot"      => 0.5,
        "spot2"     => 0.5,
        "mh"        => 0.5,
        "mh_spot"   => 0.5,
        "mh_wash"   => 0.5,
        "bar1"      => 1.0,
        "bar2"      => 1.25,
        "projector" => 0.75,
        "led_screen" => 0.75,
        "fog"       => 0.75,
        "ptz"       => 0.75,
        _           => 1.0,
    };

    // null = no stage-item armed; otherwise place this fixture on canvas click
    private Guid?                             _armedFixtureId;

    // Drag state (for already-placed tokens)
    private Guid?                             _draggingId;
    /// <summary>
    /// Mouse position inside the grabbed ellipse at press time. Subtracting it from the cursor
    /// keeps the same grab point under the cursor during a single-token drag, instead of the
    /// token's corner jumping to the cursor.
    /// </summary>
    private Point                             _dragOffset;

    // ── Multi-select + multi-drag ──
    private readonly Dictionary<Guid, Point> _multiDragOffsets = new(); // id → drag offset for multi-drag
    /// <summary>
    /// Semi-transparent circle that follows the cursor while a fixture is armed and shows where a
    /// click would place it. It is not hit-testable, so clicks pass through it to the canvas.
    /// </summary>
    private readonly Ellipse                 _ghost;
    /// <summary>
    /// Fixture id mapped to its ellipse on StageCanvas. Entries exist only for placed fixtures, and
    /// RefreshTokens, PlaceFixture, RemoveFixtureFromPlot and PerformUndo keep this map in step
    /// with the canvas children.
    /// </summary>
    private readonly Dictionary<Guid, Ellipse> _tokens = new();
    /// <summary>
    /// Ids of selected fixture tokens. This set is kept apart from _plotSelectedIds so fixtures and
    /// icons can be selected together and dragged as one group.
    /// </summary>
    private readonly HashSet<Guid>           _selectedIds = new();
    /// <summary>
    /// Row view models bound to FixtureList. RefreshList rebuilds this list, and other methods look
    /// rows up by id to flip IsPlaced.
    /// </summary>
    private readonly List<FixtureRowVM>      _rows       = new();

    // ── Pixel strand placement ──
    private Guid?                              _armedPixelStrandId;
    /// <summary>
    /// Strand id mapped to its 40 × 40 image token. Tokens are centered on the strand's coordinates
    /// by subtracting 20 from each.
    /// </summary>
    private readonly Dictionary<Guid, Image>   _pixelTokens  = new();
    private readonly List<PixelStrandRowVM>    _pixelRows    = new();
    /// <summary>
    /// Strand dragging handles one token at a time. Strands have no selection set and take no undo
    /// snapshots.
    /// </summary>
    private Guid?                              _draggingPixelStrandId;
    private Point                              _pixelDragOffset;

    // ── Plot element placement ──
    private readonly Dictionary<Guid, Border>     _plotTokens      = new();
    /// <summary>
    /// Ids of selected icon elements. Alignment, scaling, flipping, grouping, nudging and deletion
    /// act on this set.
    /// </summary>
    private readonly HashSet<Guid>                _plotSelectedIds = new();
    /// <summary>
    /// While true, pressing an icon rotates it about its center instead of moving it. The button,
    /// holding R, or Escape change it.
    /// </summary>
    private bool                                  _rotateMode;
    /// <summary>
    /// Icon that currently holds mouse capture, for both move drags and rotate drags.
    /// </summary>
    private Guid?                                 _plotDraggingId;
    /// <summary>
    /// Set when a drag starts while both fixtures and icons are selected. The move handlers then
    /// shift both kinds by the same cursor movement.
    /// </summary>
    private bool                                  _mixedDrag;
    /// <summary>
    /// For each selected icon, the cursor position minus the icon's Left and Top at press time.
    /// Each icon is then placed at cursor minus its offset, which keeps the icons' relative layout.
    /// </summary>
    private readonly Dictionary<Guid, Point>      _plotMultiDragOffsets = new();
    /// <summary>
    /// Rotate-drag baseline: the cursor's angle about _rotateCenter at press time and the element's
    /// rotation at that moment. The new rotation is the initial rotation plus the change in angle.
    /// </summary>
    private double                                _rotateStartAngle;
    private double                                _rotateInitRotation;
    private Point                                 _rotateCenter;

    // ── Zoom & Pan ──
    private double _canvasZoom = 1.0;
    /// <summary>
    /// Zoom is clamped to 20%..500%. Each wheel notch adds or subtracts 5 percentage points rather
    /// than multiplying.
    /// </summary>
    private const  double ZoomMin  = 0.20;
    private const  double ZoomMax  = 5.0;
    private const  double ZoomStep = 0.05;
    /// <summary>
    /// A pan moves CanvasTranslate. _panStart is the cursor position in CanvasContainer, and
    /// _panStartX and _panStartY are the translation at press time, so the new translation is the
    /// start value plus the cursor movement.
    /// </summary>
    private bool   _panning;
    private Point  _panStart;
    private double _panStartX, _panStartY;

    // ── Grid ──
    private bool _showGrid    = true;
    /// <summary>
    /// Grid spacing in canvas pixels. ApplyGridSpacing accepts only 10..500, and SnapDelta rounds
    /// to multiples of this value.
    /// </summary>
    private int  _gridSpacing = 15;

    // ── Snap ──
    private bool _snapEnabled;
    /// <summary>
    /// Distance in canvas pixels within which a dragged center lines up with another item's X or Y
    /// coordinate.
    /// </summary>
    private const double SnapFixtureThreshold = 6;

    // ── R-key hold ──
    private bool _rHeld;

    // ── Arrow nudge undo ──
    private bool _arrowNudgeDirty;

    // ── Lock ──
    private bool _fixturesLocked;

    /// <summary>
    /// Set around code-driven changes to a list's SelectedItem. The SelectionChanged handlers
    /// return early while it is set, so the change does not arm or select anything.
    /// </summary>
    private bool _syncingList;

    // ── Plot icon opacity ──
    private double _fixtureOpacity = 1.0;
    /// <summary>
    /// Set while Refresh pushes the saved opacity into the slider. The ValueChanged handler then
    /// updates visuals without writing the value back to settings.
    /// </summary>
    private bool   _suppressOpacityCallback;

    // ── Undo ──
    private const int MaxUndoSteps = 10;
    /// <summary>
    /// Snapshots in oldest-first order. PushUndo appends and drops index 0 when there are more than
    /// 10, and PerformUndo pops the last entry.
    /// </summary>
    private readonly List<UndoSnapshot> _undoStack
        = new();

    /// <summary>
    /// A full-state snapshot. Fixtures are stored as coordinates only, so undo restores their
    /// positions (0,0 unplaces them). Plot elements keep every field needed to recreate a deleted
    /// icon.
    /// </summary>
    private sealed record UndoSnapshot(
        List<(Guid Id, double X, double Y)> Fixtures,
        List<PlotSnap> PlotElements);

    /// <summary>
    /// Copy of one PlotElement's fields. The Id is kept so a recreated element matches later
    /// snapshots.
    /// </summary>
    private sealed record PlotSnap(
        Guid Id, string TypeKey, double X, double Y,
        double Scale, double Rotation, Guid? GroupId,
        bool FlipH, bool FlipV);

    // ── Marquee ──
    private bool           _marqueeing;
    /// <summary>
    /// Becomes true once the cursor moves more than 2 pixels from the marquee start. A shift-click
    /// without movement therefore changes no selection.
    /// </summary>
    private bool           _marqueeHasMovement;
    private Point          _marqueeStart;
    /// <summary>
    /// Dashed blue rectangle shown while dragging out a marquee. It is not hit-testable and sits at
    /// z-index 200.
    /// </summary>
    private readonly Rectangle _marqueeRect;
    /// <summary>
    /// Dashed yellow outline around the current selection, or around every placed fixture token and
    /// icon when nothing is selected.
    /// </summary>
    private readonly Rectangle _bboxRect;

    // ── View state persistence ──
    private DispatcherTimer?    _viewStateSaveTimer;

    /// <summary>
    /// Creates the three overlay shapes and adds them to StageCanvas at fixed z-indexes. Data
    /// loading waits for the Loaded event.
    /// </summary>
    public StagePlotScreen()
    {
        _marqueeRect = new Rectangle
        {
            Stroke            = new SolidColorBrush(Color.FromArgb(200, 100, 160, 255)),
            StrokeThickness   = 1,
            Fill              = new SolidColorBrush(Color.FromArgb(30, 100, 160, 255)),
            StrokeDashArray   = new DoubleCollection { 4, 2 },
            IsHitTestVisible  = false,
            Visibility        = Visibility.Collapsed,
        };
        _bboxRect = new Rectangle
        {
            Stroke            = Brushes.Yellow,
            StrokeThickness   = 1.5,
            Fill              = Brushes.Transparent,
            StrokeDashArray   = new DoubleCollection { 6, 3 },
            IsHitTestVisible  = false,
            Visibility        = Visibility.Collapsed,
        };
        // Must run before StageCanvas, GridCanvas and FixtureTypePicker are used below, because
        // those named elements come from the XAML.
        InitializeComponent();
        FixtureTypePicker.ItemsSource = s_plotTypes;
        _ghost = new Ellipse
        {
            Width     = CircleRadius * 2,
            Height    = CircleRadius * 2,
            Opacity   = 0.45,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
        _ghost.Stroke          = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255));
        _ghost.StrokeThickness = 2;

        // Z-order used throughout: grid 5, icons 15 (20 when selected), fixture and strand tokens
        // 20 (fixtures 30 or 35 after selection styling), ghost 50, the dragged item 99, bounding
        // box 190 and marquee 200.
        Panel.SetZIndex(_ghost,     50);
        Panel.SetZIndex(GridCanvas, 5);

        StageCanvas.Children.Add(_ghost);
        Panel.SetZIndex(_marqueeRect, 200);
        StageCanvas.Children.Add(_marqueeRect);
        Panel.SetZIndex(_bboxRect,    190);
        StageCanvas.Children.Add(_bboxRect);

        Loaded += (_, _) =>
        {
            // Gives the grid toggle its "on" look, because _showGrid starts true.
            BtnToggleGrid.BorderBrush     = new SolidColorBrush(Color.FromRgb(100, 160, 255));
            BtnToggleGrid.BorderThickness = new Thickness(2);
            DrawGrid();
            Refresh();   // nothing else fills the lists and stage when the screen opens
        };
    }

    /// <summary>
    /// Applies the new opacity to icon tokens only; fixture and strand tokens stay fully opaque.
    /// The label shows a rounded percent, so 0.456 reads "46%".
    /// </summary>
    private void FixtureOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _fixtureOpacity = e.NewValue;
        // The label can still be null while the XAML is being built and the slider's first value
        // is set.
        if (FixtureOpacityLabel != null)
            FixtureOpacityLabel.Text = $"{(int)Math.Round(_fixtureOpacity * 100)}%";
        foreach (var token in _plotTokens.Values)
            token.Opacity = _fixtureOpacity;
        // Persists only after the control has loaded, and not while Refresh is setting the slider
        // itself. Without this check, loading a value would write it straight back to settings.
        if (IsLoaded && !_suppressOpacityCallback)
        {
            App.Current.Settings.PlotOpacity = _fixtureOpacity;
            App.Current.SaveSettingsAsync();
        }
    }

    /// <summary>
    /// Selects every placed fixture token and every icon. Strand tokens have no selection set, so
    /// they stay unselected.
    /// </summary>
    private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
    {
        _selectedIds.Clear();
        foreach (var id in _tokens.Keys) _selectedIds.Add(id);
        _plotSelectedIds.Clear();
        foreach (var id in _plotTokens.Keys) _plotSelectedIds.Add(id);
        UpdateSelectionVisuals();
        UpdatePlotSelectionVisuals();
    }

    /// <summary>
    /// One undo snapshot covers both kinds of item. Icons are removed from settings, while fixtures
    /// are only unplaced (reset to 0,0). A single save follows.
    /// </summary>
    private void BtnDeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_plotSelectedIds.Count == 0 && _selectedIds.Count == 0) return;
        PushUndo();
        if (_plotSelectedIds.Count > 0)
            DeleteSelectedPlotElements();
        if (_selectedIds.Count > 0)
        {
            foreach (var id in _selectedIds.ToList())
                RemoveFixtureFromPlot(id);
            _selectedIds.Clear();
            UpdateSelectionVisuals();
            // Clearing the list selection inside _syncingList keeps FixtureList_SelectionChanged
            // from running for this code-driven change.
            _syncingList = true;
            FixtureList.SelectedItem = null;
            _syncingList = false;
        }
        SaveAll();
    }

    // ── Public refresh (called after profiles or fixture set changes) ──
    public void Refresh()
    {
        // Clears any armed placement first, so a refresh never leaves an id armed. It then reloads
        // opacity and rebuilds both lists and all three token sets from settings.
        Disarm();
        _fixtureOpacity = App.Current.Settings.PlotOpacity;
        _suppressOpacityCallback = true;
        FixtureOpacitySlider.Value = _fixtureOpacity;
        _suppressOpacityCallback = false;
        if (FixtureOpacityLabel != null)
            FixtureOpacityLabel.Text = $"{(int)Math.Round(_fixtureOpacity * 100)}%";
        var show = App.Current.CurrentShow;
        SizeCanvas();
        RefreshList(show);
        RefreshTokens(show);
        RefreshPixelStrandList();
        RefreshPixelStrandTokens();
        RefreshPlotElements();
        UpdateEmptyState();
        // Runs at Loaded priority, which comes after layout, so CanvasContainer has a real size
        // when ZoomToActual reads ActualWidth.
        Dispatcher.InvokeAsync(RestoreSavedView, DispatcherPriority.Loaded);
    }

    // ── Sizing ──
    private void SizeCanvas()
    {
        // The canvas size is fixed at 1000 × 650. The same numbers appear in ZoomToActual,
        // ZoomToFit and DrawGrid.
        StageCanvas.Width  = 1000;
        StageCanvas.Height = 650;
        _ghost.Visibility = Visibility.Collapsed;
    }

    // ── Fixture list ──
    private void RefreshList(ShowFile? show)
    {
        // Rows are sorted by universe, then start address. Universe 2, address 7 gives the label
        // "U2·007". The accent color comes from PickColor, so the list swatch matches the token
        // fill.
        _rows.Clear();
        foreach (var fi in App.Current.Settings.Fixtures
            .OrderBy(f => f.Universe)
            .ThenBy(f => f.StartAddress))
        {
            _rows.Add(new FixtureRowVM
            {
                Id           = fi.Id,
                ChannelLabel = $"U{fi.Universe}·{fi.StartAddress:D3}",
                FixtureName  = fi.ProfileName,
                Location     = fi.Location,
                AccentBrush  = new SolidColorBrush(PickColor(fi.ProfileName)),
                IsPlaced     = fi.CanvasX != 0 || fi.CanvasY != 0,
            });
        }
        FixtureList.ItemsSource = null;   // same list refilled: reset so the ListBox re-reads it
        FixtureList.ItemsSource = _rows;
    }

    // ── Token management ──
    private void RefreshTokens(ShowFile? show)
    {
        // Reconciles fixture tokens with settings. It drops tokens (and selections) for fixtures
        // that no longer exist and tokens for fixtures now at 0,0, creates missing tokens, and
        // repositions the rest. Existing tokens are reused, so their tooltip and color are not
        // rebuilt.
        var activeIds = App.Current.Settings.Fixtures.Select(f => f.Id).ToHashSet();
        foreach (var id in _tokens.Keys.ToList())
        {
            if (!activeIds.Contains(id))
            {
                StageCanvas.Children.Remove(_tokens[id]);
                _tokens.Remove(id);
                _selectedIds.Remove(id);
            }
        }
        foreach (var fi in App.Current.Settings.Fixtures)
        {
            // (0,0) is the "not placed" marker here and in every other placement check.
            if (fi.CanvasX == 0 && fi.CanvasY == 0)
            {
                if (_tokens.TryGetValue(fi.Id, out var staleToken))
                {
                    StageCanvas.Children.Remove(staleToken);
                    _tokens.Remove(fi.Id);
                }
                continue;
            }
            Ellipse token;
            if (!_tokens.TryGetValue(fi.Id, out token!))
            {
                token = CreateToken(fi);
                _tokens[fi.Id] = token;
                StageCanvas.Children.Add(token);
            }
            Canvas.SetLeft(token, fi.CanvasX - CircleRadius);
            Canvas.SetTop(token,  fi.CanvasY - CircleRadius);
            // UpdateSelectionVisuals at the end of this method sets fixture tokens to 30 or 35, so
            // the 20 set here lasts only until then.
            Panel.SetZIndex(token, 20);
        }
        // Raises the ghost back above any tokens just added.
        Panel.SetZIndex(_ghost, 50);
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// Tag holds the fixture id, which all three mouse handlers read back. The tooltip uses
    /// Location when it is not blank, otherwise the profile name, then the channel label, for
    /// example "Stage left  ·  U1·001".
    /// </summary>
    private Ellipse CreateToken(FixtureInstance fi)
    {
        var color = PickColor(fi.ProfileName);
        var simpleName = string.IsNullOrWhiteSpace(fi.Location) ? fi.ProfileName : fi.Location;
        var tooltip = $"{simpleName}  ·  U{fi.Universe}·{fi.StartAddress:D3}";
        var token = new Ellipse
        {
            Tag    = fi.Id,
            Width  = CircleRadius * 2,
            Height = CircleRadius * 2,
            Fill   = new SolidColorBrush(color),
            Stroke = new SolidColorBrush(Color.FromArgb(180, 255, 255, 255)),
            StrokeThickness = 1.5,
            Cursor  = Cursors.SizeAll,
            ToolTip = tooltip,
        };
        token.MouseLeftButtonDown += Token_MouseDown;
        token.MouseLeftButtonUp   += Token_MouseUp;
        token.MouseMove           += Token_MouseMove;
        return token;
    }

    // ── Pixel strand list ──
    private void RefreshPixelStrandList()
    {
        // Strands are sorted by start universe. A strand using more than one universe shows a
        // range: start 3 with 2 universes gives "U3-4".
        _pixelRows.Clear();
        foreach (var ps in App.Current.Settings.PixelStrands.OrderBy(p => p.StartUniverse))
        {
            _pixelRows.Add(new PixelStrandRowVM
            {
                Id           = ps.Id,
                Name         = ps.Name,
                ChannelLabel = ps.UniversesUsed > 1
                    ? $"U{ps.StartUniverse}-{ps.StartUniverse + ps.UniversesUsed - 1}"
                    : $"U{ps.StartUniverse}",
                IsPlaced     = ps.CanvasX != 0 || ps.CanvasY != 0,
            });
        }
        PixelStrandListBox.ItemsSource = null;   // same list refilled: reset so the ListBox re-reads it
        PixelStrandListBox.ItemsSource = _pixelRows;
    }

    /// <summary>
    /// Same reconciliation as RefreshTokens, for strands. Tokens are 40-pixel images centered with
    /// an offset of 20, and there is no selection set to prune.
    /// </summary>
    private void RefreshPixelStrandTokens()
    {
        var activeIds = App.Current.Settings.PixelStrands.Select(p => p.Id).ToHashSet();
        foreach (var id in _pixelTokens.Keys.ToList())
        {
            if (!activeIds.Contains(id))
            {
                StageCanvas.Children.Remove(_pixelTokens[id]);
                _pixelTokens.Remove(id);
            }
        }
        foreach (var ps in App.Current.Settings.PixelStrands)
        {
            if (ps.CanvasX == 0 && ps.CanvasY == 0)
            {
                if (_pixelTokens.TryGetValue(ps.Id, out var stale))
                {
                    StageCanvas.Children.Remove(stale);
                    _pixelTokens.Remove(ps.Id);
                }
                continue;
            }
            Image token;
            if (!_pixelTokens.TryGetValue(ps.Id, out token!))
            {
                token = CreatePixelStrandToken(ps);
                _pixelTokens[ps.Id] = token;
                StageCanvas.Children.Add(token);
            }
            Canvas.SetLeft(token, ps.CanvasX - 20);
            Canvas.SetTop(token,  ps.CanvasY - 20);
            Panel.SetZIndex(token, 20);
        }
    }

    /// <summary>
    /// Loads the shared pixel icon again for each token. A load failure leaves Source null instead
    /// of throwing.
    /// </summary>
    private Image CreatePixelStrandToken(PixelStrand ps)
    {
        ImageSource? icon = null;
        try { icon = new BitmapImage(new Uri("pack://application:,,,/Images/fixtures/pixels_white.png")); }
        catch { }

        var token = new Image
        {
            Tag    = ps.Id,
            Source = icon,
            Width  = 40,
            Height = 40,
            Stretch = Stretch.Uniform,
            Cursor  = Cursors.SizeAll,
            ToolTip = ps.Name,
        };
        RenderOptions.SetBitmapScalingMode(token, BitmapScalingMode.HighQuality);
        token.MouseLeftButtonDown += PixelToken_MouseDown;
        token.MouseMove           += PixelToken_MouseMove;
        token.MouseLeftButtonUp   += PixelToken_MouseUp;
        return token;
    }

    /// <summary>
    /// A press on a strand token while a strand is armed places the armed strand at the click
    /// point. Only strand arming is checked here; an armed fixture is not placed from a strand
    /// press.
    /// </summary>
    private void PixelToken_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image img || img.Tag is not Guid id) return;

        if (_armedPixelStrandId.HasValue)
        {
            PlacePixelStrand(_armedPixelStrandId.Value, e.GetPosition(StageCanvas));
            Disarm();
            e.Handled = true;
            return;
        }

        // Starts a drag. Mouse capture keeps move and release events coming to this image even
        // when the cursor leaves it, and z-index 99 keeps it above other tokens.
        _draggingPixelStrandId = id;
        // The offset is measured inside the image, so Left = cursor − offset keeps the grab point
        // under the cursor.
        _pixelDragOffset = e.GetPosition(img);
        img.CaptureMouse();
        Panel.SetZIndex(img, 99);
        _syncingList = true;
        PixelStrandListBox.SelectedItem = null;
        _syncingList = false;
        e.Handled = true;
    }

    /// <summary>
    /// Does nothing unless a strand drag is active. If the left button is already up, the drag is
    /// finished here, so a release the image never saw still ends it.
    /// </summary>
    private void PixelToken_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggingPixelStrandId == null) return;
        if (e.LeftButton != MouseButtonState.Pressed) { FinishPixelDrag(); return; }
        if (sender is not Image img) return;

        var pos = e.GetPosition(StageCanvas);
        Canvas.SetLeft(img, pos.X - _pixelDragOffset.X);
        Canvas.SetTop(img,  pos.Y - _pixelDragOffset.Y);
        e.Handled = true;
    }

    private void PixelToken_MouseUp(object sender, MouseButtonEventArgs e)
    {
        FinishPixelDrag();
        e.Handled = true;
    }

    /// <summary>
    /// Clears the drag id first, so a repeat call (from MouseMove after MouseUp) returns early.
    /// Adding 20 converts Left and Top back to the center stored on the strand, and the result is
    /// saved without an undo snapshot.
    /// </summary>
    private void FinishPixelDrag()
    {
        if (_draggingPixelStrandId == null) return;
        var id = _draggingPixelStrandId.Value;
        _draggingPixelStrandId = null;
        if (!_pixelTokens.TryGetValue(id, out var token)) return;

        token.ReleaseMouseCapture();
        Panel.SetZIndex(token, 20);

        var ps = App.Current.Settings.PixelStrands.FirstOrDefault(p => p.Id == id);
        if (ps != null)
        {
            ps.CanvasX = Canvas.GetLeft(token) + 20;
            ps.CanvasY = Canvas.GetTop(token)  + 20;
        }
        SaveAll();
    }

    /// <summary>
    /// Unplaces the strand whose id is in the sender's Tag, then awaits the save before marking the
    /// event handled.
    /// </summary>
    private async void RemovePixelToken_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.Tag is not Guid id) return;
        RemovePixelStrandFromPlot(id);
        await SaveAll();
        e.Handled = true;
    }

    /// <summary>
    /// Removes the token, resets the strand to the 0,0 "not placed" marker and marks its row
    /// unplaced. The caller saves.
    /// </summary>
    private void RemovePixelStrandFromPlot(Guid id)
    {
        if (_pixelTokens.TryGetValue(id, out var token))
        {
            StageCanvas.Children.Remove(token);
            _pixelTokens.Remove(id);
        }

        var ps = App.Current.Settings.PixelStrands.FirstOrDefault(p => p.Id == id);
        if (ps != null) { ps.CanvasX = 0; ps.CanvasY = 0; }

        var row = _pixelRows.FirstOrDefault(r => r.Id == id);
        if (row != null) row.IsPlaced = false;

        UpdateEmptyState();
    }

    /// <summary>
    /// Stores the click point as the strand's center. If a token already exists it is reused, so
    /// placing the strand again just moves it.
    /// </summary>
    private void PlacePixelStrand(Guid id, Point center)
    {
        var ps = App.Current.Settings.PixelStrands.FirstOrDefault(p => p.Id == id);
        if (ps == null) return;

        ps.CanvasX = center.X;
        ps.CanvasY = center.Y;

        if (!_pixelTokens.TryGetValue(id, out var token))
        {
            token = CreatePixelStrandToken(ps);
            _pixelTokens[id] = token;
            StageCanvas.Children.Add(token);
        }

        Canvas.SetLeft(token, center.X - 20);
        Canvas.SetTop(token,  center.Y - 20);
        Panel.SetZIndex(token, 20);

        var row = _pixelRows.FirstOrDefault(r => r.Id == id);
        if (row != null) row.IsPlaced = true;

        UpdateEmptyState();
        SaveAll();
    }

    /// <summary>
    /// Selecting an unplaced strand arms it for placement. Selecting an already placed strand is
    /// undone silently and does nothing else.
    /// </summary>
    private void PixelStrandListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingList) return;
        // Clearing the selection disarms the strand. The cross cursor stays if a fixture is still
        // armed.
        if (PixelStrandListBox.SelectedItem is not PixelStrandRowVM row)
        {
            _armedPixelStrandId = null;
            if (!_armedFixtureId.HasValue)
                StageCanvas.Cursor = Cursors.Arrow;
            return;
        }
        if (row.IsPlaced)
        {
            _syncingList = true;
            PixelStrandListBox.SelectedItem = null;
            _syncingList = false;
            return;
        }
        _armedPixelStrandId = row.Id;
        StageCanvas.Cursor = Cursors.Cross;
        InstructionLabel.Text = "Click the stage to place: " + row.Name;
    }

    // ── Drag handling ──
    private void Token_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press on a token while a fixture is armed places that fixture at the click point
        // instead of selecting anything.
        if (sender is not Ellipse token || token.Tag is not Guid id) return;

        if (_armedFixtureId.HasValue)
        {
            PlaceFixture(_armedFixtureId.Value, e.GetPosition(StageCanvas));
            Disarm();
            e.Handled = true;
            return;
        }

        // True only when icons and fixtures are both already selected. In that case a press on a
        // fixture keeps the icon selection so both move together; otherwise icons are deselected.
        bool hadPlotSelection = _plotSelectedIds.Count > 0 && _selectedIds.Count > 0;
        if (!hadPlotSelection) { _plotSelectedIds.Clear(); UpdatePlotSelectionVisuals(); }
        StageCanvas.Focus();
        // Shift toggles this token in the selection. A plain press on an unselected token makes it
        // the only selection. A plain press on a selected token keeps the group, so the whole
        // selection drags.
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        if (shift)
        {
            if (!_selectedIds.Remove(id)) _selectedIds.Add(id);
        }
        else if (!_selectedIds.Contains(id))
        {
            _selectedIds.Clear();
            _selectedIds.Add(id);
        }
        UpdateSelectionVisuals();
        _syncingList = true;
        // Mirrors the press in the list without triggering arming.
        FixtureList.SelectedItem = _rows.FirstOrDefault(r => r.Id == id);
        _syncingList = false;

        // A drag starts only if the token ended up selected, so a shift-press that deselected it
        // stops here. The undo snapshot is taken at press time, so even a press without movement
        // adds one.
        if (_selectedIds.Contains(id))
        {
            PushUndo();
            _draggingId = id;
            _dragOffset = e.GetPosition(token);
            // Each selected token records the cursor minus its own Left and Top. Cursor (300,200)
            // with a token at Left 250, Top 180 gives offset (50,20), and the token later moves to
            // Left = x − 50.
            var mousePos = e.GetPosition(StageCanvas);
            _multiDragOffsets.Clear();
            foreach (var selId in _selectedIds)
            {
                if (_tokens.TryGetValue(selId, out var selToken))
                    _multiDragOffsets[selId] = new Point(
                        mousePos.X - Canvas.GetLeft(selToken),
                        mousePos.Y - Canvas.GetTop(selToken));
            }
            // A mixed drag also records icon offsets against the same cursor, so icons and
            // fixtures move by the same amount.
            _mixedDrag = hadPlotSelection && _plotSelectedIds.Count > 0;
            if (_mixedDrag)
            {
                _plotMultiDragOffsets.Clear();
                foreach (var selId in _plotSelectedIds)
                {
                    if (_plotTokens.TryGetValue(selId, out var pToken))
                        _plotMultiDragOffsets[selId] = new Point(
                            mousePos.X - Canvas.GetLeft(pToken),
                            mousePos.Y - Canvas.GetTop(pToken));
                }
            }
            // Capture keeps move and release events coming to this token even when the cursor
            // leaves it.
            token.CaptureMouse();
            Panel.SetZIndex(token, 99);
        }

        e.Handled = true;
    }

    private void Token_MouseMove(object sender, MouseEventArgs e)
    {
        // Returns unless a fixture drag is active. A move arriving after the button was released
        // ends the drag here instead.
        if (_draggingId == null) return;

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            FinishDrag();
            return;
        }

        var pos = e.GetPosition(StageCanvas);

        // The anchor is the pressed token's center: cursor minus grab offset plus radius. The snap
        // correction moves the cursor so that center lands on the target, and moving items are
        // excluded so nothing snaps to itself. With spacing 15 and a center at 97, the target is
        // 90, so every item shifts by −7.
        if (_snapEnabled)
        {
            var movingIds = new HashSet<Guid>(_selectedIds);
            if (_mixedDrag) movingIds.UnionWith(_plotSelectedIds);
            var (snapDx, snapDy) = SnapDelta(
                pos.X - _dragOffset.X + CircleRadius,
                pos.Y - _dragOffset.Y + CircleRadius,
                movingIds);
            pos.X += snapDx;
            pos.Y += snapDy;
        }

        // With several tokens selected, each uses its own offset. A single token uses the grab
        // offset directly.
        if (_selectedIds.Count > 1 && _multiDragOffsets.Count > 0)
        {
            foreach (var (selId, offset) in _multiDragOffsets)
            {
                if (_tokens.TryGetValue(selId, out var tk))
                {
                    Canvas.SetLeft(tk, pos.X - offset.X);
                    Canvas.SetTop(tk,  pos.Y - offset.Y);
                }
            }
        }
        else if (sender is Ellipse single)
        {
            Canvas.SetLeft(single, pos.X - _dragOffset.X);
            Canvas.SetTop(single,  pos.Y - _dragOffset.Y);
        }

        // Icon X and Y in settings are updated on every move during a mixed drag. Fixture
        // coordinates are written only when FinishDrag runs.
        if (_mixedDrag)
        {
            foreach (var (selId, offset) in _plotMultiDragOffsets)
            {
                if (_plotTokens.TryGetValue(selId, out var pt))
                {
                    double newLeft = pos.X - offset.X;
                    double newTop  = pos.Y - offset.Y;
                    Canvas.SetLeft(pt, newLeft);
                    Canvas.SetTop(pt,  newTop);
                    var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == selId);
                    if (el != null) { el.X = newLeft + pt.Width / 2; el.Y = newTop + pt.Height / 2; }
                }
            }
        }
        UpdateBoundingBox();
        e.Handled = true;
    }

    private void Token_MouseUp(object sender, MouseButtonEventArgs e)
    {
        FinishDrag();
        e.Handled = (_draggingId != null);
    }

    /// <summary>
    /// Clears the drag id, then writes each selected token's center (Left + radius) back to its
    /// fixture, and saves.
    /// </summary>
    private void FinishDrag()
    {
        if (_draggingId == null) return;
        var draggedId = _draggingId.Value;
        _draggingId = null;
        if (!_tokens.TryGetValue(draggedId, out var draggedToken)) return;
        draggedToken.ReleaseMouseCapture();

        foreach (var id in _selectedIds)
        {
            if (_tokens.TryGetValue(id, out var token))
            {
                var fi = App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id);
                if (fi != null)
                {
                    fi.CanvasX = Canvas.GetLeft(token) + CircleRadius;
                    fi.CanvasY = Canvas.GetTop(token)  + CircleRadius;
                }
            }
        }
        SaveAll();
        UpdateSelectionVisuals();

        if (_mixedDrag)
        {
            SaveAll();
            _mixedDrag = false;
        }
    }

    // ── Canvas click / mouse-up (marquee) ──
    private void StageCanvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Focus lets StageCanvas_KeyDown receive undo, delete, arrow and R keys. An armed fixture
        // or strand is placed first and takes priority over everything else.
        StageCanvas.Focus();
        if (_armedFixtureId.HasValue)
        {
            PlaceFixture(_armedFixtureId.Value, e.GetPosition(StageCanvas));
            Disarm();
            return;
        }
        if (_armedPixelStrandId.HasValue)
        {
            PlacePixelStrand(_armedPixelStrandId.Value, e.GetPosition(StageCanvas));
            Disarm();
            return;
        }

        bool shiftHeld = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        bool ctrlHeld  = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Ctrl+press pans. The starting cursor and translation are recorded, and the canvas
        // captures the mouse until the pan ends.
        if (ctrlHeld) { _panning = true; _panStart = e.GetPosition(CanvasContainer); _panStartX = CanvasTranslate.X; _panStartY = CanvasTranslate.Y; StageCanvas.CaptureMouse(); StageCanvas.Cursor = Cursors.ScrollAll; return; }
        // Shift+press starts a marquee. A plain press on the canvas clears both selections and the
        // list selection.
        if (shiftHeld) { _marqueeStart = e.GetPosition(StageCanvas); _marqueeing = true; _marqueeHasMovement = false; StageCanvas.CaptureMouse(); }
        else { _selectedIds.Clear(); _plotSelectedIds.Clear(); UpdateSelectionVisuals(); UpdatePlotSelectionVisuals(); _syncingList = true; FixtureList.SelectedItem = null; _syncingList = false; }
    }

    /// <summary>
    /// The marquee takes priority over panning, and panning over the ghost preview.
    /// </summary>
    private void StageCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_marqueeing)
        {
            var pos = e.GetPosition(StageCanvas);
            // A 2-pixel dead zone before the marquee appears. The rectangle is normalized with Min
            // and Abs, so dragging up or left works too.
            if (Math.Abs(pos.X - _marqueeStart.X) > 2 || Math.Abs(pos.Y - _marqueeStart.Y) > 2)
            {
                _marqueeHasMovement = true;
                Canvas.SetLeft(_marqueeRect, Math.Min(_marqueeStart.X, pos.X));
                Canvas.SetTop(_marqueeRect, Math.Min(_marqueeStart.Y, pos.Y));
                _marqueeRect.Width = Math.Abs(pos.X - _marqueeStart.X);
                _marqueeRect.Height = Math.Abs(pos.Y - _marqueeStart.Y);
                _marqueeRect.Visibility = Visibility.Visible;
            }
            return;
        }
        if (_panning)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { StageCanvas_FinishPan(); return; }
            var pos = e.GetPosition(CanvasContainer);
            CanvasTranslate.X = _panStartX + (pos.X - _panStart.X);
            CanvasTranslate.Y = _panStartY + (pos.Y - _panStart.Y);
            return;
        }
        // The ghost follows the cursor only while a fixture is armed. An armed strand shows no
        // ghost.
        if (_armedFixtureId == null) { _ghost.Visibility = Visibility.Collapsed; return; }
        var p = e.GetPosition(StageCanvas);
        Canvas.SetLeft(_ghost, p.X - CircleRadius);
        Canvas.SetTop(_ghost,  p.Y - CircleRadius);
        _ghost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Ends a pan, or finishes a marquee by hiding it and releasing capture. A press with no
    /// movement ends there.
    /// </summary>
    private void StageCanvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_panning) { StageCanvas_FinishPan(); return; }
        if (!_marqueeing) return;
        _marqueeing = false;
        _marqueeRect.Visibility = Visibility.Collapsed;
        StageCanvas.ReleaseMouseCapture();
        // Past this point the marquee moved, so its rectangle is used as the selection area.
        if (!_marqueeHasMovement) return;

        var x1 = Canvas.GetLeft(_marqueeRect);
        var y1 = Canvas.GetTop(_marqueeRect);
        var x2 = x1 + _marqueeRect.Width;
        var y2 = y1 + _marqueeRect.Height;

        // Shift still held at release adds to the existing selection; otherwise the selection is
        // replaced.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        { _selectedIds.Clear(); _plotSelectedIds.Clear(); }

        // A fixture is inside when its token's center lies within the rectangle, edges included.
        foreach (var (id, token) in _tokens)
        {
            var cx = Canvas.GetLeft(token) + CircleRadius;
            var cy = Canvas.GetTop(token)  + CircleRadius;
            if (cx >= x1 && cx <= x2 && cy >= y1 && cy <= y2) _selectedIds.Add(id);
        }
        // An icon is tested by its stored center X and Y, not by its drawn extent, so a large
        // truss counts only when its middle is inside.
        foreach (var pe in App.Current.Settings.PlotElements)
        {
            if (pe.X >= x1 && pe.X <= x2 && pe.Y >= y1 && pe.Y <= y2)
                _plotSelectedIds.Add(pe.Id);
        }
        UpdateSelectionVisuals();
        UpdatePlotSelectionVisuals();
    }

    /// <summary>
    /// Restores the cursor: a cross in rotate mode or while a fixture is armed, otherwise an arrow.
    /// It then schedules a view-state save.
    /// </summary>
    private void StageCanvas_FinishPan()
    {
        if (!_panning) return;
        _panning = false;
        StageCanvas.ReleaseMouseCapture();
        StageCanvas.Cursor = _rotateMode ? Cursors.Cross : (_armedFixtureId.HasValue ? Cursors.Cross : Cursors.Arrow);
        SaveViewState();
    }

    private void StageCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        _ghost.Visibility = Visibility.Collapsed;
        if (_panning) StageCanvas_FinishPan();
    }

    // ── Zoom & Pan ──
    private void CanvasContainer_Loaded(object sender, RoutedEventArgs e) { }
    private void CanvasContainer_SizeChanged(object sender, SizeChangedEventArgs e) { }

    /// <summary>
    /// Sets zoom to 100% and centers the canvas: translation = (container − canvas) / 2, so a
    /// 1200-wide container gives X = 100.
    /// </summary>
    private void ZoomToActual()
    {
        double cw = CanvasContainer.ActualWidth;
        double ch = CanvasContainer.ActualHeight;
        _canvasZoom          = 1.0;
        CanvasScale.ScaleX = 1.0;
        CanvasScale.ScaleY = 1.0;
        CanvasTranslate.X  = (cw - 1000.0) / 2;
        CanvasTranslate.Y  = (ch - 650.0)  / 2;
        UpdateZoomLabel();
        SaveViewState();
    }

    /// <summary>
    /// Fits the canvas with a 20-pixel margin on each side. An 840 × 560 container gives
    /// min(800/1000, 520/650) = 0.8 and X translation (840 − 800) / 2 = 20. It returns early before
    /// layout, when the size is 0.
    /// </summary>
    private void ZoomToFit()
    {
        double cw = CanvasContainer.ActualWidth;
        double ch = CanvasContainer.ActualHeight;
        if (cw <= 0 || ch <= 0) return;
        double fit = Math.Min((cw - 40) / 1000.0, (ch - 40) / 650.0);
        fit = Math.Clamp(fit, ZoomMin, ZoomMax);
        _canvasZoom          = fit;
        CanvasScale.ScaleX = fit;
        CanvasScale.ScaleY = fit;
        CanvasTranslate.X  = (cw - 1000.0 * fit) / 2;
        CanvasTranslate.Y  = (ch - 650.0  * fit) / 2;
        UpdateZoomLabel();
        SaveViewState();
    }

    /// <summary>
    /// Writes zoom and pan into settings right away but delays the disk save. Each call restarts a
    /// 400 ms timer, so a run of wheel or pan changes saves once after it stops.
    /// </summary>
    private void SaveViewState()
    {
        if (!IsLoaded) return;
        var s = App.Current.Settings;
        s.PlotEditorZoom = _canvasZoom;
        s.PlotEditorPanX = CanvasTranslate.X;
        s.PlotEditorPanY = CanvasTranslate.Y;
        // Created on first use.
        _viewStateSaveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _viewStateSaveTimer.Stop();
        // Removing the handler before adding it keeps exactly one handler attached however many
        // times this runs.
        _viewStateSaveTimer.Tick -= ViewStateSaveTimer_Tick;
        _viewStateSaveTimer.Tick += ViewStateSaveTimer_Tick;
        _viewStateSaveTimer.Start();
    }

    /// <summary>
    /// Stopping the timer makes each burst of changes save once.
    /// </summary>
    private void ViewStateSaveTimer_Tick(object? sender, EventArgs e)
    {
        _viewStateSaveTimer?.Stop();
        App.Current.SaveSettingsAsync();
    }

    /// <summary>
    /// A stored zoom of 0 or less means no view has been saved yet, so the view falls back to 100%
    /// centered.
    /// </summary>
    private void RestoreSavedView()
    {
        var s = App.Current.Settings;
        if (s.PlotEditorZoom > 0)
        {
            _canvasZoom        = s.PlotEditorZoom;
            CanvasScale.ScaleX = _canvasZoom;
            CanvasScale.ScaleY = _canvasZoom;
            CanvasTranslate.X  = s.PlotEditorPanX;
            CanvasTranslate.Y  = s.PlotEditorPanY;
            UpdateZoomLabel();
            return;
        }
        ZoomToActual();
    }

    private void UpdateZoomLabel()
    {
        ZoomLabel.Text = $"{(int)Math.Round(_canvasZoom * 100)}%";
    }

    /// <summary>
    /// Zooms around the cursor so the canvas point under it stays fixed: new translation = cursor −
    /// ratio × (cursor − old translation). With cursor X 500, translation 100 and zoom 1.00 → 1.05,
    /// the result is 500 − 1.05 × 400 = 80.
    /// </summary>
    private void CanvasContainer_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        double step = e.Delta > 0 ? ZoomStep : -ZoomStep;
        double newZoom = Math.Clamp(_canvasZoom + step, ZoomMin, ZoomMax);
        // Already at a limit: returns without marking the event handled.
        if (Math.Abs(newZoom - _canvasZoom) < 0.001) return;

        var cursor = e.GetPosition(CanvasContainer);
        double ratio = newZoom / _canvasZoom;
        CanvasTranslate.X = cursor.X - ratio * (cursor.X - CanvasTranslate.X);
        CanvasTranslate.Y = cursor.Y - ratio * (cursor.Y - CanvasTranslate.Y);
        _canvasZoom = newZoom;
        CanvasScale.ScaleX = _canvasZoom;
        CanvasScale.ScaleY = _canvasZoom;
        UpdateZoomLabel();
        SaveViewState();
        e.Handled = true;
    }

    /// <summary>
    /// A middle-button press, or Ctrl+left press, on the container starts a pan captured by the
    /// container itself.
    /// </summary>
    private void CanvasContainer_PanStart(object sender, MouseButtonEventArgs e)
    {
        bool mmb = e.ChangedButton == MouseButton.Middle;
        bool ctrlClick = e.ChangedButton == MouseButton.Left && (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (!mmb && !ctrlClick) return;
        _panning = true;
        _panStart = e.GetPosition(CanvasContainer);
        _panStartX = CanvasTranslate.X;
        _panStartY = CanvasTranslate.Y;
        CanvasContainer.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// The pan continues only while the middle button, or Ctrl plus the left button, is held.
    /// Releasing either one ends it on the next move.
    /// </summary>
    private void CanvasContainer_PanMove(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        bool still = e.MiddleButton == MouseButtonState.Pressed
            || (e.LeftButton == MouseButtonState.Pressed && (Keyboard.Modifiers & ModifierKeys.Control) != 0);
        if (!still) { CanvasContainer_PanEnd(sender, e); return; }
        var pos = e.GetPosition(CanvasContainer);
        CanvasTranslate.X = _panStartX + (pos.X - _panStart.X);
        CanvasTranslate.Y = _panStartY + (pos.Y - _panStart.Y);
        e.Handled = true;
    }

    private void CanvasContainer_PanEnd(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        _panning = false;
        CanvasContainer.ReleaseMouseCapture();
        SaveViewState();
    }

    /// <summary>
    /// Resets the view to 100% centered through ZoomToActual.
    /// </summary>
    private void BtnZoomFit_Click(object sender, RoutedEventArgs e)
    {
        ZoomToActual();
    }

    // ── Grid ──
    private void DrawGrid()
    {
        // Rebuilds every line each time. A hidden grid just leaves GridCanvas empty.
        GridCanvas.Children.Clear();
        if (!_showGrid) return;

        // Alpha 77 is about 30% white.
        var gridPen = new SolidColorBrush(Color.FromArgb(77, 255, 255, 255));

        // Lines sit at multiples of the spacing from −200 to 1200 in X and −200 to 850 in Y, each
        // drawn shifted by +200. With spacing 15, the first X line is at −195 and lands at
        // GridCanvas X 5.
        double firstX = Math.Ceiling(-200.0 / _gridSpacing) * _gridSpacing;
        for (double gx = firstX; gx <= 1000 + 200; gx += _gridSpacing)
            GridCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = gx + 200, Y1 = 0, X2 = gx + 200, Y2 = 650 + 400, Stroke = gridPen, StrokeThickness = 0.5, IsHitTestVisible = false });

        double firstY = Math.Ceiling(-200.0 / _gridSpacing) * _gridSpacing;
        for (double gy = firstY; gy <= 650 + 200; gy += _gridSpacing)
            GridCanvas.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = gy + 200, X2 = 1000 + 400, Y2 = gy + 200, Stroke = gridPen, StrokeThickness = 0.5, IsHitTestVisible = false });
    }

    private void BtnToggleGrid_Click(object sender, RoutedEventArgs e)
    {
        _showGrid = !_showGrid;
        BtnToggleGrid.BorderBrush     = _showGrid
            ? new SolidColorBrush(Color.FromRgb(100, 160, 255))
            : new SolidColorBrush(Color.FromRgb(51, 51, 51));
        BtnToggleGrid.BorderThickness = _showGrid ? new Thickness(2) : new Thickness(1);
        DrawGrid();
    }

    /// <summary>
    /// Text that does not parse, or falls outside 10..500, puts the current spacing back in the
    /// box; "8" reverts to the old value.
    /// </summary>
    private void ApplyGridSpacing()
    {
        if (int.TryParse(GridSpacingBox.Text, out int val) && val >= 10 && val <= 500)
        {
            _gridSpacing = val;
            DrawGrid();
        }
        else
        {
            GridSpacingBox.Text = _gridSpacing.ToString();
        }
    }

    private void GridSpacingBox_LostFocus(object sender, RoutedEventArgs e) => ApplyGridSpacing();

    /// <summary>
    /// Enter applies the spacing at once; otherwise it applies when the box loses focus.
    /// </summary>
    private void GridSpacingBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { ApplyGridSpacing(); e.Handled = true; }
    }

    // ── Place fixture ──
    private void PlaceFixture(Guid id, Point center)
    {
        // An unknown id returns before any undo snapshot is taken.
        var fi = App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id);
        if (fi == null) return;

        // The snapshot is taken before the coordinates change, so undo returns the fixture to its
        // previous position or unplaces it.
        PushUndo();
        fi.CanvasX = center.X;
        fi.CanvasY = center.Y;

        if (!_tokens.TryGetValue(id, out var token))
        {
            token = CreateToken(fi);
            _tokens[id] = token;
            StageCanvas.Children.Add(token);
            // Keeps the ghost above the newly added token.
            Panel.SetZIndex(_ghost, 50);
        }
        Canvas.SetLeft(token, center.X - CircleRadius);
        Canvas.SetTop(token,  center.Y - CircleRadius);
        Panel.SetZIndex(token, 20);

        var row = _rows.FirstOrDefault(r => r.Id == id);
        if (row != null) row.IsPlaced = true;

        UpdateEmptyState();
        SaveAll();
    }

    // ── Disarm ──
    private void Disarm()
    {
        // Clears both armed ids and hides the ghost. Rotate mode keeps its cross cursor.
        _armedFixtureId      = null;
        _armedPixelStrandId  = null;
        _ghost.Visibility     = Visibility.Collapsed;
        if (StageCanvas != null && !_rotateMode)
            StageCanvas.Cursor = Cursors.Arrow;
        if (InstructionLabel != null)
            InstructionLabel.Text = "Select a fixture, then click the stage to place it";
        // Not wrapped in _syncingList, so FixtureList_SelectionChanged runs and takes its no-row
        // branch.
        if (FixtureList != null)
            FixtureList.SelectedItem = null;
        if (PixelStrandListBox != null)
        {
            _syncingList = true;
            PixelStrandListBox.SelectedItem = null;
            _syncingList = false;
        }
    }

    /// <summary>
    /// Ignores code-driven changes. Clearing the selection disarms the fixture and resets the
    /// cursor.
    /// </summary>
    private void FixtureList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingList) return;
        if (FixtureList.SelectedItem is not FixtureRowVM row)
        {
            _armedFixtureId = null;
            StageCanvas.Cursor = Cursors.Arrow;
            return;
        }
        // A placed fixture's row selects its token alone, clearing icon selection, and focuses the
        // canvas for keys.
        if (row.IsPlaced)
        {
            _plotSelectedIds.Clear();
            UpdatePlotSelectionVisuals();
            _selectedIds.Clear();
            _selectedIds.Add(row.Id);
            UpdateSelectionVisuals();
            StageCanvas.Focus();
            return;
        }
        // An unplaced fixture is armed. The instruction names its location or profile, and the
        // ghost takes the row's accent color.
        _armedFixtureId    = row.Id;
        StageCanvas.Cursor = Cursors.Cross;
        var ghostLabel     = string.IsNullOrWhiteSpace(row.Location) ? row.FixtureName : row.Location;
        InstructionLabel.Text = $"Click the stage to place: {ghostLabel}";
        var c = row.AccentBrush.Color;
        _ghost.Fill        = new SolidColorBrush(c);
    }

    // ── Remove token ──
    private async void RemoveToken_Click(object sender, MouseButtonEventArgs e)
    {
        // Unplaces the fixture whose id is in the sender's Tag, with one undo snapshot, and awaits
        // the save.
        if (sender is not FrameworkElement el || el.Tag is not Guid id) return;
        PushUndo();
        RemoveFixtureFromPlot(id);
        await SaveAll();
        e.Handled = true;
    }

    /// <summary>
    /// The fixture stays in settings; only its token goes and its coordinates reset to 0,0.
    /// _selectedIds is left alone, so callers clear it.
    /// </summary>
    private void RemoveFixtureFromPlot(Guid id)
    {
        if (_tokens.TryGetValue(id, out var token))
        {
            StageCanvas.Children.Remove(token);
            _tokens.Remove(id);
        }
        var fi = App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id);
        if (fi != null) { fi.CanvasX = 0; fi.CanvasY = 0; }

        var row = _rows.FirstOrDefault(r => r.Id == id);
        if (row != null) row.IsPlaced = false;

        UpdateEmptyState();
    }

    // ── Save ──
    private async Task SaveAll()
    {
        // With no open show this returns at once, so neither the show, the patch export nor the
        // settings are saved.
        if (App.Current.CurrentShow == null) return;
        // A failure saving the show is caught and not reported. Patch-export and settings failures
        // are shown in the main window's status.
        try { await App.Current.SilentSaveAsync(); } catch { }
        // Always export the DMX patch
        try
        {
            // The export receives built-in profiles followed by custom ones.
            var allProfiles = CueDirector.Models.BuiltInFixtures.All.Concat(App.Current.CustomFixtures).ToList();
            await CueDirector.Services.DmxPatchExporter.ExportAsync(allProfiles);
        }
        catch (Exception ex) { (Application.Current.MainWindow as MainWindow)?.SetSaveStatus($"Patch export failed: {ex.Message}", true); }
        try { await App.Current.SaveSettingsAsync(); }
        catch (Exception ex) { (Application.Current.MainWindow as MainWindow)?.SetSaveStatus($"Settings save failed: {ex.Message}", true); }
    }

    // ── Selection visuals ──
    private void UpdateSelectionVisuals()
    {
        // Selected tokens get a 3-pixel white stroke and z-index 35; others get 1.5 pixels, partly
        // transparent, and z-index 30. The bounding box is refreshed afterwards.
        foreach (var (id, token) in _tokens)
        {
            bool selected = _selectedIds.Contains(id);
            token.StrokeThickness = selected ? 3.0 : 1.5;
            token.Stroke = new SolidColorBrush(selected ? Colors.White : Color.FromArgb(180, 255, 255, 255));
            Panel.SetZIndex(token, selected ? 35 : 30);
        }
        UpdateBoundingBox();
    }

    // ── Align/Distribute ──
    private void AlignTop_Click(object sender, RoutedEventArgs e)
    {
        // Icons come first: with two or more icons selected, only icons are aligned even if
        // fixtures are selected too. The smallest Y is the topmost, since canvas Y grows downward.
        PushUndo();
        // Icon X and Y are centers, so icons of different sizes line up by their middles, not
        // their edges.
        if (_plotSelectedIds.Count >= 2)
        {
            var els = App.Current.Settings.PlotElements.Where(p => _plotSelectedIds.Contains(p.Id)).ToList();
            if (els.Count < 2) return;
            double minY = els.Min(p => p.Y);
            foreach (var el in els)
            {
                el.Y = minY;
                if (_plotTokens.TryGetValue(el.Id, out var token))
                    PositionPlotToken(token, el);
            }
        }
        else if (_selectedIds.Count >= 2)
        {
            // Ids that no longer match a fixture are dropped by the null filter.
            var toAlign = _selectedIds
                .Select(id => App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id))
                .Where(fi => fi != null)
                .ToList()!;
            if (toAlign.Count < 2) return;
            double minY = toAlign.Min(fi => fi.CanvasY);
            foreach (var fi in toAlign)
            {
                fi.CanvasY = minY;
                if (_tokens.TryGetValue(fi.Id, out var token))
                    Canvas.SetTop(token, fi.CanvasY - CircleRadius);
            }
        }
        else return;
        SaveAll();
    }

    private void AlignLeft_Click(object sender, RoutedEventArgs e)
    {
        // Same rules as AlignTop, on the smallest X.
        PushUndo();
        if (_plotSelectedIds.Count >= 2)
        {
            var els = App.Current.Settings.PlotElements.Where(p => _plotSelectedIds.Contains(p.Id)).ToList();
            if (els.Count < 2) return;
            double minX = els.Min(p => p.X);
            foreach (var el in els)
            {
                el.X = minX;
                if (_plotTokens.TryGetValue(el.Id, out var token))
                    PositionPlotToken(token, el);
            }
        }
        else if (_selectedIds.Count >= 2)
        {
            var toAlign = _selectedIds
                .Select(id => App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id))
                .Where(fi => fi != null)
                .ToList()!;
            if (toAlign.Count < 2) return;
            double minX = toAlign.Min(fi => fi.CanvasX);
            foreach (var fi in toAlign)
            {
                fi.CanvasX = minX;
                if (_tokens.TryGetValue(fi.Id, out var token))
                    Canvas.SetLeft(token, fi.CanvasX - CircleRadius);
            }
        }
        else return;
        SaveAll();
    }

    private void AlignBottom_Click(object sender, RoutedEventArgs e)
    {
        // Same rules as AlignTop, on the largest Y.
        PushUndo();
        if (_plotSelectedIds.Count >= 2)
        {
            var els = App.Current.Settings.PlotElements.Where(p => _plotSelectedIds.Contains(p.Id)).ToList();
            if (els.Count < 2) return;
            double maxY = els.Max(p => p.Y);
            foreach (var el in els)
            {
                el.Y = maxY;
                if (_plotTokens.TryGetValue(el.Id, out var token))
                    PositionPlotToken(token, el);
            }
        }
        else if (_selectedIds.Count >= 2)
        {
            var toAlign = _selectedIds
                .Select(id => App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id))
                .Where(fi => fi != null)
                .ToList()!;
            if (toAlign.Count < 2) return;
            double maxY = toAlign.Max(fi => fi.CanvasY);
            foreach (var fi in toAlign)
            {
                fi.CanvasY = maxY;
                if (_tokens.TryGetValue(fi.Id, out var token))
                    Canvas.SetTop(token, fi.CanvasY - CircleRadius);
            }
        }
        else return;
        SaveAll();
    }

    private void AlignRight_Click(object sender, RoutedEventArgs e)
    {
        // Same rules as AlignTop, on the largest X.
        PushUndo();
        if (_plotSelectedIds.Count >= 2)
        {
            var els = App.Current.Settings.PlotElements.Where(p => _plotSelectedIds.Contains(p.Id)).ToList();
            if (els.Count < 2) return;
            double maxX = els.Max(p => p.X);
            foreach (var el in els)
            {
                el.X = maxX;
                if (_plotTokens.TryGetValue(el.Id, out var token))
                    PositionPlotToken(token, el);
            }
        }
        else if (_selectedIds.Count >= 2)
        {
            var toAlign = _selectedIds
                .Select(id => App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id))
                .Where(fi => fi != null)
                .ToList()!;
            if (toAlign.Count < 2) return;
            double maxX = toAlign.Max(fi => fi.CanvasX);
            foreach (var fi in toAlign)
            {
                fi.CanvasX = maxX;
                if (_tokens.TryGetValue(fi.Id, out var token))
                    Canvas.SetLeft(token, fi.CanvasX - CircleRadius);
            }
        }
        else return;
        SaveAll();
    }

    private void DistributeH_Click(object sender, RoutedEventArgs e)
    {
        // Sorts by X, keeps the first and last items in place and spaces the others evenly between
        // them. Positions 0, 30, 100 become 0, 50, 100; two items stay unchanged.
        PushUndo();
        if (_plotSelectedIds.Count >= 2)
        {
            var els = App.Current.Settings.PlotElements.Where(p => _plotSelectedIds.Contains(p.Id)).OrderBy(p => p.X).ToList();
            if (els.Count < 2) return;
            double startX = els[0].X;
            // Dividing by Count − 1 is reached only with at least two items.
            double spacing = (els[^1].X - startX) / (els.Count - 1);
            for (int i = 0; i < els.Count; i++)
            {
                els[i].X = startX + i * spacing;
                if (_plotTokens.TryGetValue(els[i].Id, out var token))
                    PositionPlotToken(token, els[i]);
            }
        }
        else if (_selectedIds.Count >= 2)
        {
            // Fixtures are distributed by their center X, with the same spacing rule as icons.
            var toDist = _selectedIds
                .Select(id => App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id))
                .Where(fi => fi != null)
                .OrderBy(fi => fi!.CanvasX)
                .ToList()!;
            if (toDist.Count < 2) return;
            double startX = toDist[0]!.CanvasX;
            double spacing = (toDist[^1]!.CanvasX - startX) / (toDist.Count - 1);
            for (int i = 0; i < toDist.Count; i++)
            {
                toDist[i]!.CanvasX = startX + i * spacing;
                if (_tokens.TryGetValue(toDist[i]!.Id, out var token))
                    Canvas.SetLeft(token, toDist[i]!.CanvasX - CircleRadius);
            }
        }
        else return;
        SaveAll();
    }

    private void DistributeV_Click(object sender, RoutedEventArgs e)
    {
        // Vertical version of DistributeH_Click, ordered by Y.
        PushUndo();
        if (_plotSelectedIds.Count >= 2)
        {
            var els = App.Current.Settings.PlotElements.Where(p => _plotSelectedIds.Contains(p.Id)).OrderBy(p => p.Y).ToList();
            if (els.Count < 2) return;
            double startY = els[0].Y;
            double spacing = (els[^1].Y - startY) / (els.Count - 1);
            for (int i = 0; i < els.Count; i++)
            {
                els[i].Y = startY + i * spacing;
                if (_plotTokens.TryGetValue(els[i].Id, out var token))
                    PositionPlotToken(token, els[i]);
            }
        }
        else if (_selectedIds.Count >= 2)
        {
            var toDist = _selectedIds
                .Select(id => App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id))
                .Where(fi => fi != null)
                .OrderBy(fi => fi!.CanvasY)
                .ToList()!;
            if (toDist.Count < 2) return;
            double startY = toDist[0]!.CanvasY;
            double spacing = (toDist[^1]!.CanvasY - startY) / (toDist.Count - 1);
            for (int i = 0; i < toDist.Count; i++)
            {
                toDist[i]!.CanvasY = startY + i * spacing;
                if (_tokens.TryGetValue(toDist[i]!.Id, out var token))
                    Canvas.SetTop(token, toDist[i]!.CanvasY - CircleRadius);
            }
        }
        else return;
        SaveAll();
    }

    // ── Empty state ──
    private void UpdateEmptyState()
    {
        // Only fixture tokens and icons count. Placed strands alone leave the empty-state panel
        // visible.
        bool hasFixtures = _tokens.Count > 0;
        bool hasPlot     = _plotTokens.Count > 0;
        EmptyState.Visibility = (hasFixtures || hasPlot) ? Visibility.Collapsed : Visibility.Visible;
    }

    // ── Plot elements ──
    private void RefreshPlotElements()
    {
        // Reconciles icons with settings. It removes tokens (and selections) for elements that are
        // gone, creates missing ones, then repositions and reapplies the transform on every icon
        // at z-index 15.
        var elements = App.Current.Settings.PlotElements;
        var activeIds = elements.Select(e => e.Id).ToHashSet();
        foreach (var id in _plotTokens.Keys.ToList())
        {
            if (!activeIds.Contains(id))
            {
                StageCanvas.Children.Remove(_plotTokens[id]);
                _plotTokens.Remove(id);
                _plotSelectedIds.Remove(id);
            }
        }
        foreach (var el in elements)
        {
            // Existing borders are reused, so only their position and transform are updated.
            if (!_plotTokens.TryGetValue(el.Id, out Border? border))
            {
                border = CreatePlotBorder(el);
                _plotTokens[el.Id] = border;
                StageCanvas.Children.Add(border);
            }
            PositionPlotToken(border, el);
            ApplyPlotTransform(border, el);
            Panel.SetZIndex(border, 15);
        }
        Panel.SetZIndex(_ghost, 50);
        UpdatePlotSelectionVisuals();
    }

    /// <summary>
    /// Places the new icon with its unscaled top-left 20 pixels from the canvas corner: the center
    /// is size/2 + 20, so a par (64) sits at (52,52). The new icon becomes the only selection.
    /// </summary>
    private void AddPlotElement(string typeKey)
    {
        // Unknown type keys fall back to the 64-pixel base size.
        double iconSize = s_plotTypes.FirstOrDefault(t => t.TypeKey == typeKey)?.BaseSize ?? BasePlotSize;
        PushUndo();
        var el = new PlotElement
        {
            TypeKey  = typeKey,
            X        = iconSize / 2 + 20,
            Y        = iconSize / 2 + 20,
            Scale    = DefaultScale(typeKey),
            Rotation = 0,
        };
        App.Current.Settings.PlotElements.Add(el);
        var border = CreatePlotBorder(el);
        _plotTokens[el.Id] = border;
        StageCanvas.Children.Add(border);
        PositionPlotToken(border, el);
        Panel.SetZIndex(border, 15);
        // Fixture selection is cleared too, so the next drag moves only the new icon.
        _plotSelectedIds.Clear();
        _selectedIds.Clear();
        _plotSelectedIds.Add(el.Id);
        UpdateSelectionVisuals();
        UpdatePlotSelectionVisuals();
        UpdateEmptyState();
        SaveAll();
    }

    /// <summary>
    /// The border keeps its base size, and scale, flip and rotation are applied as a render
    /// transform about its center. Left and Top therefore do not change with scale, and
    /// PositionPlotToken can center using the unscaled width.
    /// </summary>
    private Border CreatePlotBorder(PlotElement el)
    {
        var info      = s_plotTypes.FirstOrDefault(t => t.TypeKey == el.TypeKey);
        double size   = info?.BaseSize ?? BasePlotSize;
        ImageSource? icon = info?.Icon;
        // Retries the load when the cached icon failed at startup. An unknown type key leaves the
        // image empty.
        if (icon == null && info?.PackUri != null)
        {
            try { icon = new BitmapImage(new Uri(info.PackUri)); } catch { }
        }
        var img    = new System.Windows.Controls.Image { Source = icon, Width = size, Height = size, Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        var border = new Border
        {
            Tag    = el.Id,
            Width  = size,
            Height = size,
            Child  = img,
            BorderBrush     = Brushes.Transparent,
            BorderThickness = new Thickness(2),
            RenderTransformOrigin = new Point(0.5, 0.5),
            Cursor  = Cursors.SizeAll,
            Opacity = _fixtureOpacity,
        };
        // Scale must stay at index 0 and rotation at index 1. ApplyPlotTransform and
        // ExpandBboxFromPlotTokens read them by those positions.
        var tg = new TransformGroup();
        // A flip is a negative scale on that axis: Scale 0.5 with FlipH gives ScaleX −0.5.
        tg.Children.Add(new ScaleTransform(el.Scale * (el.FlipH ? -1 : 1), el.Scale * (el.FlipV ? -1 : 1)));
        tg.Children.Add(new RotateTransform(el.Rotation));
        border.RenderTransform = tg;
        border.MouseLeftButtonDown += PlotToken_MouseDown;
        border.MouseLeftButtonUp   += PlotToken_MouseUp;
        border.MouseMove           += PlotToken_MouseMove;
        return border;
    }

    /// <summary>
    /// Stored X and Y are centers, so a 240-wide truss at X 300 gets Left 180.
    /// </summary>
    private static void PositionPlotToken(Border b, PlotElement el)
    {
        Canvas.SetLeft(b, el.X - b.Width  / 2);
        Canvas.SetTop(b,  el.Y - b.Height / 2);
    }

    /// <summary>
    /// Updates the existing transforms in place instead of replacing them.
    /// </summary>
    private static void ApplyPlotTransform(Border b, PlotElement el)
    {
        // A border whose transform does not have that shape is left unchanged.
        if (b.RenderTransform is not TransformGroup tg || tg.Children.Count < 2) return;
        if (tg.Children[0] is not ScaleTransform st) return;
        if (tg.Children[1] is not RotateTransform rt) return;
        st.ScaleX = el.Scale * (el.FlipH ? -1 : 1);
        st.ScaleY = el.Scale * (el.FlipV ? -1 : 1);
        rt.Angle  = el.Rotation;
    }

    // ── Plot element mouse interaction ──

    private void PlotToken_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Reads the element id from Tag. A sender that is not a tagged Border is ignored.
        if (sender is not Border b || b.Tag is not Guid id) return;

        // While locked, a press on an icon only focuses the canvas and is swallowed, so icons
        // cannot be selected, dragged or rotated.
        if (_fixturesLocked)
        {
            StageCanvas.Focus();
            e.Handled = true;
            return;
        }

        // An armed fixture or strand is placed at the click point before any selection logic.
        if (_armedFixtureId.HasValue)
        {
            PlaceFixture(_armedFixtureId.Value, e.GetPosition(StageCanvas));
            Disarm();
            e.Handled = true;
            return;
        }
        if (_armedPixelStrandId.HasValue)
        {
            PlacePixelStrand(_armedPixelStrandId.Value, e.GetPosition(StageCanvas));
            Disarm();
            e.Handled = true;
            return;
        }

        // The undo snapshot is taken at press time, before it is known whether the icon will move.
        PushUndo();
        // Fixture selection survives only when this icon is already part of a mixed selection;
        // otherwise fixtures are deselected.
        if (!(_selectedIds.Count > 0 && _plotSelectedIds.Count > 0 && _plotSelectedIds.Contains(id)))
        {
            _selectedIds.Clear();
            if (_armedFixtureId.HasValue)
                Disarm();
            else
                UpdateSelectionVisuals();
        }
        StageCanvas.Focus();

        bool ctrlClick = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool shift     = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        // In rotate mode only the pressed icon rotates. It is made selected if it was not, and the
        // drag starts from its stored center and the cursor's current angle.
        if (_rotateMode)
        {
            if (!_plotSelectedIds.Contains(id)) { _plotSelectedIds.Clear(); _plotSelectedIds.Add(id); }
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == id);
            if (el != null)
            {
                _rotateCenter      = new Point(el.X, el.Y);
                _rotateStartAngle  = AngleTo(_rotateCenter, e.GetPosition(StageCanvas));
                _rotateInitRotation = el.Rotation;
            }
            _plotDraggingId = id;
            b.CaptureMouse();
            Panel.SetZIndex(b, 99);
            UpdatePlotSelectionVisuals();
            UpdateAngleLabel();
            e.Handled = true;
            return;
        }

        // Ctrl or Shift toggles this icon in the selection without starting a drag.
        if (ctrlClick || shift)
        {
            if (!_plotSelectedIds.Remove(id)) _plotSelectedIds.Add(id);
            UpdatePlotSelectionVisuals();
            UpdateAngleLabel();
            e.Handled = true;
            return;
        }

        // A plain press on an unselected icon makes it the only selection. A press on a selected
        // icon keeps the current selection.
        if (!_plotSelectedIds.Contains(id))
        {
            _plotSelectedIds.Clear();
            _plotSelectedIds.Add(id);
        }

        // Adds every element that shares a group with a selected element before offsets are taken,
        // so whole groups move together.
        ExpandSelectionToGroup();
        UpdatePlotSelectionVisuals();
        UpdateAngleLabel();

        _plotDraggingId = id;
        // Every selected icon records the cursor minus its Left and Top, the same scheme
        // Token_MouseDown uses for fixtures.
        Point plotMousePos = e.GetPosition(StageCanvas);
        _plotMultiDragOffsets.Clear();
        foreach (var selId in _plotSelectedIds)
        {
            if (_plotTokens.TryGetValue(selId, out var selToken))
                _plotMultiDragOffsets[selId] = new Point(
                    plotMousePos.X - Canvas.GetLeft(selToken),
                    plotMousePos.Y - Canvas.GetTop(selToken));
        }
        // If fixtures are still selected, their offsets are taken against the same cursor for a
        // mixed drag.
        bool mixed = _selectedIds.Count > 0 && _plotSelectedIds.Count > 0;
        _mixedDrag = mixed;
        if (mixed)
        {
            _multiDragOffsets.Clear();
            foreach (var selId in _selectedIds)
            {
                if (_tokens.TryGetValue(selId, out var fixToken))
                    _multiDragOffsets[selId] = new Point(
                        plotMousePos.X - Canvas.GetLeft(fixToken),
                        plotMousePos.Y - Canvas.GetTop(fixToken));
            }
        }
        // Capture keeps move and release events coming to this border even when the cursor leaves
        // it.
        b.CaptureMouse();
        Panel.SetZIndex(b, 99);
        e.Handled = true;
    }

    private void PlotToken_MouseMove(object sender, MouseEventArgs e)
    {
        // Returns unless an icon drag is active. A move after release ends the drag here.
        if (_plotDraggingId == null) return;
        if (e.LeftButton != MouseButtonState.Pressed) { PlotFinishDrag(); return; }
        var pos = e.GetPosition(StageCanvas);
        if (_rotateMode)
        {
            var id = _plotDraggingId.Value;
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == id);
            if (el != null && _plotTokens.TryGetValue(id, out var b))
            {
                // New rotation = initial rotation + (current angle − start angle). Y grows
                // downward, so a positive change is clockwise on screen, matching RotateTransform.
                double angle = AngleTo(_rotateCenter, pos);
                double delta = angle - _rotateStartAngle;
                double newRot = _rotateInitRotation + delta;
                // Shift rounds to 45° steps: 67 / 45 ≈ 1.49 rounds to 1, giving 45; 68 gives 90.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                    newRot = Math.Round(newRot / 45) * 45;
                el.Rotation = newRot;
                ApplyPlotTransform(b, el);
                UpdateAngleLabel();
                UpdateBoundingBox();
            }
            e.Handled = true;
            return;
        }
        // The snap anchor is the pressed icon's center, rebuilt from its offset and unscaled size.
        // Every moving item, including fixtures in a mixed drag, is excluded from the targets.
        if (_snapEnabled && _plotTokens.TryGetValue(_plotDraggingId.Value, out var singleB)
            && _plotMultiDragOffsets.TryGetValue(_plotDraggingId.Value, out var singleOff))
        {
            var movingIds = new HashSet<Guid>(_plotSelectedIds);
            if (_mixedDrag) movingIds.UnionWith(_selectedIds);
            var (snapDx, snapDy) = SnapDelta(
                pos.X - singleOff.X + singleB.Width / 2,
                pos.Y - singleOff.Y + singleB.Height / 2,
                movingIds);
            pos.X += snapDx;
            pos.Y += snapDy;
        }
        // Icon X and Y in settings are updated on every move. Fixture coordinates in a mixed drag
        // are written when PlotFinishDrag runs.
        foreach (var (selId, offset) in _plotMultiDragOffsets)
        {
            if (_plotTokens.TryGetValue(selId, out var b))
            {
                double newLeft = pos.X - offset.X;
                double newTop  = pos.Y - offset.Y;
                Canvas.SetLeft(b, newLeft);
                Canvas.SetTop(b,  newTop);
                var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == selId);
                if (el != null) { el.X = newLeft + b.Width / 2; el.Y = newTop + b.Height / 2; }
            }
        }
        // Fixtures move by the same corrected cursor as the icons.
        if (_mixedDrag)
        {
            foreach (var (selId, offset) in _multiDragOffsets)
            {
                if (_tokens.TryGetValue(selId, out var token))
                {
                    Canvas.SetLeft(token, pos.X - offset.X);
                    Canvas.SetTop(token,  pos.Y - offset.Y);
                }
            }
        }
        UpdateBoundingBox();
        e.Handled = true;
    }

    private void PlotToken_MouseUp(object sender, MouseButtonEventArgs e)
    {
        PlotFinishDrag();
        e.Handled = true;
    }

    private void PlotFinishDrag()
    {
        // Returns unless an icon drag is active. The same path also ends a rotate drag, whose
        // rotation was already written during the moves.
        if (_plotDraggingId == null) return;
        if (_plotTokens.TryGetValue(_plotDraggingId.Value, out var draggedToken))
            draggedToken.ReleaseMouseCapture();
        _plotDraggingId = null;
        // Writes fixture centers (Left + radius) back to settings for a mixed drag.
        if (_mixedDrag)
        {
            foreach (var id in _selectedIds)
            {
                if (_tokens.TryGetValue(id, out var token))
                {
                    var fi = App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id);
                    if (fi != null)
                    {
                        fi.CanvasX = Canvas.GetLeft(token) + CircleRadius;
                        fi.CanvasY = Canvas.GetTop(token)  + CircleRadius;
                    }
                }
            }
            _mixedDrag = false;
        }
        // Saves after both move and rotate drags, then restores normal z-indexes for selected and
        // unselected icons.
        SaveAll();
        UpdatePlotSelectionVisuals();
    }

    private void DuplicateForDrag(Point canvasPos)
    {
        var groupMap = new Dictionary<Guid, Guid>();
        var newIds = new HashSet<Guid>();
        var newOffsets = new Dictionary<Guid, Point>();

        foreach (var selId in _plotSelectedIds.ToList())
        {
            var orig = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == selId);
            if (orig == null) continue;
            Guid? newGroup = null;
            if (orig.GroupId.HasValue)
            {
                if (!groupMap.TryGetValue(orig.GroupId.Value, out var ng))
                {
                    ng = Guid.NewGuid();
                    groupMap[orig.GroupId.Value] = ng;
                }
                newGroup = ng;
            }
            var el = new PlotElement
            {
                TypeKey  = orig.TypeKey,
                X        = orig.X,
                Y        = orig.Y,
                Scale    = orig.Scale,
                Rotation = orig.Rotation,
                FlipH    = orig.FlipH,
                FlipV    = orig.FlipV,
                GroupId  = newGroup,
            };
            App.Current.Settings.PlotElements.Add(el);
            var border = CreatePlotBorder(el);
            _plotTokens[el.Id] = border;
            StageCanvas.Children.Add(border);
            PositionPlotToken(border, el);
            Panel.SetZIndex(border, 99);
            newIds.Add(el.Id);
            double curLeft = Canvas.GetLeft(border);
            double curTop  = Canvas.GetTop(border);
            newOffsets[el.Id] = new Point(canvasPos.X - curLeft, canvasPos.Y - curTop);
        }

        _plotSelectedIds.Clear();
        foreach (var id in newIds) _plotSelectedIds.Add(id);
        _plotMultiDragOffsets.Clear();
        foreach (var kvp in newOffsets) _plotMultiDragOffsets[kvp.Key] = kvp.Value;
        _plotDraggingId = newIds.FirstOrDefault();
    }

    private void DeleteSelectedPlotElements()
    {
        // Removes each selected icon from the canvas and from settings, then clears the icon
        // selection. No undo snapshot is taken and nothing is saved; callers do both.
        foreach (var id in _plotSelectedIds.ToList())
        {
            if (_plotTokens.TryGetValue(id, out var token))
            {
                StageCanvas.Children.Remove(token);
                _plotTokens.Remove(id);
            }
            App.Current.Settings.PlotElements.RemoveAll(p => p.Id == id);
        }
        _plotSelectedIds.Clear();
        UpdateEmptyState();
    }

    // ── Plot selection visuals ──

    private void UpdatePlotSelectionVisuals()
    {
        // Selected icons get a white border and z-index 20; others get a transparent border and
        // 15. The thickness is reapplied each time.
        foreach (var (id, token) in _plotTokens)
        {
            bool selected = _plotSelectedIds.Contains(id);
            token.BorderBrush = selected ? Brushes.White : Brushes.Transparent;
            token.BorderThickness = new Thickness(2);
            Panel.SetZIndex(token, selected ? 20 : 15);
        }
        UpdateBoundingBox();
    }

    /// <summary>
    /// Grows the running bounds by each token's circle. Center ± radius spans Left to Left + 17.
    /// </summary>
    private void ExpandBboxFromTokens(IEnumerable<Guid> ids, ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        foreach (var id in ids)
        {
            if (!_tokens.TryGetValue(id, out var token)) continue;
            double x = Canvas.GetLeft(token) + CircleRadius;
            double y = Canvas.GetTop(token) + CircleRadius;
            minX = Math.Min(minX, x - CircleRadius);
            minY = Math.Min(minY, y - CircleRadius);
            maxX = Math.Max(maxX, x + CircleRadius);
            maxY = Math.Max(maxY, y + CircleRadius);
        }
    }

    /// <summary>
    /// Computes the axis-aligned extent of each scaled, rotated icon. Absolute scale values keep
    /// flips from shrinking the box.
    /// </summary>
    private void ExpandBboxFromPlotTokens(IEnumerable<Guid> ids, ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        foreach (var id in ids)
        {
            if (!_plotTokens.TryGetValue(id, out var token)) continue;
            double cx = Canvas.GetLeft(token) + token.Width / 2;
            double cy = Canvas.GetTop(token) + token.Height / 2;
            double halfW = token.Width  / 2;
            double halfH = token.Height / 2;
            if (token.RenderTransform is TransformGroup tg && tg.Children.Count >= 2
                && tg.Children[0] is ScaleTransform sx
                && tg.Children[1] is RotateTransform rot)
            {
                // A 64-pixel icon at scale 0.5 has half-sizes of 16.
                halfW *= Math.Abs(sx.ScaleX);
                halfH *= Math.Abs(sx.ScaleY);
                // At 45°, the half-width is 16 × 0.707 + 16 × 0.707 ≈ 22.6.
                double rad = rot.Angle * Math.PI / 180.0;
                double cosA = Math.Abs(Math.Cos(rad));
                double sinA = Math.Abs(Math.Sin(rad));
                // This is the standard bounding box of a rotated rectangle: each axis takes the
                // projections of both half-sizes.
                double rw = halfW * cosA + halfH * sinA;
                double rh = halfW * sinA + halfH * cosA;
                minX = Math.Min(minX, cx - rw);
                minY = Math.Min(minY, cy - rh);
                maxX = Math.Max(maxX, cx + rw);
                maxY = Math.Max(maxY, cy + rh);
            }
            else
            {
                minX = Math.Min(minX, cx - halfW);
                minY = Math.Min(minY, cy - halfH);
                maxX = Math.Max(maxX, cx + halfW);
                maxY = Math.Max(maxY, cy + halfH);
            }
        }
    }

    private void UpdateBoundingBox()
    {
        // The bounds start inverted, so the first item sets them outright.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        // With a selection, the box encloses only selected fixtures and icons.
        if (_selectedIds.Count > 0 || _plotSelectedIds.Count > 0)
        {
            ExpandBboxFromTokens(_selectedIds, ref minX, ref minY, ref maxX, ref maxY);
            ExpandBboxFromPlotTokens(_plotSelectedIds, ref minX, ref minY, ref maxX, ref maxY);
        }
        else
        {
            // With no selection, the box encloses every placed fixture token and icon. Strand
            // tokens are never included.
            ExpandBboxFromTokens(_tokens.Keys, ref minX, ref minY, ref maxX, ref maxY);
            ExpandBboxFromPlotTokens(_plotTokens.Keys, ref minX, ref minY, ref maxX, ref maxY);
        }

        // Nothing contributed, so the box is hidden.
        if (minX == double.MaxValue)
        {
            _bboxRect.Visibility = Visibility.Collapsed;
            return;
        }

        // Adds 8 pixels of padding on every side.
        minX -= 8; minY -= 8; maxX += 8; maxY += 8;

        _bboxRect.Visibility = Visibility.Visible;
        Canvas.SetLeft(_bboxRect, minX);
        Canvas.SetTop(_bboxRect,  minY);
        _bboxRect.Width  = maxX - minX;
        _bboxRect.Height = maxY - minY;
    }

    private void ExpandSelectionToGroup()
    {
        // One pass: collects the group ids of selected elements, then selects every element that
        // has one of them. This only adds to the selection.
        var settings = App.Current.Settings;
        var groups = new HashSet<Guid>();
        foreach (var id in _plotSelectedIds)
        {
            var el = settings.PlotElements.FirstOrDefault(p => p.Id == id);
            if (el?.GroupId != null) groups.Add(el.GroupId.Value);
        }
        // No selected element belongs to a group, so nothing is added.
        if (groups.Count == 0) return;
        foreach (var el in settings.PlotElements)
        {
            if (!el.GroupId.HasValue) continue;
            if (groups.Contains(el.GroupId.Value))
                _plotSelectedIds.Add(el.Id);
        }
    }

    /// <summary>
    /// Returns degrees in the range −180..180, measured from the positive X axis.
    /// </summary>
    private static double AngleTo(Point from, Point to)
        => Math.Atan2(to.Y - from.Y, to.X - from.X) * 180.0 / Math.PI;

    // ── Plot icon UI handlers ──

    private void FixtureTypePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking a type adds that element at once.
        if (FixtureTypePicker.SelectedItem is not PlotTypeOption item) return;
        AddPlotElement(item.TypeKey);
        // Reset the combo so the same type can be added again.
        FixtureTypePicker.SelectionChanged -= FixtureTypePicker_SelectionChanged;
        // The handler is detached while the index is reset to −1, so the reset does not run this
        // handler again.
        FixtureTypePicker.SelectedIndex = -1;
        FixtureTypePicker.SelectionChanged += FixtureTypePicker_SelectionChanged;
    }

    private void BtnScaleUp_Click(object sender, RoutedEventArgs e) => ScalePlotSelection(+ScaleStep);

    private void BtnScaleDown_Click(object sender, RoutedEventArgs e) => ScalePlotSelection(-ScaleStep);

    /// <summary>
    /// Clamps each selected element's scale on its own: 3.9 + 0.25 becomes 4.0. Scaling is about
    /// the element's center, so its X and Y do not change.
    /// </summary>
    private void ScalePlotSelection(double delta)
    {
        if (_plotSelectedIds.Count == 0) return;
        PushUndo();
        foreach (var id in _plotSelectedIds)
        {
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == id);
            if (el == null) continue;
            // Elements missing from settings are skipped.
            el.Scale = Math.Clamp(el.Scale + delta, MinScale, MaxScale);
            if (_plotTokens.TryGetValue(id, out var b))
                ApplyPlotTransform(b, el);
        }
        SaveAll();
    }

    private void BtnDuplicatePlot_Click(object sender, RoutedEventArgs e)
    {
        // Copies the selected icons 20 pixels down and to the right. Fixtures are not duplicated.
        if (_plotSelectedIds.Count == 0) return;
        PushUndo();
        // Each original group maps to one new group id, so the copies form their own groups
        // instead of joining the originals.
        var groupMap = new Dictionary<Guid, Guid>();
        var newIds = new HashSet<Guid>();

        foreach (var id in _plotSelectedIds.ToList())
        {
            var orig = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == id);
            if (orig == null) continue;
            Guid? newGroup = null;
            if (orig.GroupId.HasValue)
            {
                if (!groupMap.TryGetValue(orig.GroupId.Value, out var ng))
                {
                    ng = Guid.NewGuid();
                    groupMap[orig.GroupId.Value] = ng;
                }
                newGroup = ng;
            }
            // Every field except Id and GroupId is copied. PlotElement supplies the new Id.
            var el = new PlotElement
            {
                TypeKey  = orig.TypeKey,
                X        = orig.X + 20,
                Y        = orig.Y + 20,
                Scale    = orig.Scale,
                Rotation = orig.Rotation,
                FlipH    = orig.FlipH,
                FlipV    = orig.FlipV,
                GroupId  = newGroup,
            };
            App.Current.Settings.PlotElements.Add(el);
            var border = CreatePlotBorder(el);
            _plotTokens[el.Id] = border;
            StageCanvas.Children.Add(border);
            PositionPlotToken(border, el);
            Panel.SetZIndex(border, 15);
            newIds.Add(el.Id);
        }
        // The copies replace the selection so they can be moved straight away.
        _plotSelectedIds.Clear();
        foreach (var id in newIds) _plotSelectedIds.Add(id);
        UpdatePlotSelectionVisuals();
        SaveAll();
    }

    private void BtnSnap_Click(object sender, RoutedEventArgs e)
    {
        SetSnapEnabled(!_snapEnabled);
    }

    private void SetSnapEnabled(bool on)
    {
        // Only changes the button's look and the flag. SnapDelta reads the flag on each drag move.
        _snapEnabled = on;
        BtnSnap.Background  = _snapEnabled
            ? new LinearGradientBrush(Color.FromRgb(0, 102, 255), Color.FromRgb(0, 68, 204), 90)
            : (Brush)Application.Current.Resources["SubtleSurfaceBrush"];
        BtnSnap.Foreground  = _snapEnabled ? Brushes.White : (Brush)Application.Current.Resources["TextSecondaryBrush"];
    }

    private (double dx, double dy) SnapDelta(double anchorCenterX, double anchorCenterY, HashSet<Guid> excludeIds)
    {
        // Returns a zero correction when snapping is off.
        if (!_snapEnabled) return (0, 0);

        double? snappedX = null;
        double? snappedY = null;

        // Each axis is handled on its own. The first other fixture, then the first plot element,
        // whose coordinate is within 6 pixels wins, in list order.
        foreach (var fi in App.Current.Settings.Fixtures)
        {
            if (excludeIds.Contains(fi.Id)) continue;
            if (snappedX == null && Math.Abs(fi.CanvasX - anchorCenterX) <= SnapFixtureThreshold)
                snappedX = fi.CanvasX;
            if (snappedY == null && Math.Abs(fi.CanvasY - anchorCenterY) <= SnapFixtureThreshold)
                snappedY = fi.CanvasY;
        }
        foreach (var pe in App.Current.Settings.PlotElements)
        {
            if (excludeIds.Contains(pe.Id)) continue;
            if (snappedX == null && Math.Abs(pe.X - anchorCenterX) <= SnapFixtureThreshold)
                snappedX = pe.X;
            if (snappedY == null && Math.Abs(pe.Y - anchorCenterY) <= SnapFixtureThreshold)
                snappedY = pe.Y;
        }

        // With no neighbor in range, the anchor rounds to the nearest grid line, whether or not
        // the grid is shown.
        snappedX ??= Math.Round(anchorCenterX / _gridSpacing) * _gridSpacing;
        snappedY ??= Math.Round(anchorCenterY / _gridSpacing) * _gridSpacing;

        // Returns the correction rather than the target. Anchor X 203 near a fixture at 200 gives
        // dx −3; anchor Y 203 with no neighbor and spacing 15 rounds to 210, giving dy 7.
        return (snappedX.Value - anchorCenterX, snappedY.Value - anchorCenterY);
    }

    private void BtnRotate_Click(object sender, RoutedEventArgs e)
    {
        SetRotateMode(!_rotateMode);
    }

    private void SetRotateMode(bool on)
    {
        // Sets the flag and the button's on or off look.
        _rotateMode = on;
        BtnRotate.Background = _rotateMode
            ? new LinearGradientBrush(Color.FromRgb(0, 102, 255), Color.FromRgb(0, 68, 204), 90)
            : (Brush)Application.Current.Resources["SubtleSurfaceBrush"];
        BtnRotate.Foreground = _rotateMode ? Brushes.White : (Brush)Application.Current.Resources["TextSecondaryBrush"];
        // An armed fixture keeps its cross cursor either way.
        if (!_armedFixtureId.HasValue)
            StageCanvas.Cursor = _rotateMode ? Cursors.Cross : Cursors.Arrow;
        if (!_rotateMode) UpdateAngleLabel();
    }

    private void UpdateAngleLabel()
    {
        // The box shows an angle only when exactly one icon is selected; otherwise it is cleared.
        if (_plotSelectedIds.Count == 1)
        {
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == _plotSelectedIds.First());
            if (el != null)
            {
                // Normalizes into 0..360: −90 becomes ((−90 % 360) + 360) % 360 = 270. The "0"
                // format rounds to a whole degree.
                double norm = ((el.Rotation % 360) + 360) % 360;
                RotateAngleBox.Text = $"{norm:0}°";
                return;
            }
        }
        RotateAngleBox.Text = "";
    }

    private void ApplyAngleInput()
    {
        // Strips trailing degree signs and spaces before parsing. double.TryParse uses the current
        // culture.
        string text = RotateAngleBox.Text.TrimEnd('°', ' ');
        // The value applies only with exactly one icon selected. Unparseable input just puts the
        // current angle back.
        if (_plotSelectedIds.Count == 1 && double.TryParse(text, out double angle))
        {
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == _plotSelectedIds.First());
            if (el != null)
            {
                PushUndo();
                // The rotation is stored as typed, without normalizing; only the displayed text is
                // normalized.
                el.Rotation = angle;
                if (_plotTokens.TryGetValue(el.Id, out var b))
                    ApplyPlotTransform(b, el);
                SaveAll();
            }
        }
        UpdateAngleLabel();
    }

    private void RotateAngleBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the angle and Escape puts the current angle back. Both return focus to the
        // canvas so its key shortcuts work again.
        if (e.Key == Key.Enter) { ApplyAngleInput(); StageCanvas.Focus(); e.Handled = true; }
        else if (e.Key == Key.Escape) { UpdateAngleLabel(); StageCanvas.Focus(); e.Handled = true; }
    }

    private void RotateAngleBox_LostFocus(object sender, RoutedEventArgs e) => ApplyAngleInput();

    private void BtnGroup_Click(object sender, RoutedEventArgs e)
    {
        if (_plotSelectedIds.Count < 2) return;
        PushUndo();
        // Gives every selected icon one new group id, replacing any group it had. This needs at
        // least two icons.
        Guid newGroupId = Guid.NewGuid();
        foreach (var id in _plotSelectedIds)
        {
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == id);
            if (el != null) el.GroupId = newGroupId;
        }
        UpdatePlotSelectionVisuals();
        SaveAll();
    }

    private void BtnUngroup_Click(object sender, RoutedEventArgs e)
    {
        // Clears the group only on selected icons. Unselected members keep their group id.
        if (_plotSelectedIds.Count == 0) return;
        PushUndo();
        foreach (var id in _plotSelectedIds)
        {
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == id);
            if (el != null) el.GroupId = null;
        }
        UpdatePlotSelectionVisuals();
        SaveAll();
    }

    private void BtnFlipH_Click(object sender, RoutedEventArgs e)
    {
        // Flips each selected icon on its own; ApplyPlotTransform turns the flag into a negative
        // ScaleX.
        if (_plotSelectedIds.Count == 0) return;
        PushUndo();
        foreach (var id in _plotSelectedIds)
        {
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == id);
            if (el == null) continue;
            // The flip is a toggle, so pressing twice returns the icon to its original state.
            el.FlipH = !el.FlipH;
            if (_plotTokens.TryGetValue(id, out var b))
                ApplyPlotTransform(b, el);
        }
        SaveAll();
    }

    private void BtnFlipV_Click(object sender, RoutedEventArgs e)
    {
        if (_plotSelectedIds.Count == 0) return;
        PushUndo();
        foreach (var id in _plotSelectedIds)
        {
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == id);
            if (el == null) continue;
            el.FlipV = !el.FlipV;
            if (_plotTokens.TryGetValue(id, out var b))
                ApplyPlotTransform(b, el);
        }
        SaveAll();
    }

    private void BtnLock_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the lock that PlotToken_MouseDown checks, and updates the button's look and
        // tooltip.
        _fixturesLocked = !_fixturesLocked;
        BtnLock.Background = _fixturesLocked
            ? new LinearGradientBrush(Color.FromRgb(255, 140, 0), Color.FromRgb(200, 100, 0), 90)
            : (Brush)Application.Current.Resources["SubtleSurfaceBrush"];
        BtnLock.Foreground = _fixturesLocked ? Brushes.White : (Brush)Application.Current.Resources["TextSecondaryBrush"];
        BtnLock.ToolTip = _fixturesLocked ? "Unlock fixtures" : "Lock fixtures (prevent moving)";
    }

    private void StageCanvas_KeyDown(object sender, KeyEventArgs e)
    {
        // Auto-repeat is ignored, so holding Ctrl+Z undoes one step.
        if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Undo runs only on the first key-down of a press.
            if (!e.IsRepeat) PerformUndo();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete || e.Key == Key.Back)
        {
            // One snapshot covers both kinds of item. Icons are removed, fixtures are unplaced,
            // and a save follows only if something changed.
            bool handled = false;
            if (_plotSelectedIds.Count > 0 || _selectedIds.Count > 0)
                PushUndo();
            if (_plotSelectedIds.Count > 0)
            {
                DeleteSelectedPlotElements();
                handled = true;
            }
            if (_selectedIds.Count > 0)
            {
                foreach (var id in _selectedIds.ToList())
                    RemoveFixtureFromPlot(id);
                _selectedIds.Clear();
                UpdateSelectionVisuals();
                _syncingList = true;
                FixtureList.SelectedItem = null;
                _syncingList = false;
                handled = true;
            }
            if (handled)
            {
                SaveAll();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.A && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            // Ctrl+A selects icons only, unlike BtnSelectAll_Click, which also selects fixtures.
            _plotSelectedIds.Clear();
            foreach (var el in App.Current.Settings.PlotElements) _plotSelectedIds.Add(el.Id);
            UpdatePlotSelectionVisuals();
            UpdateAngleLabel();
            e.Handled = true;
        }
        else if (e.Key == Key.R && !e.IsRepeat)
        {
            // Holding R turns rotate mode on while the key is down, and KeyUp turns it off. If
            // rotate mode was turned on by the button, pressing R turns it off.
            if (!_rotateMode)
            {
                _rHeld = true;
                SetRotateMode(true);
            }
            else if (!_rHeld)
            {
                SetRotateMode(false);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape leaves rotate mode by setting the field and button look directly, then clears
            // icon selection and disarms. Fixture selection is kept.
            if (_rotateMode)
            {
                _rotateMode = false;
                BtnRotate.Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"];
                BtnRotate.Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"];
                if (!_armedFixtureId.HasValue)
                    StageCanvas.Cursor = Cursors.Arrow;
                UpdateAngleLabel();
            }
            // Clearing icon selection here also empties the angle box on the next
            // UpdateAngleLabel.
            _plotSelectedIds.Clear();
            UpdatePlotSelectionVisuals();
            Disarm();
            e.Handled = true;
        }
        else if ((e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
            && _plotSelectedIds.Count > 0)
        {
            // Nudges selected icons 4 pixels, or 1 with Shift. Fixtures are not nudged.
            double ns = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 1 : 4;
            double nx = e.Key == Key.Left ? -ns : e.Key == Key.Right ? ns : 0;
            double ny = e.Key == Key.Up   ? -ns : e.Key == Key.Down  ? ns : 0;
            // Only the first key-down of a held arrow takes a snapshot, so one undo step reverts
            // the whole nudge.
            if (!e.IsRepeat) PushUndo();
            foreach (var id in _plotSelectedIds)
            {
                var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == id);
                if (el == null) continue;
                el.X += nx; el.Y += ny;
                if (_plotTokens.TryGetValue(id, out var b))
                    PositionPlotToken(b, el);
            }
            // The save is deferred to KeyUp, so auto-repeat does not save on every step.
            _arrowNudgeDirty = true;
            e.Handled = true;
        }
    }

    private void StageCanvas_KeyUp(object sender, KeyEventArgs e)
    {
        // Releasing R ends a hold that turned rotate mode on.
        if (e.Key == Key.R && _rHeld)
        {
            _rHeld = false;
            SetRotateMode(false);
            e.Handled = true;
        }
        else if ((e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
            && _arrowNudgeDirty)
        {
            // Saves once when an arrow key is released after nudging.
            _arrowNudgeDirty = false;
            SaveAll();
            e.Handled = true;
        }
    }

    // ── Undo system ──

    private UndoSnapshot TakeSnapshot()
    {
        // Copies the values into tuples and records, so later edits do not change a stored
        // snapshot.
        var fixtures = App.Current.Settings.Fixtures
            .Select(f => (f.Id, f.CanvasX, f.CanvasY)).ToList();
        // Every field needed to rebuild a deleted icon is kept.
        var plot = App.Current.Settings.PlotElements
            .Select(p => new PlotSnap(p.Id, p.TypeKey, p.X, p.Y, p.Scale, p.Rotation, p.GroupId, p.FlipH, p.FlipV)).ToList();
        return new UndoSnapshot(fixtures, plot);
    }

    private void PushUndo()
    {
        // The cap is 10: the 11th push drops the oldest snapshot.
        _undoStack.Add(TakeSnapshot());
        if (_undoStack.Count > MaxUndoSteps)
            _undoStack.RemoveAt(0);
    }

    private void PerformUndo()
    {
        // Pops the newest snapshot. There is no redo, so the popped state is discarded.
        if (_undoStack.Count == 0) return;
        var snap = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);

        // Restores fixture positions. A nonzero position creates or moves the token; 0,0 removes
        // it. Rows are updated to match.
        foreach (var (id, x, y) in snap.Fixtures)
        {
            var fi = App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id);
            if (fi == null) continue;
            fi.CanvasX = x; fi.CanvasY = y;
            // Uses the same 0,0 "not placed" rule as the rest of the screen.
            bool placed = x != 0 || y != 0;
            var row = _rows.FirstOrDefault(r => r.Id == id);
            if (row != null) row.IsPlaced = placed;
            if (placed)
            {
                if (!_tokens.TryGetValue(id, out var token))
                {
                    token = CreateToken(fi);
                    _tokens[id] = token;
                    StageCanvas.Children.Add(token);
                }
                Canvas.SetLeft(token, x - CircleRadius);
                Canvas.SetTop(token, y - CircleRadius);
            }
            else
            {
                if (_tokens.TryGetValue(id, out var token))
                {
                    StageCanvas.Children.Remove(token);
                    _tokens.Remove(id);
                }
            }
        }

        // Icons created after the snapshot are removed from both the canvas and settings.
        var snapIds = snap.PlotElements.Select(p => p.Id).ToHashSet();
        foreach (var id in _plotTokens.Keys.Except(snapIds).ToList())
        {
            StageCanvas.Children.Remove(_plotTokens[id]);
            _plotTokens.Remove(id);
            App.Current.Settings.PlotElements.RemoveAll(p => p.Id == id);
        }
        foreach (var ps in snap.PlotElements)
        {
            var el = App.Current.Settings.PlotElements.FirstOrDefault(p => p.Id == ps.Id);
            if (el == null)
            {
                // Icons deleted after the snapshot are recreated with their original Id, so later
                // snapshots still match them.
                el = new PlotElement
                {
                    Id       = ps.Id,
                    TypeKey  = ps.TypeKey,
                    X        = ps.X, Y = ps.Y,
                    Scale    = ps.Scale,
                    Rotation = ps.Rotation,
                    GroupId  = ps.GroupId,
                    FlipH    = ps.FlipH,
                    FlipV    = ps.FlipV,
                };
                App.Current.Settings.PlotElements.Add(el);
                var newBorder = CreatePlotBorder(el);
                _plotTokens[el.Id] = newBorder;
                StageCanvas.Children.Add(newBorder);
                Panel.SetZIndex(newBorder, 15);
            }
            else
            {
                el.X = ps.X;
                el.Y = ps.Y;
                el.Scale = ps.Scale;
                el.Rotation = ps.Rotation;
                el.GroupId = ps.GroupId;
                el.FlipH = ps.FlipH;
                el.FlipV = ps.FlipV;
            }
            if (_plotTokens.TryGetValue(ps.Id, out var b))
            {
                PositionPlotToken(b, el);
                ApplyPlotTransform(b, el);
            }
        }

        // Both selections are cleared, because restored items may no longer match the old
        // selection. The result is then saved.
        _selectedIds.Clear();
        _plotSelectedIds.Clear();
        UpdateSelectionVisuals();
        UpdatePlotSelectionVisuals();
        UpdateEmptyState();
        SaveAll();
    }
}
