/*
 * Side navigation panel for the main window. Clicks either call toggle methods on the main window
 * or raise a bubbling NavigationRequested event that carries the screen to show, where a null
 * screen means the main page stays as it is. The main window reports state back through the public
 * Set* methods, which restyle buttons and relabel them. A set of private flags (script loaded,
 * role, which outputs are active, which groups are expanded) is reapplied by EnforceRole and
 * UpdateScreen1Exclusion. A one-second timer keeps the clock label current.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CueDirector.Models;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;

namespace CueDirector.Views;

// Routed event args used to request a main-page navigation
public class NavigationEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Null asks the host to leave the current screen in place rather than swap in a new one.
    /// </summary>
    public FrameworkElement? Screen { get; }
    public NavigationEventArgs(FrameworkElement? screen) => Screen = screen;
}

public partial class NavPanel : UserControl
{
    /// <summary>
    /// Expansion flags survive script close and role changes, so a group that was open reappears
    /// open when it becomes visible again.
    /// </summary>
    private bool _settingsExpanded   = false;
    private bool _presentationExpanded = false;
    private bool _recordingsExpanded = false;
    private bool _scriptLoaded       = false;
    private bool _presentationSceneAvailable = false;
    /// <summary>
    /// The one highlighted child item in any expanded group, so that highlighting a new one can
    /// restore the old one's normal style.
    /// </summary>
    private Button? _activeChildButton = null;
    /// <summary>
    /// Null means no role has been applied yet, which EnforceRole treats the same as a
    /// non-operator.
    /// </summary>
    private UserRole? _currentRole = null;
    /// <summary>
    /// These three output flags feed UpdateScreen1Exclusion and are only changed through the
    /// matching Set*Active methods.
    /// </summary>
    private bool _streamScreenActive = false;
    private bool _ndiRelayActive     = false;
    private bool _screen1ImageActive = false;

    /// <summary>
    /// Bubble routing lets any ancestor of the panel handle navigation without holding a reference
    /// to it.
    /// </summary>
    public static readonly RoutedEvent NavigationRequestedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(NavigationRequested),
            RoutingStrategy.Bubble,
            typeof(EventHandler<NavigationEventArgs>),
            typeof(NavPanel));

    /// <summary>
    /// CLR wrapper so callers can use += and -= on the routed event.
    /// </summary>
    public event EventHandler<NavigationEventArgs> NavigationRequested
    {
        add    => AddHandler(NavigationRequestedEvent, value);
        remove => RemoveHandler(NavigationRequestedEvent, value);
    }

    // Fired when mode changes to show/hide the mode banner in the image panel
    public event Action<string?>? AddCueModeChanged;

    public NavPanel()
    {
        InitializeComponent();
        SettingsArrow.Text = "▶";
        // Applies the no-script layout and the default role rules before the first render.
        SetScriptLoaded(false);
        UpdateDateTime();

        // The timer is not kept in a field and is never stopped, so it ticks for as long as the
        // dispatcher runs it.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => UpdateDateTime();
        timer.Start();
    }

    private void UpdateDateTime()
    {
        // With this format, 14:05 on a Friday shows the abbreviated weekday and month, then "2:05
        // PM".
        var now = DateTime.Now;
        // e.g. "Fri, Mar 27  -  2:45 PM"
        DateTimeLabel.Text = now.ToString("ddd, MMM d") + "  -  " + now.ToString("h:mm tt");
    }

    /// <summary>
    /// Called by the main window when a script opens or closes. It must end with EnforceRole,
    /// because EnforceRole overwrites the Add Cues and Settings visibility set here with the
    /// role-aware values.
    /// </summary>
    public void SetScriptLoaded(bool loaded)
    {
        _scriptLoaded = loaded;
        var vis = loaded ? Visibility.Visible : Visibility.Collapsed;

        BtnPreview.Visibility  = vis;
        BtnAddCues.Visibility  = vis;
        BtnMixer.Visibility    = vis;

        // Settings is always visible regardless of script state (audio settings need to be
        // accessible before a show is opened).
        BtnSettingsGroup.Visibility = Visibility.Visible;
        SettingsChildren.Visibility = _settingsExpanded ? Visibility.Visible : Visibility.Collapsed;

        BtnRecordingsGroup.Visibility = vis;
        // The Recordings children need both a loaded script and an expanded group, so the group's
        // open state is kept while it is hidden.
        RecordingsChildren.Visibility = loaded && _recordingsExpanded ? Visibility.Visible : Visibility.Collapsed;

        BtnScreen2Image.IsEnabled = true; // always available
        OpenScriptLabel.Text = loaded ? "Close Script" : "Open Script";
        // Stream Screen and NDI Relay depend on _scriptLoaded, so their enabled state is
        // recomputed here.
        UpdateScreen1Exclusion();
        EnforceRole();
    }

    // Screen 1 image is mutually exclusive with Stream Screen and NDI Relay
    private void UpdateScreen1Exclusion()
    {
        // Stream and NDI are available only with no script loaded and Screen 1 off. Screen 1 is
        // available only while neither stream nor NDI runs. For example, with the stream on,
        // Screen 1 is disabled, while NDI stays enabled if no script is loaded.
        BtnStreamScreen.IsEnabled  = !_scriptLoaded && !_screen1ImageActive;
        BtnNdiRelay.IsEnabled      = !_scriptLoaded && !_screen1ImageActive;
        BtnScreen1Image.IsEnabled  = !_streamScreenActive && !_ndiRelayActive;
    }

    private void OpenScript_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless the application's main window is the MainWindow type, and the
        // same guard is used by every click handler that calls into it.
        if (Application.Current.MainWindow is not MainWindow window) return;
        if (_scriptLoaded)
        {
            window.CloseScript();
        }
        else
        {
            // Highlights Open Script before showing the dialog. If the dialog is cancelled, the
            // highlight stays until another mode button clears it.
            ClearModeButtons();
            BtnOpenScript.Style = (Style)FindResource("NavButtonActiveStyle");
            window.OpenScriptDialog();
        }
    }

    private void BtnPreview_Click(object sender, RoutedEventArgs e)
    {
        SetPreviewMode();
    }

    private void StreamScreen_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow w)
            w.ToggleScreenStream();
    }

    /// <summary>
    /// The main window reports the real streaming state here after a toggle, so the button reflects
    /// the outcome rather than the click.
    /// </summary>
    public void SetStreamingActive(bool active)
    {
        BtnStreamScreen.Style = active
            ? (Style)FindResource("NavButtonStreamingStyle")
            : (Style)FindResource("NavButtonStyle");
        StreamScreenLabel.Text = active ? "Stop Streaming" : "Stream Screen";

        // Lock Open Script during streaming
        BtnOpenScript.IsEnabled = !active;

        // The flag must be set before UpdateScreen1Exclusion, or the Screen 1 button would be
        // enabled from the old state.
        _streamScreenActive = active;
        UpdateScreen1Exclusion();
    }

    private void NdiRelay_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow w)
            w.ToggleNdiSourceRelay();
    }

    public void SetNdiRelayActive(bool active)
    {
        BtnNdiRelay.Style = active
            ? (Style)FindResource("NavButtonStreamingStyle")
            : (Style)FindResource("NavButtonStyle");
        NdiRelayLabel.Text = active ? "Stop NDI Relay" : "Start NDI Relay";
        _ndiRelayActive = active;
        UpdateScreen1Exclusion();
    }

    private void PresentationLights_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow w)
            w.TogglePresentationLights();
    }

    public void SetPresentationLightsActive(bool active)
    {
        BtnPresentationLights.Style = active
            ? (Style)FindResource("NavButtonStreamingStyle")
            : (Style)FindResource("NavButtonStyle");
        // Visibility of this button is not handled here; EnforceRole shows it only with no script
        // loaded and a presentation scene available.
        PresentationLightsLabel.Text = active ? "Stop Lights" : "Lights";
    }

    public void SetPresentationSceneAvailable(bool available)
    {
        _presentationSceneAvailable = available;
        // Availability changes only the Lights button's visibility, which EnforceRole computes.
        EnforceRole();
    }

    private void Screen1Image_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow w)
            w.ToggleScreen1Image();
    }

    public void SetScreen1ImageActive(bool active)
    {
        BtnScreen1Image.Style = active
            ? (Style)FindResource("NavButtonStreamingStyle")
            : (Style)FindResource("NavButtonStyle");
        Screen1ImageLabel.Text = active ? "Stop Screen 1" : "Screen 1 Image";
        // Turning Screen 1 on disables Stream and NDI through the exclusion rules.
        _screen1ImageActive = active;
        UpdateScreen1Exclusion();
    }

    private void Screen2Image_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow w)
            w.ToggleScreen2Image();
    }

    public void SetScreen2ImageActive(bool active)
    {
        BtnScreen2Image.Style = active
            ? (Style)FindResource("NavButtonStreamingStyle")
            : (Style)FindResource("NavButtonStyle");
        // Screen 2 has no exclusion rules, so only the style and label change.
        Screen2ImageLabel.Text = active ? "Stop Screen 2" : "Screen 2 Image";
    }

    private void BtnAddCues_Click(object sender, RoutedEventArgs e)
    {
        // Add Cues and Preview share the same sequence: collapse Settings, clear highlights, mark
        // their own button, then update the banner and raise a null-screen navigation.
        CollapseSettings();
        ClearModeButtons();
        BtnAddCues.Style = (Style)FindResource("NavButtonActiveStyle");
        // The banner text is passed to the image panel, while Preview below passes null to hide
        // it.
        AddCueModeChanged?.Invoke("● Add Cues");
        RaiseEvent(new NavigationEventArgs(null) { RoutedEvent = NavigationRequestedEvent });
    }

    public void SetPreviewMode()
    {
        CollapseSettings();
        ClearModeButtons();
        BtnPreview.Style = (Style)FindResource("NavButtonActiveStyle");
        AddCueModeChanged?.Invoke(null);
        RaiseEvent(new NavigationEventArgs(null) { RoutedEvent = NavigationRequestedEvent });
    }

    private void CollapseSettings()
    {
        // Returning early avoids rewriting the visibility and arrow when nothing is open.
        if (!_settingsExpanded) return;
        _settingsExpanded          = false;
        SettingsChildren.Visibility = Visibility.Collapsed;
        SettingsArrow.Text          = "▶";
    }

    /// <summary>
    /// Resets the three top-level mode buttons and any highlighted child, leaving the caller to
    /// highlight exactly one button afterwards.
    /// </summary>
    private void ClearModeButtons()
    {
        BtnOpenScript.Style = (Style)FindResource("NavButtonStyle");
        BtnPreview.Style    = (Style)FindResource("NavButtonStyle");
        BtnAddCues.Style    = (Style)FindResource("NavButtonStyle");
        if (_activeChildButton != null)
        {
            _activeChildButton.Style = (Style)FindResource("NavButtonStyle");
            _activeChildButton       = null;
        }
    }

    /// <summary>
    /// Shared handler for child items, which chooses the target screen from the button's Tag.
    /// </summary>
    private void NavItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        ClearModeButtons();
        SetChildActive(btn);

        // Each click builds a fresh screen instance, so state held inside a screen does not carry
        // over between visits. A Tag of "Script", a missing Tag or an unknown Tag yields null and
        // leaves the current screen showing, while the button still gets highlighted.
        FrameworkElement? screen = btn.Tag?.ToString() switch
        {
            "Script"         => null, // Script selected — no screen change
            "Fixtures"       => new FixturesScreen(),
            "DmxMapping"     => new DmxMappingScreen(),
            "DmxOutput"      => new DmxOutputScreen(),
            "StagePlot"      => new StagePlotScreen(),
            "Props"          => new PropsScreen(),
            "AudioLibrary"   => new MediaLibrariesScreen(),
            "ShowPackage"    => new ShowPackageScreen(),
            "VideoCapture"   => new VideoCaptureScreen(),
            "StagePlayer"    => new StagePlayerScreen(),
            "Settings"       => new SettingsScreen(),
            "PtzCameras"     => new PtzCamerasScreen(),
            "AudioSettings"  => new AudioSettingsScreen(),
            "Soundboard"     => new SoundboardScreen(),
            "Mixer"          => new MixerScreen(),
            "Users"          => new UsersScreen(),
            "About"          => new AboutScreen(),
            "Documentation"  => new DocumentationViewerScreen(),
            "Recordings"     => new RecordingsScreen(),
            "Credits"        => new CreditsScreen(),
            _                => null
        };

        RaiseEvent(new NavigationEventArgs(screen) { RoutedEvent = NavigationRequestedEvent });
    }

    private void SettingsHeader_Click(object sender, RoutedEventArgs e)
    {
        // Each group header toggles only its own flag, child visibility and arrow glyph.
        _settingsExpanded = !_settingsExpanded;
        SettingsChildren.Visibility = _settingsExpanded ? Visibility.Visible : Visibility.Collapsed;
        SettingsArrow.Text          = _settingsExpanded ? "▼" : "▶";
    }

    private void PresentationHeader_Click(object sender, RoutedEventArgs e)
    {
        _presentationExpanded = !_presentationExpanded;
        PresentationChildren.Visibility = _presentationExpanded ? Visibility.Visible : Visibility.Collapsed;
        PresentationArrow.Text          = _presentationExpanded ? "▼" : "▶";
    }

    private void RecordingsHeader_Click(object sender, RoutedEventArgs e)
    {
        _recordingsExpanded = !_recordingsExpanded;
        RecordingsChildren.Visibility = _recordingsExpanded ? Visibility.Visible : Visibility.Collapsed;
        RecordingsArrow.Text          = _recordingsExpanded ? "▼" : "▶";
    }

    /// <summary>
    /// Restores the previous child's style before highlighting the new one, so at most one child is
    /// highlighted at a time.
    /// </summary>
    private void SetChildActive(Button btn)
    {
        if (_activeChildButton != null)
            _activeChildButton.Style = (Style)FindResource("NavButtonStyle");
        _activeChildButton = btn;
        btn.Style          = (Style)FindResource("NavButtonActiveStyle");
    }

    /// <summary>
    /// Stores the role and reapplies visibility straight away, so a change of user takes effect
    /// without reopening the script.
    /// </summary>
    public void ApplyUserRole(UserRole? role)
    {
        _currentRole = role;
        EnforceRole();
    }

    private void EnforceRole()
    {
        // Only OperatorOnly restricts anything; any other role, or null, gets the full layout.
        bool isOperator = _currentRole == UserRole.OperatorOnly;

        // Operator: block Add Cues.
        BtnAddCues.Visibility = !isOperator && _scriptLoaded ? Visibility.Visible : Visibility.Collapsed;

        // Operator: hide the whole Settings group
        BtnSettingsGroup.Visibility = isOperator ? Visibility.Collapsed : Visibility.Visible;
        SettingsChildren.Visibility = !isOperator && _settingsExpanded
                                      ? Visibility.Visible : Visibility.Collapsed;

        // Operator: hide all Presentation output tools (Stream, NDI, Lights, Screen)
        bool showStreamNdiScreen = !isOperator;                              // Stream Screen + NDI relay
        // Lights require a non-operator, no loaded script and an available scene. For example,
        // with a script open the button hides even when a scene is available.
        bool showLights          = !isOperator && !_scriptLoaded
                                   && _presentationSceneAvailable;          // Presentation Lights (no script + scene loaded)
        bool showScreen1         = !isOperator;                              // Screen 1 image
        bool showScreen2         = !isOperator;                              // Screen 2 image
        // Stream, NDI and both Screen flags all equal !isOperator, so the group is visible exactly
        // when the user is not an operator.
        bool showPresentationGroup = showStreamNdiScreen || showLights || showScreen1 || showScreen2;

        BtnStreamScreen.Visibility      = showStreamNdiScreen ? Visibility.Visible : Visibility.Collapsed;
        BtnNdiRelay.Visibility          = showStreamNdiScreen ? Visibility.Visible : Visibility.Collapsed;
        BtnPresentationLights.Visibility = showLights          ? Visibility.Visible : Visibility.Collapsed;
        BtnScreen1Image.Visibility       = showScreen1         ? Visibility.Visible : Visibility.Collapsed;
        BtnScreen2Image.Visibility       = showScreen2         ? Visibility.Visible : Visibility.Collapsed;

        BtnPresentationGroup.Visibility = showPresentationGroup ? Visibility.Visible : Visibility.Collapsed;
        // Children show only when the group itself is shown and was left expanded.
        PresentationChildren.Visibility = showPresentationGroup && _presentationExpanded
                                          ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetLoadingProgress(double progress)
    {
        // Any value of 1.0 or more counts as finished and hides the panel, also clearing the file
        // name set by SetLoadingFile.
        if (progress >= 1.0)
        {
            LoadingProgressPanel.Visibility = Visibility.Collapsed;
            LoadingProgressFile.Text = "";
        }
        else
        {
            LoadingProgressPanel.Visibility = Visibility.Visible;
            LoadingProgressBar.Value        = progress;
            // The cast truncates rather than rounds, so a progress of 0.456 reads 45%.
            LoadingProgressLabel.Text       = $"Preparing video… {(int)(progress * 100)}%";
        }
    }

    public void SetLoadingFile(string fileName)
    {
        LoadingProgressFile.Text = fileName;
    }

    /// <summary>Show the change-user button only when multiple users are available.</summary>
    public void SetMultiUserAvailable(bool multipleUsers)
    {
        // Collapsed removes the button from layout entirely rather than leaving a gap.
        BtnChangeUser.Visibility = multipleUsers ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ChangeUser_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow win)
            win.ShowChangeUserDialog();
    }

    private void Feedback_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed so that the mailto URI is handed to the system's default
            // mail handler instead of being run as a file.
            Process.Start(new ProcessStartInfo("mailto:support@helpdesk.example?subject=Feedback")
                         { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any launch failure, such as no registered mail handler, is shown to the user with
            // the address so they can write manually.
            System.Windows.MessageBox.Show(
                Application.Current.MainWindow,
                $"Could not open your email client:\n{ex.Message}\n\n" +
                $"You can email support@helpdesk.example directly.",
                "Feedback", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
