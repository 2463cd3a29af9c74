/*
 * Runs the WPF application's lifetime: startup loads settings and the last autosaved show,
 * configures the output services, then shows the EULA, license and login dialogs before opening
 * the main window. All settings live in one AppSettings object. A training show swaps demo rig
 * lists into it while the user's lists are parked in the _real* fields, and each settings save
 * puts the parked lists back for the write. Show saves and settings saves each run through their
 * own task chain so writes never overlap, and OnExit waits up to five seconds for both before
 * disposing the services.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using CueDirector.Services;
using CueDirector.Models;
using CueDirector.Views;
using Microsoft.Win32;

namespace CueDirector;

public partial class App : Application
{
    /// <summary>
    /// Tail of the show-save chain. Each SilentSaveAsync call continues after it, and OnExit waits
    /// on it.
    /// </summary>
    private Task? _pendingShowSave;
    /// <summary>
    /// True while a training show's demo rig is loaded into Settings, which means the _real* fields
    /// hold the user's own content.
    /// </summary>
    private bool _isTrainingContentActive;
    /// <summary>
    /// The user's rig lists, parked while a training show is active and null otherwise. They are
    /// restored when leaving training and swapped in for every settings write.
    /// </summary>
    private List<FixtureInstance>? _realFixtures;
    private List<PlotElement>? _realPlotElements;
    private List<LightingPreset>? _realLightingScenes;
    private List<LightingPreset>? _realLightingGroups;
    private List<LightingColor>? _realLightingColors;
    private List<LightingState>? _realLightingStates;
    private List<PropLocation>? _realPropLocations;
    private List<PropItem>? _realPropItems;
    /// <summary>
    /// Compared with the text of DemoContent.version in Documents. Any mismatch triggers a full
    /// delete and recopy of the demo files.
    /// </summary>
    private const string DemoContentVersion = "1.3.1"; // bump when demo files are regenerated
    // Tracks the in-flight settings save so concurrent callers chain behind each
    // other instead of racing on the same settings file.
    private Task? _pendingSettingsSave;
    // Set when settings.config exists but could not be read at start: it is then kept, not overwritten.
    private bool _settingsFileUnreadable;

    /// <summary>
    /// Null when no show is open. Only SetActiveShow assigns it. A null CurrentShowPath means the
    /// show has no file of its own, so silent saves go only to the autosave file.
    /// </summary>
    public ShowFile? CurrentShow { get; private set; }
    public string? CurrentShowPath { get; private set; }
    public List<FixtureProfile> CustomFixtures { get; private set; } = [];
    public AppSettings Settings { get; private set; } = new();
    public SacnService Sacn { get; } = new();
    public ArtNetService ArtNet { get; } = new();
    public EnttecService Enttec { get; } = new();
    public X32Service X32 { get; } = new();
    public RemoteControlService Remote { get; } = new();
    public PixelPlaybackService Pixels { get; } = new();
    public DmxLiveOverrideService DmxOverride { get; } = new();
    public UserAccount? CurrentUser { get; private set; }
    public void SetCurrentUser(UserAccount user) => CurrentUser = user;
    /// <summary>
    /// Recomputed from Settings.LicenseKey on every read, so it changes as soon as a key is stored.
    /// </summary>
    public bool IsLicensed => LicenseKeyService.IsValidKey(Settings.LicenseKey);

    /// <summary>
    /// Typed accessor so other code can reach the services and settings without casting
    /// Application.Current itself.
    /// </summary>
    public static new App Current => (App)Application.Current;

    /// <summary>
    /// These static events let windows react to changes without holding an App reference. Each
    /// Raise method does nothing when no handler is attached.
    /// </summary>
    public static event Action? NdiSettingsChanged;
    public static void RaiseNdiSettingsChanged() => NdiSettingsChanged?.Invoke();

    public static event Action? DmxOutputSettingsChanged;
    public static void RaiseDmxOutputSettingsChanged() => DmxOutputSettingsChanged?.Invoke();

    public static event Action? LightingScenesChanged;
    public static void RaiseLightingScenesChanged() => LightingScenesChanged?.Invoke();

    /// <summary>
    /// The order matters. Settings must be final before the folder defaults, the service
    /// configuration and the dialogs. The shutdown mode stays explicit until the main window is
    /// about to open.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Kill any other running instances before anything else
        KillOtherInstances();

        // Exceptions on the UI thread are shown and then marked handled, so the application keeps
        // running instead of terminating.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show($"Unhandled exception:\n\n{args.Exception.GetType().Name}: {args.Exception.Message}\n\n{args.Exception.StackTrace}",
                "CueDirector Error", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // Runs before the fixture library load and the autosave check, so files copied from the
        // Script2Stage folder take effect in this same start.
        MigrateFromScript2Stage();
        CustomFixtures = FixtureLibraryService.Load();

        // Load the canonical settings file first so it is always the base layer.
        {
            var docsBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CueDirector", "Settings");
            var canonicalSettingsPath = Path.Combine(docsBase, "settings.config");
            if (File.Exists(canonicalSettingsPath))
            {
                // The async load runs on a pool thread and this thread blocks until it finishes.
                // Any failure sets _settingsFileUnreadable, and SaveSettingsCoreAsync then refuses
                // to overwrite the file.
                try { Settings = Task.Run(() => AppSettingsSerializer.LoadAsync(canonicalSettingsPath)).GetAwaiter().GetResult(); }
                catch { _settingsFileUnreadable = true; }
            }
        }

        var autoSavePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CueDirector", "autosave.cue");

        // If anything in this block throws, it is swallowed. The app then continues with no show
        // open and with Settings as loaded above.
        if (File.Exists(autoSavePath))
        {
            try
            {
                var show = Task.Run(() => ShowFileSerializer.LoadAsync(autoSavePath)).GetAwaiter().GetResult();

                var appDataDir = Path.GetDirectoryName(autoSavePath)!;
                var locationFile = Path.Combine(appDataDir, "settings-location.txt");

                string? settingsPath = null;

                // The fallback chain only runs when the canonical settings file is absent. It
                // tries the pointer file first, then the path built from the show's
                // ShowFilesFolder (or the AppData folder), then the settings snapshot stored
                // inside the show.
                if (!File.Exists(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "CueDirector", "Settings", "settings.config")))
                {
                    // Fallback: saved location pointer
                    if (File.Exists(locationFile))
                    {
                        // The pointer is written by SaveSettingsCoreAsync. It is ignored when it
                        // is empty or names a file that no longer exists.
                        var saved = File.ReadAllText(locationFile).Trim();
                        if (!string.IsNullOrEmpty(saved) && File.Exists(saved))
                            settingsPath = saved;
                    }
                    if (settingsPath == null)
                        settingsPath = AppSettingsSerializer.GetPath(show.Settings?.ShowFilesFolder ?? appDataDir);

                    if (settingsPath != null && File.Exists(settingsPath))
                    {
                        try { Settings = Task.Run(() => AppSettingsSerializer.LoadAsync(settingsPath)).GetAwaiter().GetResult(); }
                        catch { }
                    }
                    // Final fallback: embedded snapshot from the show file
                    else if (show.Settings != null)
                    {
                        // The migrated snapshot is written to settingsPath straight away, so a
                        // real settings file exists there on the next start.
                        Settings = AppSettingsSerializer.MigrateFrom(show.Settings);
                        if (settingsPath != null)
                            Task.Run(() => AppSettingsSerializer.SaveAsync(Settings, settingsPath)).GetAwaiter().GetResult();
                    }
                }

                // Safety net: preserve fixtures/lighting states if settings store is empty
                if (Settings.Fixtures.Count == 0 && show.Fixtures.Count > 0)
                    Settings.Fixtures = show.Fixtures;
                if (Settings.LightingStates.Count == 0 && show.LightingStates.Count > 0)
                    Settings.LightingStates = show.LightingStates;

                // Find show file path — check if script has a matching .cue in ShowFilesFolder
                string? showPath = null;
                // Example: a ScriptPath of "D:\Scripts\Play.pdf" gives "Play", so the candidate is
                // "<ShowFilesFolder>\Play.cue". If that file is absent, showPath stays null and
                // the show is tied only to the autosave file.
                if (!string.IsNullOrWhiteSpace(show.ScriptPath))
                {
                    var baseName = Path.GetFileNameWithoutExtension(show.ScriptPath);
                    var folder = Settings.ShowFilesFolder;
                    if (string.IsNullOrWhiteSpace(folder))
                        folder = Path.GetDirectoryName(autoSavePath)!;
                    var candidateShow = Path.Combine(folder, baseName + ".cue");
                    if (File.Exists(candidateShow))
                        showPath = candidateShow;
                }

                // No window exists yet, so the title update inside SetActiveShow does nothing
                // here.
                SetActiveShow(show, showPath);
            }
            catch { }
        }

        // Runs after settings are loaded, so the defaults only fill folder settings that are still
        // blank.
        EnsureDocumentFolders();

        // Persists the defaults and any migrated values once at start. Failures are ignored,
        // including the refusal when the settings file was unreadable.
        try { Task.Run(() => SaveSettingsAsync()).GetAwaiter().GetResult(); } catch { }

        Sacn.Configure(Settings);
        ArtNet.Configure(Settings);
        Enttec.Configure(Settings);
        Pixels.Configure();

        // Connects to the saved address at once, then scans in the background. If a device answers
        // at a different address, that address is stored, saved, and the connection is moved on
        // the UI thread.
        if (!string.IsNullOrWhiteSpace(Settings.X32IpAddress))
        {
            X32.Connect(Settings.X32IpAddress);

            // Captured before the scan so the comparison uses the address that was connected at
            // start.
            var savedIp = Settings.X32IpAddress;
            _ = Task.Run(async () =>
            {
                var found = await X32Service.ScanForDeviceAsync();
                if (found != null && !string.Equals(found, savedIp, StringComparison.OrdinalIgnoreCase))
                {
                    Settings.X32IpAddress = found;
                    // Not awaited. The settings chain orders it after any other pending save, and
                    // with no synchronization context on this pool thread it runs on the default
                    // scheduler.
                    _ = SaveSettingsAsync();
                    Dispatcher.Invoke(() => X32.Connect(found));
                }
            });
        }

        if (Settings.RemoteEnabled)
        {
            // A fresh four-digit PIN on each start, from 0000 to 9999 and zero-padded, so 42
            // becomes "0042". It reaches disk only through later settings saves.
            Settings.RemotePin = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
            Remote.Start();
        }

        // Manual lifetime while the modal startup dialogs are shown; switched back
        // to OnLastWindowClose before the main window opens.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Refusing the EULA shuts down before any other dialog appears. Acceptance is saved
        // immediately.
        if (!Settings.EulaAccepted)
        {
            var eula = new EulaWindow(viewOnly: false);
            eula.ShowDialog();
            if (!eula.Accepted) { Shutdown(); return; }
            Settings.EulaAccepted = true;
            try { Task.Run(() => SaveSettingsAsync()).GetAwaiter().GetResult(); } catch { }
        }

        // A key accepted by the gate is saved. Any other outcome loads the demo show, and startup
        // continues either way.
        if (!IsLicensed)
        {
            var gate = new LicenseGateDialog();
            gate.ShowDialog();
            if (gate.Result == LicenseGateResult.Licensed && gate.ValidatedKey != null)
            {
                Settings.LicenseKey = gate.ValidatedKey;
                try { Task.Run(() => SaveSettingsAsync()).GetAwaiter().GetResult(); } catch { }
            }
            else
            {
                // Free demo mode: load the bundled demo show.
                LaunchDemoMode();
            }
        }

        // Copy demo content once per DemoContentVersion bump — even for licensed users.
        EnsureDemoContentCopied();

        // Show login dialog if users exist, otherwise continue as anonymous admin
        var users = UserService.LoadUsers();
        // The login appears only when user accounts exist. Closing it without signing in shuts
        // down. With no accounts, CurrentUser stays null.
        if (users.Count > 0)
        {
            var login = new LoginDialog(users);
            login.ShowDialog();
            if (login.AuthenticatedUser == null)
            {
                Shutdown();
                return;
            }
            CurrentUser = login.AuthenticatedUser;
        }

        NdiService.Initialize(Settings.Ptz);

        // Restored before the main window opens, so closing that window ends the application.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        new MainWindow().Show();
    }

    /// <summary>
    /// Replaces the current show with a new unsaved one whose path is null. If a training show was
    /// open, this also restores the real rig.
    /// </summary>
    public async Task NewShowAsync()
    {
        SetActiveShow(ShowFileSerializer.CreateNew("Untitled Show"), null);
    }

    /// <summary>
    /// The single place where the open show changes. Passing null closes the show. Switching
    /// between a training show and a normal one moves the rig lists in either direction.
    /// </summary>
    private void SetActiveShow(ShowFile? show, string? path)
    {
        if (show == null)
        {
            if (_isTrainingContentActive)
            {
                // Restore real content when closing a training show
                Settings.Fixtures = _realFixtures ?? [];
                Settings.PlotElements = _realPlotElements ?? [];
                Settings.LightingScenes = _realLightingScenes ?? [];
                Settings.LightingGroups = _realLightingGroups ?? [];
                Settings.LightingColors = _realLightingColors ?? [];
                Settings.LightingStates = _realLightingStates ?? [];
                Settings.PropLocations = _realPropLocations ?? [];
                Settings.PropItems = _realPropItems ?? [];
                _realFixtures = null;
                _realPlotElements = null;
                _realLightingScenes = null;
                _realLightingGroups = null;
                _realLightingColors = null;
                _realLightingStates = null;
                _realPropLocations = null;
                _realPropItems = null;
                _isTrainingContentActive = false;
            }
            // With no show open, the X32 service is reset to the default channel list.
            CurrentShow = null;
            CurrentShowPath = null;
            UpdateWindowTitle();
            X32.SyncChannelConfig(X32MicChannel.CreateDefaultList());
            return;
        }

        var wasTraining = _isTrainingContentActive;
        var isTraining = show.IsTrainingShow;

        // Entering training only happens from a non-training state. Going from one training show
        // to another leaves the parked real lists untouched, so they are never overwritten with
        // demo lists.
        if (isTraining && !wasTraining)
        {
            // Save real content before replacing with demo
            _realFixtures = Settings.Fixtures;
            _realPlotElements = Settings.PlotElements;
            _realLightingScenes = Settings.LightingScenes;
            _realLightingGroups = Settings.LightingGroups;
            _realLightingColors = Settings.LightingColors;
            _realLightingStates = Settings.LightingStates;
            _realPropLocations = Settings.PropLocations;
            _realPropItems = Settings.PropItems;
            LoadDemoRigData();
            _isTrainingContentActive = true;
        }
        else if (!isTraining && wasTraining)
        {
            // Restore real content, discard training show
            Settings.Fixtures = _realFixtures ?? [];
            Settings.PlotElements = _realPlotElements ?? [];
            Settings.LightingScenes = _realLightingScenes ?? [];
            Settings.LightingGroups = _realLightingGroups ?? [];
            Settings.LightingColors = _realLightingColors ?? [];
            Settings.LightingStates = _realLightingStates ?? [];
            Settings.PropLocations = _realPropLocations ?? [];
            Settings.PropItems = _realPropItems ?? [];
            _realFixtures = null;
            _realPlotElements = null;
            _realLightingScenes = null;
            _realLightingGroups = null;
            _realLightingColors = null;
            _realLightingStates = null;
            _realPropLocations = null;
            _realPropItems = null;
            _isTrainingContentActive = false;
        }

        // A show with no mic channels gets the default list stored on the show itself, so it is
        // saved with it.
        if (show.X32Mics.Count == 0)
            show.X32Mics = X32MicChannel.CreateDefaultList();

        CurrentShow = show;
        CurrentShowPath = path;
        UpdateWindowTitle();
        X32.SyncChannelConfig(show.X32Mics);
    }

    /// <summary>
    /// If the DemoContent folder is absent, Settings keeps its current lists. Otherwise missing
    /// demo files give empty lists, and states, prop locations and prop items are always emptied.
    /// </summary>
    private void LoadDemoRigData()
    {
        var demoSrc = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DemoContent");
        if (!Directory.Exists(demoSrc)) return;

        Settings.Fixtures = LoadDemoJson<FixtureInstance>(demoSrc, "demo-fixtures.json");
        Settings.PlotElements = LoadDemoJson<PlotElement>(demoSrc, "demo-plot-elements.json");
        Settings.LightingScenes = LoadDemoJson<LightingPreset>(demoSrc, "demo-lighting-scenes.json");
        Settings.LightingGroups = LoadDemoJson<LightingPreset>(demoSrc, "demo-lighting-groups.json");
        Settings.LightingColors = LoadDemoJson<LightingColor>(demoSrc, "demo-lighting-colors.json");
        Settings.LightingStates = [];
        Settings.PropLocations = [];
        Settings.PropItems = [];
    }

    /// <summary>
    /// Returns an empty list for a missing file, for JSON that deserializes to null, or for any
    /// read or parse error.
    /// </summary>
    private static List<T> LoadDemoJson<T>(string demoSrc, string fileName)
    {
        try
        {
            var path = Path.Combine(demoSrc, fileName);
            if (!File.Exists(path)) return [];
            return System.Text.Json.JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? [];
        }
        catch { return []; }
    }

    /// <summary>
    /// These demo media folders are the ones LaunchDemoMode points the audio library and Screen 1
    /// settings at.
    /// </summary>
    private static string DemoAudioDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "CueDirector", "Audio", "The Last Toast");
    private static string DemoScreen1Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "CueDirector",
        "Video",
        "The Last Toast",
        "Screen 1");

    /// <summary>
    /// Returns the path of the demo show copy in Documents, or null if the bundled content is
    /// missing, copying fails, or the show file does not appear afterwards.
    /// </summary>
    private string? EnsureDemoContentCopied()
    {
        try
        {
            var demoSrc = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DemoContent");
            if (!Directory.Exists(demoSrc)) return null;
            var docsBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CueDirector");
            var docsShowDir = Path.Combine(docsBase, "Show Files");
            var docsShow = Path.Combine(docsShowDir, "The Last Toast.cue");
            var docsPdf = Path.Combine(docsBase, "PDF Scripts", "The Last Toast.pdf");
            var docsVideo = Path.Combine(docsBase, "Video", "The Last Toast");
            var versionFile = Path.Combine(docsBase, "DemoContent.version");
            var docsAudio = DemoAudioDir;
            // A missing version file reads as an empty string, which never matches, so the content
            // is copied.
            var savedVersion = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "";
            if (File.Exists(docsShow) && savedVersion == DemoContentVersion)
                return docsShow; // already copied and up to date
            // Clear any stale copies before re-copying
            try { File.Delete(docsShow); } catch { }
            // Stale copies must be deleted first because CopyDemoTree skips existing files.
            // Without this step, old files would survive a version bump.
            try { File.Delete(docsPdf); } catch { }
            try { if (Directory.Exists(docsAudio)) Directory.Delete(docsAudio, true); } catch { }
            try { if (Directory.Exists(docsVideo)) Directory.Delete(docsVideo, true); } catch { }

            // Copy only demo content (not settings/fixtures/csv — the normal bootstrap handles those)
            CopyDemoTree(Path.Combine(demoSrc, "Show Files"), docsShowDir);
            CopyDemoTree(Path.Combine(demoSrc, "PDF Scripts"), Path.Combine(docsBase, "PDF Scripts"));
            CopyDemoTree(Path.Combine(demoSrc, "Audio"), Path.Combine(docsBase, "Audio"));
            CopyDemoTree(Path.Combine(demoSrc, "Video"), Path.Combine(docsBase, "Video"));

            // The version is written only after the show file exists, so a failed copy is retried
            // on the next start.
            if (!File.Exists(docsShow)) return null;
            try { File.WriteAllText(versionFile, DemoContentVersion); } catch { }
            return docsShow;
        }
        catch { return null; }
    }
    /// <summary>
    /// If the demo content cannot be copied, nothing changes. Otherwise the media folders point at
    /// the demo copies, settings are saved, and the demo show is loaded.
    /// </summary>
    private void LaunchDemoMode()
    {
        var showPath = EnsureDemoContentCopied();
        if (showPath == null) return;
        Settings.AudioLibraryFolder = DemoAudioDir;
        Settings.VideoScreen1Folder = DemoScreen1Dir;
        try { Task.Run(() => SaveSettingsAsync()).GetAwaiter().GetResult(); } catch { }
        LoadDemoShow(showPath);
    }
    /// <summary>
    /// Load errors are swallowed, so demo mode then continues with no show open.
    /// </summary>
    private void LoadDemoShow(string path)
    {
        try
        {
            var show = Task.Run(() => ShowFileSerializer.LoadAsync(path)).GetAwaiter().GetResult();
            SetActiveShow(show, path);
        }
        catch { }
    }

    /// <summary>
    /// Copies a demo subtree into <paramref name="destDir"/>, skipping files that
    /// already exist in the destination.
    /// </summary>
    private static void CopyDemoTree(string srcDir, string destDir)
    {
        if (!Directory.Exists(srcDir)) return;
        Directory.CreateDirectory(destDir);
        foreach (var src in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps subfolders. For example, srcDir\Scenes\a.mp4 becomes
            // destDir\Scenes\a.mp4, and its folder is created first.
            var rel = Path.GetRelativePath(srcDir, src);
            var dest = Path.Combine(destDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            if (!File.Exists(dest))
                File.Copy(src, dest);
        }
    }

    /// <summary>
    /// Cancelling the dialog changes nothing. Load errors propagate to the caller, and the current
    /// show stays open.
    /// </summary>
    public async Task OpenShowAsync()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Open Show File",
            Filter = "CueDirector Show (*.cue)|*.cue",
            DefaultExt = ".cue",
        };

        if (dlg.ShowDialog() != true) return;
        var show = await ShowFileSerializer.LoadAsync(dlg.FileName);
        SetActiveShow(show, dlg.FileName);
    }

    /// <summary>
    /// Does nothing with no show open. A show without a file goes through Save As instead.
    /// </summary>
    public async Task SaveShowAsync()
    {
        if (CurrentShow == null) return;

        if (CurrentShowPath == null)
        {
            await SaveShowAsAsync();
            return;
        }

        await ShowFileSerializer.SaveAsync(CurrentShow, CurrentShowPath);
    }

    /// <summary>
    /// Each call appends to the chain. ContinueWith runs whether the previous save succeeded or
    /// failed, so one failure never blocks later saves. Unwrap makes the returned task finish when
    /// the save itself ends, not when it starts. On the UI thread the scheduler keeps the work
    /// there.
    /// </summary>
    public Task SilentSaveAsync()
    {
        // Chain saves so they run one after another on the current synchronization context.
        var scheduler = SynchronizationContext.Current != null
            ? TaskScheduler.FromCurrentSynchronizationContext()
            : TaskScheduler.Default;
        var task = (_pendingShowSave ?? Task.CompletedTask)
            .ContinueWith(_ => SilentSaveCoreAsync(), scheduler)
            .Unwrap();
        _pendingShowSave = task;
        return task;
    }

    /// <summary>
    /// Writes the show to its own file and mirrors it to the autosave file, which startup reads. A
    /// failure is logged to save-error.log, shown in the status bar and rethrown. Settings are
    /// saved only after a successful show save, and their failure is ignored.
    /// </summary>
    private async Task SilentSaveCoreAsync()
    {
        if (CurrentShow == null) return;
        var autoSaveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CueDirector");
        Directory.CreateDirectory(autoSaveDir);
        var autoSavePath = Path.Combine(autoSaveDir, "autosave.cue");

        // Save to the show's own path, falling back to the autosave file
        var path = CurrentShowPath ?? autoSavePath;
        var fileName = Path.GetFileName(path);
        SetStatusMessage($"Saving {fileName}…");
        try
        {
            await ShowFileSerializer.SaveAsync(CurrentShow, path);
            // The comparison ignores case, so a show already stored at the autosave path is
            // written only once.
            if (!string.Equals(path, autoSavePath, StringComparison.OrdinalIgnoreCase))
                await ShowFileSerializer.SaveAsync(CurrentShow, autoSavePath);
            SetStatusMessage($"Saved {fileName} ✓");
        }
        catch (Exception ex)
        {
            await File.WriteAllTextAsync(Path.Combine(autoSaveDir, "save-error.log"),
                $"[{DateTimeOffset.Now}] SilentSaveAsync failed\nPath: {path}\n{ex}");
            SetStatusMessage($"Save failed: {ex.Message}", isError: true);
            throw;
        }
        try { await SaveSettingsAsync(); } catch { /* non-fatal */ }
    }

    /// <summary>
    /// Same chaining as SilentSaveAsync, but on a separate chain. Show saves and settings saves can
    /// therefore interleave, while two settings writes never overlap.
    /// </summary>
    public Task SaveSettingsAsync()
    {
        var scheduler = SynchronizationContext.Current != null
            ? TaskScheduler.FromCurrentSynchronizationContext()
            : TaskScheduler.Default;
        var task = (_pendingSettingsSave ?? Task.CompletedTask)
            .ContinueWith(_ => SaveSettingsWithTrainingSwapAsync(), scheduler)
            .Unwrap();
        _pendingSettingsSave = task;
        return task;
    }

    /// <summary>
    /// Outside training, this saves Settings as it is. During training, the real lists are swapped
    /// in for the write and the demo lists are swapped back afterwards.
    /// </summary>
    private async Task SaveSettingsWithTrainingSwapAsync()
    {
        if (!_isTrainingContentActive) { await SaveSettingsCoreAsync(); return; }

        // When a training show is active, swap in real content before saving
        // so the demo content is never persisted
        var demoFixtures = Settings.Fixtures;
        var demoPlotElements = Settings.PlotElements;
        var demoLightingScenes = Settings.LightingScenes;
        var demoLightingGroups = Settings.LightingGroups;
        var demoLightingColors = Settings.LightingColors;
        var demoLightingStates = Settings.LightingStates;
        var demoPropLocations = Settings.PropLocations;
        var demoPropItems = Settings.PropItems;

        // A list that was never parked is written as empty.
        Settings.Fixtures = _realFixtures ?? [];
        Settings.PlotElements = _realPlotElements ?? [];
        Settings.LightingScenes = _realLightingScenes ?? [];
        Settings.LightingGroups = _realLightingGroups ?? [];
        Settings.LightingColors = _realLightingColors ?? [];
        Settings.LightingStates = _realLightingStates ?? [];
        Settings.PropLocations = _realPropLocations ?? [];
        Settings.PropItems = _realPropItems ?? [];

        try
        {
            await SaveSettingsCoreAsync();
        }
        finally
        {
            // Runs even when the save throws, so the UI keeps working with the demo rig.
            Settings.Fixtures = demoFixtures;
            Settings.PlotElements = demoPlotElements;
            Settings.LightingScenes = demoLightingScenes;
            Settings.LightingGroups = demoLightingGroups;
            Settings.LightingColors = demoLightingColors;
            Settings.LightingStates = demoLightingStates;
            Settings.PropLocations = demoPropLocations;
            Settings.PropItems = demoPropItems;
        }
    }

    /// <summary>
    /// Takes settings read back by a restore. While the training show is open its demo rig stays in
    /// use and the restored rig is the real one kept aside, so it is what is saved and what comes back.
    /// </summary>
    public void TakeRestoredSettings(AppSettings restored)
    {
        // During training, the restored rig becomes the parked real rig, and the restored object
        // takes the current demo lists. The property copy below therefore keeps the demo rig in
        // Settings.
        if (_isTrainingContentActive)
        {
            (_realFixtures, restored.Fixtures) = (restored.Fixtures, Settings.Fixtures);
            (_realPlotElements, restored.PlotElements) = (restored.PlotElements, Settings.PlotElements);
            (_realLightingScenes, restored.LightingScenes) = (restored.LightingScenes, Settings.LightingScenes);
            (_realLightingGroups, restored.LightingGroups) = (restored.LightingGroups, Settings.LightingGroups);
            (_realLightingColors, restored.LightingColors) = (restored.LightingColors, Settings.LightingColors);
            (_realLightingStates, restored.LightingStates) = (restored.LightingStates, Settings.LightingStates);
            (_realPropLocations, restored.PropLocations) = (restored.PropLocations, Settings.PropLocations);
            (_realPropItems, restored.PropItems) = (restored.PropItems, Settings.PropItems);
        }
        // Copies every writable property into the existing Settings instance instead of replacing
        // it, so code holding that instance sees the restored values.
        foreach (var p in typeof(AppSettings).GetProperties().Where(p => p.CanWrite))
            p.SetValue(Settings, p.GetValue(restored));
    }

    /// <summary>
    /// Refuses to write when the file could not be read at start. Otherwise it saves and then
    /// updates the pointer file used by the startup fallback. Any error is logged to
    /// settings-save-error.log, and the logging's own failure is ignored, before the error is
    /// rethrown.
    /// </summary>
    private async Task SaveSettingsCoreAsync()
    {
        var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CueDirector");
        try
        {
            var docsBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CueDirector", "Settings");
            Directory.CreateDirectory(docsBase);
            var settingsPath = Path.Combine(docsBase, "settings.config");
            if (_settingsFileUnreadable)
                throw new IOException($"{settingsPath} could not be read at start, so it is not overwritten.");
            await AppSettingsSerializer.SaveAsync(Settings, settingsPath);

            // Write pointer so next startup can always find it regardless of show location
            Directory.CreateDirectory(appDataDir);
            await File.WriteAllTextAsync(
                Path.Combine(appDataDir, "settings-location.txt"),
                settingsPath);
        }
        catch (Exception ex)
        {
            try
            {
                Directory.CreateDirectory(appDataDir);
                await File.WriteAllTextAsync(Path.Combine(appDataDir, "settings-save-error.log"),
                    $"[{DateTimeOffset.Now}] SaveSettingsAsync failed\n{ex}\n");
            }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// The status message appears only once the main window exists. Before that it is dropped.
    /// </summary>
    private void SetStatusMessage(string msg, bool isError = false)
    {
        if (MainWindow is MainWindow mw)
            mw.SetSaveStatus(msg, isError);
    }

    /// <summary>
    /// Targets other processes with the same name. Each is asked to close its main window, then
    /// killed if the request fails or it has not exited within two seconds. All errors are ignored.
    /// </summary>
    private static void KillOtherInstances()
    {
        try
        {
            var current = System.Diagnostics.Process.GetCurrentProcess();
            foreach (var proc in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
            {
                if (proc.Id == current.Id) continue;
                // Graceful close first, force-kill fallback.
                try
                {
                    // Short-circuit: when CloseMainWindow returns false, the wait is skipped and
                    // the process is killed at once.
                    if (!proc.CloseMainWindow() || !proc.WaitForExit(2000))
                        proc.Kill();
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies the fixture library and the autosave file only when the destination is absent.
    /// Existing files are never overwritten, and the source folder is left in place.
    /// </summary>
    private static void MigrateFromScript2Stage()
    {
        var oldFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Script2Stage");
        var newFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CueDirector");
        if (!Directory.Exists(oldFolder)) return;
        Directory.CreateDirectory(newFolder);
        var oldFixtures = Path.Combine(oldFolder, "fixtures.json");
        var newFixtures = Path.Combine(newFolder, "fixtures.json");
        if (File.Exists(oldFixtures) && !File.Exists(newFixtures))
            File.Copy(oldFixtures, newFixtures);
        var oldSetup = Path.Combine(oldFolder, "autosave.s2s");
        var newSetup = Path.Combine(newFolder, "autosave.cue");
        if (File.Exists(oldSetup) && !File.Exists(newSetup))
            File.Copy(oldSetup, newSetup);
    }

    /// <summary>
    /// Creates the Documents folder tree, then fills only the folder settings that are blank.
    /// Values the user already chose are kept.
    /// </summary>
    private void EnsureDocumentFolders()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CueDirector");
        foreach (var sub in new[] { "Audio", "Recordings", "PDF Scripts", "Show Files", "Settings", "Video", "Presentation", "Backup", Path.Combine("Video", "Screen-1"), Path.Combine("Video", "Screen-2") })
            Directory.CreateDirectory(Path.Combine(root, sub));

        if (string.IsNullOrWhiteSpace(Settings.AudioLibraryFolder))
            Settings.AudioLibraryFolder = Path.Combine(root, "Audio");
        if (string.IsNullOrWhiteSpace(Settings.VideoRecordingsFolder))
            Settings.VideoRecordingsFolder = Path.Combine(root, "Recordings");
        if (string.IsNullOrWhiteSpace(Settings.PdfScriptsFolder))
            Settings.PdfScriptsFolder = Path.Combine(root, "PDF Scripts");
        if (string.IsNullOrWhiteSpace(Settings.ShowFilesFolder))
            Settings.ShowFilesFolder = Path.Combine(root, "Show Files");
        if (string.IsNullOrWhiteSpace(Settings.VideoScreen1Folder))
            Settings.VideoScreen1Folder = Path.Combine(root, "Video", "Screen-1");
        if (string.IsNullOrWhiteSpace(Settings.VideoScreen2Folder))
            Settings.VideoScreen2Folder = Path.Combine(root, "Video", "Screen-2");
        if (string.IsNullOrWhiteSpace(Settings.PresentationFolder))
            Settings.PresentationFolder = Path.Combine(root, "Presentation");
        if (string.IsNullOrWhiteSpace(Settings.BackupFolder))
            Settings.BackupFolder = Path.Combine(root, "Backup");
    }

    /// <summary>
    /// Waits for the last show save plus one final settings save, for at most five seconds. Their
    /// continuations need the UI dispatcher, so blocking it would stall them. PushFrame keeps it
    /// pumping until the continuation clears frame.Continue.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // The saves are chained on this (UI) thread, so keep it pumping while waiting for them.
            var frame = new System.Windows.Threading.DispatcherFrame();
            Task.WhenAny(Task.WhenAll(_pendingShowSave ?? Task.CompletedTask, SaveSettingsAsync()),
                Task.Delay(TimeSpan.FromSeconds(5))
            ).ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        catch { }
        // The services are disposed only after the wait, so final saves finish before connections
        // close.
        Sacn.Dispose();
        ArtNet.Dispose();
        Enttec.Dispose();
        X32.Dispose();
        Remote.Dispose();
        NdiService.Shutdown();
        base.OnExit(e);
    }
    /// <summary>
    /// Does nothing with no show open or when the dialog is cancelled. The chosen path becomes
    /// CurrentShowPath before the write.
    /// </summary>
    public async Task SaveShowAsAsync()
    {
        if (CurrentShow == null) return;

        var dlg = new SaveFileDialog
        {
            Title = "Save Show File",
            Filter = "CueDirector Show (*.cue)|*.cue",
            DefaultExt = ".cue",
            FileName = CurrentShow.Name,
        };

        if (dlg.ShowDialog() != true) return;
        CurrentShowPath = dlg.FileName;
        await ShowFileSerializer.SaveAsync(CurrentShow, CurrentShowPath);
        UpdateWindowTitle();
    }

    /// <summary>
    /// Does nothing until the main window exists.
    /// </summary>
    private void UpdateWindowTitle()
    {
        if (MainWindow is MainWindow mw)
        {
            mw.SetShowFileName(CurrentShowPath);
        }
    }

    /// <summary>
    /// Changes only the path and the title. The show object and training state are left as they
    /// are.
    /// </summary>
    public void SetShowPath(string? path)
    {
        CurrentShowPath = path;
        UpdateWindowTitle();
    }

    /// <summary>
    /// Keeps the current path but still runs the training transitions in SetActiveShow.
    /// </summary>
    public void SetCurrentShow(ShowFile show)
    {
        SetActiveShow(show, CurrentShowPath);
    }

    /// <summary>
    /// Deleting the autosave file means the next start opens with no show. Failure to delete is
    /// ignored.
    /// </summary>
    public void CloseShow()
    {
        SetActiveShow(null, null);
        try
        {
            var autoSavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CueDirector", "autosave.cue");
            if (File.Exists(autoSavePath)) File.Delete(autoSavePath);
        }
        catch { }
    }
}
