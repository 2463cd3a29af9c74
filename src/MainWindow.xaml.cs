/*
 * Wires the window's child panels to the show that App holds as its current show, and runs the
 * cues. Script and cue-list events add, move, delete or edit cues in that show. CuesChanged then
 * re-sorts and renumbers the cues, rebuilds the list, saves and pushes a snapshot to the phone
 * remote. GO, back and jump pass through Step or JumpTo to FireCue, which records _activeCue and
 * drives whichever canvas is on screen plus the camera panel. Part editors share _editing and
 * _closeEditor, and CloseEditor runs the cleanup and saves the cue once. Remote requests are
 * posted to the UI dispatcher before they touch any panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CueDirector.Models;
using CueDirector.Services;
using CueDirector.Views;
using Microsoft.Win32;

namespace CueDirector;

/// <summary>
/// The main window: nav on the left, the script with its cue list and stage canvas, the
/// setup screens the nav opens, and the cue runner (GO / back / jump) that fires each
/// cue's lights, pixels, mics, media and PTZ moves. Also hosts each cue part's editor
/// and answers the phone remote.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The detached canvas window. While it is set, ActiveCanvas is its canvas instead of
    /// DockedCanvas.
    /// </summary>
    private CanvasFloatingWindow? _floating;
    /// <summary>
    /// Becomes true once the floating window starts closing, so DockCanvasPanel does not call Close
    /// on it a second time.
    /// </summary>
    private bool _floatingClosing;
    /// <summary>
    /// Null while the preview window is closed. Its Closed handler resets the field and unchecks
    /// the toolbar button.
    /// </summary>
    private ScreenPreviewWindow? _screenPreview;
    /// <summary>
    /// Null while the camera thumbnail window is closed. It follows REC state and the output camera
    /// index.
    /// </summary>
    private PtzThumbnailWindow? _ptzThumbnails;
    /// <summary>
    /// Debounce timer for saving canvas pan and zoom. It is created on first use in
    /// SaveCanvasViewSoon.
    /// </summary>
    private DispatcherTimer? _viewSaveTimer;

    /// <summary>
    /// The cue fired last. Step counts from it, PushFixtureDetail and a newly loaded canvas read
    /// it, and it is cleared on show load, show close and removal of that cue.
    /// </summary>
    private CompoundCue? _activeCue;
    /// <summary>
    /// The cue and part name ("LightsActive", "AudioActive" and so on) whose editor is open. While
    /// it is set, OnPreviewKeyDown ignores the show keys.
    /// </summary>
    private (CompoundCue Cue, string Part)? _editing;
    /// <summary>
    /// Cleanup for the open editor, set by OpenEditor or NewMediaEditor and run once by
    /// CloseEditor.
    /// </summary>
    private Action? _closeEditor;
    /// <summary>
    /// Mic on/off state handed to every MicAssignmentPanel this window creates. Names are matched
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, bool> _globalMicState = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Flipped by each TogglePresentationLights call and used to choose between the scene levels
    /// and zero.
    /// </summary>
    private bool _presentationLightsOn;
    /// <summary>
    /// True only while CuesChanged puts the previous selection back, so the CueSelected handler
    /// does not scroll the script.
    /// </summary>
    private bool _reselecting;
    /// <summary>
    /// Receives every program-output frame from PtzPanel. ToggleRecording starts and stops it.
    /// </summary>
    private readonly NdiRecordingService _recorder = new();

    /// <summary>
    /// All cue, media and relay calls go through this, so output follows whichever canvas is
    /// currently shown.
    /// </summary>
    private FixtureCanvasPanel ActiveCanvas => _floating?.FloatingCanvas ?? DockedCanvas;

    public MainWindow()
    {
        Application.Current.MainWindow = this;
        InitializeComponent();

        // ── Nav ───────────────────────────────────────────────────────
        Nav.NavigationRequested += (_, e) => ShowScreen(e.Screen);
        // A non-null banner means Add Cues mode is on. The same value switches script adding, list
        // edit mode and the banner text.
        Nav.AddCueModeChanged += banner =>
        {
            Script.SetAddingCues(banner != null, banner);
            CueListPanel.SetEditMode(banner != null);
            ModeBannerText.Text = banner ?? "";
            ModeBanner.Visibility = banner != null ? Visibility.Visible : Visibility.Collapsed;
        };

        // ── Script ────────────────────────────────────────────────────
        Script.ScriptOpened += (_, show) =>
        {
            // LoadScript (called right after) reads CurrentShow, so set it first.
            App.Current.SetCurrentShow(show);
            // With loadScript false, ShowLoaded does not load the script again and tells Nav a
            // script is loaded even if ScriptPath is blank.
            ShowLoaded(show, loadScript: false);
        };
        // The new cue is appended, and CuesChanged sorts it into page and position order and
        // renumbers every cue.
        Script.CueAdded += (_, cue) =>
        {
            if (App.Current.CurrentShow is not { } show) return;
            show.Cues.Add(cue);
            CuesChanged(show);
        };
        // A delete from the script goes straight to RemoveCue, with no RemoveFlagForCue call as
        // the list's delete makes.
        Script.CueDeleted += (_, cue) => RemoveCue(cue);
        Script.CueEditRequested += (_, cue) => EditCue(cue);
        // A move changes the cue's page or offset, so the whole list is re-sorted and renumbered.
        Script.CueMoved += (_, _) =>
        {
            if (App.Current.CurrentShow is { } show) CuesChanged(show);
        };
        // The chosen page is stored on the show. The save task is discarded, so the handler
        // returns without waiting for it.
        Script.StartPageRequested += page =>
        {
            if (App.Current.CurrentShow is not { } show) return;
            show.StartPage = page;
            _ = App.Current.SilentSaveAsync();
        };

        // ── Cue list ──────────────────────────────────────────────────
        CueListPanel.CueSelected += (_, cue) =>
        {
            if (_reselecting) return; // a rebuild putting the selection back must not scroll the script away
            Script.ScrollToCue(cue);
            Script.HighlightCue(cue);
        };
        // The script flag is removed before the cue leaves the show and the list.
        CueListPanel.CueDeleteRequested += (_, cue) =>
        {
            Script.RemoveFlagForCue(cue);
            RemoveCue(cue);
        };
        CueListPanel.CueFlagsChanged += (_, cue) => CueEdited(cue);
        // Icons are refreshed only for the selected row's cue, but flag numbers are refreshed for
        // all cues. The change is then saved and pushed to the remote.
        CueListPanel.CueDataChanged += (_, _) =>
        {
            if (CueListPanel.SelectedVm is { } vm) Script.RefreshFlagIcons(vm.Cue);
            Script.RefreshFlagNumbers();
            _ = App.Current.SilentSaveAsync();
            PushCueList();
        };
        // OpenEditor acts on the list's selected row and receives only the part name from this
        // event.
        CueListPanel.CueTypeToggled += OpenEditor;
        // REC in the list and REC in the camera panel both toggle the same recorder.
        CueListPanel.RecButtonClicked += ToggleRecording;

        // ── Canvas (docked instance) and patch list ───────────────────
        WireCanvas(DockedCanvas);
        // The docked canvas's detach button moves the canvas into a floating window.
        DockedCanvas.DetachToggleRequested += (_, _) => DetachCanvasPanel();
        // Hidden, unlike Collapsed, keeps the hidden pane's layout space while the other tab is
        // shown.
        LowerTabs.SelectionChanged += (_, _) =>
        {
            StagePane.Visibility = LowerTabs.SelectedItem == StageTab ? Visibility.Visible : Visibility.Hidden;
            PtzPanel.Visibility = LowerTabs.SelectedItem == CamerasTab ? Visibility.Visible : Visibility.Hidden;
        };
        Loaded += (_, _) => PatchList.Refresh();

        // ── PTZ cameras: REC, intermission, program feed ──────────────
        PtzPanel.ActiveCameraCountChanged += count => CueListPanel.SetNdiActive(count > 0);
        PtzPanel.RecordToggleRequested += ToggleRecording;
        // Intermission only pauses or resumes a running recording. With nothing recording, it does
        // nothing.
        PtzPanel.IntermissionToggleRequested += () =>
        {
            if (!_recorder.IsRecording) return;
            _recorder.SetPaused(!_recorder.IsPaused);
            PtzPanel.UpdateRecordingStatus(true, _recorder.IsPaused);
        };
        // The recorder is toggled only when the panel's reported state differs from it. A report
        // of true while the recorder is idle starts it, and a matching report changes nothing.
        PtzPanel.RecordingStateChanged += (recording, outputIndex) =>
        {
            _ptzThumbnails?.SetRecording(recording, outputIndex);
            if (recording != _recorder.IsRecording) ToggleRecording();
        };
        // Each program-output frame feeds both the recorder and the active canvas's mirror.
        PtzPanel.OutputFrameAvailable += (pixels, w, h, stride) =>
        {
            _recorder.PushFrame(pixels, w, h, stride);
            ActiveCanvas.RelayMirrorFrame(pixels, w, h, stride);
        };

        // ── Phone remote, mixer echo, settings changes ────────────────
        WireRemote();
        // Any change to these settings makes OnDmxOutputSettingsChanged start or stop the remote.
        App.DmxOutputSettingsChanged += OnDmxOutputSettingsChanged;
        App.LightingScenesChanged += UpdatePresentationSceneAvailable;

        // Preview (tunnelling) key events reach the window before the focused control, so the
        // shortcuts work wherever focus is.
        PreviewKeyDown += OnPreviewKeyDown;
        Loaded += (_, _) => RestoreStartupState();
        // Docking on Closing closes any floating canvas window together with the main window.
        Closing += (_, _) => DockCanvasPanel();
        Closed += OnClosed;
    }

    // ── Startup: a show App loaded before the window opened ─────────────

    private void RestoreStartupState()
    {
        Nav.ApplyUserRole(App.Current.CurrentUser?.Role);
        // Switching user is offered only when more than one user is stored.
        Nav.SetMultiUserAvailable(UserService.LoadUsers().Count > 1);
        UpdatePresentationSceneAvailable();
        SetShowFileName(App.Current.CurrentShowPath);
        // A show App opened before this window existed is brought in now, with its script file
        // loaded.
        if (App.Current.CurrentShow is { } show) ShowLoaded(show, loadScript: true);
    }

    /// <summary>Brings a show that is now App's current show into the script, cue list and canvas.</summary>
    private void ShowLoaded(ShowFile show, bool loadScript)
    {
        // Cleared so that the first GO in this show fires its first cue.
        _activeCue = null;
        // A script counts as present only when the path is non-blank and the file exists on disk.
        var hasScript = !string.IsNullOrWhiteSpace(show.ScriptPath) && File.Exists(show.ScriptPath);
        if (loadScript && hasScript) Script.LoadScript(show.ScriptPath!);
        CueListPanel.RebuildList(show.Cues);
        // With loadScript true and a missing file, Nav shows no script loaded. With loadScript
        // false, the script was opened by Script itself and Nav shows it as loaded.
        Nav.SetScriptLoaded(hasScript || !loadScript);
        Nav.SetPreviewMode();
        ActiveCanvas.Refresh();
        // The show's media is preloaded here and again whenever a canvas raises Loaded.
        ActiveCanvas.PreloadShowMedia(show);
        PatchList.Refresh();
        PtzPanel.StartPreviews();
        UpdatePresentationSceneAvailable();
        // Every client of the remote gets the new show's cue list.
        PushCueList();
    }

    // ── Members App and the views call ─────────────────────────────────

    public void SetSaveStatus(string message, bool isError)
    {
        // Callable from any thread. Off the UI thread, the call is queued on the dispatcher and
        // returns at once.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => SetSaveStatus(message, isError)); return; }
        SaveStatusLabel.Text = message;
        SaveStatusLabel.Foreground = isError ? Brushes.OrangeRed : (Brush)Application.Current.Resources["TextMutedBrush"];
    }

    public void SetShowFileName(string? path)
    {
        // With no path, the show's Name is used. With a path, the file name without its extension
        // is used, so "Hamlet.show" gives "Hamlet" and the title takes it after a dash.
        var name = path == null ? App.Current.CurrentShow?.Name : Path.GetFileNameWithoutExtension(path);
        Title = string.IsNullOrEmpty(name) ? "CueDirector" : $"CueDirector — {name}";
        ShowNameLabel.Text = name ?? "No show open";
    }

    public void OpenScriptDialog() => Script.OpenScriptDialog();

    public void CloseScript()
    {
        // The editor is closed first, so its cleanup and save run while App still holds the show.
        CloseEditor();
        // A running recording is stopped here, which takes ToggleRecording's stop and process
        // branch.
        if (_recorder.IsRecording) ToggleRecording();
        Script.CloseScript();
        // Closing the show in App comes after the editor and recording are wound down and before
        // the list is cleared.
        App.Current.CloseShow();
        CueListPanel.Clear();
        Nav.SetScriptLoaded(false);
        Nav.SetPreviewMode();
        ActiveCanvas.StopAllAudio();
        ActiveCanvas.ClearVideo();
        PtzPanel.StopPreviews();
        // Cleared so that GO in the next show starts from its first cue.
        _activeCue = null;
        OnPatchUpdated(this, EventArgs.Empty); // closing the training show brings the real rig back
        UpdatePresentationSceneAvailable();
        PushCueList();
    }

    public void ShowChangeUserDialog()
    {
        // Cancelling the dialog leaves AuthenticatedUser null, and the current user stays
        // unchanged.
        var login = new LoginDialog(UserService.LoadUsers()) { Owner = this };
        login.ShowDialog();
        if (login.AuthenticatedUser is not { } user) return;
        App.Current.SetCurrentUser(user);
        Nav.ApplyUserRole(user.Role);
        Nav.SetPreviewMode(); // leave Add Cues and any setup screen, which an operator may not use
    }

    public void ToggleScreenStream() => ActiveCanvas.ToggleScreenStream();

    public bool IsNdiSourceRelayActive => ActiveCanvas.IsNdiSourceRelayActive;
    public string? NdiSourceRelayName => ActiveCanvas.NdiSourceRelayName;
    public event Action<bool>? NdiSourceRelayStateChanged;
    public void StartNdiSourceRelay(string sourceName, string? sourceUrl) => ActiveCanvas.StartNdiSourceRelay(sourceName, sourceUrl);
    public void StopNdiSourceRelay() => ActiveCanvas.StopNdiSourceRelay();

    /// <summary>
    /// A running relay is stopped. Otherwise the source name from settings is required, and its URL
    /// is looked up by that name.
    /// </summary>
    public void ToggleNdiSourceRelay()
    {
        if (IsNdiSourceRelayActive) { StopNdiSourceRelay(); return; }
        var name = App.Current.Settings.Ptz.ExternalRelaySourceName;
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this, "Choose the NDI source to relay in Settings → PTZ Cameras first.",
                "NDI Relay", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        StartNdiSourceRelay(name, NdiService.GetUrlForSource(name));
    }

    /// <summary>
    /// A second press stops the image. Cancelling the file dialog leaves the screen as it was.
    /// </summary>
    public void ToggleScreen1Image()
    {
        if (ActiveCanvas.IsScreen1ImageActive) ActiveCanvas.StopScreen1Image();
        else if (PickPresentationImage("Screen 1 Image") is { } path) ActiveCanvas.PlayScreen1Image(path);
    }

    public void ToggleScreen2Image()
    {
        if (ActiveCanvas.IsScreen2ImageActive) ActiveCanvas.StopScreen2Image();
        else if (PickPresentationImage("Screen 2 Image") is { } path) ActiveCanvas.PlayScreen2Image(path);
    }

    /// <summary>
    /// The dialog starts in the presentation folder only if that folder exists. Otherwise
    /// InitialDirectory is null and the dialog picks its own start.
    /// </summary>
    private string? PickPresentationImage(string title)
    {
        var folder = App.Current.Settings.PresentationFolder;
        var dlg = new OpenFileDialog
        {
            Title = title,
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
            InitialDirectory = Directory.Exists(folder) ? folder : null,
        };
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    /// <summary>The lighting scene named "Presentation" lights the room when no script is open.</summary>
    private LightingPreset? PresentationScene => App.Current.Settings.LightingScenes
        .FirstOrDefault(s => string.Equals(s.Name, "Presentation", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Nav offers the presentation-lights toggle only while such a scene exists. This runs at
    /// startup, on show load and close, and on every LightingScenesChanged event.
    /// </summary>
    private void UpdatePresentationSceneAvailable() => Nav.SetPresentationSceneAvailable(PresentationScene != null);

    /// <summary>
    /// Turning on sends the scene's snapshot levels. Turning off sends the same channels at zero,
    /// so a channel the scene holds at 200 gets 200 and then 0.
    /// </summary>
    public void TogglePresentationLights()
    {
        // Without the scene, nothing is sent and the on/off flag is left unchanged.
        if (PresentationScene is not { } scene) return;
        _presentationLightsOn = !_presentationLightsOn;
        var state = scene.ChannelSnapshot.ToDictionary(kv => kv.Key, kv => _presentationLightsOn ? kv.Value : (byte)0);
        SendDmx(state);
        // The canvas shows the same levels, marked as blackout while the lights are off.
        ActiveCanvas.ApplyLightingState(new LightingState { ChannelValues = state, IsBlackout = !_presentationLightsOn });
        Nav.SetPresentationLightsActive(_presentationLightsOn);
    }

    /// <summary>
    /// The same channel map goes to all three outputs App exposes, in this order.
    /// </summary>
    private static void SendDmx(Dictionary<string, byte> state)
    {
        App.Current.Sacn.SendState(state);
        App.Current.ArtNet.SendState(state);
        App.Current.Enttec.SendState(state);
    }

    // ── Screens ────────────────────────────────────────────────────────

    private void ShowScreen(FrameworkElement? screen)
    {
        // The old mapping screen's handler is removed before it is replaced, so only the shown
        // screen raises patch refreshes.
        if (ScreenHost.Content is DmxMappingScreen oldMapping) oldMapping.PatchUpdated -= OnPatchUpdated;
        if (screen is DmxMappingScreen mapping) mapping.PatchUpdated += OnPatchUpdated;

        // Read before Content is replaced, so it says whether a setup screen was open.
        var leavingScreen = ScreenHost.Content != null;
        ScreenHost.Content = screen;
        // ScreenHost and ShowView swap visibility, and a null screen means the show view.
        ScreenHost.Visibility = screen != null ? Visibility.Visible : Visibility.Collapsed;
        ShowView.Visibility = screen == null ? Visibility.Visible : Visibility.Collapsed;

        // Rig, plot and patch edits made on a screen show up when the show view returns.
        if (screen == null && leavingScreen) OnPatchUpdated(this, EventArgs.Empty);
    }

    private void OnPatchUpdated(object? sender, EventArgs e)
    {
        ActiveCanvas.Refresh();
        PatchList.Refresh();
    }

    // ── Cues: keep the show, the list and the script flags in step ──────

    private void CuesChanged(ShowFile show)
    {
        // Cues are ordered by script page, then by vertical offset on the page. For example, page
        // 3 at y 120, page 2 at y 500 and page 3 at y 40 become page 2/500, page 3/40, page 3/120.
        show.Cues.Sort((a, b) => a.ScriptPage != b.ScriptPage
            ? a.ScriptPage.CompareTo(b.ScriptPage)
            : a.ScriptYOffset.CompareTo(b.ScriptYOffset));
        // Numbers are rewritten from position on every change, so the cues above end up as "1",
        // "2" and "3".
        for (int i = 0; i < show.Cues.Count; i++)
            show.Cues[i].Number = (i + 1).ToString();
        // The selection is captured by Id before the rebuild and restored by Id after it.
        var selected = CueListPanel.SelectedVm?.Cue.Id;
        CueListPanel.RebuildList(show.Cues);
        _reselecting = true;
        if (selected is Guid id) CueListPanel.SelectCue(id);
        _reselecting = false;
        // The active-cue marker is reapplied to the rebuilt list, or cleared if _activeCue is
        // null.
        CueListPanel.SetActiveCue(_activeCue);
        Script.RefreshFlagNumbers();
        _ = App.Current.SilentSaveAsync();
        PushCueList();
    }

    private void RemoveCue(CompoundCue cue)
    {
        if (App.Current.CurrentShow is not { } show) return;
        // An editor open on this cue is closed first, so its cleanup runs before the cue leaves
        // the show.
        if (_editing?.Cue == cue) CloseEditor();
        // Clearing the active cue makes the next GO start from the first cue.
        if (_activeCue == cue) _activeCue = null;
        show.Cues.Remove(cue);
        CueListPanel.RemoveCue(cue);
        CuesChanged(show);
    }

    /// <summary>
    /// Used when a cue's contents change but not its position, so there is no re-sort or
    /// renumbering.
    /// </summary>
    private void CueEdited(CompoundCue cue)
    {
        Script.RefreshFlagIcons(cue);
        _ = App.Current.SilentSaveAsync();
        PushCueList();
    }

    // ── GO / back / jump ──────────────────────────────────────────────

    private void Go() => Step(+1);
    private void Back() => Step(-1);

    private void Step(int direction)
    {
        // The show needs at least one cue. With no active cue, GO targets index 0 and back targets
        // -1, which fires nothing.
        if (App.Current.CurrentShow is not { Cues.Count: > 0 } show) return;
        int index = _activeCue == null
            ? (direction > 0 ? 0 : -1)
            : show.Cues.IndexOf(_activeCue) + direction;
        if (index >= 0 && index < show.Cues.Count) FireCue(show.Cues[index]);
    }

    private void JumpTo(Guid cueId)
    {
        // An Id with no matching cue in the current show does nothing.
        if (App.Current.CurrentShow?.Cues.FirstOrDefault(c => c.Id == cueId) is { } cue) FireCue(cue);
    }

    /// <summary>Runs one cue: lights (and mics), pixel looks, audio / video / timeline, PTZ moves.</summary>
    private void FireCue(CompoundCue cue)
    {
        // Set before the outputs run. The canvas Loaded handler, Step and PushFixtureDetail all
        // read it.
        _activeCue = cue;
        var canvas = ActiveCanvas;
        canvas.ShowCueLightingState(cue);
        canvas.ShowCuePixelState(cue);
        canvas.PlayCueMedia(cue);
        // Cameras move only when the PTZ part is on and has at least one change.
        if (cue.PtzActive && cue.PtzChanges.Count > 0)
        {
            // The panel moves the cameras and switches the recorded output; the preview window only
            // follows the output and REC changes (relative moves must not run twice).
            PtzPanel.ExecutePtzChanges(cue.PtzChanges);
            _ptzThumbnails?.ExecutePtzChanges(cue.PtzChanges.Where(c => c.CameraIndex < 0).ToList());
        }

        // The list and the script both select, scroll to and mark the fired cue, and the remote is
        // told its Id.
        CueListPanel.SelectCue(cue.Id);
        CueListPanel.ScrollToCue(cue.Id);
        CueListPanel.SetActiveCue(cue);
        Script.HighlightCue(cue);
        Script.ScrollToCue(cue);
        App.Current.Remote.PushActiveCue(cue.Id);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl shortcuts are checked before the TextBox test, so they work while typing.
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.N: NewShow_Click(this, e); break;
                case Key.O: OpenShow_Click(this, e); break;
                // Ctrl+Shift+S must be matched before plain Ctrl+S, or Save As would never be
                // reached.
                case Key.S when shift: SaveShowAs_Click(this, e); break;
                case Key.S: SaveShow_Click(this, e); break;
                // Unlisted Ctrl keys return without setting Handled, so controls still receive
                // them.
                default: return;
            }
            e.Handled = true;
            return;
        }

        // Show keys only on the show view and never while typing.
        if (ShowView.Visibility != Visibility.Visible || _editing != null || e.OriginalSource is TextBox) return;
        switch (e.Key)
        {
            // Shift+Space must come before Space, or Back would never be reached.
            case Key.Space when shift: Back(); break;
            case Key.Space: Go(); break;
            case Key.PageDown: Script.PageScroll(1); break;
            case Key.PageUp: Script.PageScroll(-1); break;
            default: return;
        }
        e.Handled = true;
    }

    // ── Show file menu ─────────────────────────────────────────────────

    private async void NewShow_Click(object sender, RoutedEventArgs e)
    {
        // A show already open is fully closed first, which stops recording and clears the list and
        // canvas.
        if (App.Current.CurrentShow != null) CloseScript();
        await App.Current.NewShowAsync();
        SetShowFileName(App.Current.CurrentShowPath);
    }

    private async void OpenShow_Click(object sender, RoutedEventArgs e)
    {
        var before = App.Current.CurrentShow;
        await App.Current.OpenShowAsync();
        // A cancelled dialog, or the same show object coming back, leaves everything as it is.
        if (App.Current.CurrentShow is not { } show || show == before) return;
        CloseEditor();
        Script.CloseScript();
        ActiveCanvas.StopAllAudio(); // else the old cue's auto-advance would GO in the new show
        ActiveCanvas.ClearVideo();
        // Unlike CloseScript, the recording and camera previews carry over into the newly opened
        // show.
        ShowLoaded(show, loadScript: true);
    }

    private async void SaveShow_Click(object sender, RoutedEventArgs e) => await RunSave(App.Current.SaveShowAsync);
    private async void SaveShowAs_Click(object sender, RoutedEventArgs e) => await RunSave(App.Current.SaveShowAsAsync);

    /// <summary>
    /// The click handlers await this, so a failed save is caught here and shown as an error status.
    /// </summary>
    private async Task RunSave(Func<Task> save)
    {
        try
        {
            await save();
            // The success message appears only when App has a path for the show.
            if (App.Current.CurrentShowPath is { } path) SetSaveStatus($"Saved {Path.GetFileName(path)} ✓", false);
        }
        catch (Exception ex) { SetSaveStatus($"Save failed: {ex.Message}", true); }
    }

    // ── Cue part editors ───────────────────────────────────────────────

    private void OpenEditor(string part)
    {
        // Editors work on the selected row. With nothing selected, the toggle opens nothing.
        if (CueListPanel.SelectedVm is not { } vm) return;
        // The part already open for this cue is not reopened, so toggling it again does not reset
        // the editor.
        if (_editing is { } open && open.Cue == vm.Cue && open.Part == part) return;
        // The previous editor is closed, and saved, before _editing is set for the new one.
        CloseEditor();
        var cue = vm.Cue;
        _editing = (cue, part);
        // Locks the list's part toggles to this cue and part while the editor is open.
        CueListPanel.LockCueTypeToggle(cue, part);

        switch (part)
        {
            case "LightsActive":
            {
                var editor = new LightingEditorPanel();
                editor.LoadCue(cue);
                // Preview each change live; the cue is saved once, when the editor closes.
                editor.CueLightingUpdated += c =>
                {
                    ActiveCanvas.ShowCueLightingState(c);
                    ActiveCanvas.ShowCuePixelState(c);
                    Script.RefreshFlagIcons(c);
                };
                editor.DoneEditing += (_, _) => CloseEditor();
                _closeEditor = () =>
                {
                    // A cue left with no lighting data drops its Lights part (and the row's chip with it).
                    var wasOn = cue.LightsActive;
                    CueLightingService.UpdateActive(cue);
                    // When UpdateActive turns the part off, the flag is set back to true and the
                    // row's ForceLightsActiveOff does the switch-off through the row view model.
                    if (wasOn && !cue.LightsActive) { cue.LightsActive = true; vm.ForceLightsActiveOff(); }
                };
                ShowEditor(editor);
                break;
            }
            case "AudioActive":
            {
                // A blank audio file name counts as nothing chosen. There is no undo, so Cancel
                // only closes the editor.
                var media = NewMediaEditor(() => string.IsNullOrWhiteSpace(cue.AudioFileName), vm.ClearAudio, null);
                // Each selection writes straight into the cue and row. The cue is saved once, when
                // CloseEditor runs.
                media.AudioFileSelected += (name, loop, overlay, volume, advance, advanceSeconds, fadeOut) =>
                {
                    vm.SetAudioFile(name);
                    cue.AudioLoop = loop;
                    cue.AudioOverlay = overlay;
                    cue.AudioVolume = volume;
                    cue.AudioAdvanceEnabled = advance;
                    cue.AudioAdvanceSeconds = advanceSeconds;
                    cue.AudioFadeOutEnabled = fadeOut;
                };
                media.ShowAudio(!string.IsNullOrWhiteSpace(cue.AudioFileName), cue.AudioLoop, cue.AudioOverlay,
                    cue.AudioVolume, cue.AudioFileName, cue.AudioAdvanceEnabled, cue.AudioAdvanceSeconds, cue.AudioFadeOutEnabled);
                break;
            }
            case "VideoActive":
            {
                // A snapshot of both screens' files and blackout flags, restored if the picker is
                // cancelled.
                var before = (cue.VideoFileName, cue.VideoScreen2FileName, cue.VideoScreen1Blackout, cue.VideoScreen2Blackout);
                var media = NewMediaEditor(
                    () => string.IsNullOrWhiteSpace(cue.VideoFileName) && string.IsNullOrWhiteSpace(cue.VideoScreen2FileName)
                          && !cue.VideoScreen1Blackout && !cue.VideoScreen2Blackout,
                    vm.ClearVideo,
                    () =>
                    {
                        // Cancel puts back the files the sliders changed while browsing.
                        vm.SetVideoFile(before.VideoFileName);
                        vm.SetVideo2File(before.VideoScreen2FileName);
                        (cue.VideoScreen1Blackout, cue.VideoScreen2Blackout) = (before.VideoScreen1Blackout, before.VideoScreen2Blackout);
                    });
                // A slider on a number with no file blacks that screen out; 0 / 255 leaves it to earlier cues.
                media.VideoFileSelected += (name, ignore) =>
                {
                    vm.SetVideoFile(name);
                    // For example, no file with ignore false blacks out screen 1, no file with
                    // ignore true leaves it to earlier cues, and a chosen file clears the
                    // blackout.
                    cue.VideoScreen1Blackout = name == null && !ignore;
                };
                media.VideoScreen2FileSelected += (name, ignore) =>
                {
                    vm.SetVideo2File(name);
                    cue.VideoScreen2Blackout = name == null && !ignore;
                };
                media.VideoLoop1Changed += v => cue.VideoLoop1 = v;
                media.VideoLoop2Changed += v => cue.VideoLoop2 = v;
                // Intensity changes preview live, with both screens' current values sent together.
                media.VideoIntensity1Changed += v => { cue.VideoIntensity1 = v; ActiveCanvas.UpdateVideoIntensity(cue.VideoIntensity1, cue.VideoIntensity2); };
                media.VideoIntensity2Changed += v => { cue.VideoIntensity2 = v; ActiveCanvas.UpdateVideoIntensity(cue.VideoIntensity1, cue.VideoIntensity2); };
                media.VideoDimmerFade1Changed += (up, seconds) => (cue.VideoDimmer1FadeUp, cue.VideoDimmer1FadeSeconds) = (up, seconds);
                media.VideoDimmerFade2Changed += (up, seconds) => (cue.VideoDimmer2FadeUp, cue.VideoDimmer2FadeSeconds) = (up, seconds);
                media.ShowVideo(cue.VideoFileName, cue.VideoScreen2FileName, !string.IsNullOrWhiteSpace(cue.VideoFileName),
                    cue.VideoLoop1, cue.VideoLoop2, cue.VideoIntensity1, cue.VideoIntensity2,
                    cue.VideoDimmer1FadeUp, cue.VideoDimmer1FadeSeconds, cue.VideoDimmer2FadeUp, cue.VideoDimmer2FadeSeconds);
                break;
            }
            case "TimelineActive":
            {
                var editor = new TimelineEditorPanel();
                editor.LoadCue(cue);
                editor.CueTimelineUpdated += _ => vm.NotifyTimelineActive();
                editor.DoneEditing += (_, _) => CloseEditor();
                _closeEditor = () =>
                {
                    editor.StopPlayback();
                    // Playback stops, and the part is cleared when the timeline has no markers and
                    // no audio file.
                    if (cue.TimelineMarkers.Count == 0 && string.IsNullOrWhiteSpace(cue.TimelineAudioFilePath)) vm.ClearTimeline();
                };
                ShowEditor(editor);
                break;
            }
            case "FxActive":
            {
                var editor = new MicAssignmentPanel(_globalMicState);
                // The panel is seeded with the mic state MicStateService computes from the show's
                // cues and this cue's index.
                if (App.Current.CurrentShow is { } show)
                    editor.SyncGlobalState(MicStateService.ComputeEffectiveState(show.Cues, show.Cues.IndexOf(cue)));
                editor.LoadCue(cue);
                editor.DoneEditing += (_, _) => CloseEditor();
                // The part is cleared when the cue ends with no mic changes.
                _closeEditor = () => { if (cue.MicDelta.Count == 0) vm.ClearFx(); };
                ShowEditor(editor);
                break;
            }
            case "PtzActive":
            {
                // The camera part is edited in the camera panel rather than in EditorHost, so this
                // branch calls no ShowEditor.
                LowerTabs.SelectedItem = CamerasTab;
                PtzPanel.LoadCueForEditing(cue.PtzChanges);
                // Named local handlers let _closeEditor unsubscribe exactly these handlers from
                // the panel.
                void OnChanges(List<PtzCameraChange> changes)
                {
                    // Each change list replaces the cue's list and switches the part on.
                    cue.PtzChanges = changes;
                    cue.PtzActive = true;
                }
                void OnDone(object? s, EventArgs e) => CloseEditor();
                PtzPanel.CueChangesRequested += OnChanges;
                PtzPanel.DoneEditing += OnDone;
                _closeEditor = () =>
                {
                    PtzPanel.CueChangesRequested -= OnChanges;
                    PtzPanel.DoneEditing -= OnDone;
                    PtzPanel.ResetEditMode();
                    // The lower tabs go back to the stage view when editing ends.
                    LowerTabs.SelectedItem = StageTab;
                    if (cue.PtzChanges.Count == 0) vm.ClearPtz();
                };
                break;
            }
        }
    }

    /// <summary>A flag's Edit Cue: selects the cue and opens the editor of its first part that is on, as its toggle does.</summary>
    private void EditCue(CompoundCue cue)
    {
        CueListPanel.SelectCue(cue.Id);
        // Parts are tried in this fixed order. When none is on, FirstOrDefault yields a default
        // tuple with a null Part, and no editor opens.
        var parts = new (bool On, string Part)[] { (cue.LightsActive, "LightsActive"), (cue.AudioActive, "AudioActive"),
            (cue.VideoActive, "VideoActive"), (cue.TimelineActive, "TimelineActive"), (cue.FxActive, "FxActive"), (cue.PtzActive, "PtzActive") };
        if (parts.FirstOrDefault(p => p.On).Part is { } part) OpenEditor(part);
    }

    /// <summary>A media picker for the audio or video part; closing it with nothing chosen clears the part.</summary>
    private MediaSelectorPanel NewMediaEditor(Func<bool> nothingChosen, Action clearPart, Action? undo)
    {
        var media = new MediaSelectorPanel();
        // This sets _closeEditor, so it must run after OpenEditor has closed the previous editor,
        // or that editor's cleanup would be lost.
        _closeEditor = () => { if (nothingChosen()) clearPart(); };
        media.DoneEditing += (_, _) => CloseEditor();
        // Undo runs before CloseEditor, so the nothing-chosen check sees the restored files. A
        // restored non-blank video file keeps the part.
        media.Cancelled += (_, _) => { undo?.Invoke(); CloseEditor(); };
        ShowEditor(media);
        return media;
    }

    private void ShowEditor(UIElement editor)
    {
        EditorHost.Content = editor;
        EditorHost.Visibility = Visibility.Visible;
    }

    private void CloseEditor()
    {
        // With no editor open, this does nothing.
        if (_editing is not { } open) return;
        _editing = null;
        // _editing and _closeEditor are cleared before the cleanup runs. If the cleanup leads back
        // into CloseEditor, that call returns at the guard above.
        var close = _closeEditor;
        _closeEditor = null;
        close?.Invoke();
        EditorHost.Content = null;
        EditorHost.Visibility = Visibility.Collapsed;
        // Unlocks the list's part toggles.
        CueListPanel.LockCueTypeToggle(null, null);
        // Every editor writes the cue before it raises DoneEditing: the cue is saved once, here.
        CueEdited(open.Cue);
    }

    // ── Canvas: events, detach / dock ──────────────────────────────────

    private void WireCanvas(FixtureCanvasPanel canvas)
    {
        // Pan and zoom changes are saved through the debounce timer rather than on every change.
        canvas.ViewChanged += (_, _) => SaveCanvasViewSoon(canvas);
        // A canvas that reaches its audio advance point fires GO. For this reason, a canvas
        // leaving the screen has its audio stopped.
        canvas.AudioAdvanceRequested += Go;
        canvas.VideoSourceChanged += (s1, s2, loop) => _screenPreview?.UpdateSources(s1, s2, loop);
        canvas.ScreenStreamStateChanged += Nav.SetStreamingActive;
        // The relay state goes to Nav and to this window's own NdiSourceRelayStateChanged
        // listeners.
        canvas.NdiSourceRelayStateChanged += active =>
        {
            Nav.SetNdiRelayActive(active);
            NdiSourceRelayStateChanged?.Invoke(active);
        };
        canvas.Screen1ImageStateChanged += Nav.SetScreen1ImageActive;
        canvas.Screen2ImageStateChanged += Nav.SetScreen2ImageActive;
        canvas.VideoLoadingProgress += Nav.SetLoadingProgress;
        canvas.VideoLoadingFileChanged += Nav.SetLoadingFile;
        // Its preload senders exist only once it is loaded (again after docking), so warm the show from then on;
        // a canvas that arrives by detach or dock takes over the running cue's lights, pixels and video (not its audio).
        canvas.Loaded += (_, _) =>
        {
            if (App.Current.CurrentShow is { } show) canvas.PreloadShowMedia(show);
            if (_activeCue is not { } cue) return;
            canvas.ShowCueLightingState(cue);
            canvas.ShowCuePixelState(cue);
            canvas.ShowCueVideo(cue);
        };
    }

    private void SaveCanvasViewSoon(FixtureCanvasPanel canvas)
    {
        // Each view change restarts a 500 ms timer. Only after 500 ms with no further change does
        // the tick save the pan and zoom.
        _viewSaveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _viewSaveTimer.Stop();
        // The tick handler is removed and added again, so it stays attached exactly once.
        _viewSaveTimer.Tick -= OnViewSaveTick;
        // Tag holds the canvas that changed last, and that canvas's view is the one saved.
        _viewSaveTimer.Tag = canvas;
        _viewSaveTimer.Tick += OnViewSaveTick;
        _viewSaveTimer.Start();
    }

    private void OnViewSaveTick(object? sender, EventArgs e)
    {
        _viewSaveTimer!.Stop();
        // Settings take the canvas's current zoom and pan, then settings are saved without waiting
        // for the task.
        if (_viewSaveTimer.Tag is not FixtureCanvasPanel canvas) return;
        var s = App.Current.Settings;
        s.StagePlotZoom = canvas.CurrentZoom;
        s.StagePlotPanX = canvas.CurrentPanX;
        s.StagePlotPanY = canvas.CurrentPanY;
        _ = App.Current.SaveSettingsAsync();
    }

    private void DetachCanvasPanel()
    {
        // A canvas that is already floating is left as it is.
        if (_floating != null) return;
        DockedCanvas.StopAllAudio(); // the canvas that leaves must not play on or auto-advance
        // Taking the docked canvas out of its host leaves it without a parent, which
        // DockCanvasPanel checks when putting it back.
        CanvasHost.Children.Remove(DockedCanvas);
        _floatingClosing = false;
        var window = new CanvasFloatingWindow(this);
        window.Closing += (_, _) => _floatingClosing = true;
        _floating = window;
        // The floating canvas gets the same event wiring as the docked one.
        WireCanvas(window.FloatingCanvas);
        // Points the screen preview, if it is open, at the canvas that is now active.
        ConnectScreenPreview();
        window.Show();
    }

    /// <summary>Puts the canvas back in its tab. Safe to call again while the floating window closes.</summary>
    public void DockCanvasPanel()
    {
        if (_floating is not { } window) return;
        // Cleared first, so a second call during the window's close returns at the guard.
        _floating = null;
        ShowDockOverlay(false);
        window.FloatingCanvas.StopAllAudio();
        // When the window is already closing, Close is not called on it again.
        if (!_floatingClosing) window.Close();
        // The docked canvas is added back only if it has no parent.
        if (DockedCanvas.Parent == null) CanvasHost.Children.Add(DockedCanvas);
        DockedCanvas.SetDetachButtonMode(false);
        // The screen preview is switched back to the docked canvas.
        ConnectScreenPreview();
    }

    public void ShowDockOverlay(bool visible) =>
        DockOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

    // ── Preview windows ────────────────────────────────────────────────

    private void ScreenPreview_Click(object sender, RoutedEventArgs e)
    {
        // A second click closes the window, and its Closed handler clears the field and unchecks
        // the button.
        if (_screenPreview != null) { _screenPreview.Close(); return; }
        _screenPreview = new ScreenPreviewWindow(this);
        _screenPreview.Closed += (_, _) => { _screenPreview = null; BtnScreenPreview.IsChecked = false; };
        _screenPreview.Show();
        // Connects the new preview to whichever canvas is active.
        ConnectScreenPreview();
    }

    private void ConnectScreenPreview()
    {
        if (_screenPreview != null) ActiveCanvas.ConnectMirrorPreview(_screenPreview);
    }

    private void CameraPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_ptzThumbnails != null) { _ptzThumbnails.Close(); return; }
        _ptzThumbnails = new PtzThumbnailWindow(this);
        _ptzThumbnails.Closed += (_, _) => { _ptzThumbnails = null; BtnCameraPreview.IsChecked = false; };
        _ptzThumbnails.Show();
        // A newly opened thumbnail window starts with the current REC state and the output camera
        // index.
        _ptzThumbnails.SetRecording(_recorder.IsRecording, App.Current.Settings.Ptz.OutputCameraIndex);
    }

    // ── Recording ─────────────────────────────────────────────────────

    private async void ToggleRecording()
    {
        var outputIndex = App.Current.Settings.Ptz.OutputCameraIndex;
        if (!_recorder.IsRecording)
        {
            // The recording is named after the current show, or "Show" when no show is open.
            if (!_recorder.Start(App.Current.CurrentShow?.Name ?? "Show"))
            {
                // Nothing records: the panel (a cue's Rec On) and the preview window must not think otherwise.
                PtzPanel.UpdateRecordingStatus(false, false);
                _ptzThumbnails?.SetRecording(false, outputIndex);
                MessageBox.Show(this, _recorder.LastError ?? "Recording could not start.", "Record",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // On success the list, camera panel and thumbnail window all show REC as on.
            CueListPanel.SetRecording(true);
            PtzPanel.UpdateRecordingStatus(true, false);
            _ptzThumbnails?.SetRecording(true, outputIndex);
            return;
        }

        // Stopping first shows REC as off everywhere, then shows processing with a percentage
        // while StopAsync finishes.
        CueListPanel.SetRecording(false);
        PtzPanel.UpdateRecordingStatus(false, false);
        _ptzThumbnails?.SetRecording(false, outputIndex);
        CueListPanel.SetProcessing(true);
        var file = await _recorder.StopAsync(new Progress<int>(p => CueListPanel.SetProcessing(true, p)));
        CueListPanel.SetProcessing(false);
        // A null file means the stop failed, and the recorder's LastError is shown as an error
        // status.
        SetSaveStatus(file != null ? $"Recording saved: {Path.GetFileName(file)}" : $"Recording failed: {_recorder.LastError}", file == null);
    }

    // ── Phone remote ──────────────────────────────────────────────────

    private void WireRemote()
    {
        var remote = App.Current.Remote;
        // Each remote request is queued on the UI dispatcher and not waited for, so the handlers
        // below run on the UI thread.
        void Ui(Action a) => Dispatcher.BeginInvoke(a);
        remote.NextCueRequested += () => Ui(Go);
        remote.PrevCueRequested += () => Ui(Back);
        remote.JumpToCueRequested += id => Ui(() => JumpTo(id));
        remote.SetFaderRequested += (ch, v) => Ui(() => App.Current.X32.SetFader(ch, v));
        remote.SetMuteRequested += (ch, m) => Ui(() => App.Current.X32.SetMute(ch, m));
        remote.StagePlotRequested += () => Ui(PushStagePlot);
        remote.FixtureSelected += id => Ui(() => PushFixtureDetail(id));
        remote.SetDmxChannelRequested += (id, offset, value) => Ui(() => SetDmxChannel(id, offset, value));
        // A newly authenticated client receives the full cue list and the mixer channels.
        remote.ClientAuthenticated += () => Ui(() =>
        {
            PushCueList();
            PushMixer();
        });
        // Mixer fader and mute changes are forwarded to the remote directly, without going through
        // the dispatcher.
        App.Current.X32.FaderChanged += remote.PushFaderChanged;
        App.Current.X32.MuteChanged += remote.PushMuteChanged;
    }

    private void OnDmxOutputSettingsChanged()
    {
        // The remote is started or stopped according to RemoteEnabled each time this event fires.
        if (App.Current.Settings.RemoteEnabled) App.Current.Remote.Start();
        else App.Current.Remote.Stop();
    }

    /// <summary>
    /// The snapshot follows the list rows' order and numbers and includes the active cue's Id, or
    /// null.
    /// </summary>
    private void PushCueList() =>
        App.Current.Remote.PushCueListSnapshot(_activeCue?.Id, CueListPanel.Items
            .Select(vm => new CueSummary(vm.Cue.Id, vm.CueNumber, vm.Notes, vm.Cue.LightsActive, vm.Cue.AudioActive,
                vm.Cue.VideoActive, vm.Cue.TimelineActive, vm.Cue.FxActive, vm.Cue.PtzActive))
            .ToList());

    private static void PushMixer()
    {
        // Only active mics are sent. With no show open, the list holds just the Main channel added
        // below.
        var mics = App.Current.CurrentShow?.X32Mics.Where(m => m.Active)
            .Select(m => new MixerChannelSummary(m.ChannelId, m.Name, m.Ensemble)).ToList() ?? [];
        mics.Add(new MixerChannelSummary(X32Service.MainChannelId, "Main", false));
        App.Current.Remote.PushMixerInit(mics);
        // The current values come back through FaderChanged / MuteChanged, which are pushed on.
        foreach (var m in mics) App.Current.X32.RequestCurrentValue(m.Id);
    }

    /// <summary>
    /// The plot is sent at a fixed 800 by 500 size, and icons are sized from their Scale. For
    /// example, Scale 1.5 gives 96 by 96.
    /// </summary>
    private static void PushStagePlot()
    {
        var s = App.Current.Settings;
        const double baseSize = 64; // stage plot icon size at Scale 1
        App.Current.Remote.PushStagePlotSnapshot(800, 500,
            s.PlotElements.Select(e => new PlotElementSummary(e.TypeKey, e.X, e.Y, baseSize * e.Scale, baseSize * e.Scale,
                e.Rotation, e.FlipH, e.FlipV)).ToList(),
            s.Fixtures.Where(f => f.CanvasX != 0 || f.CanvasY != 0)
                .Select(f => new PlotFixtureSummary(f.Id, FixtureLabel(f), f.CanvasX, f.CanvasY)).ToList(),
            s.PixelStrands.Select(p => new PlotPixelStrandSummary(p.Name, p.CanvasX, p.CanvasY)).ToList());
    }

    /// <summary>
    /// A blank instance name falls back to the profile name.
    /// </summary>
    private static string FixtureLabel(FixtureInstance f) =>
        string.IsNullOrWhiteSpace(f.InstanceName) ? f.ProfileName : f.InstanceName;

    private void PushFixtureDetail(string fixtureId)
    {
        // A malformed Id or an unknown fixture pushes nothing.
        if (!Guid.TryParse(fixtureId, out var id)) return;
        if (App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id) is not { } fi) return;

        // Live values: the state at the active cue with the manual overrides on top.
        var show = App.Current.CurrentShow;
        // With no show or no active cue, the state starts empty. Otherwise DmxStateService
        // computes it from the cues and the active cue's index plus one.
        var state = show == null || _activeCue == null
            ? new Dictionary<string, byte>()
            : DmxStateService.ComputeEffectiveState(show.Cues, show.Cues.IndexOf(_activeCue) + 1);
        // Manual overrides replace the computed levels on the same keys.
        foreach (var (key, value) in App.Current.DmxOverride.Values) state[key] = value;

        var channels = DmxStateService.ResolveProfile(fi)?.Channels.Select(ch =>
        {
            // A channel missing from the state reads as 0 through TryGetValue's default. A profile
            // that cannot be resolved gives an empty channel list.
            state.TryGetValue(DmxStateService.Key(fi.Universe, DmxStateService.AbsAddress(fi, ch)), out var v);
            return new FixtureChannelSummary(ch.ChannelOffset, ch.ChannelName, ch.ChannelType.ToString(), ch.RangeStart, ch.RangeEnd, v);
        }).ToList() ?? [];
        App.Current.Remote.PushFixtureDetail(fi.Id, FixtureLabel(fi), fi.Universe, fi.StartAddress, channels);
    }

    private static void SetDmxChannel(string fixtureId, int channelOffset, int value)
    {
        if (!Guid.TryParse(fixtureId, out var id)) return;
        if (App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id) is not { } fi) return;
        // The address is StartAddress plus the offset minus one, so a fixture at 101 with offset 3
        // uses address 103.
        var key = DmxStateService.Key(fi.Universe, fi.StartAddress + channelOffset - 1);
        // Levels are clamped into byte range, so 300 becomes 255 and -5 becomes 0.
        var level = (byte)Math.Clamp(value, 0, 255);
        // The override is stored, so PushFixtureDetail shows it, and then only that one channel is
        // sent to the outputs.
        App.Current.DmxOverride.Set(key, level);
        SendDmx(new Dictionary<string, byte> { [key] = level });
    }

    // ── Close ─────────────────────────────────────────────────────────

    private void OnClosed(object? sender, EventArgs e)
    {
        // The static App events are unsubscribed, so App no longer calls into this window after it
        // closes.
        App.DmxOutputSettingsChanged -= OnDmxOutputSettingsChanged;
        App.LightingScenesChanged -= UpdatePresentationSceneAvailable;
        _screenPreview?.Close();
        _ptzThumbnails?.Close();
        PtzPanel.StopPreviews();
        // The recorder is disposed after camera previews stop, and App's pixel output is disposed
        // with the window.
        _recorder.Dispose();
        App.Current.Pixels.Dispose();
    }
}
