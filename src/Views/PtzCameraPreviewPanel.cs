/*
 * Builds a WPF control that shows four NDI camera feeds as tiles, mirrors one chosen output camera
 * into a large viewer, and drives pan, tilt, zoom and presets on the selected camera through
 * NdiService calls on that camera's receiver handle. StartPreviews creates receivers from the PTZ
 * settings and StopPreviews tears them down. The fixed arrays indexed 0 to 3 tie each tile, label,
 * receiver, live flag and zoom estimate to one camera. User actions go into a pending change list
 * that holds one row per camera plus camera-less rows for output switches and recording toggles.
 * Add to Cue flattens that list into PtzCameraChange entries and raises CueChangesRequested;
 * LoadCueForEditing maps a saved list back into rows, and ExecutePtzChanges replays a saved list
 * against the cameras. Most methods read App.Current.Settings.Ptz directly, and several write to
 * it and request a save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

/// <summary>
/// Embedded live PTZ preview panel.
/// Shows all configured cameras as live NDI tiles, allows selection and basic
/// pan/tilt/zoom control. Receivers are created internally from settings.
/// </summary>
public sealed class PtzCameraPreviewPanel : UserControl
{
    // ── Fixed size ────────────────────────────────────────────────────────────
    private const int CamCount = 4;

    // ── State ─────────────────────────────────────────────────────────────────
    private int _outputCameraIndex = 0;

    /// <summary>
    /// Raised by SetStatus and StopPreviews with the number of cameras whose live flag is set, and
    /// only when that number differs from the last one reported.
    /// </summary>
    public event Action<int>? ActiveCameraCountChanged;
    /// <summary>
    /// Raised once per Add to Cue or Update click with the whole flattened change list built by
    /// AddToCue_Click, just before the pending rows are cleared.
    /// </summary>
    public event Action<List<PtzCameraChange>>? CueChangesRequested;
    /// <summary>
    /// Raised after a successful Add to Cue or Update, and by the Cancel button, so the host can
    /// leave editing mode.
    /// </summary>
    public event System.EventHandler?           DoneEditing;
    /// <summary>
    /// Carries the new recording flag and the current output camera index; raised by the hidden
    /// record toggle and by ExecutePtzChanges when a cue turns recording on or off.
    /// </summary>
    public event Action<bool, int>? RecordingStateChanged;
    /// <summary>
    /// Raised by the Start/Stop Recording button only; the panel does not change its own state
    /// here, and the host reports the result back through UpdateRecordingStatus.
    /// </summary>
    public event Action? RecordToggleRequested;

    /// <summary>Raised whenever the selected output camera frame changes.</summary>
    public event Action<byte[], int, int, int>? OutputFrameAvailable;

    /// <summary>
    /// Indexed by camera number 0 to 3 for the selector buttons, tile headers and change-list rows,
    /// so it must hold one path for each of the CamCount cameras.
    /// </summary>
    private static readonly string[] CamIconPaths = { "/Images/Cam_1.png","/Images/Cam_2.png","/Images/Cam_3.png","/Images/Cam_4.png" };

    /// <summary>
    /// One Image per tile; StartPreviews hands each to its NdiVideoReceiver, and SetOutputCamera
    /// copies the chosen tile's Source into the large output viewer.
    /// </summary>
    private readonly Image[]       _images    = new Image[CamCount];
    private readonly TextBlock[]   _status    = new TextBlock[CamCount];
    private readonly TextBlock[]   _nameLabel = new TextBlock[CamCount];
    private readonly TextBlock[]   _ipLabel   = new TextBlock[CamCount];
    private readonly Border[]      _tiles     = new Border[CamCount];
    /// <summary>
    /// A slot stays null for cameras that are missing, disabled or have no NDI source name, and
    /// between StopPreviews and StartPreviews; every PTZ call checks for null and a zero RecvHandle
    /// before using a slot.
    /// </summary>
    private readonly NdiVideoReceiver?[] _receivers = new NdiVideoReceiver?[CamCount];
    /// <summary>
    /// -1 means no camera is selected, which makes GetSelectedReceiver return null and makes
    /// RecordChange and SavePresetToSettings return without doing anything.
    /// </summary>
    private int _selectedCamera = -1;
    /// <summary>
    /// Last live-camera count passed to ActiveCameraCountChanged; SetStatus compares against it so
    /// the event fires only on a change.
    /// </summary>
    private int _activeCount   = 0;
    /// <summary>
    /// Set and cleared by each receiver's ConnectionStateChanged handler and cleared by
    /// StopPreviews; SetStatus counts these flags to get the active camera count.
    /// </summary>
    private readonly bool[]        _isLive     = new bool[CamCount];
    /// <summary>
    /// Estimated zoom per camera in the range 0 to 1, starting at the midpoint; each zoom button
    /// press moves it by 0.05, and AddToCue_Click stores it when falling back to an NDI preset.
    /// </summary>
    private readonly float[]       _currentZoom = { 0.5f, 0.5f, 0.5f, 0.5f };

    private static readonly Brush SelectedBorder = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xff));
    private static readonly Brush DefaultBorder  = new SolidColorBrush(Color.FromRgb(0xaa, 0xaa, 0xaa));

    // ── Button references (for style updates) ────────────────────────────────
    private readonly Button[] _outputButtons = new Button[CamCount];
    /// <summary>
    /// Kept so the label can switch to "Update" when a cue is loaded for editing and back to "Add
    /// to Cue" on reset or cancel.
    /// </summary>
    private Button? _addBtn;

    // ── Changes panel ─────────────────────────────────────────────────────────
    private readonly Grid          _changesGrid = new();
    /// <summary>
    /// Rows shown in the cue-changes panel; camera rows have CameraIndex 0 to 3 and are unique per
    /// camera through RecordChange, while rows with CameraIndex -1 are output switches or recording
    /// toggles and can repeat.
    /// </summary>
    private readonly List<CameraChangeRow> _pendingChanges = new();
    /// <summary>
    /// Wraps the hidden record toggle; its brush turns red while _isRecording is set and goes
    /// transparent otherwise.
    /// </summary>
    private Border? _recBorder;
    /// <summary>
    /// Large output viewer; it holds no picture of its own and only shows whatever Source is copied
    /// in from the output camera's tile.
    /// </summary>
    private readonly Image         _outputImage = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock     _outputLabel;
    private readonly TextBlock     _controlsCameraLabel;
    private readonly TextBlock     _ptzSupportLabel;
    /// <summary>
    /// Shared speed value for the D-pad, zoom buttons and preset creation; every reader falls back
    /// to 0.5 while this is null.
    /// </summary>
    private Slider? _ptSpeedSlider;
    private CheckBox?      _autoExposureCheck;
    private StackPanel?    _manualExposurePanel;
    private Slider?        _exposureSlider;
    private ComboBox?      _shutterCombo;
    private ComboBox?      _wbModeCombo;
    private StackPanel?    _manualWbPanel;
    private Slider?        _wbTempSlider;
    /// <summary>
    /// When set, the up and down D-pad buttons swap the sign of the tilt speed; loaded from
    /// settings and saved again each time the center button is clicked.
    /// </summary>
    private bool           _tiltReversed;

    // ── Preset state ──────────────────────────────────────────────────────────
    private readonly Button[] _presetButtons = new Button[16];
    /// <summary>
    /// Describes the selected camera only: LoadPresetsFromSettings refills it on each selection,
    /// and preset buttons act only on slots marked true.
    /// </summary>
    private readonly bool[]   _presetUsed    = new bool[16];
    /// <summary>
    /// Recall speed per slot for the selected camera, taken from the speed slider when the preset
    /// is created and read back from settings on selection.
    /// </summary>
    private readonly double[] _presetSpeed   = new double[16];
    /// <summary>
    /// Collects text lines describing each VISCA query or NDI preset store during AddToCue_Click;
    /// it is cleared at the start of each click.
    /// </summary>
    private readonly List<string> _debugStoreResults = new();

    private Button? _recordToggleBtn;
    private Button? _intermissionToggleBtn;
    /// <summary>
    /// Shared by the hidden toggle, UpdateRecordingStatus and ExecutePtzChanges;
    /// RefreshOutBtnStyles reads it to decide whether the output tile shows the REC badge.
    /// </summary>
    private bool _isRecording = false;

    /// <summary>
    /// Reflects recorder state reported by the host: the record button label and red border follow
    /// isRecording, and the intermission button follows isPaused.
    /// </summary>
    public void UpdateRecordingStatus(bool isRecording, bool isPaused)
    {
        _isRecording = isRecording; // so a cue's "Rec Off" also stops a recording started by hand
        if (_recordToggleBtn != null)
        {
            _recordToggleBtn.Content = isRecording ? "Stop Recording" : "Start Recording";
            _recordToggleBtn.BorderBrush = isRecording
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0x33, 0x22))
                : new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
        }
        if (_intermissionToggleBtn != null)
        {
            // Intermission can only be started while a recording is running, so the button stays
            // disabled otherwise.
            _intermissionToggleBtn.IsEnabled = isRecording;
            // A paused recording is shown as an intermission in progress, with an amber border
            // until it ends.
            _intermissionToggleBtn.Content = isPaused ? "End Intermission" : "Start Intermission";
            _intermissionToggleBtn.BorderBrush = isPaused
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0xAA, 0x00))
                : new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
        }
    }

    public event Action? IntermissionToggleRequested;
    /// <summary>
    /// Builds the whole layout once, in a set order: the labels first because BuildControlsContent
    /// places them, then the output viewer, selector bar and tile grid on the left, and the
    /// controls, change list and Add/Cancel buttons on the right.
    /// </summary>
    public PtzCameraPreviewPanel()
    {
        // Every brush, font and style in this control is looked up by key from the application
        // resources when it is built.
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        _outputLabel = new TextBlock
        {
            Text = "OUTPUT: Camera 1",
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
        };

        _controlsCameraLabel = new TextBlock
        {
            Text = "No camera selected",
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 2)
        };

        _ptzSupportLabel = new TextBlock
        {
            Text = "",
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize = 11,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        };

        // ── Controls pane ─────────────────────────────────────────────────────
        var controls = BuildControlsContent();

        // ── Top: Live Camera Grid + Cue Changes ───────────────────────────────
        var topGrid = new Grid();
        // The top grid has one row and two equal star columns: cameras on the left and controls
        // with cue changes on the right.
        topGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var outputCameraPanel = new Grid();
        // Left column rows: the output viewer takes the remaining height, then the selector bar
        // and the tile grid size to their content.
        outputCameraPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        outputCameraPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outputCameraPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        
        // Output viewer
        var outputViewer = BuildOutputViewer();
        Grid.SetRow(outputViewer, 0);
        outputCameraPanel.Children.Add(outputViewer);

        // Camera selector bar (output display + select)
        var selectorBar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        // Creates one output-select button per camera; the button index is the camera index passed
        // to SetOutputCamera.
        for (int i = 0; i < CamCount; i++)
        {
            int idx = i;    // capture for lambda
            var outBtn = new Button
            {
                Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(4, 0, 4, 0),
            };

            // Camera icon + number
            try
            {
                // Icon loading sits in a try block so that a resource that fails to load leaves a
                // "Cam n" text label instead of failing the constructor.
                var iconImg = new Image
                {
                    Source = new BitmapImage(new Uri(CamIconPaths[i], UriKind.Relative)),
                    Width = 22, Height = 22,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(iconImg, System.Windows.Media.BitmapScalingMode.HighQuality);
                outBtn.Content = iconImg;
            }
            catch { outBtn.Content = $"Cam {i + 1}"; }
            // A click here changes the output and, because addToPending defaults to true, also
            // logs an output-switch row when the camera actually changes.
            outBtn.Click += (_, _) => SetOutputCamera(idx);
            outBtn.BorderBrush     = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc));
            outBtn.BorderThickness = new Thickness(1);
            // Kept so RefreshOutBtnStyles can give the current output camera's button a green,
            // thicker border.
            _outputButtons[i] = outBtn;
            selectorBar.Children.Add(outBtn);
        }

        // Recording toggle (hidden)
        _recBorder = new Border
        {
            Margin          = new Thickness(12, 0, 4, 0),
            BorderThickness = new Thickness(2),
            BorderBrush     = System.Windows.Media.Brushes.Transparent,
            CornerRadius    = new System.Windows.CornerRadius(4),
        };

        // Hidden recording toggle; its border is collapsed below, so it can only be used if
        // something makes it visible.
        var recBtn = new Button
        {
            Style           = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding         = new Thickness(10, 6, 10, 6),
            ToolTip         = "Start / Pause Recording",
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
            BorderThickness = new Thickness(1),
        };
        
        try 
        { 
            recBtn.Content = new System.Windows.Controls.Image 
            { 
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Images/Transfer.png", UriKind.Relative)),
                Width = 16, Height = 16, Stretch = System.Windows.Media.Stretch.Uniform
            }; 
        }
        catch { recBtn.Content = "Transfer"; }

        // Flips recording locally, turns the border red or clear, updates the REC badge, logs a
        // camera-less "Rec On"/"Rec Off" row and tells listeners which output camera is recording.
        recBtn.Click += (_, _) => 
        { 
            _isRecording = !_isRecording;
            _recBorder.BorderBrush = _isRecording 
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0x22, 0x22)) 
                : Brushes.Transparent;
            RefreshOutBtnStyles();
            // The box-drawing dash in Zoom marks a row with no zoom; each click appends a new row
            // rather than replacing an earlier one.
            _pendingChanges.Add(new CameraChangeRow { CameraIndex = -1, Action = _isRecording ? "Rec On" : "Rec Off", Zoom = "─" });
            RebuildChangesUI();
            RecordingStateChanged?.Invoke(_isRecording, _outputCameraIndex); 
        };
        
        _recBorder.Child = recBtn;
        // Collapsed at start, so only the separate Start/Stop Recording button is visible to the
        // user.
        _recBorder.Visibility = Visibility.Collapsed;
        selectorBar.Children.Add(_recBorder);

        _recordToggleBtn = new Button
        {
            Content         = "Start Recording",
            Style           = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding         = new Thickness(10, 6, 10, 6),
            Margin          = new Thickness(4, 0, 4, 0),
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
            BorderThickness = new Thickness(1),
        };
        // Only raises a request; the button label and border change later when the host calls
        // UpdateRecordingStatus.
        _recordToggleBtn.Click += (_, _) => { RecordToggleRequested?.Invoke(); };

        // Starts disabled, because no recording is running yet; UpdateRecordingStatus enables it
        // while recording.
        _intermissionToggleBtn = new Button
        {
            Content         = "Start Intermission",
            Style           = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding         = new Thickness(10, 6, 10, 6),
            Margin          = new Thickness(4, 0, 4, 0),
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
            BorderThickness = new Thickness(1),
            IsEnabled       = false,
        };
        _intermissionToggleBtn.Click += (_, _) => { IntermissionToggleRequested?.Invoke(); };

        var recordingsPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        recordingsPanel.Children.Add(_recordToggleBtn);
        recordingsPanel.Children.Add(_intermissionToggleBtn);

        // Three columns: output buttons on the left, a star spacer in the middle, and the
        // recording buttons pushed to the right edge.
        var selectorBarOuter = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        selectorBarOuter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        selectorBarOuter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        selectorBarOuter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(selectorBar, 0);
        Grid.SetColumn(recordingsPanel, 2);

        selectorBarOuter.Children.Add(selectorBar);
        selectorBarOuter.Children.Add(recordingsPanel);

        Grid.SetRow(selectorBarOuter, 1);
        outputCameraPanel.Children.Add(selectorBarOuter);

        // Row 2: 2×2 Live Camera Grid
        var camGrid = Build2x2CameraGrid();
        // Fixed 16:9 height driven by panel width
        camGrid.Margin = new Thickness(0, 30, 0, 0); // Separate from Selector Buttons
        Grid.SetRow(camGrid, 2);
        outputCameraPanel.Children.Add(camGrid);
        // Keeps the tile grid at 16:9 of the panel width, for example 800 px wide gives a 450 px
        // high grid; a zero width is skipped so the height is never set to zero during layout.
        outputCameraPanel.SizeChanged += (_, e) =>
        {
            if (e.NewSize.Width > 0)
                camGrid.Height = e.NewSize.Width * 9.0 / 16.0;
        };

        Grid.SetRow(outputCameraPanel, 0);
        Grid.SetColumn(outputCameraPanel, 0);
        topGrid.Children.Add(outputCameraPanel);

        // Right column: Controls (top) + Cue Changes + Add/Cancel (bottom)
        var rightCol = new Grid();
        rightCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // The cue-changes list gets a fixed 165 px band between the flexible controls area and the
        // Add/Cancel row.
        rightCol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(165) });
        rightCol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Add to Cue / Cancel — placed in the bottom row
        var addBtn = new Button
        {
            Content         = "Add to Cue",
            Style           = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Margin          = new Thickness(0, 4, 6, 8),
            Padding         = new Thickness(12, 7, 12, 7),
            Width           = 100,
        };
        // Stored so LoadCueForEditing, ResetEditMode and Cancel can switch the label between "Add
        // to Cue" and "Update".
        _addBtn = addBtn;
        addBtn.Click   += AddToCue_Click;

        var cancelBtn = new Button
        {
            Content         = "Cancel",
            Style           = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Margin          = new Thickness(0, 4, 0, 8),
            Padding         = new Thickness(12, 7, 12, 7),
            Width           = 80,
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc)),
            BorderThickness = new Thickness(1),
        };
        // Cancel drops every pending row and raises DoneEditing without raising
        // CueChangesRequested, so nothing is written to the cue.
        cancelBtn.Click += (_, _) => { _pendingChanges.Clear(); if (_addBtn != null) _addBtn.Content = "Add to Cue"; RebuildChangesUI(); DoneEditing?.Invoke(this, EventArgs.Empty); };

        var addCancelRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
        };
        addCancelRow.Children.Add(addBtn);
        addCancelRow.Children.Add(cancelBtn);

        // The controls fill the star row at the top, so they take whatever height is left above
        // the fixed change list and the button row.
        Grid.SetRow(controls, 0);
        rightCol.Children.Add(controls);

        // Cue Changes Panel — sits below Controls
        var cuePanel = BuildCueChangesPanel();
        cuePanel.Margin = new Thickness(0, 30, 0, 10);
        Grid.SetRow(cuePanel, 1);
        rightCol.Children.Add(cuePanel);

        Grid.SetRow(addCancelRow, 2);
        rightCol.Children.Add(addCancelRow);

        Grid.SetRow(rightCol, 0);
        Grid.SetColumn(rightCol, 1);
        // The 30 px left margin separates the right column from the camera tiles.
        rightCol.Margin = new Thickness(30, 0, 0, 0);
        topGrid.Children.Add(rightCol);

        Content = topGrid;

        // Runs last because it needs the tiles and preset buttons built above; no receivers exist
        // yet at this point, so the PTZ label reads "No receiver".
        SelectCamera(0);
    }

    // ── Build 2×2 camera grid ─────────────────────────────────────────────────
    private Grid Build2x2CameraGrid()
    {
        // Two equal rows and two equal columns, one cell per camera tile.
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Cam1 (0,0), Cam2 (0,1), Cam3 (1,0), Cam4 (1,1)
        int[] rows = { 0, 0, 1, 1 };
        // Together with rows this places cameras left to right and then top to bottom: index 0
        // top-left, 1 top-right, 2 bottom-left, 3 bottom-right.
        int[] cols = { 0, 1, 0, 1 };

        for (int i = 0; i < CamCount; i++)
        {
            // Both arrays must hold CamCount entries, because the loop indexes them with each
            // camera number.
            int r = rows[i], c = cols[i];
            var tile = BuildTile(i);
            Grid.SetRow(tile, r);
            Grid.SetColumn(tile, c);
            g.Children.Add(tile);
        }
        return g;
    }

    /// <summary>
    /// Builds one camera tile and records its border, labels, status text, image and REC badge into
    /// the per-camera arrays at index i, which later code updates in place.
    /// </summary>
    private Border BuildTile(int i)
    {
        var settings = App.Current.Settings.Ptz;
        // Settings may list fewer than four cameras; indices past the end are treated as having no
        // configuration.
        var cam       = i < settings.Cameras.Count ? settings.Cameras[i] : null;
        // A tile with no configuration or a disabled camera shows the faded NoVideo icon instead
        // of status text.
        bool placeholder = cam == null || !cam.Enabled;

        var outerBorder = new Border
        {
            Margin          = new Thickness(8),
            BorderBrush     = DefaultBorder,
            BorderThickness = new Thickness(1),
            Cursor          = System.Windows.Input.Cursors.Hand,
        };
        // Stored so RefreshTileBorders can repaint the selection highlight without rebuilding the
        // tile.
        _tiles[i] = outerBorder;

        // The handler closes over the parameter i, so each tile selects its own camera.
        outerBorder.MouseLeftButtonDown += (_, _) => SelectCamera(i);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Header
        var header = new Border
        {
            Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            Padding    = new Thickness(6, 4, 6, 4),
        };
        var hGrid = new Grid();
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Falls back to "Camera n" when there is no configuration; StartPreviews replaces this
        // with the configured name on each start.
        _nameLabel[i] = new TextBlock
        {
            Text       = cam?.DisplayName ?? $"Camera {i + 1}",
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = 11,
            FontWeight = FontWeights.SemiBold,
        };
        // Left empty here; StartPreviews fills it with the IP that NdiService reports for the
        // source and StopPreviews clears it.
        _ipLabel[i] = new TextBlock
        {
            Text       = "",
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = 9,
        };
        nameStack.Children.Add(_nameLabel[i]);
        nameStack.Children.Add(_ipLabel[i]);
        Grid.SetColumn(nameStack, 0);

        var statusStack = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Status text set through SetStatus: empty while idle, "Connecting…" during setup, and "●
        // Offline" in red when the connection drops.
        _status[i] = new TextBlock
        {
            Text       = "",
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin     = new Thickness(0, 0, 4, 0),
        };
        statusStack.Children.Add(_status[i]);

        // Add camera icon to the right of status
        try
        {
            // The icon is optional; if it fails to load, the empty catch leaves the header with
            // only the status text.
            var camIcon = new Image
            {
                Source = new BitmapImage(new Uri(CamIconPaths[i], UriKind.Relative)),
                Width = 18, Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0)
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(camIcon, System.Windows.Media.BitmapScalingMode.HighQuality);
            statusStack.Children.Add(camIcon);
        }
        catch { }
        
        Grid.SetColumn(statusStack, 1);

        hGrid.Children.Add(nameStack);
        hGrid.Children.Add(statusStack);
        header.Child = hGrid;
        Grid.SetRow(header, 0);

        // Camera area
        var camArea = new Grid();
        // Near-black background so an empty tile reads as no picture rather than the surface
        // colour.
        camArea.Background = new SolidColorBrush(Color.FromRgb(8, 8, 8));

        // For placeholders, only the dimmed NoVideo icon is shown, and a load failure leaves the
        // tile blank.
        if (placeholder)
        {
            // Placeholder tile: NoVideo.png, faded, centered
            try
            {
                var noVideo = new Image
                {
                    Source              = new BitmapImage(new Uri("/Images/NoVideo.png", UriKind.Relative)),
                    Width               = 48,
                    Height              = 48,
                    Stretch             = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                    Opacity             = 0.45,
                };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(noVideo, System.Windows.Media.BitmapScalingMode.HighQuality);
                camArea.Children.Add(noVideo);
            }
            catch { }
        }
        else
        {
            // For enabled cameras, the text comes from PlaceholderText: "No source assigned" or
            // "Connecting…".
            camArea.Children.Add(new TextBlock
            {
                Text                = PlaceholderText(cam),
                Style               = (Style)Application.Current.Resources["MetaStyle"],
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            });
        }

        // Added after the placeholder, so once the receiver supplies a picture it is drawn over
        // the text or icon; nearest-neighbour scaling is used for the small preview tiles.
        _images[i] = new Image { Stretch = Stretch.Uniform };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_images[i], System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        camArea.Children.Add(_images[i]);
        // REC badge shown at the bottom of the tile; RefreshOutBtnStyles makes it visible only on
        // the output camera while recording.
        var recTile = new TextBlock
        {
            Text       = "● REC",
            FontSize   = 9,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x33, 0x22)),
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
        };
        // The semi-opaque dark backing keeps the red text readable over the live picture.
        var recTileBorder = new Border
        {
            Child               = recTile,
            Background          = new SolidColorBrush(Color.FromArgb(187, 10, 10, 10)),
            CornerRadius        = new System.Windows.CornerRadius(3),
            Padding             = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment   = System.Windows.VerticalAlignment.Bottom,
            Margin              = new Thickness(0, 0, 0, 6),
            Visibility          = Visibility.Collapsed,
        };
        // Written into _recOverlay, which is already allocated because field initializers run
        // before the constructor body that calls this method.
        _recOverlay[i] = recTileBorder;
        camArea.Children.Add(recTileBorder);

        Grid.SetRow(camArea, 1);

        layout.Children.Add(header);
        layout.Children.Add(camArea);
        outerBorder.Child = layout;

        return outerBorder;
    }

    /// <summary>
    /// Although it appears after BuildTile, this initializer runs with the other field initializers
    /// before the constructor body, so BuildTile can always write into it.
    /// </summary>
    private readonly Border[] _recOverlay = new Border[CamCount];

    // ── Build output viewer (large, top-left) ─────────────────────────────────
    private Border BuildOutputViewer()
    {
        // Builds the large "Main Output" viewer; high-quality scaling is used here, unlike the
        // tiles, because the output is shown much larger.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_outputImage, System.Windows.Media.BitmapScalingMode.HighQuality);
        var outerBorder = new Border
        {
            Background      = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            Padding         = new Thickness(6, 4, 6, 4),
        };

        // Header — "Main Output" label only
        var hGrid = new Grid();
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var mainLabel = new TextBlock
        {
            Text       = "Main Output",
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(mainLabel, 0);
        hGrid.Children.Add(mainLabel);
        outerBorder.Child = hGrid;

        // Live picture area — near black
        var picArea = new Grid();
        picArea.Background = new SolidColorBrush(Color.FromRgb(4, 4, 4));

        // Sits behind _outputImage in the same cell, so this text shows only while the image has
        // no source or draws nothing.
        var noOutput = new TextBlock
        {
            Text                = "No output selected",
            Style               = (Style)Application.Current.Resources["MetaStyle"],
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
        };
        picArea.Children.Add(noOutput);
        // Added after the text so the live picture covers it.
        picArea.Children.Add(_outputImage);

        // Content grid: header + image area
        var contentGrid = new Grid();
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(outerBorder, 0);
        Grid.SetRow(picArea, 1);
        contentGrid.Children.Add(outerBorder);
        contentGrid.Children.Add(picArea);

        // Outer Border controls the border/stroke
        var outer = new Border
        {
            Margin          = new Thickness(8),
            BorderBrush     = DefaultBorder,
            BorderThickness = new Thickness(1),
        };
        outer.Child = contentGrid;

        return outer;
    }

    // ── Build cue changes panel ───────────────────────────────────────────────
    private Border BuildCueChangesPanel()
    {
        // Builds the scrollable change list; columns 0 to 2 are Camera, Action and Zoom, and
        // column 3 holds each row's remove button.
        Brush borderBr = (Brush)Application.Current.Resources["BorderDefaultBrush"];

        // The first three entries are star weights and the last is replaced by a fixed 26 px
        // column; with 356 px available, 330 px is split 1:3:1.5 into 60, 180 and 90 px.
        double[] fractions = { 1.0, 3.0, 1.5, 0 };
        for (int i = 0; i < fractions.Length; i++)
        {
            // Columns are defined once here, while RebuildChangesUI clears and re-adds only the
            // rows and children.
            _changesGrid.ColumnDefinitions.Add(i < fractions.Length - 1
                    ? new ColumnDefinition { Width = new GridLength(fractions[i], GridUnitType.Star) }
                    : new ColumnDefinition { Width = new GridLength(26) });
        }
        _changesGrid.Margin = new Thickness(4, 0, 4, 0);
        // Limits the list to 130 px, so longer lists scroll vertically instead of pushing the
        // Add/Cancel row down.
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 130,
            VerticalAlignment = VerticalAlignment.Top,
            Content       = _changesGrid,
        };

        var panel = new StackPanel();
        panel.Children.Add(scrollViewer);
        // Draws the header row now, so the panel shows column titles even before any change is
        // recorded.
        RebuildChangesUI();

        return new Border
        {
            BorderBrush     = borderBr,
            BorderThickness = new Thickness(1, 0, 0, 1),
            Background      = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            Child           = panel,
        };
    }

    // ── Build controls ────────────────────────────────────────────────────────
    private UIElement BuildControlsContent()
    {
        // Builds the right-hand controls: a strip with the selected camera's name and PTZ support,
        // and below it a scrolling stack with the pan/tilt/zoom/speed column and the presets
        // column.
        var borderBr  = (Brush)Application.Current.Resources["BorderDefaultBrush"];
        var subtleSurf = (Brush)Application.Current.Resources["SubtleSurfaceBrush"];

        // Guide label + PTZ support indicator — sits above the button region
        var cameraLabel = new StackPanel
        {
            Margin = new Thickness(12, 6, 12, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        cameraLabel.Children.Add(_controlsCameraLabel);
        cameraLabel.Children.Add(_ptzSupportLabel);

        var cameraLabelBorder = new Border
        {
            Child = cameraLabel,
            Background = new SolidColorBrush(Color.FromRgb(0x3a, 0x3a, 0x3a)),
            BorderBrush = borderBr,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };

        // Only these two columns are stacked here; the exposure, shutter and white-balance column
        // comes from a separate builder.
        var columnsStack = new StackPanel();
        columnsStack.Children.Add(BuildPanTiltZoomFocusColumn());
        columnsStack.Children.Add(BuildPresetsColumn());

        // Lets the controls scroll when the star row above the change list is shorter than their
        // content.
        var columnsScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
            Content = columnsStack,
        };

        var mainGrid = new Grid();
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(cameraLabelBorder, 0);
        Grid.SetRow(columnsScroll, 1);
        mainGrid.Children.Add(cameraLabelBorder);
        mainGrid.Children.Add(columnsScroll);

        return new Border
        {
            Background      = subtleSurf,
            BorderBrush     = borderBr,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child           = mainGrid,
        };
    }

    // ── Column 1: Pan / Tilt / Zoom / Speed ──────────────────────────────────
    private StackPanel BuildPanTiltZoomFocusColumn()
    {
        // Builds the D-pad, zoom buttons and speed buttons; the D-pad and zoom buttons move the
        // camera only while held, and the speed buttons step the hidden slider that scales every
        // movement.
        var panel = new StackPanel { Margin = new Thickness(8, 8, 8, 8) };

        var controlsGrid = new Grid { Margin = new Thickness(0,4, 0, 12)};
        controlsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 0: Labels
        controlsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 1: Pads
        controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A fixed 12 px gap column between the D-pad and the zoom/speed stack.
        controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Labels
        var panTiltLabel = MakeGroupLabel("PAN / TILT");
        panTiltLabel.FontSize = 17;
        panTiltLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        panTiltLabel.Margin = new Thickness(0, 10, 0, 6);
        Grid.SetRow(panTiltLabel, 0);
        Grid.SetColumn(panTiltLabel, 0);
        controlsGrid.Children.Add(panTiltLabel);

        var zoomLabel = MakeGroupLabel("ZOOM");
        zoomLabel.FontSize = 17;
        zoomLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        zoomLabel.Margin = new Thickness(0, 10, 0, 30);
        Grid.SetRow(zoomLabel, 0);
        Grid.SetColumn(zoomLabel, 2);
        controlsGrid.Children.Add(zoomLabel);

        // D-pad
        var gridDPad = new Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Each D-pad cell is 80 px square, giving a 240 px pad with the center reverse-tilt button
        // in the middle cell.
        const int buttonSize = 80;
        for (int i = 0; i < 3; i++) gridDPad.RowDefinitions.Add(new RowDefinition { Height = new GridLength(buttonSize) });
        for (int i = 0; i < 3; i++) gridDPad.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(buttonSize) });

        // Pressing sends a tilt speed of +1 times the slider, or -1 times it when tilt is
        // reversed, and marks the selected camera's row as "Camera Movement"; release or leaving
        // the button sends SendStop.
        AddDPadImageButton(gridDPad, "/Images/move_up.png", 0, 1, () => { SendPanTiltSpeed(0, _tiltReversed ? -1 : 1); RecordChange("Action", "Camera Movement"); });
        // The mirror of up: the tilt sign is -1 normally and +1 when reversed.
        AddDPadImageButton(gridDPad, "/Images/move_down.png", 2, 1, () => { SendPanTiltSpeed(0, _tiltReversed ? 1 : -1); RecordChange("Action", "Camera Movement"); });
        // Left and right send pan only, with -1 or +1 scaled by the speed slider; tilt reversal
        // does not affect them.
        AddDPadImageButton(gridDPad, "/Images/move_left.png", 1, 0, () => { SendPanTiltSpeed(-1, 0); RecordChange("Action", "Camera Movement"); });
        AddDPadImageButton(gridDPad, "/Images/move_right.png", 1, 2, () => { SendPanTiltSpeed(1, 0); RecordChange("Action", "Camera Movement"); });

        // Read here from settings; the D-pad handlers above read the field when clicked, not when
        // created, so they see this value.
        _tiltReversed = App.Current.Settings.Ptz.TiltReversed;

        // Center button — toggles tilt reverse
        var restBorderFactory = new FrameworkElementFactory(typeof(Border));
        // The border is named so the hover trigger setter below can target it by name inside the
        // template.
        restBorderFactory.Name = "bd";
        restBorderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        restBorderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var restPresFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        restPresFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        restPresFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        restBorderFactory.AppendChild(restPresFactory);
        var restTemplate = new ControlTemplate(typeof(Button)) { VisualTree = restBorderFactory };
        var restHoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // On hover the named border's background turns blue; otherwise it stays transparent.
        restHoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x00, 0x77, 0xff)), "bd"));
        restTemplate.Triggers.Add(restHoverTrigger);
        // Sealing makes the template read-only before any button uses it.
        restTemplate.Seal();

        var restBtn = new Button
        {
            Template            = restTemplate,
            BorderThickness     = new Thickness(0),
            Padding             = new Thickness(0),
            Cursor              = System.Windows.Input.Cursors.Hand,
            Width               = buttonSize,
            Height              = buttonSize,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            FocusVisualStyle    = null,
        };

        var restImg = new Image
        {
            Source              = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Images/move_center.png", UriKind.Relative)),
            Width               = buttonSize - 8,
            Height              = buttonSize - 8,
            Stretch             = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
        };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(restImg, System.Windows.Media.BitmapScalingMode.HighQuality);
        restBtn.Content = restImg;
        // Flips tilt reversal and writes it into settings; the save is started without awaiting,
        // so the click returns at once.
        restBtn.Click += (_, _) => { _tiltReversed = !_tiltReversed; App.Current.Settings.Ptz.TiltReversed = _tiltReversed; App.Current.SaveSettingsAsync(); };
        Grid.SetRow(restBtn, 1);
        Grid.SetColumn(restBtn, 1);
        gridDPad.Children.Add(restBtn);

        Grid.SetRow(gridDPad, 1);
        Grid.SetColumn(gridDPad, 0);
        controlsGrid.Children.Add(gridDPad);

        // Right side: Zoom + Speed
        var rightPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Top };

        // Zoom row: wide on the left and tele on the right, separated by a 30 px spacer.
        var zoomRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 30) };
        // Only the sign of the passed speed matters; its size is replaced by the slider value when
        // pressed.
        zoomRow.Children.Add(MakeZoomHoldButton("W–", -0.5f));
        zoomRow.Children.Add(new Border { Width = 30 });
        zoomRow.Children.Add(MakeZoomHoldButton("T+", +0.5f));
        rightPanel.Children.Add(zoomRow);

        // Hidden from view; the +/- buttons step it, and the D-pad, zoom buttons and preset
        // creation read its value as the current speed.
        var speedHSlider = new Slider { Minimum = 0.05, Maximum = 1.0, Value = 0.5, SmallChange = 0.1, Visibility = Visibility.Collapsed };
        _ptSpeedSlider = speedHSlider;

        var speedDecBtn = new Button
        {
            Content = new TextBlock { Text = "−", Foreground=Brushes.Black, FontSize = 20 },
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding = new Thickness(22, 14, 22, 14),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc)),
            BorderThickness = new Thickness(1),
            MinWidth = 70,
            MinHeight = 50,
        };
        var speedIncBtn = new Button
        {
            Content = new TextBlock { Text = "+", Foreground=Brushes.Black, FontSize = 20 },
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding = new Thickness(22, 14, 22, 14),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc)),
            BorderThickness = new Thickness(1),
            MinWidth = 70,
            MinHeight = 50,
        };
        // Steps down by 0.1 and clamps at 0.05, so from 0.15 one press gives 0.05 and a further
        // press stays at 0.05.
        speedDecBtn.Click += (_, _) => speedHSlider.Value = Math.Max(speedHSlider.Minimum, speedHSlider.Value - speedHSlider.SmallChange);
        // Steps up by 0.1 and clamps at 1.0, so from 0.5 one press gives 0.6 and from 0.95 it
        // stops at 1.0.
        speedIncBtn.Click += (_, _) => speedHSlider.Value = Math.Min(speedHSlider.Maximum, speedHSlider.Value + speedHSlider.SmallChange);

        var speedRow = new StackPanel 
        { 
            Orientation = System.Windows.Controls.Orientation.Horizontal, 
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        speedRow.Children.Add(speedDecBtn);
        speedRow.Children.Add(new Border { Width = 30 });
        speedRow.Children.Add(speedIncBtn);

        // Placed in the row only to give it a parent; its collapsed visibility keeps it from
        // taking space.
        speedRow.Children.Add(speedHSlider);

        var speedLabel = MakeGroupLabel("SPEED");
        speedLabel.FontSize = 17;
        speedLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        speedLabel.Margin = new Thickness(0, 20, 0, 30);

        rightPanel.Children.Add(speedLabel);
        rightPanel.Children.Add(speedRow);
        Grid.SetRow(rightPanel, 1);
        Grid.SetColumn(rightPanel, 2);
        controlsGrid.Children.Add(rightPanel);

        panel.Children.Add(controlsGrid);
        return panel;
    }

    /// <summary>
    /// Builds a zoom button that zooms while the left button is held and stops on release or when
    /// the pointer leaves with the button still down.
    /// </summary>
    private Button MakeZoomHoldButton(string label, float speed)
    {
        var btn = new Button
        {
            Content = new TextBlock { Text = label, Foreground=Brushes.Black, FontSize = 20 },
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding = new Thickness(22, 14, 22, 14),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc)),
            BorderThickness = new Thickness(1),
            MinWidth = 70,
            MinHeight = 50,
        };
        btn.PreviewMouseLeftButtonDown += (_, _) =>
        {
            // The speed's sign picks the direction and the slider picks the magnitude, so "W–"
            // with the slider at 0.7 sends -0.7.
            float effectiveSpeed  = (speed < 0 ? -1f : 1f) * (float)(_ptSpeedSlider?.Value ?? 0.5);
            var recv = GetSelectedReceiver();
            // Zoom is sent only when a receiver exists with a live handle; the change is still
            // recorded when it does not.
            if (recv != null && recv.RecvHandle != IntPtr.Zero)
                NdiService.NDIlib_recv_ptz_zoom_speed(recv.RecvHandle, effectiveSpeed);
            // Zooming marks the selected camera's row as "Camera Movement", so Add to Cue captures
            // the camera's position for it.
            RecordChange("Action", "Camera Movement");
            // Track zoom value for cue storage
            if (_selectedCamera >= 0 && _selectedCamera < CamCount)
            {
                // The estimate moves a fixed 0.05 per press however long the button is held;
                // starting at 0.5, three tele presses give 0.65.
                float delta = effectiveSpeed < 0 ? -0.05f : 0.05f;
                // The estimate is clamped to the 0 to 1 range, so repeated presses at either end
                // leave it at 0 or 1.
                _currentZoom[_selectedCamera] = Math.Clamp(_currentZoom[_selectedCamera] + delta, 0f, 1f);
            }
        };
        // Release sends zero zoom speed to stop the zoom started on press.
        btn.PreviewMouseLeftButtonUp += (_, _) =>
        {
            var recv = GetSelectedReceiver();
            if (recv != null && recv.RecvHandle != IntPtr.Zero)
                NdiService.NDIlib_recv_ptz_zoom_speed(recv.RecvHandle, 0f);
        };
        btn.MouseLeave += (_, _) =>
        {
            // Leaving while still pressed also stops, so the zoom cannot keep running after the
            // pointer leaves before release.
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                var recv = GetSelectedReceiver();
                if (recv != null && recv.RecvHandle != IntPtr.Zero)
                    NdiService.NDIlib_recv_ptz_zoom_speed(recv.RecvHandle, 0f);
            }
        };
        return btn;
    }

    // ── Column 2: Exposure / Shutter / WB ────────────────────────────────────
    private static ControlTemplate BuildRoundedButtonTemplate(double radius = 3)
    {
        // Builds a button template whose rounded border takes Background, BorderBrush,
        // BorderThickness and Padding from the button it is applied to, with the content centred.
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        // TemplatedParent makes each binding read from the button that uses the template rather
        // than from the border itself.
        var binding = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent);
        borderFactory.SetBinding(Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = binding });
        borderFactory.SetBinding(Border.BorderBrushProperty,
            new System.Windows.Data.Binding("BorderBrush") { RelativeSource = binding });
        borderFactory.SetBinding(Border.BorderThicknessProperty,
            new System.Windows.Data.Binding("BorderThickness") { RelativeSource = binding });
        borderFactory.SetBinding(Border.PaddingProperty,
            new System.Windows.Data.Binding("Padding") { RelativeSource = binding });
        var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenterFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(presenterFactory);
        template.VisualTree = borderFactory;
        return template;
    }

    /// <summary>
    /// Builds the exposure, shutter and white-balance controls; each change is sent to the selected
    /// camera where an NDI call exists and is recorded in the pending row for that camera.
    /// </summary>
    private StackPanel BuildExposureShutterWBColumn()
    {
        var panel = new StackPanel { Margin = new Thickness(8, 8, 8, 8) };

        panel.Children.Add(MakeGroupLabel("EXPOSURE"));
        // Auto exposure starts checked, so the manual slider panel starts collapsed.
        _autoExposureCheck = new CheckBox
        {
            Content    = "Auto",
            IsChecked  = true,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = 12,
            Margin     = new Thickness(0, 4, 0, 4),
        };

        var (expoSliderPanel, expoManSlider) = MakeSlider(0.0, 1.0, 0.5, "");
        _exposureSlider = expoManSlider;
        // Each slider move sends a manual exposure level and records it with two decimals, for
        // example 0.65 becomes "0.65", which ExecutePtzChanges parses back as a float.
        expoManSlider.ValueChanged += (_, e) =>
        {
            var recv = GetSelectedReceiver();
            if (recv != null && recv.RecvHandle != IntPtr.Zero)
                NdiService.NDIlib_recv_ptz_exposure_manual(recv.RecvHandle, (float)e.NewValue);
            RecordChange("Exposure", e.NewValue.ToString("F2"));
        };

        _manualExposurePanel = new StackPanel { Visibility = Visibility.Collapsed };
        _manualExposurePanel.Children.Add(expoSliderPanel);

        // Returning to auto hides the slider, switches the camera to auto exposure and records
        // "Auto".
        _autoExposureCheck.Checked += (_, _) =>
        {
            _manualExposurePanel.Visibility = Visibility.Collapsed;
            var recv = GetSelectedReceiver();
            if (recv != null && recv.RecvHandle != IntPtr.Zero)
                NdiService.NDIlib_recv_ptz_exposure_auto(recv.RecvHandle);
            RecordChange("Exposure", "Auto");
        };
        // Switching to manual only shows the slider and records "Manual"; no value is sent until
        // the slider moves.
        _autoExposureCheck.Unchecked += (_, _) =>
        {
            _manualExposurePanel.Visibility = Visibility.Visible;
            RecordChange("Exposure", "Manual");
        };
        panel.Children.Add(_autoExposureCheck);
        panel.Children.Add(_manualExposurePanel);

        // Shutter speed — always visible (works alongside auto exposure)
        panel.Children.Add(MakeGroupLabel("SHUTTER SPEED"));
        var shutterCombo = new ComboBox
        {
            Margin  = new Thickness(0, 4, 0, 8),
            Padding = new Thickness(6, 4, 6, 4),
        };
        // Shutter choices are recorded as text only; no NDI call is made for them.
        foreach (var s in new[] { "Auto", "1/30", "1/50", "1/60", "1/100", "1/120", "1/250", "1/500", "1/1000", "1/2000" })
            shutterCombo.Items.Add(s);
        shutterCombo.SelectedIndex = 0;
        shutterCombo.SelectionChanged += (_, _) =>
        {
            // Records the chosen label, for example "1/250", in the camera's shutter column.
            if (shutterCombo.SelectedItem is string s) RecordChange("Shutter", s);
        };
        _shutterCombo = shutterCombo;
        panel.Children.Add(shutterCombo);

        panel.Children.Add(MakeGroupLabel("WHITE BALANCE"));
        var wbCombo = new ComboBox
        {
            Margin  = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(6, 4, 6, 4),
        };
        // The order matters: the SelectionChanged switch below maps indices 0 to 4 to these modes.
        foreach (var m in new[] { "Auto", "Indoor", "Outdoor", "One-shot", "Manual" })
            wbCombo.Items.Add(m);
        wbCombo.SelectedIndex = 0;
        _wbModeCombo = wbCombo;
        panel.Children.Add(wbCombo);

        // Colour temperature slider from 2500 to 10000 K; because the maximum is over 100,
        // MakeSlider shows whole numbers such as "5600 K".
        var (wbTempSliderPanel, wbTempSlider) = MakeSlider(2500, 10000, 5600, " K");
        _wbTempSlider = wbTempSlider;
        // Records the temperature as, for example, "5600K"; RecordChange stores it in the same
        // white-balance field as the mode names.
        wbTempSlider.ValueChanged += (_, e) => RecordChange("WB Temp", $"{(int)e.NewValue}K");
        _manualWbPanel = new StackPanel { Visibility = Visibility.Collapsed };
        _manualWbPanel.Children.Add(MakeSubLabel("Color Temp"));
        _manualWbPanel.Children.Add(wbTempSliderPanel);
        panel.Children.Add(_manualWbPanel);

        wbCombo.SelectionChanged += (_, _) =>
        {
            // The temperature slider is shown only for Manual, index 4.
            _manualWbPanel.Visibility = wbCombo.SelectedIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
            var recv = GetSelectedReceiver();
            // Indices 0 to 3 send the matching NDI white-balance command and record its name;
            // Manual sends nothing here.
            switch (wbCombo.SelectedIndex)
            {
                case 0:
                    if (recv != null && recv.RecvHandle != IntPtr.Zero)
                        NdiService.NDIlib_recv_ptz_white_balance_auto(recv.RecvHandle);
                    RecordChange("White Balance", "Auto");
                    break;
                case 1:
                    if (recv != null && recv.RecvHandle != IntPtr.Zero)
                        NdiService.NDIlib_recv_ptz_white_balance_indoor(recv.RecvHandle);
                    RecordChange("White Balance", "Indoor");
                    break;
                case 2:
                    if (recv != null && recv.RecvHandle != IntPtr.Zero)
                        NdiService.NDIlib_recv_ptz_white_balance_outdoor(recv.RecvHandle);
                    RecordChange("White Balance", "Outdoor");
                    break;
                case 3:
                    if (recv != null && recv.RecvHandle != IntPtr.Zero)
                        NdiService.NDIlib_recv_ptz_white_balance_oneshot(recv.RecvHandle);
                    RecordChange("White Balance", "One-shot");
                    break;
                // Manual is only recorded; the temperature is recorded when the slider moves.
                case 4:
                    RecordChange("White Balance", "Manual");
                    break;
            }
        };

        return panel;
    }

    // ── Column 3: Presets ─────────────────────────────────────────────────────
    private StackPanel BuildPresetsColumn()
    {
        // Builds 16 recall buttons in a 4-column grid, P1 to P16 for slots 0 to 15, plus a Create
        // Preset button that stores the camera's current position in the first free slot.
        var panel  = new StackPanel { Margin = new Thickness(8, 8, 8, 8) };
        var muted  = (Brush)Application.Current.Resources["TextMutedBrush"];
        var font   = (FontFamily)Application.Current.Resources["DefaultFont"];

        var recallLabel = MakeGroupLabel("RECALL CAMERA PRESET");
        recallLabel.FontSize = 17;
        recallLabel.Margin = new Thickness(0, 8, 0, 15);
        panel.Children.Add(recallLabel);
        // Four columns over 16 buttons gives four rows.
        var presetGrid = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 4,
            Margin  = new Thickness(0, 0, 0, 8),
        };

        // The slot variable is a per-iteration copy, so each handler recalls its own slot.
        for (int i = 0; i < 16; i++)
        {
            int slot = i;
            var btn = new Button
            {
                Content         = $"P{i + 1}",
                Style           = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                Padding         = new Thickness(4),
                Margin          = new Thickness(2),
                FontSize        = 12,
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc)),
                BorderThickness = new Thickness(1),
            };
            _presetButtons[i] = btn;
            btn.Click += (_, _) =>
            {
                // An empty slot ignores clicks, so only slots marked used for the selected camera
                // recall anything.
                if (!_presetUsed[slot]) return;
                var recv = GetSelectedReceiver();
                // Recalls at the speed saved with the preset rather than the current slider value.
                if (recv != null && recv.RecvHandle != IntPtr.Zero)
                    NdiService.NDIlib_recv_ptz_recall_preset(recv.RecvHandle,
                        slot, (float)_presetSpeed[slot]);
                // Records the recall as "Preset P" plus the one-based number; ExecutePtzChanges
                // subtracts one from the parsed number to get the slot back.
                RecordChange("Action", $"Preset P{slot + 1}");
                // Zoom is set to the box-drawing dash, which differs from the en-dash default, so
                // the row's zoom shows as set; the "Preset" test in AddToCue_Click keeps such rows
                // out of the position capture.
                RecordChange("Zoom", "─");
            };
            // Right-click clears the slot, and marking the event handled stops it from going
            // further.
            btn.MouseRightButtonUp += (_, e) => { ClearPreset(slot); e.Handled = true; };
            presetGrid.Children.Add(btn);
        }
        panel.Children.Add(presetGrid);
        panel.Children.Add(new TextBlock
        {
            Text                = "Right-Click Preset To Remove",
            FontSize            = 9,
            Foreground          = muted,
            FontFamily          = font,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin              = new Thickness(0, 4, 0, 10),
        });

        var createPresetBtn = new Button
        {
            Content             = "Create Preset",
            Style               = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Padding             = new Thickness(12, 6, 12, 6),
            Margin              = new Thickness(0, 8, 0, 0),
            BorderBrush         = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc)),
            BorderThickness     = new Thickness(1),
        };
        // Hover turns the background blue; leaving clears the local value so the style's
        // background returns.
        createPresetBtn.MouseEnter += (_, _) => createPresetBtn.Background = new SolidColorBrush(Color.FromRgb(0x00, 0x99, 0xff));
        createPresetBtn.MouseLeave += (_, _) => createPresetBtn.ClearValue(Control.BackgroundProperty);
        // Stores a new preset on the selected camera; nothing happens without a live receiver
        // handle or when all 16 slots are used.
        createPresetBtn.Click += (_, _) =>
        {
            var recv = GetSelectedReceiver();
            // Returns before searching, so no slot is marked used unless a store call can be sent.
            if (recv == null || recv.RecvHandle == IntPtr.Zero) return;

            // Find first available preset slot (0-15)
            int availableSlot = -1;
            // Takes the lowest free slot; with P1 and P2 used, the new preset goes to slot 2 and
            // its button is P3.
            for (int i = 0; i < 16; i++)
            {
                if (!_presetUsed[i])
                {
                    availableSlot = i;
                    break;
                }
            }
            if (availableSlot < 0) return; // No available presets

            // The camera stores its current position in that slot, and the slot is then marked
            // used in memory and in settings.
            NdiService.NDIlib_recv_ptz_store_preset(recv.RecvHandle, availableSlot);
            _presetUsed[availableSlot]  = true;
            // The preset keeps the slider speed from the moment it was created, and recall uses
            // that speed later.
            _presetSpeed[availableSlot] = _ptSpeedSlider?.Value ?? 0.5;
            _presetButtons[availableSlot].BorderBrush     = new SolidColorBrush(Color.FromRgb(0x00, 0xCC, 0x44));
            _presetButtons[availableSlot].BorderThickness = new Thickness(2);
            // Saved under the currently selected camera's configuration.
            SavePresetToSettings(availableSlot);
        };
        panel.Children.Add(createPresetBtn);

        return panel;
    }

    // ── Preset helpers ────────────────────────────────────────────────────────
    private void ClearPreset(int slot)
    {
        // Clears one slot for the selected camera: its used flag, its speed, its green border and
        // its entry in settings.
        _presetUsed[slot]  = false;
        _presetSpeed[slot] = 0;
        _presetButtons[slot].BorderBrush     = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc));
        _presetButtons[slot].BorderThickness = new Thickness(1);
        SavePresetToSettings(slot);
    }

    /// <summary>
    /// Writes one slot's used flag and speed into the selected camera's preset list in settings and
    /// starts a save; with no camera selected it does nothing.
    /// </summary>
    private void SavePresetToSettings(int slot)
    {
        // With no selection the in-memory slot state has already changed, but nothing is written
        // to settings.
        if (_selectedCamera < 0) return;
        var settings = App.Current.Settings.Ptz;
        // Adds default "Camera n" entries until the list reaches the selected index, so selecting
        // camera 3 with only one configured camera adds entries for cameras 2 and 3.
        while (settings.Cameras.Count <= _selectedCamera)
            settings.Cameras.Add(new PtzCameraConfig { DisplayName = $"Camera {settings.Cameras.Count + 1}" });
        var cam    = settings.Cameras[_selectedCamera];
        // Presets are matched by zero-based slot number, and at most one is looked up per slot.
        var preset = cam.Presets.FirstOrDefault(p => p.Number == slot);
        if (_presetUsed[slot])
        {
            // An existing entry is updated in place, and a new one is added only when the slot has
            // no entry yet.
            if (preset != null) { preset.IsSet = true; preset.Speed = _presetSpeed[slot]; }
            else cam.Presets.Add(new PtzPreset { Number = slot, IsSet = true, Speed = _presetSpeed[slot] });
        }
        else if (preset != null) preset.IsSet = false;
        // The save is started but not awaited, so this method returns before it completes.
        App.Current.SaveSettingsAsync();
    }

    /// <summary>
    /// Refreshes all 16 slot flags, speeds and borders from one camera's saved presets; a camera
    /// with no configuration shows all slots empty.
    /// </summary>
    private void LoadPresetsFromSettings(int cameraIndex)
    {
        var settings = App.Current.Settings.Ptz;
        var cam      = settings.Cameras.Count > cameraIndex ? settings.Cameras[cameraIndex] : null;
        for (int i = 0; i < 16; i++)
        {
            // Only entries with IsSet count, so slots cleared by right-click stay in the list but
            // load as empty.
            var preset       = cam?.Presets.FirstOrDefault(p => p.Number == i && p.IsSet);
            _presetUsed[i]   = preset != null;
            // Empty slots get speed 0.5, which is not used because empty slots cannot be recalled.
            _presetSpeed[i]  = preset?.Speed ?? 0.5;
            if (preset != null)
            {
                _presetButtons[i].BorderBrush     = new SolidColorBrush(Color.FromRgb(0x00, 0xCC, 0x44));
                _presetButtons[i].BorderThickness = new Thickness(2);
            }
            else
            {
                _presetButtons[i].BorderBrush     = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc));
                _presetButtons[i].BorderThickness = new Thickness(1);
            }
        }
    }

    // ── Camera selection ──────────────────────────────────────────────────────

    private void SelectCamera(int i)
    {
        // Selects the camera whose PTZ controls act, moves the blue tile border, shows the
        // camera's name, reloads its presets and reports whether it supports PTZ.
        _selectedCamera = i;
        RefreshTileBorders();

        // Update controls label
        var settings = App.Current.Settings.Ptz;
        var cam      = settings.Cameras.Count > i ? settings.Cameras[i] : null;
        _controlsCameraLabel.Text = cam?.DisplayName ?? $"Camera {i + 1}";

        // Load this camera's saved presets into the 16-slot buttons
        LoadPresetsFromSettings(i);

        // Check PTZ support
        var recv = _receivers[i];
        // Asks NDI about PTZ support only when the receiver reports connected with a live handle.
        if (recv != null && recv.IsConnected && recv.RecvHandle != IntPtr.Zero)
        {
            bool supported = NdiService.NDIlib_recv_ptz_is_supported(recv.RecvHandle);
            _ptzSupportLabel.Text = supported ? "PTZ supported" : "PTZ not supported";
        }
        else
        {
            // Otherwise the label tells apart a camera with no receiver from one whose receiver is
            // not connected yet.
            _ptzSupportLabel.Text = recv == null ? "No receiver" : "Not connected";
        }
    }

    /// <summary>
    /// Makes camera i the output. The caller must pass 0 to 3, because _images[i] below is indexed
    /// without a range check. Frame forwarding moves to that camera's receiver, the choice is
    /// written to settings and the button styles are updated. When addToPending is true and the
    /// camera actually changes, a row is added to the pending list.
    /// </summary>
    public void SetOutputCamera(int i, bool addToPending = true)
    {
        // Unsubscribe from the previous output camera
        if (_outputCameraIndex >= 0 && _outputCameraIndex < CamCount && _receivers[_outputCameraIndex] != null)
        {
            // Unsubscribing first ensures only one receiver feeds OnOutputCameraFrame at a time.
            _receivers[_outputCameraIndex]!.RawFrameAvailable -= OnOutputCameraFrame;
        }

        // The old index is kept so a switch to the same camera can be told apart and not logged.
        int previousOutputIndex = _outputCameraIndex;
        _outputCameraIndex = i;
        // Written into the settings object only; this method does not call SaveSettingsAsync
        // itself.
        App.Current.Settings.Ptz.OutputCameraIndex = i;
        RefreshTileBorders();
        
        // Subscribe to the new output camera
        if (i >= 0 && i < CamCount && _receivers[i] != null)
        {
            // From here on, each raw frame from this camera is forwarded through
            // OutputFrameAvailable.
            _receivers[i]!.RawFrameAvailable += OnOutputCameraFrame;
        }

        var settings = App.Current.Settings.Ptz;
        // A blank display name falls back to "Camera n", the same as the tiles.
        string? cameraName = settings.Cameras.Count > i ? settings.Cameras[i].DisplayName : null;
        if (string.IsNullOrWhiteSpace(cameraName)) cameraName = $"Camera {i + 1}";
        _outputLabel.Text = $"OUTPUT: {cameraName}";

        // Mirror the output camera's bitmap
        _outputImage.Source = _images[i].Source;

        // Moves the green border and the REC badge to the new output camera.
        RefreshOutBtnStyles();

        // Callers that replay or load cues pass false so the switch is not logged again;
        // StartPreviews sets the index first, so the old and new index match and nothing is
        // logged.
        if (addToPending && previousOutputIndex >= 0 && previousOutputIndex != i)
        {
            // Log the output switch in the change list
            _pendingChanges.Add(new CameraChangeRow
            {
                CameraIndex = -1,
                Action = $"Output → {cameraName}",
                Zoom   = "─",
                OutputCameraOverride = i
            });
            RebuildChangesUI();
        }
    }

    /// <summary>
    /// Passes each raw frame from the output camera's receiver straight to OutputFrameAvailable,
    /// with pixel buffer, width, height and stride unchanged.
    /// </summary>
    private void OnOutputCameraFrame(byte[] pixels, int w, int h, int stride)
    {
        // Forward to subscribers (recorder)
        OutputFrameAvailable?.Invoke(pixels, w, h, stride);
    }

    /// <summary>
    /// Repaints the output-select buttons and the REC badges from _outputCameraIndex and
    /// _isRecording; it must run after either value changes.
    /// </summary>
    private void RefreshOutBtnStyles()
    {
        for (int i = 0; i < CamCount; i++)
        {
            // The badge shows only on the output camera and only while recording.
            if (_recOverlay[i] is { } badge)
                badge.Visibility = (i == _outputCameraIndex && _isRecording) ? Visibility.Visible : Visibility.Collapsed;

            // Skips buttons not yet created, so the method is harmless during construction.
            if (i >= _outputButtons.Length || _outputButtons[i] is null) continue;
            bool isOut = i == _outputCameraIndex;
            _outputButtons[i].BorderBrush     = isOut
                ? new SolidColorBrush(Color.FromRgb(0x00, 0xCC, 0x44))
                : new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc));
            _outputButtons[i].BorderThickness = isOut ? new Thickness(2) : new Thickness(1);
        }
    }

    /// <summary>
    /// Gives the selected tile a 2 px blue border and every other tile a 1 px grey border; with
    /// _selectedCamera at -1 all tiles are grey.
    /// </summary>
    private void RefreshTileBorders()
    {
        for (int i = 0; i < CamCount; i++)
        {
            bool isSelected = i == _selectedCamera;
            // Only the selected tile gets blue. All others keep grey border always.
            _tiles[i].BorderBrush     = isSelected ? SelectedBorder : DefaultBorder;
            _tiles[i].BorderThickness = isSelected ? new Thickness(2) : new Thickness(1);
        }
    }

    // ── Helper: get currently selected receiver ──────────────────────────────
    private NdiVideoReceiver? GetSelectedReceiver()
    {
        // Returns null for no selection or an out-of-range index, so callers need only check the
        // receiver and its handle.
        if (_selectedCamera < 0 || _selectedCamera >= CamCount) return null;
        return _receivers[_selectedCamera];
    }

    // ── Change tracking ───────────────────────────────────────────────────────
    private sealed class CameraChangeRow
    {
        /// <summary>
        /// Camera 0 to 3 for rows made by RecordChange or loaded from a cue, and -1 for
        /// output-switch and recording rows.
        /// </summary>
        public int    CameraIndex    { get; init; }
        // Per-row overrides for entries created outside camera context
        public int    OutputCameraOverride { get; set; } = -1;  // -1 = not set
        /// <summary>
        /// The en dash means the field was not touched; AddToCue_Click skips every field still
        /// holding it when building changes.
        /// </summary>
        public string Action         { get; set; } = "–";
        public string XYPosition     { get; set; } = "–";
        public string Zoom           { get; set; } = "–";
        public string Exposure       { get; set; } = "–";
        public string ShutterSpeed   { get; set; } = "–";
        public string WhiteBalance   { get; set; } = "–";
    }

    /// <summary>
    /// Puts one field value into the selected camera's pending row, creating the row on first use,
    /// and redraws the list; a later value for the same field replaces the earlier one.
    /// </summary>
    private void RecordChange(string field, string value)
    {
        // Nothing is recorded without a selected camera.
        if (_selectedCamera < 0) return;
        // Rows are found by camera index, so each camera has at most one row made here, however
        // many controls are used.
        var row = _pendingChanges.FirstOrDefault(r => r.CameraIndex == _selectedCamera);
        if (row == null)
        {
            row = new CameraChangeRow { CameraIndex = _selectedCamera };
            _pendingChanges.Add(row);
        }
        switch (field)
        {
            case "Action":         row.Action         = value; break;
            case "X/Y":            row.XYPosition     = value; break;
            case "Zoom":           row.Zoom           = value; break;
            case "Exposure":       row.Exposure       = value; break;
            case "Shutter":        row.ShutterSpeed   = value; break;
            // Colour temperature and white-balance mode share one field, so setting "5600K"
            // replaces "Manual" and the other way round.
            case "WB Temp":        
            case "White Balance":  row.WhiteBalance   = value; break;
        }
        RebuildChangesUI();
    }

    /// <summary>
    /// Clears and redraws the whole change list from _pendingChanges: a header row, a divider
    /// behind it, then one row per pending entry with a camera icon, action, zoom and a remove
    /// button.
    /// </summary>
    private void RebuildChangesUI()
    {
        _changesGrid.Children.Clear();
        _changesGrid.RowDefinitions.Clear();

        var mutedBrush  = (Brush)Application.Current.Resources["TextMutedBrush"];
        var contentBr   = (Brush)Application.Current.Resources["TextSecondaryBrush"];
        var fontFam     = (FontFamily)Application.Current.Resources["DefaultFont"];
        var borderBr    = (Brush)Application.Current.Resources["BorderDefaultBrush"];
        // Labels take header row, data starts at row 1
        _changesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The last header is empty because column 3 holds only remove buttons.
        string[] headers = { "Camera", "Action", "Zoom", "" };
        for (int c = 0; c < headers.Length; c++)
        {
            var hdr = new TextBlock
            {
                Text = headers[c], FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = mutedBrush, FontFamily = fontFam, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(4, 4, 2, 4), VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(hdr, 0); Grid.SetColumn(hdr, c);
            _changesGrid.Children.Add(hdr);
        }

        // The divider spans all four columns and sits behind the header text, with hit testing off
        // so it never catches clicks.
        var divLine = new Border { BorderBrush = borderBr, BorderThickness = new Thickness(0, 0, 0, 1), IsHitTestVisible = false };
        Grid.SetRow(divLine, 0); Grid.SetColumnSpan(divLine, 4);
        System.Windows.Controls.Panel.SetZIndex(divLine, -1);
        _changesGrid.Children.Add(divLine);

        // Data rows start at 1 because row 0 is the header.
        int gridRow = 1;
        foreach (var row in _pendingChanges)
        {
            _changesGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Camera icon in first column
            if (row.CameraIndex >= 0)
            {
                // Only camera rows get an icon, and CameraIndex indexes CamIconPaths, so it must
                // be 0 to 3 here.
                var iconImg = new Image
                {
                    Source   = new BitmapImage(new Uri(CamIconPaths[row.CameraIndex], UriKind.Relative)),
                    Width    = 22, Height = 22,
                    Stretch  = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(iconImg, System.Windows.Media.BitmapScalingMode.HighQuality);
                Grid.SetRow(iconImg, gridRow);
                Grid.SetColumn(iconImg, 0);
                _changesGrid.Children.Add(iconImg);
            }
            // Only Action and Zoom are shown; the other fields are kept in the row but not
            // displayed.
            var vals = new[] { row.Action, row.Zoom };
            for (int c = 0; c < vals.Length; c++)
            {
                var tb = new TextBlock
                {
                    Text = vals[c], FontSize = 14, Foreground = contentBr,
                    FontFamily = fontFam, TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 4, 2, 4),
                };
                Grid.SetRow(tb, gridRow); Grid.SetColumn(tb, c + 1);
                _changesGrid.Children.Add(tb);
            }
            var removeBtn = new Button
            {
                Content = "✕", Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                Foreground = new SolidColorBrush(Color.FromRgb(0xff, 0x55, 0x55)),
                Width = 22, Height = 22, FontSize = 11,
                Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            };
            // Removes that row object itself, found by reference, and redraws.
            removeBtn.Click += (_, _) => { _pendingChanges.Remove(row); RebuildChangesUI(); };
            Grid.SetRow(removeBtn, gridRow); Grid.SetColumn(removeBtn, 3);
            _changesGrid.Children.Add(removeBtn);
            gridRow++;
        }
    }

    /// <summary>
    /// Turns the pending rows into a flat PtzCameraChange list. A camera row that was moved or
    /// zoomed, and not set by a preset recall, has its position captured: first by a VISCA query,
    /// and if that fails, by storing an NDI preset. All other rows are copied field by field. The
    /// list is then raised through CueChangesRequested and edit mode is reset.
    /// </summary>
    private async void AddToCue_Click(object sender, RoutedEventArgs e)
    {
        // With nothing pending, the click does nothing and raises no events.
        if (_pendingChanges.Count == 0) return;

        // The log is rebuilt for this click only.
        _debugStoreResults.Clear();
        var allChanges = new List<PtzCameraChange>();

        // A copy: the list can change while a position query below is awaited.
        foreach (var row in _pendingChanges.ToList())
        {
            // Position capture needs a configured camera and either a movement action or a set
            // zoom that did not come from a preset recall.
            if (row.CameraIndex >= 0 && row.CameraIndex < App.Current.Settings.Ptz.Cameras.Count && (row.Action == "Camera Movement" ||
                (row.Zoom != "–" && !row.Action.StartsWith("Preset"))))
            {
                var cam = App.Current.Settings.Ptz.Cameras[row.CameraIndex];
                // Each step's inputs and outcome are added to the log for this click.
                _debugStoreResults.Add($"Cam{row.CameraIndex+1} config: name=\"{cam.DisplayName}\" viscaIp=\"{cam.ViscaIpAddress}\" port={cam.ViscaPort}");
                // Query absolute position from VISCA
                if (!string.IsNullOrWhiteSpace(cam.ViscaIpAddress))
                {
                    _debugStoreResults.Add($"Cam{row.CameraIndex+1} VISCA trying {cam.ViscaIpAddress}:{cam.ViscaPort}...");
                    // The query is awaited, so the UI stays responsive; a null result means no
                    // position was obtained.
                    var (posResult, posDiag) = await ViscaService.QueryPositionDiagnosticAsync(cam.ViscaIpAddress, cam.ViscaPort);
                    _debugStoreResults.Add($"Cam{row.CameraIndex+1} VISCA diagnostics:\n{posDiag}");
                    if (posResult != null)
                    {
                        _debugStoreResults.Add($"Cam{row.CameraIndex+1} VISCA query => {posResult}");
                        allChanges.Add(new PtzCameraChange
                        {
                            CameraIndex = row.CameraIndex,
                            Field       = "ViscaPosition",
                            Value       = posResult
                        });
                        // With a VISCA position, only exposure, shutter and white balance go with
                        // it; the row's Action and Zoom are replaced by the position.
                        if (row.Exposure    != "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Exposure",      Value = row.Exposure });
                        if (row.ShutterSpeed!= "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Shutter",       Value = row.ShutterSpeed });
                        if (row.WhiteBalance!= "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "White Balance", Value = row.WhiteBalance });
                        // Skips the copy path below, because this row is fully handled.
                        continue;
                    }
                    else
                    {
                        // On failure the code goes on to the NDI preset fallback below.
                        _debugStoreResults.Add($"Cam{row.CameraIndex+1} VISCA query FAILED at {cam.ViscaIpAddress}:{cam.ViscaPort} — falling back to NDI preset");
                    }
                }
                else
                {
                    _debugStoreResults.Add($"Cam{row.CameraIndex+1} No VISCA IP configured — using NDI preset");
                }
                // Fallback: NDI recall as preset
                var recvCam = _receivers[row.CameraIndex];
                // Without a live receiver handle, the row is not captured and falls through to the
                // copy path below.
                if (recvCam != null && recvCam.RecvHandle != IntPtr.Zero)
                {
                    // Auto presets rotate through the 16 slots from the saved next slot, wrapping
                    // past 15 to 0. Slots set with Create Preset are skipped. For example, with
                    // the next slot at 3 and slots 3 and 4 set, the preset is stored in slot 5.
                    // The skip loop runs at most 16 steps, so with every slot set it ends on the
                    // slot it started from.
                    int slot = cam.NextAutoPreset;
                    if (slot > 15) slot = 0;
                    // Pass over slots holding a preset made with Create Preset.
                    for (int n = 0; n < 16 && cam.Presets.Any(p => p.Number == slot && p.IsSet); n++) slot = (slot + 1) % 16;
                    // The store result only goes into the log; the preset change below is added
                    // whether or not the store succeeded.
                    bool ok = NdiService.NDIlib_recv_ptz_store_preset(recvCam.RecvHandle, slot);
                    // The next capture starts after this slot; 16 is allowed here because the
                    // check above wraps it to 0.
                    cam.NextAutoPreset = slot + 1;
                    // The save is started but not awaited.
                    App.Current.SaveSettingsAsync();
                    _debugStoreResults.Add($"Cam{row.CameraIndex+1} NDI preset slot {slot} => {(ok ? "OK" : "FAILED")}");
                    // Records the slot as "Preset P" plus the one-based number, the same form a
                    // manual recall uses, so replay recalls it the same way.
                    allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Action", Value = $"Preset P{slot + 1}" });
                    // The zoom estimate goes with the preset as an invariant-culture number with
                    // three decimals, for example "0.650", which replay sends as an absolute zoom.
                    if (row.CameraIndex >= 0 && row.CameraIndex < CamCount)
                        allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Zoom", Value = _currentZoom[row.CameraIndex].ToString("F3", System.Globalization.CultureInfo.InvariantCulture) });
                    if (row.Exposure!= "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Exposure", Value = row.Exposure });
                    if (row.ShutterSpeed != "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Shutter", Value = row.ShutterSpeed });
                    if (row.WhiteBalance != "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "White Balance", Value = row.WhiteBalance });
                    continue;
                }
            }

            // Rows stored as-is (recording toggle, output switch, preset recall)
            if (row.OutputCameraOverride >= 0)
            {
                // Output-switch rows become a camera-less OutputCamera change holding the target
                // index as text, and nothing else from the row is kept.
                allChanges.Add(new PtzCameraChange { CameraIndex = -1, Field = "OutputCamera", Value = row.OutputCameraOverride.ToString() });
            }
            else
            {
                // A VISCA move loaded back from the cue (LoadCueForEditing) is stored as the move it was.
                if (row.Action.StartsWith("VISCA ")) allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "ViscaPosition", Value = row.Action[6..] });
                else if (row.Action != "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Action", Value = row.Action });
                // Every field other than the en dash is copied as a separate change with the row's
                // camera index, the same as in the saved cue.
                if (row.XYPosition != "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "X/Y", Value = row.XYPosition });
                if (row.Zoom != "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Zoom", Value = row.Zoom });
                if (row.Exposure    != "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Exposure",      Value = row.Exposure });
                if (row.ShutterSpeed!= "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "Shutter",       Value = row.ShutterSpeed });
                if (row.WhiteBalance!= "–") allChanges.Add(new PtzCameraChange { CameraIndex = row.CameraIndex, Field = "White Balance", Value = row.WhiteBalance });
            }
        }

        // Listeners get the complete list before the pending rows are cleared.
        CueChangesRequested?.Invoke(allChanges);
        // Clears the pending rows and resets the button label, so the next edit starts empty.
        ResetEditMode();
        // Raised after the change list, so the host has the new changes before it leaves editing
        // mode.
        DoneEditing?.Invoke(this, EventArgs.Empty);
    }

    // ── Load an existing cue's changes for editing ───────────────────────────
    /// <summary>Populate the right-hand panel from a saved cue's ptzChanges list.</summary>
    public void LoadCueForEditing(List<PtzCameraChange> changes)
    {
        // Rebuilds pending rows from a saved flat list, the reverse of AddToCue_Click: camera
        // entries are grouped into one row per camera, camera-less Action entries become recording
        // rows, and OutputCamera entries become output-switch rows that also switch the live
        // output. Any rows pending before the call are dropped.
        _pendingChanges.Clear();

        // Rebuild row objects from the flat change list
        foreach (var group in changes.Where(c => c.CameraIndex >= 0).GroupBy(c => c.CameraIndex))
        {
            // Entries are applied in list order, so if a camera has two entries for the same
            // field, the later one wins.
            var row = new CameraChangeRow { CameraIndex = group.Key };
            foreach (var ch in group)
            {
                switch (ch.Field)
                {
                    case "Action":       row.Action       = ch.Value; break;
                    // A VISCA position is kept in Action with a six-character "VISCA " prefix,
                    // which AddToCue_Click strips again with [6..] when saving.
                    case "ViscaPosition":row.Action       = "VISCA " + ch.Value; break;
                    case "X/Y":          row.XYPosition   = ch.Value; break;
                    case "Zoom":         row.Zoom         = ch.Value; break;
                    case "Exposure":     row.Exposure     = ch.Value; break;
                    case "Shutter":      row.ShutterSpeed = ch.Value; break;
                    case "White Balance":row.WhiteBalance = ch.Value; break;
                }
            }
            // Camera rows come first, followed by camera-less rows, whatever their order in the
            // saved list.
            _pendingChanges.Add(row);
        }

        // Restore the recording toggle row so it appears in the panel on re-edit
        foreach (var ch in changes.Where(c => c.CameraIndex < 0 && c.Field == "Action"))
        {
            // Any camera-less Action entry becomes a row here, with the box-drawing dash marking
            // no zoom, the same as a row made by the hidden toggle.
            _pendingChanges.Add(new CameraChangeRow
            {
                CameraIndex = -1,
                Action      = ch.Value,
                Zoom        = "─"
            });
        }

        foreach (var ch in changes.Where(c => c.CameraIndex < 0 && c.Field == "OutputCamera"))
        {
            // Entries whose value is not an integer are skipped without a row.
            if (int.TryParse(ch.Value, out int outCamIdx))
            {
                var settings = App.Current.Settings.Ptz;
                string? cameraName = settings.Cameras.Count > outCamIdx ? settings.Cameras[outCamIdx].DisplayName : null;
                if (string.IsNullOrWhiteSpace(cameraName)) cameraName = $"Camera {outCamIdx + 1}";
                _pendingChanges.Add(new CameraChangeRow
                {
                    CameraIndex = -1,
                    Action      = $"Output → {cameraName}",
                    Zoom        = "─",
                    OutputCameraOverride = outCamIdx
                });
                // Passes false so the switch is not logged a second time, since the row was added
                // just above.
                SetOutputCamera(outCamIdx, false);
            }
        }

        // The label shows that saving will replace the loaded cue's changes.
        if (_addBtn != null) _addBtn.Content = "Update";
        RebuildChangesUI();
    }

    /// <summary>
    /// Clears all pending rows, restores the "Add to Cue" label and redraws the empty list.
    /// </summary>
    public void ResetEditMode()
    {
        _pendingChanges.Clear();
        if (_addBtn != null) _addBtn.Content = "Add to Cue";
        RebuildChangesUI();
    }

    // ── Speed-proportional movement ──────────────────────────────────────────
    private void SendPanTiltSpeed(float pan, float tilt)
    {
        // Scales unit directions by the slider value, so pan -1 at speed 0.5 sends -0.5 and zero
        // stays zero.
        float speed = (float)(_ptSpeedSlider?.Value ?? 0.5);

        float p = pan * speed;
        float t = tilt * speed;

        var recv = GetSelectedReceiver();
        if (recv != null && recv.RecvHandle != IntPtr.Zero)
            NdiService.NDIlib_recv_ptz_pan_tilt_speed(recv.RecvHandle, p, t);
    }

    /// <summary>
    /// Sends a zoom speed to the selected camera as given, without slider scaling; nothing is sent
    /// without a live receiver handle.
    /// </summary>
    private void SendZoomSpeed(float speed)
    {
        var recv = GetSelectedReceiver();
        if (recv != null && recv.RecvHandle != IntPtr.Zero)
            NdiService.NDIlib_recv_ptz_zoom_speed(recv.RecvHandle, speed);
    }

    /// <summary>
    /// Sends a focus speed to the selected camera as given; nothing is sent without a live receiver
    /// handle.
    /// </summary>
    private void SendFocusSpeed(float speed)
    {
        var recv = GetSelectedReceiver();
        if (recv != null && recv.RecvHandle != IntPtr.Zero)
            NdiService.NDIlib_recv_ptz_focus_speed(recv.RecvHandle, speed);
    }

    /// <summary>
    /// Stops all motion on the selected camera by zeroing pan, tilt, zoom and focus speed; the
    /// D-pad buttons call it on release.
    /// </summary>
    private void SendStop()
    {
        var recv = GetSelectedReceiver();
        // Without a live handle there is nothing to stop, so it returns before any call.
        if (recv == null || recv.RecvHandle == IntPtr.Zero) return;
        NdiService.NDIlib_recv_ptz_pan_tilt_speed(recv.RecvHandle, 0f, 0f);
        NdiService.NDIlib_recv_ptz_zoom_speed(recv.RecvHandle, 0f);
        NdiService.NDIlib_recv_ptz_focus_speed(recv.RecvHandle, 0f);
    }

    // ── Receiver lifecycle ────────────────────────────────────────────────────

    public void StartPreviews()
    {
        // Restarts all previews. It first tears down existing receivers, then initialises NDI with
        // the PTZ settings. For each camera with an NDI source name it creates a receiver that
        // draws into that tile and reports live or offline through SetStatus. Finally it restores
        // the saved output camera.
        StopPreviews();
        var settings = App.Current.Settings.Ptz;
        // Runs before any receiver is created, because the IP and URL lookups below ask NdiService
        // about sources.
        NdiService.Initialize(settings);

        for (int i = 0; i < CamCount; i++)
        {
            var cam = settings.Cameras.Count > i ? settings.Cameras[i] : null;
            // Always refresh name from settings on reconnect
            if (cam != null && !string.IsNullOrEmpty(cam.DisplayName))
                _nameLabel[i].Text = cam.DisplayName;
            // Disabled cameras, missing entries and cameras without a source name get a blank
            // status and no receiver, so their PTZ controls report "No receiver".
            if (cam?.Enabled != true || string.IsNullOrWhiteSpace(cam.NdiSourceName))
            { SetStatus(i, "", StatusColor.Muted); continue; }

            SetStatus(i, "Connecting…", StatusColor.Muted);
            int idx = i;
            // A null IP leaves the label empty.
            var ip  = NdiService.GetIpForSource(cam.NdiSourceName);
            _ipLabel[i].Text = ip ?? "";
            // URL-based receiver for the source
            var url = NdiService.GetUrlForSource(cam.NdiSourceName);
            // The receiver gets the tile's Image and the source URL resolved by NdiService.
            var recv = new NdiVideoReceiver(cam.NdiSourceName, _images[i], sourceUrl: url);
            // Stored before the handler is attached, so PTZ commands can use the receiver from
            // here on, each checking its handle.
            _receivers[i] = recv;

            // Propagate live/disconnect state to SetStatus so the Live indicator
            // is consistent with other panels and never stuck on "Connecting"
            recv.ConnectionStateChanged += connected =>
            {
                // On connect the tile is marked live with a green empty status; on disconnect it
                // shows "● Offline" in red. SetStatus recounts live cameras each time.
                if (connected)
                {
                    _isLive[idx] = true;
                    SetStatus(idx, "", StatusColor.Green);
                    // If this is the output camera, the tile's source is copied into the viewer
                    // again, because at selection time the tile may not have had a picture yet.
                    if (idx == _outputCameraIndex)
                        _outputImage.Source = _images[idx].Source;
                }
                else
                {
                    _isLive[idx] = false;
                    SetStatus(idx, "● Offline", StatusColor.Red);
                }
            };

        }
        // Activate previously saved output camera
        _outputCameraIndex = settings.OutputCameraIndex;
        // The index was set just above, so SetOutputCamera sees no change and adds no pending row,
        // but it still subscribes frame forwarding to the new receiver and saves the index.
        SetOutputCamera(_outputCameraIndex);
    }

    public void StopPreviews()
    {
        // Clears every per-camera slot and the selection; each receiver is disposed on a pool
        // thread so the UI thread does not wait.
        for (int i = 0; i < CamCount; i++)
        {
            var recv = _receivers[i];
            // The slot is cleared before disposal starts, so handlers that look up receivers by
            // index no longer find this one.
            _receivers[i] = null;
            _isLive[i] = false;
            _images[i].Source = null;
            SetStatus(i, "", StatusColor.Muted);
            _ipLabel[i].Text = "";
            // Dispose runs on a pool thread, so it may still be running when this method returns.
            if (recv != null)
                Task.Run(recv.Dispose);
        }
        // With the tiles cleared, the output viewer is cleared too, and selection returns to none.
        _outputImage.Source       = null;
        _selectedCamera           = -1;
        _controlsCameraLabel.Text = "No camera selected";
        _ptzSupportLabel.Text     = "";
        // Raises the count event only when the stored count is not already zero.
        if (_activeCount != 0) { _activeCount = 0; ActiveCameraCountChanged?.Invoke(0); }
    }

    // ── Execute a list of saved PTZ changes (called by cue executor) ──────────
    // Each change is dispatched to the correct NDI receiver for its camera.
    public async void ExecutePtzChanges(List<PtzCameraChange> changes)
    {
        // Replays a saved change list in order. Camera-less entries switch the output or turn
        // recording on or off. ViscaPosition entries move a camera over the network and are
        // awaited, so later entries wait for them. Every other field needs a connected receiver
        // and is sent through NDI. Entries for unknown fields or unusable values are skipped.
        foreach (var ch in changes)
        {
            // Camera-less entries are handled in this block, and any other camera-less field is
            // ignored by the continue at its end.
            if (ch.CameraIndex < 0)
            {
                // Global change
                if (ch.Field == "OutputCamera" && int.TryParse(ch.Value, out int outCamIdx))
                {
                    // The output switch is run through the dispatcher and does not log a pending
                    // row.
                    Application.Current.Dispatcher.Invoke(() => SetOutputCamera(outCamIdx, false));
                    continue;
                }
                // Recording changes only when the cue's state differs from the current one, so a
                // "Rec On" while already recording does nothing and raises no event.
                if (ch.Field == "Action" && (ch.Value == "Rec On" || ch.Value == "Rec Off"))
                {
                    bool turningOn = ch.Value == "Rec On";
                    // _isRecording is also kept in step by UpdateRecordingStatus, so this
                    // comparison matches the host's recorder state.
                    if (_isRecording != turningOn)
                    {
                        _isRecording = turningOn;
                        if (_recBorder is not null)
                            _recBorder.BorderBrush = turningOn
                                ? new SolidColorBrush(Color.FromRgb(0xFF, 0x22, 0x22))
                                : Brushes.Transparent;
                        RefreshOutBtnStyles();
                        RecordingStateChanged?.Invoke(_isRecording, _outputCameraIndex);
                    }
                }
                continue;
            }
            // Indices past the four tiles have no receiver slot and are skipped.
            if (ch.CameraIndex >= CamCount) continue;

            // VISCA absolute move — apply X/Y position then zoom position
            if (ch.Field == "ViscaPosition")
            {
                // A VISCA move needs a configured camera with a VISCA IP and a value that
                // ViscaService can parse into pan, tilt and zoom positions; otherwise the entry is
                // skipped.
                var viscaCam = App.Current.Settings.Ptz.Cameras.ElementAtOrDefault(ch.CameraIndex);
                if (viscaCam != null && !string.IsNullOrWhiteSpace(viscaCam.ViscaIpAddress)
                    && ViscaService.TryParsePosition(ch.Value, out ushort panPos, out ushort tiltPos, out ushort zoomPos))
                {
                    // Pan and tilt move first to the stored absolute positions, with speed 12 on
                    // both axes.
                    await ViscaService.AbsoluteMoveAsync(viscaCam.ViscaIpAddress,
                        panPos, tiltPos, 12, 12, viscaCam.ViscaPort);
                    // Brief pause before the zoom move
                    await Task.Delay(200);
                    // Zoom goes to its absolute position after the pan/tilt command and the short
                    // delay.
                    await ViscaService.DirectZoomAsync(
                        viscaCam.ViscaIpAddress, zoomPos, viscaCam.ViscaPort);
                }
                continue;
            }

            // Entries handled below need a receiver that exists, has a handle and reports
            // connected; otherwise they are skipped without error.
            var recv = _receivers[ch.CameraIndex];
            if (recv == null || recv.RecvHandle == IntPtr.Zero || !recv.IsConnected) continue;

            switch (ch.Field)
            {
                case "Action":
                    // Recall preset
                    if (ch.Value.StartsWith("Preset P") &&
                        int.TryParse(ch.Value[8..], out int slot))
                    {
                        // "Preset P3" parses to 3 and recalls slot 2; its speed comes from the
                        // camera's saved preset, or 0.5 if none is found.
                        var camCfg    = App.Current.Settings.Ptz.Cameras.ElementAtOrDefault(ch.CameraIndex);
                        // Matching here checks only the slot number, not IsSet, so a cleared
                        // preset's stored speed is still used.
                        var presetCfg = camCfg?.Presets.FirstOrDefault(p => p.Number == slot - 1);
                        float spd     = (float)(presetCfg?.Speed ?? 0.5);
                        NdiService.NDIlib_recv_ptz_recall_preset(recv.RecvHandle, slot - 1, spd);
                    }
                    break;

                case "X/Y":
                    // Format: "X:0.50  Y:0.50" — send pan/tilt speed briefly, then stop
                    var m = System.Text.RegularExpressions.Regex.Match(ch.Value,
                        @"X:([\-\d.]+)\s+Y:([\-\d.]+)");
                    // Both numbers must match the pattern and parse in the invariant culture;
                    // "X:0.50  Y:-0.25" gives pan 0.5 and tilt -0.25.
                    if (m.Success &&
                        float.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float px) &&
                        float.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float py))
                    {
                        // The values are sent as pan and tilt speeds, not positions, and the
                        // camera moves until the stop 350 ms later.
                        NdiService.NDIlib_recv_ptz_pan_tilt_speed(recv.RecvHandle, px, py);
                        // The stop is sent on the UI thread after 350 ms and is skipped if the
                        // receiver was disposed in the meantime.
                        Task.Delay(350).ContinueWith(_ =>
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Guard: receiver may have been disposed during delay
                                if (recv.IsDisposed) return;
                                NdiService.NDIlib_recv_ptz_pan_tilt_speed(recv.RecvHandle, 0f, 0f);
                            }));
                    }
                    break;

                case "Zoom":
                    // A number is sent as an absolute zoom, for example "0.650" from the NDI
                    // preset fallback.
                    if (float.TryParse(ch.Value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float zv))
                    {
                        NdiService.NDIlib_recv_ptz_zoom(recv.RecvHandle, zv);
                    }
                    // Also support Direction (In / Out) 
                    else
                    {
                        // "In" and "Out" nudge the zoom at half speed for 350 ms; any other text
                        // gives speed zero, and nothing is sent.
                        float speed = ch.Value == "In" ? 0.5f :
                                      ch.Value == "Out" ? -0.5f : 0f;
                        if (speed != 0f)
                        {
                            NdiService.NDIlib_recv_ptz_zoom_speed(recv.RecvHandle, speed);
                            // The same delayed stop as for X/Y, and it is skipped if the receiver
                            // is gone.
                            Task.Delay(350).ContinueWith(_ =>
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (recv.IsDisposed) return;
                                    NdiService.NDIlib_recv_ptz_zoom_speed(recv.RecvHandle, 0f);
                                }));
                        }
                    }
                    break;

                case "White Balance":
                    // Named modes only; other values are ignored
                    switch (ch.Value)
                    {
                        // Only the four named modes send a command; "Manual" and temperatures such
                        // as "5600K" match no case and are ignored.
                        case "Auto":     NdiService.NDIlib_recv_ptz_white_balance_auto(recv.RecvHandle); break;
                        case "Indoor":   NdiService.NDIlib_recv_ptz_white_balance_indoor(recv.RecvHandle); break;
                        case "Outdoor":  NdiService.NDIlib_recv_ptz_white_balance_outdoor(recv.RecvHandle); break;
                        case "One-shot": NdiService.NDIlib_recv_ptz_white_balance_oneshot(recv.RecvHandle); break;
                        default:
                            break;
                    }
                    break;

                case "Exposure":
                    // Cue stores "Auto" or a plain numeric string like "0.65"
                    if (ch.Value == "Auto")
                    {
                        // "Auto" switches back to auto exposure, a number sets a manual level, and
                        // "Manual" or any other text does nothing.
                        NdiService.NDIlib_recv_ptz_exposure_auto(recv.RecvHandle);
                    }
                    else if (float.TryParse(ch.Value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float expoVal))
                    {
                        NdiService.NDIlib_recv_ptz_exposure_manual(recv.RecvHandle, expoVal);
                    }
                    break;
            }
        }
    }

    // ── UI helpers ────────────────────────────────────────────────────────────

    private TextBlock MakeGroupLabel(string text) => new()
    {
        Text       = text,
        Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
        FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
        FontSize   = 13,
        FontWeight = FontWeights.SemiBold,
        Margin     = new Thickness(0, 8, 0, 2),
    };

    /// <summary>
    /// Smaller secondary-coloured label, used for sub-headings such as "Color Temp".
    /// </summary>
    private TextBlock MakeSubLabel(string text) => new()
    {
        Text       = text,
        Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
        FontSize   = 11,
        Margin     = new Thickness(0, 4, 0, 1),
    };

    /// <summary>
    /// Builds a 120 px slider with a value label to its right that updates as the slider moves.
    /// When the maximum is over 100 the label shows whole numbers, so 5600 becomes "5600 K";
    /// otherwise it shows two decimals, so 0.5 becomes "0.50".
    /// </summary>
    private static (StackPanel panel, Slider slider) MakeSlider(double min, double max, double value, string suffix)
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin      = new Thickness(0, 2, 0, 6),
        };
        var slider = new Slider
        {
            Minimum           = min,
            Maximum           = max,
            Value             = value,
            Width             = 120,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Set formatted start value
        string fmt = max > 100 ? $"{(int)value}{suffix}" : $"{value:F2}{suffix}";
        // The label starts with the value formatted by the same rule the ValueChanged handler
        // uses, so it matches the slider before any move.
        var label = new TextBlock
        {
            Text                = fmt,
            Foreground          = (Brush)Application.Current.Resources["NumericValueBrush"],
            FontFamily          = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize            = 12,
            VerticalAlignment   = VerticalAlignment.Center,
            Margin              = new Thickness(8, 0, 0, 0),
            MinWidth            = 44,
        };

        // Live-update label as slider moves
        slider.ValueChanged += (_, e) =>
        {
            // Whole numbers are shown by truncating, so 5600.9 is shown as "5600 K".
            label.Text = max > 100 ? $"{(int)e.NewValue}{suffix}" : $"{e.NewValue:F2}{suffix}";
        };

        row.Children.Add(slider);
        row.Children.Add(label);
        return (row, slider);
    }


    /// <summary>
    /// Text version of the D-pad button: onPress runs on left press, and SendStop on release or
    /// when leaving while pressed.
    /// </summary>
    private void AddDPadButton(Grid grid, string label, int row, int col, Action onPress)
    {
        var btn = new Button
        {
            Content  = label,
            Style    = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            FontSize = 14,
            Padding  = new Thickness(0),
            Margin   = new Thickness(2),
        };
        // Preview events are used so the press and release handlers run before the button's own
        // click handling.
        btn.PreviewMouseLeftButtonDown += (_, _) => onPress();
        btn.PreviewMouseLeftButtonUp   += (_, _) => SendStop();
        btn.MouseLeave += (_, _) => { if (Mouse.LeftButton == MouseButtonState.Pressed) SendStop(); };
        Grid.SetRow(btn, row); Grid.SetColumn(btn, col);
        grid.Children.Add(btn);
    }

    /// <summary>
    /// Image D-pad button with a transparent rounded background that turns blue on hover; the
    /// press, release and leave behaviour is the same as the text version.
    /// </summary>
    private void AddDPadImageButton(Grid grid, string imagePath, int row, int col, Action onPress)
    {
        var img = new Image
        {
            Source  = new System.Windows.Media.Imaging.BitmapImage(new Uri(imagePath, UriKind.Relative)),
            Width   = 64,
            Height  = 64,
            Stretch = Stretch.Uniform,
        };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);

        // Build hover template
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        // Named "bd" so the hover trigger's setter can find the border by name.
        borderFactory.Name = "bd";
        borderFactory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var presenterFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        presenterFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenterFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(presenterFactory);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = borderFactory };
        var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0x00, 0x77, 0xff)), "bd"));
        template.Triggers.Add(hoverTrigger);
        template.Seal();

        var btn = new Button
        {
            Content             = img,
            Template            = template,
            BorderThickness     = new Thickness(0),
            Padding             = new Thickness(2),
            Margin              = new Thickness(1),
            Cursor              = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle    = null,
        };
        // Press starts motion through onPress; release, or leaving with the button still down,
        // calls SendStop, so movement ends even if the pointer slides off.
        btn.PreviewMouseLeftButtonDown += (_, _) => onPress();
        btn.PreviewMouseLeftButtonUp   += (_, _) => SendStop();
        btn.MouseLeave += (_, _) => { if (Mouse.LeftButton == MouseButtonState.Pressed) SendStop(); };
        Grid.SetRow(btn, row); Grid.SetColumn(btn, col);
        grid.Children.Add(btn);
    }

    /// <summary>
    /// Generic hold button: onPress on left press, and onRelease on release or when the pointer
    /// leaves while the button is still pressed.
    /// </summary>
    private Button MakeHoldButton(string label, Action onPress, Action onRelease)
    {
        var btn = new Button
        {
            Content  = label,
            Style    = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            FontSize = 13,
            Padding  = new Thickness(10, 6, 10, 6),
        };
        btn.PreviewMouseLeftButtonDown += (_, _) => onPress();
        btn.PreviewMouseLeftButtonUp   += (_, _) => onRelease();
        btn.MouseLeave += (_, _) => { if (Mouse.LeftButton == MouseButtonState.Pressed) onRelease(); };
        return btn;
    }
    
    /// <summary>
    /// Chooses tile text for a camera with no picture yet: empty for a missing or disabled camera,
    /// "No source assigned" without an NDI source name, and "Connecting…" otherwise.
    /// </summary>
    private static string PlaceholderText(PtzCameraConfig? cam)
    {
        if (cam == null || !cam.Enabled) return "";
        if (string.IsNullOrWhiteSpace(cam.NdiSourceName)) return "No source assigned";
        return "Connecting…";
    }

    /// <summary>
    /// Colour choices for SetStatus: Muted uses the theme brush, and Green and Red use fixed
    /// colours.
    /// </summary>
    private enum StatusColor { Muted, Green, Red }

    /// <summary>
    /// Sets a tile's status text and colour, then recounts live cameras and reports the count if it
    /// changed; every status change goes through here, so the count stays in step with _isLive.
    /// </summary>
    private void SetStatus(int i, string text, StatusColor color)
    {
        _status[i].Text       = text;
        _status[i].Foreground = color switch
        {
            StatusColor.Green => new SolidColorBrush(Color.FromRgb(0x6b, 0xff, 0x6b)),
            StatusColor.Red   => new SolidColorBrush(Color.FromRgb(0xff, 0x6b, 0x6b)),
            _                 => (Brush)Application.Current.Resources["TextMutedBrush"],
        };

        // Counts from the live flags, not from the text or colour, so callers must update _isLive
        // before calling, as the connection handler does.
        int count = 0;
        for (int j = 0; j < CamCount; j++) if (_isLive[j]) count++;
        // Raised only on change: with cameras 0 and 2 live the count is 2, and another status
        // update that keeps two cameras live raises nothing.
        if (count != _activeCount)
        {
            _activeCount = count;
            ActiveCameraCountChanged?.Invoke(count);
        }
    }
}
