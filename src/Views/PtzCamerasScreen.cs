/*
 * Builds an NDI setup screen in code: discovery settings, a relay of one external NDI source onto
 * the Screen 1 output, four collapsible camera cards, and a right-hand column of live previews
 * with pan, tilt, zoom and home-position controls. The constructor builds every control, then Load
 * copies App.Current.Settings.Ptz into them. The Apply button, Save and a few immediate-save
 * handlers write back to those settings and call SaveSettingsAsync. Save and ApplySourceChange
 * raise SettingsApplied, which restarts the preview receivers. The preview tiles and the PTZ
 * controls share _setupReceivers, and NdiService.SourcesChanged keeps the source dropdowns current
 * while the control is loaded.
 */
using CueDirector.Core;
using CueDirector.Models;
using CueDirector.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CueDirector.Views
{
    /// <summary>
    /// Every per-camera array below has length 4 and is indexed by camera slot 0–3. The
    /// constructor, Load, Save and the preview methods all loop over exactly those four slots.
    /// </summary>
    public class PtzCamerasScreen : UserControl
    {
        // ── Discovery controls ──
        private readonly System.Windows.Controls.CheckBox _showLocalCb;
        /// <summary>
        /// These discovery fields and the adapter combo are written to settings both by the Apply
        /// &amp; Refresh button and by Save.
        /// </summary>
        private readonly TextBox _groupFilterBox;
        private readonly TextBox _extraIpsBox;
        private readonly ComboBox _nicCombo;
        /// <summary>
        /// The one home-controls panel currently inserted into the preview stack, or null when none
        /// is open. At most one panel exists at a time.
        /// </summary>
        private Border? _homeControlsPanel;
        /// <summary>
        /// Set by BuildSetupPreviewPanel. ToggleHomeControls inserts and removes home panels among
        /// its tile grids.
        /// </summary>
        private StackPanel? _previewStack;
        /// <summary>
        /// Holds the speed slider of the most recently built home panel. The D-pad and zoom hold
        /// buttons read it when pressed and use 0.5 while it is null.
        /// </summary>
        private Slider? _setupSpeedSlider;

        // ── Per-camera controls ──
        private readonly CheckBox[]  _enabledCb        = new CheckBox[4];
        /// <summary>
        /// Besides the display name, this box's text also drives the card title and the preview
        /// tile's name label through its TextChanged handler.
        /// </summary>
        private readonly TextBox[]   _namebox          = new TextBox[4];
        private readonly ComboBox[]  _ndiSourceCombo   = new ComboBox[4];
        private readonly TextBox[]   _manualIpBox      = new TextBox[4];
        private readonly TextBox[]   _timeoutBox       = new TextBox[4];

        // ── Per-camera defaults on connect ──
        private readonly CheckBox[]   _autoFocusCb     = new CheckBox[4];
        private readonly ComboBox[]   _whiteBalanceCb  = new ComboBox[4];
        private readonly CheckBox[]   _autoExposureCb  = new CheckBox[4];
        private readonly Slider[]     _speedSlider     = new Slider[4];
        private readonly TextBlock[]  _speedLabel      = new TextBlock[4];
        private readonly TextBox[]    _viscaIpBox      = new TextBox[4];
        private readonly TextBox[]    _viscaPortBox    = new TextBox[4];

        // ── Setup preview panel ──
        private readonly Image[]       _setupImages     = new Image[4];
        /// <summary>
        /// One receiver per slot. A slot is null while it is disabled, has no source, or previews
        /// are stopped. Every PTZ handler reads the slot at event time and checks for null or a
        /// zero handle before calling NdiService.
        /// </summary>
        private readonly NdiVideoReceiver?[] _setupReceivers = new NdiVideoReceiver?[4];
        private readonly TextBlock[]   _setupStatusLabel = new TextBlock[4];
        private readonly TextBlock[]   _setupNameLabels  = new TextBlock[4];
        private readonly Grid[]        _setupTileGrids   = new Grid[4];
        /// <summary>
        /// Slot whose home panel is open, or -1 when none is open. ToggleHomeControls uses it to
        /// tell a second click on the same tile (close) from a click on another tile (switch).
        /// </summary>
        private int _homeEditCam = -1;

        // ── External source → Screen 1 relay controls ──
        private ComboBox _relaySourceCombo;
        private Button _relayToggleBtn;
        private TextBlock _relayStatusLabel;
        /// <summary>
        /// True while RefreshSourceDropdowns rebuilds the camera combos. Clearing and reselecting
        /// items fires SelectionChanged, and without this flag a refresh would look like a user
        /// pick and call ApplySourceChange.
        /// </summary>
        private bool _suppressSelectionChanged;
        /// <summary>
        /// First item of every camera combo. Save and the selection handler treat it as "no
        /// source".
        /// </summary>
        private const string _placeholderText = "Select Camera From The List";
        private const string _relayPlaceholderText = "Select NDI Source From The List";

        /// <summary>
        /// Raised after Save and after an immediate source change. The constructor subscribes
        /// StartSetupPreviews to it so previews reconnect with the new settings.
        /// </summary>
        public event EventHandler? SettingsApplied;

        /// <summary>
        /// The readonly discovery fields must be assigned here. The preview panel is built before
        /// Load runs, because Load sets display-name text whose TextChanged handler writes into
        /// _setupNameLabels.
        /// </summary>
        public PtzCamerasScreen()
        {
            Background = (System.Windows.Media.Brush)Application.Current.Resources["AppBackgroundBrush"];

            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // ── Header ──
            var header = new Border
            {
                Background          = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
                BorderBrush         = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                BorderThickness     = new Thickness(0, 0, 0, 1),
                Padding             = new Thickness(32, 20, 32, 20),
                Child = new TextBlock
                {
                    Text  = "NDI Setup",
                    Style = (Style)Application.Current.Resources["HeadingStyle"]
                }
            };
            Grid.SetRow(header, 0);

            // ── Content ──
            var content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid.SetRow(content, 1);

            // The 820 limit matches MakeCard's MaxWidth, so the cards and the headings line up.
            var panel = new StackPanel
            {
                MaxWidth            = 820,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin              = new Thickness(32, 24, 32, 32)
            };

            // ── Discovery section ──
            panel.Children.Add(MakeSectionHeading("NDI Discovery"));

            var discoveryCard = MakeCard();
            var discoveryContent = new StackPanel();

            _showLocalCb = MakeCheckBox("Include local NDI sources (this machine)");
            discoveryContent.Children.Add(_showLocalCb);
            discoveryContent.Children.Add(MakeSpacer(12));

            discoveryContent.Children.Add(MakeFieldLabel("NDI GROUP FILTER"));
            discoveryContent.Children.Add(MakeHint("Restrict discovery to a named group. Leave blank to see all groups."));
            _groupFilterBox = MakeTextBox("e.g. Cameras");
            discoveryContent.Children.Add(_groupFilterBox);
            discoveryContent.Children.Add(MakeSpacer(16));

            discoveryContent.Children.Add(MakeFieldLabel("EXTRA IP ADDRESSES"));
            discoveryContent.Children.Add(MakeHint(
                "Comma-separated IPs to query directly for sources that don't appear automatically " +
                "(common for HX-format encoders or devices on a different subnet). e.g. 192.168.0.219"));
            _extraIpsBox = MakeTextBox("e.g. 192.168.0.219");
            discoveryContent.Children.Add(_extraIpsBox);
            discoveryContent.Children.Add(MakeSpacer(16));

            discoveryContent.Children.Add(MakeFieldLabel("NETWORK ADAPTER"));
            discoveryContent.Children.Add(MakeHint(
                "Which network card NDI uses, for systems with more than one. This is a single NDI runtime " +
                "setting shared by every NDI application on this computer — camera discovery, StagePlayer " +
                "output, everything — not just this screen. Restart CueDirector after changing it."));
            // Adapters are listed once, at construction. The list is not rebuilt when the screen
            // is shown again.
            _nicCombo = MakeNicCombo();
            discoveryContent.Children.Add(_nicCombo);
            discoveryContent.Children.Add(MakeSpacer(16));

            var applyDiscoveryBtn = new Button
            {
                Content             = "Apply & Refresh Sources",
                Style               = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding             = new Thickness(14, 8, 14, 8)
            };
            // Writes only the discovery fields, not the camera fields. It then tries to push the
            // adapter choice into NDI's own configuration, persists, and restarts discovery with
            // the updated in-memory settings.
            applyDiscoveryBtn.Click += (_, _) =>
            {
                var cfg = App.Current.Settings.Ptz;
                cfg.ShowLocalSources  = _showLocalCb.IsChecked ?? false;
                cfg.GroupFilter       = _groupFilterBox.Text.Trim();
                cfg.ExtraIpAddresses  = _extraIpsBox.Text.Trim();
                // The "Auto" entry carries an empty IpAddress, and no selection also yields empty,
                // so an empty string means "all adapters".
                cfg.NetworkAdapterIp  = (_nicCombo.SelectedItem as NicEntry)?.IpAddress ?? string.Empty;
                try
                {
                    // A failure here is reported as a warning, but the code goes on to save
                    // settings and refresh discovery anyway.
                    NdiAdapterConfigService.SetAllowedAdapter(cfg.NetworkAdapterIp);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Window.GetWindow(this),
                        "Saved, but couldn't update NDI's own network adapter setting: " + ex.Message,
                        "Network Adapter", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // SaveSettingsAsync is not awaited. RefreshDiscovery reads the already-updated cfg
                // object, so it doesn't depend on the save finishing.
                App.Current.SaveSettingsAsync();
                NdiService.RefreshDiscovery(cfg);
            };
            discoveryContent.Children.Add(applyDiscoveryBtn);
            discoveryCard.Child = discoveryContent;
            panel.Children.Add(discoveryCard);
            panel.Children.Add(MakeSpacer(24));

            // ── Relay external NDI source → Screen 1 ──
            {
                // The braces give the relay widgets their own scope, so names like relayRow and
                // relayPanel can't collide with the camera-card locals.
                panel.Children.Add(MakeSectionHeading("External Source → Screen 1"));

                var relayCard = MakeCard();
                var relayPanel = new StackPanel();

                relayPanel.Children.Add(MakeHint(
                    "Relay a live external NDI source (e.g. a video encoder) straight onto the Screen 1 NDI output. " +
                    "Independent of scripts and cues — toggle on/off any time. Requires Screen 1 NDI output enabled in NDI Output settings."));
                relayPanel.Children.Add(MakeSpacer(12));

                relayPanel.Children.Add(MakeFieldLabel("NDI SOURCE"));

                var relayRow = new Grid();
                relayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                relayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Not editable. RefreshRelaySourceDropdown fills its items from
                // NdiService.Sources, with its own placeholder as the first entry.
                _relaySourceCombo = new ComboBox
                {
                    IsEditable  = false,
                    Background  = (Brush)Application.Current.Resources["SurfaceBrush"],
                    Foreground  = (Brush)Application.Current.Resources["TextSecondaryBrush"],
                    BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                    FontFamily  = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"],
                    FontSize    = (double)Application.Current.Resources["FontSizeBody"],
                    Padding     = new Thickness(8, 6, 8, 6)
                };
                Grid.SetColumn(_relaySourceCombo, 0);

                var relayRefreshBtn = new Button
                {
                    Content   = "Refresh",
                    Style     = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                    Height    = 34,
                    Margin    = new Thickness(6, 0, 0, 0),
                    Padding   = new Thickness(10, 0, 10, 0),
                    ToolTip   = "Refresh NDI source list",
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Rebuilds only the relay combo, from the current NdiService.Sources list.
                relayRefreshBtn.Click += (_, _) => RefreshRelaySourceDropdown();
                Grid.SetColumn(relayRefreshBtn, 1);

                relayRow.Children.Add(_relaySourceCombo);
                relayRow.Children.Add(relayRefreshBtn);
                relayPanel.Children.Add(relayRow);
                relayPanel.Children.Add(MakeSpacer(16));

                var relayButtonRow = new Grid();
                relayButtonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                relayButtonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                _relayToggleBtn = new Button
                {
                    Content             = "Start Relay",
                    Style               = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                    Padding             = new Thickness(14, 8, 14, 8),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // The handler decides between start and stop from
                // MainWindow.IsNdiSourceRelayActive, not from this button's caption.
                _relayToggleBtn.Click += RelayToggleBtn_Click;
                Grid.SetColumn(_relayToggleBtn, 0);

                // Text and colour are set only by UpdateRelayUi.
                _relayStatusLabel = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0),
                    Foreground = (Brush)Application.Current.Resources["TextMutedBrush"]
                };
                Grid.SetColumn(_relayStatusLabel, 1);

                relayButtonRow.Children.Add(_relayToggleBtn);
                relayButtonRow.Children.Add(_relayStatusLabel);
                relayPanel.Children.Add(relayButtonRow);

                relayCard.Child = relayPanel;
                panel.Children.Add(relayCard);
                panel.Children.Add(MakeSpacer(24));
            }

            // ── Cameras 1-4 ──
            panel.Children.Add(MakeSectionHeading("Cameras"));

            // Card i stores its controls at index i of every per-camera array, so the card order
            // defines the slot numbers used by Load and Save.
            for (int i = 0; i < 4; i++)
            {
                panel.Children.Add(BuildCameraCard(i));
                panel.Children.Add(MakeSpacer(20));
            }

            var saveBtn = new Button
            {
                Content             = "Save Settings",
                Style               = (Style)Application.Current.Resources["PrimaryButtonStyle"],
                Width               = 160,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin              = new Thickness(0, 8, 0, 0)
            };
            // Save writes the discovery fields and all four cameras in one pass, then raises
            // SettingsApplied.
            saveBtn.Click += (_, _) => Save();
            panel.Children.Add(saveBtn);

            content.Content = panel;

            root.Children.Add(header);
            root.Children.Add(content);

            // ── Two-column layout: settings (left) + setup preview (right) ──
            var mainGrid = new Grid();
            // Three columns: the settings take the remaining width, then a 20-pixel gap, then a
            // fixed 420-pixel preview column.
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420, GridUnitType.Pixel) });

            // root holds the header row and the scrolling settings panel. Both sit in the left
            // column.
            Grid.SetColumn(root, 0);
            mainGrid.Children.Add(root);

            var previewCol = BuildSetupPreviewPanel();
            Grid.SetColumn(previewCol, 2);
            mainGrid.Children.Add(previewCol);

            Content = mainGrid;

            // Load fills the controls first. RefreshSourceDropdowns then selects each saved source
            // under the suppression flag, so the initial selection doesn't save or restart
            // anything. Previews are started by the Loaded handler, not here.
            Load();
            // Initialize runs with the current settings before Sources is read by the dropdown
            // refreshes below.
            NdiService.Initialize(App.Current.Settings.Ptz);
            NdiService.SourcesChanged += OnNdiSourcesChanged;
            RefreshSourceDropdowns();
            RefreshRelaySourceDropdown();

            // SourcesChanged is a static event. Unsubscribing here stops a detached screen from
            // rebuilding its combos, and the preview receivers are disposed while the screen isn't
            // shown.
            Unloaded += (_, _) =>
            {
                NdiService.SourcesChanged -= OnNdiSourcesChanged;
                StopSetupPreviews();
            };
            // Besides resubscribing, Loaded also restarts previews, so receivers only run while
            // the control is in the visual tree.
            Loaded += (_, _) =>
            {
                // Back after Unloaded: subscribe again (removing first, so the first Loaded doesn't subscribe twice).
                NdiService.SourcesChanged -= OnNdiSourcesChanged;
                NdiService.SourcesChanged += OnNdiSourcesChanged;
                RefreshSourceDropdowns();
                RefreshRelaySourceDropdown();
                StartSetupPreviews();
            };

            // Relay state belongs to the main window. The subscription follows the same
            // remove-then-add pattern on Loaded and is skipped entirely when the main window isn't
            // a MainWindow.
            if (Application.Current.MainWindow is MainWindow relayMw)
            {
                // Shows the current relay state at once, since the state-changed event fires only
                // on later changes.
                UpdateRelayUi(relayMw.IsNdiSourceRelayActive);
                relayMw.NdiSourceRelayStateChanged += UpdateRelayUi;
                Unloaded += (_, _) => relayMw.NdiSourceRelayStateChanged -= UpdateRelayUi;
                Loaded += (_, _) =>
                {
                    relayMw.NdiSourceRelayStateChanged -= UpdateRelayUi;
                    relayMw.NdiSourceRelayStateChanged += UpdateRelayUi;
                    UpdateRelayUi(relayMw.IsNdiSourceRelayActive);
                };
            }

            // Restart the preview receivers whenever settings are applied
            SettingsApplied += (_, _) => StartSetupPreviews();
        }

        // ── Build camera card ──
        private UIElement BuildCameraCard(int i)
        {
            // Builds a header row (chevron, title, Enabled box) and a body that starts collapsed.
            // Every handler captures the parameter i, which is fixed per call, so each card keeps
            // its own slot.
            var card = MakeCard();
            var content = new StackPanel();

            var headerGrid = new Grid
            {
                Cursor = System.Windows.Input.Cursors.Hand
            };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var chevron = new TextBlock
            {
                Text       = "▼",
                FontSize   = 10,
                Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
                VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(chevron, 0);

            // The settings list can be shorter than four, so cam may be null. The title then falls
            // back to "Camera n", with n being i + 1.
            var cam = App.Current.Settings.Ptz.Cameras.Count > i
                ? App.Current.Settings.Ptz.Cameras[i]
                : null;

            var title = new TextBlock
            {
                Text              = cam?.DisplayName ?? $"Camera {i + 1}",
                Style             = (Style)Application.Current.Resources["CardHeadingStyle"],
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);

            _enabledCb[i] = MakeCheckBox("Enabled");
            Grid.SetColumn(_enabledCb[i], 2);

            headerGrid.Children.Add(chevron);
            headerGrid.Children.Add(title);
            headerGrid.Children.Add(_enabledCb[i]);
            content.Children.Add(headerGrid);

            var body = new StackPanel();
            // Per-card local captured by the header click handler. It starts false to match the
            // collapsed body and the "▶" chevron set below.
            bool expanded = false;
            body.Visibility = Visibility.Collapsed;

            headerGrid.MouseLeftButtonUp += (_, e) =>
            {
                // A CheckBox is a ToggleButton, so a click whose original source is a ToggleButton
                // leaves expansion unchanged and ticking Enabled doesn't fold the card.
                if (e.OriginalSource is System.Windows.Controls.Primitives.ToggleButton) return;
                expanded = !expanded;
                body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
                chevron.Text = expanded ? "▼" : "▶";
            };
            // Replaces the "▼" from the initializer so a collapsed card shows "▶".
            chevron.Text = "▶";

            body.Children.Add(MakeSpacer(16));
            body.Children.Add(MakeFieldLabel("NDI SOURCE"));
            var ndiRow = new Grid();
            ndiRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ndiRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _ndiSourceCombo[i] = new ComboBox
            {
                IsEditable  = false,
                Background  = (Brush)Application.Current.Resources["SurfaceBrush"],
                Foreground  = (Brush)Application.Current.Resources["TextSecondaryBrush"],
                BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                FontFamily  = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize    = (double)Application.Current.Resources["FontSizeBody"],
                Padding     = new Thickness(8, 6, 8, 6)
            };
            Grid.SetColumn(_ndiSourceCombo[i], 0);

            // A real pick copies the source name into the display-name box and applies it at once
            // through ApplySourceChange, without Save. Picks made under the suppression flag and
            // the placeholder are ignored.
            _ndiSourceCombo[i].SelectionChanged += (_, _) =>
            {
                if (_suppressSelectionChanged) return;
                if (_ndiSourceCombo[i].SelectedItem is string sel && !string.IsNullOrEmpty(sel) && sel != _placeholderText)
                {
                    // Overwrites any name typed earlier. The TextChanged handler then updates the
                    // card title and the preview label too.
                    _namebox[i].Text = sel;
                    ApplySourceChange(i, sel);
                }
            };

            var ndiRefreshBtn = new Button
            {
                Content    = "Refresh",
                Style      = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                Height     = 34,
                Margin     = new Thickness(6, 0, 0, 0),
                Padding    = new Thickness(10, 0, 10, 0),
                ToolTip    = "Refresh NDI source list",
                VerticalAlignment = VerticalAlignment.Center
            };
            // Each card's Refresh button rebuilds all four camera combos, not just this card's.
            ndiRefreshBtn.Click += (_, _) => RefreshSourceDropdowns();
            Grid.SetColumn(ndiRefreshBtn, 1);

            ndiRow.Children.Add(_ndiSourceCombo[i]);
            ndiRow.Children.Add(ndiRefreshBtn);
            body.Children.Add(ndiRow);
            body.Children.Add(MakeSpacer(16));

            body.Children.Add(MakeFieldLabel("DISPLAY NAME"));
            _namebox[i] = MakeTextBox($"Camera {i + 1}");
            body.Children.Add(_namebox[i]);
            body.Children.Add(MakeSpacer(16));

            // Keeps the card title and the preview tile label in step with the box. Blank or
            // whitespace text shows "Camera n" there, but Save still stores the trimmed, possibly
            // empty text.
            _namebox[i].TextChanged += (_, _) =>
            {
                var name = _namebox[i].Text.Trim();
                var displayName = name.Length > 0 ? name : $"Camera {i + 1}";
                title.Text = displayName;
                _setupNameLabels[i].Text = displayName;
            };

            body.Children.Add(MakeFieldLabel("MANUAL IP OVERRIDE"));
            body.Children.Add(MakeHint("For cameras on a different subnet. Leave blank to use mDNS discovery only."));
            _manualIpBox[i] = MakeTextBox("e.g. 192.168.10.20");
            body.Children.Add(_manualIpBox[i]);
            body.Children.Add(MakeSpacer(16));

            body.Children.Add(MakeFieldLabel("VISCA IP ADDRESS"));
            body.Children.Add(MakeHint("For absolute position control. FoMaKo default port 1259, AVKANS default 5678."));
            var viscaRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            _viscaIpBox[i] = MakeTextBox("e.g. 192.168.10.20");
            _viscaIpBox[i].Width = 200;
            // The VISCA address is saved on focus loss, without waiting for Save. It is written
            // only when a settings entry already exists for the slot and the trimmed text differs.
            // The format isn't checked.
            _viscaIpBox[i].LostFocus += (_, _) =>
            {
                var camCfg = App.Current.Settings.Ptz.Cameras.Count > i
                    ? App.Current.Settings.Ptz.Cameras[i] : null;
                if (camCfg != null && camCfg.ViscaIpAddress != _viscaIpBox[i].Text.Trim())
                {
                    camCfg.ViscaIpAddress = _viscaIpBox[i].Text.Trim();
                    App.Current.SaveSettingsAsync();
                }
            };
            viscaRow.Children.Add(_viscaIpBox[i]);

            var portLabel = new TextBlock
            {
                Text = "  Port:",
                Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
                FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 4, 0)
            };
            viscaRow.Children.Add(portLabel);

            _viscaPortBox[i] = MakeTextBox("1259");
            _viscaPortBox[i].Width = 70;
            // The port is saved on focus loss only if it parses as a positive int. For example,
            // "abc" or "0" leaves the stored port unchanged while the box keeps the typed text.
            _viscaPortBox[i].LostFocus += (_, _) =>
            {
                var camCfg = App.Current.Settings.Ptz.Cameras.Count > i
                    ? App.Current.Settings.Ptz.Cameras[i] : null;
                if (camCfg != null && int.TryParse(_viscaPortBox[i].Text, out int port) && port > 0
                    && camCfg.ViscaPort != port)
                {
                    camCfg.ViscaPort = port;
                    App.Current.SaveSettingsAsync();
                }
            };
            viscaRow.Children.Add(_viscaPortBox[i]);
            body.Children.Add(viscaRow);
            body.Children.Add(MakeSpacer(16));

            body.Children.Add(MakeFieldLabel("CONNECTION TIMEOUT (ms)"));
            // Read only by Save, which keeps the previous timeout when the text isn't a positive
            // integer.
            _timeoutBox[i] = MakeTextBox("5000");
            _timeoutBox[i].MaxWidth = 120;
            _timeoutBox[i].HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(_timeoutBox[i]);
            body.Children.Add(MakeSpacer(20));

            var defaultsLabel = new TextBlock
            {
                Text       = "DEFAULTS ON CONNECT",
                Style      = (Style)Application.Current.Resources["LabelStyle"],
                Margin     = new Thickness(0, 0, 0, 10),
                Foreground = (Brush)Application.Current.Resources["TextMutedBrush"]
            };
            body.Children.Add(defaultsLabel);

            var defaultsWrap = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            _autoFocusCb[i] = MakeCheckBox("Auto-focus");
            _autoFocusCb[i].Margin = new Thickness(0, 0, 24, 8);
            defaultsWrap.Children.Add(_autoFocusCb[i]);

            _autoExposureCb[i] = MakeCheckBox("Auto-exposure");
            _autoExposureCb[i].Margin = new Thickness(0, 0, 24, 8);
            defaultsWrap.Children.Add(_autoExposureCb[i]);

            body.Children.Add(defaultsWrap);

            var wbRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Center };
            wbRow.Children.Add(new TextBlock { Text = "White balance", Style = (Style)Application.Current.Resources["LabelStyle"], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _whiteBalanceCb[i] = new ComboBox { Width = 130, Background = (System.Windows.Media.Brush)Application.Current.Resources["SurfaceBrush"], Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextSecondaryBrush"], BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["BorderDefaultBrush"] };
            // The item order here must match the index switch in Load. Save stores the selected
            // string itself.
            foreach (string wb in new[] { "Auto", "Indoor", "Outdoor", "Manual" })
                _whiteBalanceCb[i].Items.Add(wb);
            _whiteBalanceCb[i].SelectedIndex = 0;
            wbRow.Children.Add(_whiteBalanceCb[i]);
            body.Children.Add(wbRow);

            body.Children.Add(MakeSpacer(16));
            body.Children.Add(MakeFieldLabel("DEFAULT MOVE SPEED"));
            body.Children.Add(MakeHint("Speed used when a cue moves this camera to a preset. 0.0 = slowest, 1.0 = fastest."));
            var speedRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            // The slider range 0.0–1.0 is the value stored as MoveSpeed.
            _speedSlider[i] = new Slider
            {
                Minimum = 0.0, Maximum = 1.0,
                SmallChange = 0.05, LargeChange = 0.1,
                Width = 260,
                VerticalAlignment = VerticalAlignment.Center
            };
            _speedLabel[i] = new TextBlock
            {
                Text              = "0.50",
                Style             = (Style)Application.Current.Resources["MetaStyle"],
                Foreground        = (Brush)Application.Current.Resources["NumericValueBrush"],
                FontSize          = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(10, 0, 0, 0),
                MinWidth          = 36
            };
            // Shows the value with two decimals, for example 0.456 as "0.46". Load also sets the
            // label directly.
            _speedSlider[i].ValueChanged += (_, e) => _speedLabel[i].Text = e.NewValue.ToString("F2");
            speedRow.Children.Add(_speedSlider[i]);
            speedRow.Children.Add(_speedLabel[i]);
            body.Children.Add(speedRow);

            content.Children.Add(body);
            card.Child = content;
            return card;
        }

        /// <summary>
        /// Builds one tile grid per slot: a label bar with name and status, and a 16:9 video box
        /// with a placeholder under the image. It saves the tile grid, labels and image into the
        /// per-slot arrays, because StartSetupPreviews and ToggleHomeControls work on them later.
        /// </summary>
        private UIElement BuildSetupPreviewPanel()
        {
            var bg = (System.Windows.Media.Brush)Application.Current.Resources["AppBackgroundBrush"];
            var stack = _previewStack = new StackPanel { Background = bg, Margin = new Thickness(0) };
            var cfg = App.Current.Settings.Ptz;
            for (int i = 0; i < 4; i++)
            {
                // May be null when settings list fewer than four cameras. The labels then use
                // "Camera n" and the placeholder reads "Disabled".
                var cam = cfg.Cameras.Count > i ? cfg.Cameras[i] : null;

                // One grid per camera — tile row + video row
                var tileGrid = new Grid();
                tileGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                tileGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _setupTileGrids[i] = tileGrid;

                // Tile row (label bar) — top border separates tiles after the first
                var tileBar = new Border
                {
                    Background        = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
                    BorderBrush       = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                    BorderThickness   = new Thickness(0, i == 0 ? 0 : 1, 0, 0),
                    Padding           = new Thickness(10, 5, 10, 5)
                };
                var tileInner = new Grid();
                tileInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                tileInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                _setupNameLabels[i] = new TextBlock
                {
                    Text       = cam?.DisplayName ?? $"Camera {i + 1}",
                    Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                    FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"],
                    FontSize   = 11,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                tileInner.Children.Add(_setupNameLabels[i]);

                _setupStatusLabel[i] = new TextBlock
                {
                    Text       = "",
                    Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
                    FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"],
                    FontSize   = 10,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(_setupStatusLabel[i], 1);
                tileInner.Children.Add(_setupStatusLabel[i]);

                tileBar.Child = tileInner;
                Grid.SetRow(tileBar, 0);
                tileGrid.Children.Add(tileBar);

                // Video row — 16:9 height derived from the container width so the image
                // is never cropped.
                var videoContainer = new Grid
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x08, 0x08, 0x08)),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                // The text reflects the settings at build time only, because no reference to this
                // TextBlock is kept for later updates.
                var placeholder = new TextBlock
                {
                    Text              = cam?.Enabled == true ? "Connecting…" : "Disabled",
                    Style             = (Style)Application.Current.Resources["MetaStyle"],
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center
                };

                // The receiver created in StartSetupPreviews renders into this Image.
                // StopSetupPreviews clears its Source.
                _setupImages[i] = new Image
                {
                    Stretch = Stretch.Uniform // maintains 16:9 frame aspect ratio; image always fits box
                };
                RenderOptions.SetBitmapScalingMode(_setupImages[i], BitmapScalingMode.Linear);

                videoContainer.Children.Add(placeholder);
                // Added after the placeholder, so it draws on top. The placeholder shows only
                // while the image has no source.
                videoContainer.Children.Add(_setupImages[i]);

                // Set height = width × 9/16 so the 16:9 box exactly fits — no cropping
                int capturedI = i;
                // For example, a 400-pixel-wide box becomes 225 pixels high, which fits a 16:9
                // frame exactly under Uniform stretch.
                videoContainer.SizeChanged += (_, e) =>
                {
                    // A zero width occurs before layout, and setting the height then would
                    // collapse the box.
                    if (e.NewSize.Width > 0)
                        videoContainer.Height = e.NewSize.Width * 9.0 / 16.0;
                };

                // Single left-click: toggle the home controls panel for this camera
                videoContainer.MouseLeftButtonUp += (_, _) =>
                    ToggleHomeControls(capturedI);

                Grid.SetRow(videoContainer, 1);
                tileGrid.Children.Add(videoContainer);

                stack.Children.Add(tileGrid);
            }

            // The scroller is needed because four tiles plus an open home panel can exceed the
            // window height.
            var setupScroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = stack
            };

            return new Border
            {
                BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                BorderThickness = new Thickness(1, 0, 0, 0),
                Child           = setupScroller
            };
        }

        /// <summary>
        /// Any open panel is removed first. A click on the tile that owns it only closes it.
        /// Otherwise a new panel opens for the clicked slot, but only when its receiver is
        /// connected.
        /// </summary>
        private void ToggleHomeControls(int camIndex)
        {
            if (_previewStack == null) return;

            // Remove any currently open panel
            if (_homeControlsPanel != null)
            {
                _previewStack.Children.Remove(_homeControlsPanel);
                _homeControlsPanel = null;
                // If clicking the same camera, just close it and return
                if (_homeEditCam == camIndex) { _homeEditCam = -1; return; }
            }

            // Only open for connected cameras
            var receiver = _setupReceivers[camIndex];
            // With no live receiver nothing opens. Any previous panel stays closed and
            // _homeEditCam keeps its old value.
            if (receiver == null || receiver.RecvHandle == IntPtr.Zero || !receiver.IsConnected) return;

            _homeEditCam = camIndex;
            _homeControlsPanel = BuildHomeControls(camIndex);

            // Insert immediately after the selected tile grid in the stack
            int insertAt = _previewStack.Children.IndexOf(_setupTileGrids[camIndex]) + 1;
            _previewStack.Children.Insert(insertAt, _homeControlsPanel);
        }

        /// <summary>
        /// Every control reads _setupReceivers[camIndex] when it fires, not when the panel is
        /// built, so the panel keeps working after previews restart with a new receiver.
        /// </summary>
        private Border BuildHomeControls(int camIndex)
        {
            System.Windows.Controls.Slider spSlider;
            System.Windows.Controls.Slider zoomPosSlider;
            TextBlock homeLabel;

            var outerPanel = new StackPanel { Margin = new Thickness(12, 8, 12, 8) };

            var controlsGrid = new Grid();
            controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // D-pad
            controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            controlsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // zoom

            // D-pad grid
            var dpadGrid = new Grid();
            // 3 rows × 3 cols; the centre cell stays empty
            for (int r = 0; r < 3; r++)
                dpadGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < 3; c++)
                dpadGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Arguments are grid row, grid column, slot, pan direction and tilt direction. Up is
            // tilt +1, and the centre cell (1,1) stays empty.
            AddSetupDPadButton(dpadGrid, "/Images/move_up.png", 0, 1, camIndex, 0f, 1f);
            AddSetupDPadButton(dpadGrid, "/Images/move_down.png", 2, 1, camIndex, 0f, -1f);
            AddSetupDPadButton(dpadGrid, "/Images/move_left.png", 1, 0, camIndex, -1f, 0f);
            AddSetupDPadButton(dpadGrid, "/Images/move_right.png", 1, 2, camIndex, 1f, 0f);

            Grid.SetColumn(dpadGrid, 0);
            controlsGrid.Children.Add(dpadGrid);

            // Zoom panel (stacked vertically)
            var zoomStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var zoomBtnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            zoomBtnRow.Children.Add(MakeSetupHoldButton("W −", camIndex, isWide: true));
            zoomBtnRow.Children.Add(new Border { Width = 8 });
            zoomBtnRow.Children.Add(MakeSetupHoldButton("T +", camIndex, isWide: false));
            zoomStack.Children.Add(new TextBlock { Text = "ZOOM", Foreground = (Brush)Application.Current.Resources["TextMutedBrush"], FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"], FontSize = 10, Margin = new Thickness(0, 0, 0, 4) });
            zoomStack.Children.Add(zoomBtnRow);

            zoomStack.Children.Add(new TextBlock { Text = "SPEED", Foreground = (Brush)Application.Current.Resources["TextMutedBrush"], FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"], FontSize = 10, Margin = new Thickness(0, 4, 0, 4) });
            // The minimum of 0.05 keeps a held button from sending zero speed. This slider becomes
            // _setupSpeedSlider and replaces any slider from an earlier panel.
            spSlider = new System.Windows.Controls.Slider { Minimum = 0.05, Maximum = 1.0, Value = 0.5, SmallChange = 0.05, LargeChange = 0.1, Width = 120 };
            spSlider.Tag = 0.5;
            spSlider.ValueChanged += (_, e) => spSlider.Tag = e.NewValue;
            _setupSpeedSlider = spSlider;
            zoomStack.Children.Add(spSlider);

            zoomStack.Children.Add(new TextBlock { Text = "ZOOM POSITION", Foreground = (Brush)Application.Current.Resources["TextMutedBrush"], FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"], FontSize = 10, Margin = new Thickness(0, 8, 0, 4) });
            var zoomSliderRow = new Grid { Width = 120 };
            zoomSliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            zoomSliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            zoomSliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var wLabel = new TextBlock { Text = "W", FontSize = 10, Foreground = (Brush)Application.Current.Resources["TextMutedBrush"], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
            var tLabel = new TextBlock { Text = "T", FontSize = 10, Foreground = (Brush)Application.Current.Resources["TextMutedBrush"], VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };

            // Each change sends an absolute zoom value between 0 and 1, wide at the W label and
            // tele at the T label. The starting 0.5 is set before the handler is attached, so it
            // isn't sent and doesn't reflect the camera's actual zoom.
            zoomPosSlider = new System.Windows.Controls.Slider { Minimum = 0, Maximum = 1.0, Value = 0.5, SmallChange = 0.01, LargeChange = 0.1 };
            zoomPosSlider.ValueChanged += (_, e) =>
            {
                var r = _setupReceivers[camIndex];
                if (r?.RecvHandle != IntPtr.Zero && r != null)
                    NdiService.NDIlib_recv_ptz_zoom(r.RecvHandle, (float)e.NewValue);
            };

            Grid.SetColumn(wLabel, 0);
            Grid.SetColumn(zoomPosSlider, 1);
            Grid.SetColumn(tLabel, 2);
            zoomSliderRow.Children.Add(wLabel);
            zoomSliderRow.Children.Add(zoomPosSlider);
            zoomSliderRow.Children.Add(tLabel);
            zoomStack.Children.Add(zoomSliderRow);

            Grid.SetColumn(zoomStack, 2);
            controlsGrid.Children.Add(zoomStack);

            outerPanel.Children.Add(controlsGrid);

            // Home position row
            var cam = App.Current.Settings.Ptz.Cameras[camIndex];
            // A VISCA position string takes priority, then a preset of 0 or more, otherwise no
            // home. For example, HomePreset 99 with HomeZoom 0.5 shows "Home: Preset 99 (Zoom
            // 0.50)".
            homeLabel = new TextBlock
            {
                Text = !string.IsNullOrEmpty(cam.HomeViscaPosition)
                    ? $"Home: VISCA {cam.HomeViscaPosition}"
                    : cam.HomePreset >= 0
                        ? $"Home: Preset {cam.HomePreset} (Zoom {cam.HomeZoom:F2})"
                        : "No home position set",
                Foreground  = (Brush)Application.Current.Resources["TextMutedBrush"],
                FontFamily  = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize    = 11,
                Margin      = new Thickness(0, 10, 0, 4)
            };
            outerPanel.Children.Add(homeLabel);

            var homeBtnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            var setHomeBtn = new Button
            {
                Content = "⌂  Set Home Position",
                Style   = (Style)Application.Current.Resources["PrimaryButtonStyle"],
                Padding = new Thickness(14, 8, 14, 8)
            };
            // Async because the VISCA query goes over the network. The UI stays responsive while
            // it waits.
            setHomeBtn.Click += async (_, _) =>
            {
                var camCfg = App.Current.Settings.Ptz.Cameras[camIndex];

                // Prefer the VISCA pan-tilt + zoom position when a VISCA address is configured
                if (!string.IsNullOrWhiteSpace(camCfg.ViscaIpAddress))
                {
                    // A null result means the query failed. The code then falls through to the NDI
                    // preset path below instead of giving up.
                    string? posStr = await ViscaService.QueryPositionStringAsync(camCfg.ViscaIpAddress, camCfg.ViscaPort);
                    if (posStr != null)
                    {
                        camCfg.HomeViscaPosition = posStr;
                        // -1 marks preset and zoom as unused, so the VISCA string is the only home
                        // record, matching the label priority in the text above.
                        camCfg.HomePreset = -1;
                        camCfg.HomeZoom = -1;
                        App.Current.SaveSettingsAsync();
                        homeLabel.Text = $"Home: VISCA {posStr}";
                        // After a successful set, the panel closes and the state is reset to "none
                        // open", as if the tile had been clicked again.
                        if (_previewStack != null && _homeControlsPanel != null)
                        {
                            _previewStack.Children.Remove(_homeControlsPanel);
                            _homeControlsPanel = null;
                            _homeEditCam = -1;
                        }
                        return;
                    }
                }

                // Fallback: NDI store_preset to slot 99 (no VISCA configured or VISCA read failed)
                var receiver = _setupReceivers[camIndex];
                // Without a receiver nothing is stored and the label keeps its old text.
                if (receiver == null || receiver.RecvHandle == IntPtr.Zero) return;

                // Stores the camera's current position into slot 99 on the camera itself. The zoom
                // is recorded from the slider, which is the last value this panel sent, not a
                // reading from the camera.
                NdiService.NDIlib_recv_ptz_store_preset(receiver.RecvHandle, 99);
                camCfg.HomePreset = 99;
                camCfg.HomeZoom = zoomPosSlider.Value;
                camCfg.HomeViscaPosition = string.Empty;
                App.Current.SaveSettingsAsync();
                homeLabel.Text = $"Home: Preset {99} (Zoom {zoomPosSlider.Value:F2})";
                if (_previewStack != null && _homeControlsPanel != null)
                {
                    _previewStack.Children.Remove(_homeControlsPanel);
                    _homeControlsPanel = null;
                    _homeEditCam = -1;
                }
            };
            homeBtnRow.Children.Add(setHomeBtn);

            var clearHomeBtn = new Button
            {
                Content = "Clear Home",
                Style   = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                Padding = new Thickness(14, 8, 14, 8),
                Margin  = new Thickness(8, 0, 0, 0)
            };
            // Resets all three home fields to the "no home" values used in the label logic. Unlike
            // setting a home, this leaves the panel open.
            clearHomeBtn.Click += (_, _) =>
            {
                var camCfg = App.Current.Settings.Ptz.Cameras[camIndex];
                camCfg.HomePreset = -1;
                camCfg.HomeZoom = -1;
                camCfg.HomeViscaPosition = string.Empty;
                App.Current.SaveSettingsAsync();
                homeLabel.Text = "No home position set";
            };
            homeBtnRow.Children.Add(clearHomeBtn);

            outerPanel.Children.Add(homeBtnRow);

            // Top and bottom borders separate the inserted panel from the tiles above and below
            // it.
            return new Border
            {
                Background  = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
                BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                BorderThickness = new Thickness(0, 1, 0, 1),
                Child = outerPanel
            };
        }

        /// <summary>
        /// A press starts a continuous pan/tilt at the current speed, and release stops it. The
        /// image comes from a relative URI, so the path must exist as an application resource.
        /// </summary>
        private void AddSetupDPadButton(Grid grid, string imagePath, int row, int col, int camIndex, float panDir, float tiltDir)
        {
            var img = new Image
            {
                Source  = new BitmapImage(new Uri(imagePath, UriKind.Relative)),
                Width   = 44,
                Height  = 44,
                Stretch = Stretch.Uniform
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

            var btn = new Button
            {
                Content         = img,
                Background      = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding         = new Thickness(1),
                Margin          = new Thickness(1),
                Cursor          = System.Windows.Input.Cursors.Hand
            };

            // Preview (tunnelling) events are used because Button handles the bubbling
            // left-button-down for its own click logic, so that event wouldn't reach a plain
            // handler.
            btn.PreviewMouseLeftButtonDown += (_, _) =>
            {
                var receiver = _setupReceivers[camIndex];
                if (receiver?.RecvHandle == IntPtr.Zero || receiver == null) return;
                // Reversed tilt flips only the tilt sign. For example, "up" at speed 0.5 with
                // reversal on sends pan 0, tilt -0.5.
                bool invert = App.Current.Settings.Ptz.TiltReversed;
                float spd = (float)(_setupSpeedSlider?.Value ?? 0.5);
                float effTilt = tiltDir * (invert ? -1 : 1);
                // Direction times speed. For example, "left" at speed 0.3 sends pan -0.3, tilt 0.
                NdiService.NDIlib_recv_ptz_pan_tilt_speed(receiver.RecvHandle, panDir * spd, effTilt * spd);
            };
            btn.PreviewMouseLeftButtonUp += (_, _) => SendSetupStop(camIndex);
            // Moving off the button while the left button is still down also stops the camera, so
            // a press that ends elsewhere can't leave it moving.
            btn.MouseLeave += (_, _) =>
            {
                if (Mouse.LeftButton == MouseButtonState.Pressed) SendSetupStop(camIndex);
            };

            Grid.SetRow(btn, row);
            Grid.SetColumn(btn, col);
            grid.Children.Add(btn);
        }

        /// <summary>
        /// Zoom counterpart of the D-pad buttons. Wide sends a negative speed and tele a positive
        /// one, both scaled by the shared speed slider.
        /// </summary>
        private Button MakeSetupHoldButton(string label, int camIndex, bool isWide)
        {
            var btn = new Button
            {
                Content = label,
                Style   = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                FontSize = 12,
                Padding  = new Thickness(10, 6, 10, 6),
                MinWidth = 50
            };

            btn.PreviewMouseLeftButtonDown += (_, _) =>
            {
                float spd = (float)(_setupSpeedSlider?.Value ?? 0.5);
                // For example, speed 0.4 sends -0.4 for "W −" and 0.4 for "T +".
                float zoomSpd = isWide ? -spd : spd;
                var receiver = _setupReceivers[camIndex];
                if (receiver?.RecvHandle != IntPtr.Zero && receiver != null)
                    NdiService.NDIlib_recv_ptz_zoom_speed(receiver.RecvHandle, zoomSpd);
            };
            btn.PreviewMouseLeftButtonUp += (_, _) => SendSetupStop(camIndex);
            btn.MouseLeave += (_, _) =>
            {
                if (Mouse.LeftButton == MouseButtonState.Pressed) SendSetupStop(camIndex);
            };

            return btn;
        }

        /// <summary>
        /// Zeroes pan, tilt and zoom together, so one stop handler serves every hold button
        /// whichever motion it started.
        /// </summary>
        private void SendSetupStop(int camIndex)
        {
            var r = _setupReceivers[camIndex];
            if (r?.RecvHandle == IntPtr.Zero || r == null) return;
            NdiService.NDIlib_recv_ptz_pan_tilt_speed(r.RecvHandle, 0f, 0f);
            NdiService.NDIlib_recv_ptz_zoom_speed(r.RecvHandle, 0f);
        }

        /// <summary>
        /// Disposes any existing receivers first, so each slot never has more than one. It
        /// re-initialises NdiService with current settings and opens a receiver for every enabled
        /// slot that has a source name.
        /// </summary>
        private void StartSetupPreviews()
        {
            StopSetupPreviews();
            var cfg = App.Current.Settings.Ptz;
            NdiService.Initialize(cfg);

            for (int i = 0; i < 4; i++)
            {
                var cam = cfg.Cameras.Count > i ? cfg.Cameras[i] : null;
                // A disabled or unassigned slot shows "Disabled" and its receiver slot stays null,
                // so the PTZ handlers do nothing for it.
                if (cam?.Enabled != true || string.IsNullOrWhiteSpace(cam.NdiSourceName))
                {
                    _setupStatusLabel[i].Text = "Disabled";
                    continue;
                }

                _setupStatusLabel[i].Text = "Connecting…";
                int idx = i;

                // The URL may be null. The receiver is given both the name and whatever URL
                // discovery knows.
                string? sourceUrl = NdiService.GetUrlForSource(cam.NdiSourceName);
                // Renders into this slot's preview Image, with audio capture turned off.
                var receiver = new NdiVideoReceiver(cam.NdiSourceName, _setupImages[i], sourceUrl, captureAudio: false);
                _setupReceivers[i] = receiver;

                // The handler captures idx, a per-iteration copy, rather than the shared loop
                // variable i.
                receiver.ConnectionStateChanged += (connected) =>
                {
                    _setupStatusLabel[idx].Text = connected ? "● Live" : "● Offline";
                    _setupStatusLabel[idx].Foreground = connected
                        ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0xbb, 0x55))
                        : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xcc, 0x33, 0x33));
                };
            }
        }

        /// <summary>
        /// Each slot is nulled before its receiver is disposed, so PTZ handlers firing meanwhile
        /// see null and return. The image and status are cleared for every slot, including ones
        /// that had no receiver.
        /// </summary>
        private void StopSetupPreviews()
        {
            for (int i = 0; i < 4; i++)
            {
                var r = _setupReceivers[i];
                _setupReceivers[i] = null;
                _setupImages[i].Source = null;
                _setupStatusLabel[i].Text = "";
                // Dispose on a background thread
                if (r != null)
                    Task.Run(r.Dispose);
            }
        }

        /// <summary>
        /// The sources argument isn't used. Both refreshes read NdiService.Sources themselves.
        /// </summary>
        private void OnNdiSourcesChanged(IReadOnlyList<string> sources)
        {
            RefreshSourceDropdowns();
            RefreshRelaySourceDropdown();
        }

        /// <summary>
        /// Rebuilds each camera combo as placeholder, then discovered sources, then the saved
        /// source if it wasn't discovered, and reselects the saved one. The try/finally makes sure
        /// an exception can't leave the suppression flag set.
        /// </summary>
        private void RefreshSourceDropdowns()
        {
            var sources = NdiService.Sources;
            var cfg = App.Current.Settings.Ptz;

            _suppressSelectionChanged = true;
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    var combo = _ndiSourceCombo[i];
                    // A combo whose list is open is skipped, so the items don't change under the
                    // user. It catches up on the next refresh.
                    if (combo.IsDropDownOpen) continue;

                    // The saved name comes from settings, not from the combo. A user pick has
                    // already been written there by ApplySourceChange.
                    string saved = cfg.Cameras.Count > i ? cfg.Cameras[i].NdiSourceName : string.Empty;

                    combo.Items.Clear();
                    combo.Items.Add(_placeholderText);
                    foreach (var s in sources)
                        combo.Items.Add(s);
                    // Keep a camera that isn't discovered right now, so Save doesn't clear it
                    if (!string.IsNullOrEmpty(saved) && !sources.Contains(saved))
                        combo.Items.Add(saved);

                    // For example, with saved "X" not discovered, "X" is appended above and then
                    // matched and selected. An empty saved name matches nothing, so the
                    // placeholder is selected.
                    var match = combo.Items.OfType<string>().FirstOrDefault(s => s == saved && s != _placeholderText);
                    combo.SelectedItem = match ?? _placeholderText;
                }
            }
            finally
            {
                _suppressSelectionChanged = false;
            }
        }

        /// <summary>
        /// Pads the camera list with default entries up to camIdx. For example, with a count of 1
        /// and camIdx 2, it adds "Camera 2" and "Camera 3". It then sets the source, saves and
        /// raises SettingsApplied, which restarts all four previews.
        /// </summary>
        private void ApplySourceChange(int camIdx, string sourceName)
        {
            var cfg = App.Current.Settings.Ptz;
            while (cfg.Cameras.Count <= camIdx)
                cfg.Cameras.Add(new PtzCameraConfig
                {
                    DisplayName = $"Camera {cfg.Cameras.Count + 1}"
                });

            cfg.Cameras[camIdx].NdiSourceName = sourceName;
            App.Current.SaveSettingsAsync();
            SettingsApplied?.Invoke(this, EventArgs.Empty);
        }

        // ── External source → Screen 1 relay ────────────────────────────────────────

        private void RefreshRelaySourceDropdown()
        {
            if (_relaySourceCombo == null) return;
            // Like the camera combos, an open dropdown is left alone until the next refresh.
            if (_relaySourceCombo.IsDropDownOpen) return;

            var sources = NdiService.Sources;
            // The current on-screen pick wins over the stored ExternalRelaySourceName, so a
            // refresh doesn't undo an unsaved choice.
            string current = _relaySourceCombo.SelectedItem is string sel && sel != _relayPlaceholderText
                             ? sel : App.Current.Settings.Ptz.ExternalRelaySourceName;

            _relaySourceCombo.Items.Clear();
            _relaySourceCombo.Items.Add(_relayPlaceholderText);
            foreach (var s in sources)
                _relaySourceCombo.Items.Add(s);

            var match = _relaySourceCombo.Items.OfType<string>()
                            .FirstOrDefault(s => s == current && s != _relayPlaceholderText);
            // Unlike the camera combos, a source that isn't discovered now isn't appended, so the
            // selection falls back to the placeholder.
            _relaySourceCombo.SelectedItem = match ?? _relayPlaceholderText;
        }

        /// <summary>
        /// Stops the relay if one is active. Otherwise it requires a real selection, persists it as
        /// ExternalRelaySourceName and starts the relay on the main window. The button text changes
        /// later, through NdiSourceRelayStateChanged.
        /// </summary>
        private void RelayToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow is not MainWindow mw) return;

            if (mw.IsNdiSourceRelayActive)
            {
                mw.StopNdiSourceRelay();
                return;
            }

            string? selectedSource = _relaySourceCombo?.SelectedItem as string;
            if (selectedSource == null || selectedSource == _relayPlaceholderText)
            {
                MessageBox.Show(Window.GetWindow(this),
                    "Choose an NDI source first.",
                    "External Source Relay", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            App.Current.Settings.Ptz.ExternalRelaySourceName = selectedSource;
            App.Current.SaveSettingsAsync();

            // The URL may be null and is passed through as is, as in StartSetupPreviews.
            string? sourceUrl = NdiService.GetUrlForSource(selectedSource);
            mw.StartNdiSourceRelay(selectedSource, sourceUrl);
        }

        /// <summary>
        /// Active with a MainWindow present shows "● Relaying" and the relay name. Every other case
        /// clears the text and restores the muted brush.
        /// </summary>
        private void UpdateRelayUi(bool active)
        {
            if (_relayToggleBtn == null || _relayStatusLabel == null) return;

            _relayToggleBtn.Content = active ? "Stop Relay" : "Start Relay";
            if (active)
            {
                var mw = Application.Current.MainWindow as MainWindow;
                if (mw != null)
                {
                    _relayStatusLabel.Text = "● Relaying " + mw.NdiSourceRelayName;
                    _relayStatusLabel.Foreground = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x22, 0xbb, 0x55));
                    return;
                }
            }

            _relayStatusLabel.Text = "";
            _relayStatusLabel.Foreground = (Brush)Application.Current.Resources["TextMutedBrush"];
        }

        // ── Load / Save ──
        private sealed class NicEntry
        {
            /// <summary>
            /// The value written to NetworkAdapterIp. It is empty for the "Auto" entry.
            /// </summary>
            public string IpAddress { get; }
            private string _display;

            public NicEntry(string displayName, string ipAddress)
            {
                _display = displayName;
                IpAddress = ipAddress;
            }

            /// <summary>
            /// The ComboBox shows items through ToString, so this is the adapter's visible caption.
            /// </summary>
            public override string ToString() => _display;
        }

        /// <summary>
        /// Defaults to the first item ("Auto"), then matches the saved IP case-insensitively. A
        /// saved adapter that no longer appears in the list leaves "Auto" selected.
        /// </summary>
        private static void SelectNic(ComboBox combo, string savedIp)
        {
            combo.SelectedIndex = 0;
            if (string.IsNullOrWhiteSpace(savedIp)) return;

            foreach (var item in combo.Items)
            {
                if (item is NicEntry entry &&
                    string.Equals(entry.IpAddress, savedIp, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = entry;
                    return;
                }
            }
        }

        private static ComboBox MakeNicCombo()
        {
            var combo = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 360,
                Background = (Brush)Application.Current.Resources["SurfaceBrush"],
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
                BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize = (double)Application.Current.Resources["FontSizeBody"],
                Padding = new Thickness(8, 6, 8, 6),
                IsEditable = false
            };

            combo.Items.Add(new NicEntry("Auto (all adapters)", string.Empty));

            try
            {
                // Adapters that are down, loopback or tunnel are filtered out here.
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
                {
                    foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        // IPv6 addresses are skipped, so each entry carries an IPv4 string.
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        combo.Items.Add(new NicEntry($"{nic.Name}  —  {addr.Address}", addr.Address.ToString()));
                    }
                }
            }
            catch
            {
                // NetworkInterface enumeration can fail on some systems — leave the combo with just "Auto"
            }

            // Auto stays selected until Load calls SelectNic with the saved address.
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Copies settings into every control. A missing camera entry is shown with a default
        /// PtzCameraConfig named "Camera n", but that default isn't added to the settings list.
        /// Source combos are handled separately by RefreshSourceDropdowns.
        /// </summary>
        private void Load()
        {
            var cfg = App.Current.Settings.Ptz;
            _showLocalCb.IsChecked   = cfg.ShowLocalSources;
            _groupFilterBox.Text     = cfg.GroupFilter;
            _extraIpsBox.Text        = cfg.ExtraIpAddresses;
            SelectNic(_nicCombo, cfg.NetworkAdapterIp);

            for (int i = 0; i < 4; i++)
            {
                var cam = cfg.Cameras.Count > i ? cfg.Cameras[i] : new PtzCameraConfig { DisplayName = $"Camera {i + 1}" };

                _enabledCb[i].IsChecked  = cam.Enabled;
                // Setting this fires TextChanged, which updates the card title and the preview
                // name label. That is why the preview panel is built before Load runs.
                _namebox[i].Text         = cam.DisplayName;
                _manualIpBox[i].Text     = cam.ManualIpAddress;
                _viscaIpBox[i].Text      = cam.ViscaIpAddress;
                _viscaPortBox[i].Text    = cam.ViscaPort.ToString();
                _timeoutBox[i].Text      = cam.ConnectionTimeoutMs.ToString();

                _autoFocusCb[i].IsChecked    = cam.AutoFocus;
                _autoExposureCb[i].IsChecked = cam.AutoExposure;
                _speedSlider[i].Value        = cam.MoveSpeed;
                // Set explicitly as well as through the slider, because assigning an unchanged
                // value raises no ValueChanged.
                _speedLabel[i].Text          = cam.MoveSpeed.ToString("F2");
                // Indexes follow the item order in BuildCameraCard. Any unrecognised or empty
                // value shows as "Auto".
                _whiteBalanceCb[i].SelectedIndex = cam.WhiteBalance switch
                {
                    "Indoor"  => 1,
                    "Outdoor" => 2,
                    "Manual"  => 3,
                    _         => 0
                };
            }
        }

        /// <summary>
        /// Writes the discovery fields, pads the camera list to four entries and overwrites each
        /// camera from its controls. It then saves and raises SettingsApplied, which restarts the
        /// previews.
        /// </summary>
        private void Save()
        {
            var cfg = App.Current.Settings.Ptz;
            cfg.ShowLocalSources = _showLocalCb.IsChecked ?? false;
            cfg.GroupFilter      = _groupFilterBox.Text.Trim();
            cfg.ExtraIpAddresses = _extraIpsBox.Text.Trim();
            cfg.NetworkAdapterIp = (_nicCombo.SelectedItem as NicEntry)?.IpAddress ?? string.Empty;
            try { NdiAdapterConfigService.SetAllowedAdapter(cfg.NetworkAdapterIp); } catch { }

            // After this loop the list has at least four entries, so the indexing below can't go
            // out of range.
            while (cfg.Cameras.Count < 4)
                cfg.Cameras.Add(new PtzCameraConfig { DisplayName = $"Camera {cfg.Cameras.Count + 1}" });

            for (int i = 0; i < 4; i++)
            {
                var cam = cfg.Cameras[i];
                cam.Enabled         = _enabledCb[i].IsChecked ?? false;
                cam.DisplayName     = _namebox[i].Text.Trim();
                var selectedItem    = _ndiSourceCombo[i].SelectedItem as string;
                // The placeholder or no selection both store an empty string, and a real pick is
                // stored trimmed.
                cam.NdiSourceName   = (selectedItem == _placeholderText ? string.Empty : selectedItem ?? string.Empty).Trim();
                cam.ManualIpAddress = _manualIpBox[i].Text.Trim();
                cam.ViscaIpAddress  = _viscaIpBox[i].Text.Trim();
                // A port that isn't a positive integer keeps the previously stored port.
                if (int.TryParse(_viscaPortBox[i].Text, out int viscaPort) && viscaPort > 0)
                    cam.ViscaPort   = viscaPort;

                cam.AutoFocus       = _autoFocusCb[i].IsChecked ?? false;
                cam.AutoExposure    = _autoExposureCb[i].IsChecked ?? false;
                cam.MoveSpeed       = _speedSlider[i].Value;
                // Stores the visible item text, falling back to "Auto" when nothing is selected.
                cam.WhiteBalance    = _whiteBalanceCb[i].SelectedItem as string ?? "Auto";

                // A timeout that isn't a positive integer, for example "0" or "", keeps the
                // previously stored value.
                if (int.TryParse(_timeoutBox[i].Text, out int timeout) && timeout > 0)
                    cam.ConnectionTimeoutMs = timeout;
            }

            App.Current.SaveSettingsAsync();
            SettingsApplied?.Invoke(this, EventArgs.Empty);
        }

        // ── Helpers ──
        private Border MakeCard() => new Border
        {
            Style               = (Style)Application.Current.Resources["CardStyle"],
            MaxWidth            = 820,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        /// <summary>
        /// Body font size plus 2, so section headings sit between body text and the page heading.
        /// </summary>
        private TextBlock MakeSectionHeading(string text) => new TextBlock
        {
            Text   = text,
            Style  = (Style)Application.Current.Resources["HeadingStyle"],
            FontSize = (double)Application.Current.Resources["FontSizeBody"] + 2,
            Margin = new Thickness(0, 0, 0, 14)
        };

        private TextBlock MakeFieldLabel(string text) => new TextBlock
        {
            Text  = text,
            Style = (Style)Application.Current.Resources["LabelStyle"],
            Margin = new Thickness(0, 0, 0, 4)
        };

        private TextBlock MakeHint(string text) => new TextBlock
        {
            Text        = text,
            Style       = (Style)Application.Current.Resources["MetaStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin      = new Thickness(0, 0, 0, 6)
        };

        /// <summary>
        /// Common look for every input box on this screen. Callers change width and alignment
        /// afterwards where needed.
        /// </summary>
        private TextBox MakeTextBox(string placeholder = "") => new TextBox
        {
            Background          = (Brush)Application.Current.Resources["SurfaceBrush"],
            Foreground          = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            BorderBrush         = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness     = new Thickness(1),
            FontFamily          = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize            = (double)Application.Current.Resources["FontSizeBody"],
            Padding             = new Thickness(12, 8, 12, 8),
            Margin              = new Thickness(0, 0, 0, 0),
            CaretBrush          = (Brush)Application.Current.Resources["TextPrimaryBrush"]
        };

        private System.Windows.Controls.CheckBox MakeCheckBox(string label) => new System.Windows.Controls.CheckBox
        {
            Content    = label,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = (double)Application.Current.Resources["FontSizeBody"]
        };

        /// <summary>
        /// An empty Border of fixed height, used throughout for vertical gaps in the stack panels.
        /// </summary>
        private static Border MakeSpacer(double height) => new Border { Height = height };

        /// <summary>
        /// Sets the row and column attached properties and then adds the element to the grid.
        /// </summary>
        private static void AddGridCell(Grid grid, UIElement element, int row, int col)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, col);
            grid.Children.Add(element);
        }
    }
}
