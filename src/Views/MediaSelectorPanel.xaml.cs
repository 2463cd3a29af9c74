/*
 * A WPF user control that lets an operator pick an audio file, or per-screen video media, for a
 * cue and reports the choices through events. On the audio side it scans the audio library's
 * Music, Sound Effects and top-level files, lists them grouped, checks each file in the
 * background, draws a peak waveform and previews playback through a MediaPlayer element refreshed
 * by a 50 ms timer. On the video side each screen's numeric slider is matched to the file in that
 * screen's folder whose parsed number is equal, which is previewed along with loop, intensity and
 * dimmer fade settings. Callers open the panel with ShowAudio or ShowVideo, which load saved
 * values into the controls; confirm then raises the selection events followed by DoneEditing, and
 * cancel raises Cancelled. One _suppressSync flag is shared by every slider and text-box pair so
 * their change handlers do not feed back into each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Wave;
using Path = System.IO.Path;

namespace CueDirector.Views
{
    public partial class MediaSelectorPanel : UserControl
    {
        /// <summary>
        /// Extensions are compared after ToLowerInvariant, so they must stay lower case with a
        /// leading dot. They also decide which files LoadFiles lists and whether a selected file
        /// gets the audio branch with a waveform.
        /// </summary>
        internal static readonly string[] AudioExtensions = { ".mp3", ".wav", ".aac", ".flac", ".ogg", ".m4a", ".aiff" };
        internal static readonly string[] VideoExtensions = { ".mp4", ".mov", ".avi", ".mkv", ".wmv" };

        /// <summary>
        /// Two static brushes are shared by every bar: unplayed bars go on WaveformBg and played
        /// bars go on WaveformFg.
        /// </summary>
        private static readonly SolidColorBrush BrushUnplayed = new(Color.FromRgb(0x3A, 0x3A, 0x3A));
        private static readonly SolidColorBrush BrushPlayed = new(Color.FromRgb(0x36, 0x7F, 0xFF));

        /// <summary>
        /// Raised by BtnConfirm_Click with, in order: the file name without extension, loop,
        /// overlay, volume 0–100, advance enabled, advance seconds, and fade-out (true only when
        /// the fade-out box is visible and checked).
        /// </summary>
        public event Action<string, bool, bool, int, bool, double, bool>? AudioFileSelected;
        /// <summary>
        /// The first argument is the resolved file name, or null when no file matches; the bool is
        /// true when the slider sits at 0 or 255.
        /// </summary>
        public event Action<string, bool>? VideoFileSelected;
        public event Action<string, bool>? VideoScreen2FileSelected;
        public event EventHandler? DoneEditing;
        public event EventHandler? Cancelled;
        /// <summary>
        /// The loop events carry 0 for loop and 255 for stop; the intensity events carry 0–255
        /// scaled from the 0–100 sliders.
        /// </summary>
        public event Action<byte>? VideoLoop1Changed;
        public event Action<byte>? VideoLoop2Changed;
        public event Action<byte>? VideoIntensity1Changed;
        public event Action<byte>? VideoIntensity2Changed;
        /// <summary>
        /// The bool is true when fade up is selected; the double is the fade time in seconds, and 0
        /// when None is selected.
        /// </summary>
        public event Action<bool, double>? VideoDimmerFade1Changed;
        public event Action<bool, double>? VideoDimmerFade2Changed;

        private enum TabMode { Audio, Video }

        private TabMode _activeTab = TabMode.Audio;
        /// <summary>
        /// Stays false until LoadFiles or ShowVideo runs, so Refresh does nothing before the panel
        /// has been shown.
        /// </summary>
        private bool _activated;
        private string? _currentFile;
        private List<MediaFileItem> _allItems = new();
        /// <summary>
        /// Normalised peak per waveform bar from GeneratePeaks. It is null while nothing is loaded
        /// and empty when decoding failed, and RedrawWaveform draws nothing in both cases.
        /// </summary>
        private float[]? _peaks;
        private bool _isPlaying;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Re-entrancy guard. While it is set, SyncBoxFromSlider and SyncSliderFromBox return at
        /// once, so writing a box from a slider (or the reverse) does not bounce back through the
        /// other handler.
        /// </summary>
        private bool _suppressSync;
        /// <summary>
        /// Created on first use by the media slider handlers. Each change restarts its timer, so a
        /// preview reload runs once, 150 ms after the slider stops moving.
        /// </summary>
        private DispatcherTimer? _scr1PreviewDebounce, _scr2PreviewDebounce;

        /// <summary>
        /// Digit buffers behind the masked fade boxes. MaskedTimeInput.AttachTenths receives getter
        /// and setter lambdas for them instead of the strings themselves.
        /// </summary>
        private string _scr1FadeDigits = "";
        private string _scr2FadeDigits = "";
        /// <summary>
        /// Typed digits for the advance box, kept apart from its displayed "M:SS" text and cleared
        /// each time the box gets focus.
        /// </summary>
        private string _advanceDigits = "";

        public MediaSelectorPanel()
        {
            InitializeComponent();

            // 50 ms gives about 20 refreshes per second of the played-region clip and the two time
            // labels while audio plays. It is started and stopped together with playback.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _timer.Tick += (_, _) =>
            {
                UpdatePlayedClip();
                UpdateTimeElapsed();
                UpdateTimeRemaining();
            };

            // Bar widths come from the grid's actual size, so any resize rebuilds all bars from
            // the cached peaks.
            WaveformGrid.SizeChanged += (_, _) => RedrawWaveform();

            MaskedTimeInput.AttachTenths(Scr1DimmerSecondsBox, () => _scr1FadeDigits, v => _scr1FadeDigits = v);
            MaskedTimeInput.AttachTenths(Scr2DimmerSecondsBox, () => _scr2FadeDigits, v => _scr2FadeDigits = v);
        }

        // ── Reload — called post-file-copy ────────────────────
        public void Refresh()
        {
            // The tab that was last loaded is reused, so a reload after files are copied keeps the
            // user on the same view.
            if (!_activated) return;
            LoadFiles(_activeTab);
        }
        // ──────────────────────────────────────────────────────

        public void ShowAudio(
            bool isEditing = false,
            bool loop = false,
            bool overlay = false,
            int volume = 100,
            string? currentFileName = null,
            bool advanceEnabled = false,
            double advanceSeconds = 0,
            bool fadeOutEnabled = false)
        {
            // The same panel serves both adding a new cue and editing an existing one; only the
            // button caption differs.
            BtnConfirm.Content = isEditing ? "Update" : "Add To Cue";
            VideoCuePanel.Visibility = Visibility.Collapsed;
            AudioLoopCheck.IsChecked = loop;
            AudioOverlayCheck.IsChecked = overlay;
            // Saved volumes outside 0–100 are pinned to the slider range, e.g. 130 shows as 100.
            AudioVolumeSlider.Value = Math.Clamp(volume, 0, 100);
            AudioAdvanceCheck.IsChecked = advanceEnabled;
            // Negative saved times display as "0:00". The box stays disabled unless the advance
            // option was saved as enabled.
            AudioAdvanceTimeBox.Text = FormatMinSec(Math.Max(0, advanceSeconds));
            AudioAdvanceTimeBox.IsEnabled = advanceEnabled;
            AudioFadeOutCheck.IsChecked = fadeOutEnabled;
            LoadFiles(TabMode.Audio);
            // The saved name is compared case-insensitively with each item's Name after LoadFiles
            // has rebuilt _allItems. A name with no match leaves nothing selected.
            if (!string.IsNullOrWhiteSpace(currentFileName))
            {
                var match = _allItems.FirstOrDefault(i =>
                    string.Equals(i.Name, currentFileName, StringComparison.OrdinalIgnoreCase));
                if (match is not null)
                {
                    FileListView.SelectedItem = match;
                    FileListView.ScrollIntoView(match);
                }
            }
            // Runs after the selection is restored, so the fade-out box only shows for a Music
            // item. For any other item the saved fadeOutEnabled value is cleared.
            UpdateFadeOutVisibility();
        }

        public void ShowVideo(
            string? currentScreen1File = null,
            string? currentScreen2File = null,
            bool isEditing = false,
            byte loop1 = 0, byte loop2 = 0,
            byte intensity1 = 255, byte intensity2 = 255,
            bool dimmerFadeUp1 = true, double dimmerFadeSeconds1 = 0,
            bool dimmerFadeUp2 = true, double dimmerFadeSeconds2 = 0)
        {
            BtnConfirm.Content = isEditing ? "Update" : "Add To Cue";
            // Tab and activation state are set here directly rather than through LoadFiles,
            // because the video view shows no file list.
            _activeTab = TabMode.Video;
            _activated = true;

            // Stops any audio preview still playing from the audio view before that view is
            // hidden.
            StopMedia();

            WaveformArea.Visibility = Visibility.Collapsed;
            NeutralStatePanel.Visibility = Visibility.Collapsed;
            EmptyStatePanel.Visibility = Visibility.Collapsed;
            FileListView.Visibility = Visibility.Collapsed;
            VideoCuePanel.Visibility = Visibility.Visible;
            AudioFolderButton.Visibility = Visibility.Collapsed;

            // Suppress preview reload while setting slider values from saved data
            _suppressSync = true;

            // No media until the saved files below set it, so a cue without one doesn't keep the last cue's.
            Scr1MediaSlider.Value = 0;
            // Box and slider are reset together so both show "no media" until a saved file number
            // is applied below.
            Scr1MediaBox.Text = "0";
            Scr2MediaSlider.Value = 0;
            Scr2MediaBox.Text = "0";

            // ── Screen 1 ──
            Scr1LoopBtn.IsChecked = loop1 <= 127;
            // Any saved byte above 127 means stop and 127 or below means loop; GetVideoState
            // writes back only 0 or 255.
            Scr1StopBtn.IsChecked = loop1 > 127;
            // Saved 0–255 intensity maps to the 0–100 slider, e.g. 128 → round(50.2) = 50.
            // GetVideoState maps 50 back to round(127.5) = 128, so the value survives a round
            // trip.
            Scr1IntensitySlider.Value = (int)Math.Round(intensity1 / 255.0 * 100);
            Scr1IntensityBox.Text = ((int)Math.Round(intensity1 / 255.0 * 100)).ToString();

            if (Scr1DimmerNoneBtn is not null)
            {
                // A fade time of zero or less means None, whatever direction was saved; Up and
                // Down are then both cleared.
                bool noFade = dimmerFadeSeconds1 <= 0;
                Scr1DimmerNoneBtn.IsChecked = noFade;
                Scr1DimmerUpBtn.IsChecked = !noFade && dimmerFadeUp1;
                Scr1DimmerDownBtn.IsChecked = !noFade && !dimmerFadeUp1;
                if (!noFade)
                {
                    // "0.##" keeps at most two decimals, e.g. 2.5 → "2.5" and 1.234 → "1.23".
                    Scr1DimmerSecondsBox.Text = dimmerFadeSeconds1.ToString("0.##");
                }
                else
                {
                    Scr1DimmerSecondsBox.Text = "0";
                }
            }

            // ── Screen 2 ──
            Scr2LoopBtn.IsChecked = loop2 <= 127;
            Scr2StopBtn.IsChecked = loop2 > 127;
            Scr2IntensitySlider.Value = (int)Math.Round(intensity2 / 255.0 * 100);
            Scr2IntensityBox.Text = ((int)Math.Round(intensity2 / 255.0 * 100)).ToString();

            if (Scr2DimmerNoneBtn is not null)
            {
                bool noFade = dimmerFadeSeconds2 <= 0;
                Scr2DimmerNoneBtn.IsChecked = noFade;
                Scr2DimmerUpBtn.IsChecked = !noFade && dimmerFadeUp2;
                Scr2DimmerDownBtn.IsChecked = !noFade && !dimmerFadeUp2;
                if (!noFade)
                {
                    Scr2DimmerSecondsBox.Text = dimmerFadeSeconds2.ToString("0.##");
                }
                else
                {
                    Scr2DimmerSecondsBox.Text = "0";
                }
            }

            // The guard is lifted before the media sliders are set, and each media slider below
            // raises it again only for its own update.
            _suppressSync = false;

            // Set slider values without triggering reload for preview; trigger it manually after
            if (!string.IsNullOrWhiteSpace(currentScreen1File))
            {
                // Only the numeric prefix of the saved name is used. A name with no number (0
                // here) leaves the slider at 0, which means no media.
                var num1 = ExtractNumericPrefix(currentScreen1File);
                if (num1 > 0)
                {
                    _suppressSync = true;
                    Scr1MediaSlider.Value = num1;
                    Scr1MediaBox.Text = num1.ToString();
                    _suppressSync = false;
                    // Called at once so the preview and file label match the saved cue without
                    // waiting for the slider's debounce timer.
                    UpdateVideoPreview(1);
                }
            }

            if (!string.IsNullOrWhiteSpace(currentScreen2File))
            {
                var num2 = ExtractNumericPrefix(currentScreen2File);
                if (num2 > 0)
                {
                    _suppressSync = true;
                    Scr2MediaSlider.Value = num2;
                    Scr2MediaBox.Text = num2.ToString();
                    _suppressSync = false;
                    UpdateVideoPreview(2);
                }
            }
        }

        // Hides the header bar when the panel is embedded in another view.
        public void SetEmbeddedMode()
        {
            MediaPanelHeader.Visibility = Visibility.Collapsed;
        }

        private void Scr1FolderButton_Click(object sender, RoutedEventArgs e) => OpenScreenFolderDrop(1);
        private void Scr2FolderButton_Click(object sender, RoutedEventArgs e) => OpenScreenFolderDrop(2);

        private void OpenScreenFolderDrop(int screen)
        {
            // Each screen has its own folder in the application settings; screen 1 means the first
            // one and any other value means the second.
            string? folder = screen == 1
                ? App.Current.Settings.VideoScreen1Folder
                : App.Current.Settings.VideoScreen2Folder;

            if (string.IsNullOrWhiteSpace(folder))
            {
                MessageBox.Show(Window.GetWindow(this), $"Set a Screen {screen} folder first, under Settings > Media Libraries.",
                    "Add Media", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Screens accept images as well as videos, unlike the audio zones.
            var zone = new MediaDropWindow.Zone($"Screen {screen}", folder,
                VideoExtensions.Concat(MediaFileItem.ImageExts).ToArray(), true);

            var dlg = new MediaDropWindow($"Add Media — Screen {screen}", zone) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();

            // Only refreshed when something was copied, so a newly added file matching the current
            // slider number appears in the preview.
            if (dlg.AnyFilesCopied)
                UpdateVideoPreview(screen);
        }

        private void AudioFolderButton_Click(object sender, RoutedEventArgs e)
        {
            string? root = App.Current.Settings.AudioLibraryFolder;
            if (string.IsNullOrWhiteSpace(root))
            {
                MessageBox.Show(Window.GetWindow(this), "Set an Audio Library folder first, under Settings > Media Libraries.",
                    "Add Media", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each category subfolder under the audio root gets its own drop zone, matching the
            // folders LoadFiles scans.
            var zones = new[]
            {
                new MediaDropWindow.Zone("Music", Path.Combine(root, "Music"), AudioExtensions, false),
                new MediaDropWindow.Zone("Sound Effects", Path.Combine(root, "Sound Effects"), AudioExtensions, false),
            };

            var dlg = new MediaDropWindow("Add Audio Files", zones) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();

            // Refresh rebuilds the list so copied files show up, and it keeps the audio tab.
            if (dlg.AnyFilesCopied)
                Refresh();
        }

        public (string? screen1, string? screen2,
                byte loop1, byte loop2,
                byte intensity1, byte intensity2) GetVideoState()
        {
            // Same encoding as BtnConfirm_Click: 0 for loop and 255 for stop.
            byte loop1 = Scr1LoopBtn.IsChecked == true ? (byte)0 : (byte)255;
            byte loop2 = Scr2LoopBtn.IsChecked == true ? (byte)0 : (byte)255;
            // 0–100 slider to 0–255 byte, e.g. 100 → 255 and 50 → 128.
            byte intensity1 = (byte)Math.Round(Scr1IntensitySlider.Value / 100.0 * 255.0);
            byte intensity2 = (byte)Math.Round(Scr2IntensitySlider.Value / 100.0 * 255.0);
            return (ResolveVideoFile(1, (int)Scr1MediaSlider.Value),
                    ResolveVideoFile(2, (int)Scr2MediaSlider.Value),
                    loop1, loop2, intensity1, intensity2);
        }

        private string? ResolveVideoFile(int screen, int val)
        {
            string? folder = screen == 1
                ? App.Current.Settings.VideoScreen1Folder
                : App.Current.Settings.VideoScreen2Folder;

            // Slider values 0 and 255 stand for no media, as in UpdateVideoPreview, so they never
            // resolve to a file.
            if (val == 0 || val == 255 || string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return null;

            // A file matches when ParseName, applied to its name without extension, gives the same
            // number as the slider. The name is returned without extension.
            var file = Directory.EnumerateFiles(folder)
                .FirstOrDefault(f => MediaFileItem.ParseName(Path.GetFileNameWithoutExtension(f)).number == val);

            if (file is not null)
                return Path.GetFileNameWithoutExtension(file);

            return null;
        }

        /// <summary>
        /// Returns only the number part of ParseName's result; ShowVideo treats 0 or less as no
        /// number.
        /// </summary>
        private static int ExtractNumericPrefix(string nameNoExt)
        {
            var (_, number, _, _) = MediaFileItem.ParseName(nameNoExt);
            return number;
        }

        /// <summary>
        /// Order: category rank, then numbered items before unnumbered ones, then number ascending,
        /// then suffix and name case-insensitively. Numbered items therefore sort by value, e.g. 2
        /// before 10, not by text.
        /// </summary>
        internal static IOrderedEnumerable<MediaFileItem> SortAndGroup(IEnumerable<MediaFileItem> items)
        {
            return items
                .OrderBy(item => item.CategoryRank)
                .ThenBy(item => item.HasNumber ? 0 : 1)
                .ThenBy(item => item.Number)
                .ThenBy(item => item.Suffix, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds the list for the given tab from disk. It also stops playback and clears the
        /// waveform, so no state from the previous selection or tab survives a reload.
        /// </summary>
        private void LoadFiles(TabMode tab)
        {
            _activated = true;
            _activeTab = tab;

            StopMedia();
            VideoCuePanel.Visibility = Visibility.Collapsed;
            WaveformArea.Visibility = Visibility.Collapsed;
            _peaks = null;
            ClearWaveform();

            NeutralStatePanel.Visibility = Visibility.Collapsed;
            // The audio add-files button only applies to the audio library.
            AudioFolderButton.Visibility = tab == TabMode.Audio ? Visibility.Visible : Visibility.Collapsed;
            string? folder = tab == TabMode.Audio
                ? App.Current.Settings.AudioLibraryFolder
                : App.Current.Settings.VideoScreen1Folder;

            var exts = tab == TabMode.Audio ? AudioExtensions : VideoExtensions;

            EmptyStateIcon.Text = tab == TabMode.Audio ? "🎵" : "🎬";

            // A missing setting and a missing folder share one empty state. _allItems is emptied
            // so ShowAudio's name lookup finds nothing.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                EmptyStateText.Text = "No " + (tab == TabMode.Audio ? "audio" : "video") + " folder set";
                EmptyStatePanel.Visibility = Visibility.Visible;
                FileListView.Visibility = Visibility.Collapsed;
                _allItems = new List<MediaFileItem>();
                return;
            }

            // Lists files under dir whose lower-cased extension is in the current tab's list,
            // tagged with the given category. A missing subfolder gives an empty sequence instead
            // of an exception.
            IEnumerable<MediaFileItem> Scan(string dir, MediaCategory category, bool topOnly = false)
            {
                if (!Directory.Exists(dir)) return Enumerable.Empty<MediaFileItem>();
                return Directory.EnumerateFiles(dir, "*", topOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories)
                    .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .Select(f => new MediaFileItem(f, category));
            }

            // Audio combines Music and Sound Effects (both searched recursively) with loose files
            // at the root. Video lists only the top level of the screen 1 folder. Both are sorted
            // by SortAndGroup and made into a list.
            _allItems = tab == TabMode.Audio
                ? SortAndGroup(Scan(Path.Combine(folder, "Music"), MediaCategory.Music)
                    .Concat(Scan(Path.Combine(folder, "Sound Effects"), MediaCategory.SoundEffects))
                    // Top level only, so files in the category subfolders aren't listed twice.
                    .Concat(Scan(folder, MediaCategory.Other, topOnly: true))).ToList()
                : SortAndGroup(Scan(folder, MediaCategory.Other, topOnly: true)).ToList();

            if (_allItems.Count == 0)
            {
                EmptyStateText.Text = "No files found in folder";
                EmptyStatePanel.Visibility = Visibility.Visible;
                FileListView.Visibility = Visibility.Collapsed;
                return;
            }

            EmptyStatePanel.Visibility = Visibility.Collapsed;
            FileListView.Visibility = Visibility.Visible;
            // Not awaited: the list shows at once while each row is checked in turn in the
            // background.
            _ = VerifyFilesAsync(_allItems);

            if (tab == TabMode.Audio)
            {
                // Audio library groups by Music / Sound Effects category headers.
                var view = CollectionViewSource.GetDefaultView(_allItems);
                // Cleared before adding so the view carries one CategoryLabel grouping, giving one
                // header per category.
                view.GroupDescriptions.Clear();
                view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(MediaFileItem.CategoryLabel)));
                FileListView.ItemsSource = view;
                FileListView.ItemContainerStyle = (Style)FindResource("FileItemStyleAudio");
            }
            else
            {
                // Video libraries are flat: all media lives at a single root folder.
                FileListView.ItemsSource = _allItems;
                FileListView.ItemContainerStyle = (Style)FindResource("FileItemStyleVideo");
            }

            // The waveform area shows with playback disabled until a file is selected and its
            // peaks are loaded.
            if (tab == TabMode.Audio)
            {
                WaveformArea.Visibility = Visibility.Visible;
                BtnPlayPause.IsEnabled = false;
                BtnPlayPause.Content = "▶";
                TimeElapsed.Text = "0:00";
                TimeRemaining.Text = "-:--";
            }
        }

        // Opens each listed file off the UI thread for its length; a file that won't decode is flagged in its row.
        private static async Task VerifyFilesAsync(List<MediaFileItem> items)
        {
            // Files are checked one at a time. After each await the code resumes on the caller's
            // context, so SetVerified runs on the UI thread when called from LoadFiles.
            foreach (var item in items)
            {
                var (length, error) = await Task.Run<(TimeSpan?, string?)>(() =>
                {
                    // Images have no duration to read and are marked verified with no length and
                    // no error.
                    if (item.IsImage) return (null, null);
                    try { using var reader = new MediaFoundationReader(item.FilePath); return (reader.TotalTime, null); }
                    catch (Exception ex) { return (null, ex.Message); }
                });
                // Each row gets either its length or the decoder's error message.
                item.SetVerified(length, error);
            }
        }

        /// <summary>
        /// Every selection change first stops playback and clears the peaks, the current file and
        /// the waveform, so a new selection always starts from a blank preview.
        /// </summary>
        private async void FileListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            StopMedia();
            _peaks = null;
            _currentFile = null;
            ClearWaveform();

            if (_activeTab == TabMode.Audio)
                UpdateFadeOutVisibility();

            // A cleared selection stops here with nothing playing and _currentFile null, so
            // confirm then raises no audio event.
            if (FileListView.SelectedItem is not MediaFileItem item) return;

            string ext = Path.GetExtension(item.FilePath).ToLowerInvariant();

            try
            {
                if (AudioExtensions.Contains(ext))
                {
                    WaveformArea.Visibility = Visibility.Visible;
                    BtnPlayPause.IsEnabled = true;
                    BtnPlayPause.Content = "▶";
                    TimeElapsed.Text = "0:00";
                    TimeRemaining.Text = "-:--";

                    // The path is copied to a local so the check after the await compares against
                    // this selection and not the row.
                    string filePath = item.FilePath;
                    _currentFile = filePath;
                    // Peak extraction reads the whole file, so it runs off the UI thread.
                    float[]? peaks = await Task.Run(() => GeneratePeaks(filePath));

                    // If another file was selected during the await, _currentFile has changed and
                    // these peaks are dropped. For example, selecting A then B quickly discards
                    // A's peaks.
                    if (_currentFile != filePath) return;

                    _peaks = peaks;
                    RedrawWaveform();

                    // Playback starts automatically once the waveform is drawn, using the current
                    // volume slider value.
                    MediaPlayer.Source = new Uri(filePath, UriKind.Absolute);
                    MediaPlayer.Volume = AudioVolumeSlider.Value / 100.0;
                    MediaPlayer.Play();
                    _isPlaying = true;
                    BtnPlayPause.Content = "⏸";
                    _timer.Start();
                }
                else
                {
                    // Non-audio files are played without a waveform or timer, and _currentFile
                    // stays null for them.
                    MediaPlayer.Source = new Uri(item.FilePath, UriKind.Absolute);
                    MediaPlayer.Play();
                    _isPlaying = true;
                }
            }
            catch
            {
            }
        }

        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            StopMedia();

            // Only an audio file selected in the audio tab is reported. The name goes out without
            // its extension.
            if (_activeTab == TabMode.Audio && _currentFile is not null)
            {
                string ext = Path.GetExtension(_currentFile).ToLowerInvariant();
                if (AudioExtensions.Contains(ext))
                {
                    AudioFileSelected?.Invoke(
                        Path.GetFileNameWithoutExtension(_currentFile),
                        AudioLoopCheck.IsChecked == true,
                        AudioOverlayCheck.IsChecked == true,
                        (int)Math.Round(AudioVolumeSlider.Value),
                        AudioAdvanceCheck.IsChecked == true,
                        ParseMinSec(AudioAdvanceTimeBox.Text),
                        AudioFadeOutCheck.Visibility == Visibility.Visible && AudioFadeOutCheck.IsChecked == true);
                }
            }

            // Raised in a fixed order: loops, then intensities, then dimmer fades.
            if (_activeTab == TabMode.Video)
            {
                VideoLoop1Changed?.Invoke(Scr1LoopBtn.IsChecked == true ? (byte)0 : (byte)255);
                VideoLoop2Changed?.Invoke(Scr2LoopBtn.IsChecked == true ? (byte)0 : (byte)255);
                VideoIntensity1Changed?.Invoke((byte)Math.Round(Scr1IntensitySlider.Value / 100.0 * 255.0));
                VideoIntensity2Changed?.Invoke((byte)Math.Round(Scr2IntensitySlider.Value / 100.0 * 255.0));

                // Push the resolved dimmer fade for each screen.
                double.TryParse(Scr1DimmerSecondsBox?.Text ?? "0", out double s1);
                // A failed parse leaves the value at 0, so unreadable text acts as no fade.
                // Negative values are raised to 0.
                double.TryParse(Scr2DimmerSecondsBox?.Text ?? "0", out double s2);
                bool none1 = Scr1DimmerNoneBtn?.IsChecked == true;
                bool none2 = Scr2DimmerNoneBtn?.IsChecked == true;
                // None overrides any typed time with 0. Direction is true only when Up is checked.
                VideoDimmerFade1Changed?.Invoke(Scr1DimmerUpBtn?.IsChecked == true, none1 ? 0 : Math.Max(0, s1));
                VideoDimmerFade2Changed?.Invoke(Scr2DimmerUpBtn?.IsChecked == true, none2 ? 0 : Math.Max(0, s2));
            }

            // Raised after the selection events in both tabs, including when no audio file was
            // chosen.
            DoneEditing?.Invoke(this, EventArgs.Empty);
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            StopMedia();
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// AudioFileReader gives float samples, so bytes / sizeof(float) is the sample count across
        /// all channels interleaved. The stream is split into numPeaks equal windows and each
        /// window's largest absolute sample is kept.
        /// </summary>
        private static float[] GeneratePeaks(string filePath, int numPeaks = 700)
        {
            try
            {
                using var reader = new AudioFileReader(filePath);
                long totalSamples = reader.Length / sizeof(float);
                // Example: 3 minutes of 44.1 kHz stereo is 15,876,000 samples, so 22,680 per
                // window for 700 peaks. Clips shorter than 700 samples use windows of one sample.
                int windowSize = Math.Max(1, (int)(totalSamples / numPeaks));
                var buffer = new float[windowSize];
                var peaks = new float[numPeaks];

                for (int i = 0; i < numPeaks; i++)
                {
                    int read = reader.Read(buffer, 0, windowSize);
                    // When the stream ends early, the remaining peaks stay 0 and draw as
                    // minimum-height bars.
                    if (read == 0) break;
                    float max = 0f;
                    for (int j = 0; j < read; j++)
                        max = Math.Max(max, Math.Abs(buffer[j]));
                    peaks[i] = max;
                }
                return peaks;
            }
            catch
            {
                // Any read or decode failure gives an empty array, which RedrawWaveform treats as
                // nothing to draw.
                return Array.Empty<float>();
            }
        }

        private void RedrawWaveform()
        {
            ClearWaveform();
            if (_peaks is null || _peaks.Length == 0) return;

            double w = WaveformGrid.ActualWidth;
            double h = WaveformGrid.ActualHeight;
            // Before layout the grid may report zero size; drawing is skipped until SizeChanged
            // calls this again.
            if (w <= 1 || h <= 1) return;

            // Bars split the width evenly, e.g. 700 px for 700 peaks gives 1 px per bar. Width
            // minus 1 leaves a gap, with a 1 px minimum.
            double barW = w / _peaks.Length;
            double cy = h / 2.0;

            for (int i = 0; i < _peaks.Length; i++)
            {
                // Heights use 90% of the grid for a full-scale peak, with at least 2 px, e.g. a
                // 0.5 peak in a 56 px grid is 25.2 px.
                double bh = Math.Max(2, _peaks[i] * h * 0.9);
                double x = i * barW;
                double bw = Math.Max(1, barW - 1);
                // Each peak is drawn twice with the same geometry: once in the unplayed colour and
                // once in the played colour on the foreground canvas.
                WaveformBg.Children.Add(MakeBar(x, bw, cy, bh, BrushUnplayed));
                WaveformFg.Children.Add(MakeBar(x, bw, cy, bh, BrushPlayed));
            }
            UpdatePlayedClip();
        }

        /// <summary>
        /// Places a bar centred vertically on cy by offsetting its top by half its height.
        /// </summary>
        private static Rectangle MakeBar(double x, double w, double cy, double bh, Brush fill)
        {
            var r = new Rectangle { Width = w, Height = bh, Fill = fill };
            Canvas.SetLeft(r, x);
            Canvas.SetTop(r, cy - bh / 2.0);
            return r;
        }

        private void ClearWaveform()
        {
            WaveformBg.Children.Clear();
            WaveformFg.Children.Clear();
            PlayedClip.Rect = default;
        }

        /// <summary>
        /// Sizes PlayedClip to the fraction played, e.g. 30 s into 120 s on a 700 px grid gives a
        /// 175 px wide rectangle.
        /// </summary>
        private void UpdatePlayedClip()
        {
            double progress = 0;
            // Before the media has opened there is no duration, so progress stays 0.
            if (MediaPlayer.NaturalDuration.HasTimeSpan &&
                MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds > 0)
                progress = MediaPlayer.Position.TotalSeconds / MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;

            double w = WaveformGrid.ActualWidth;
            double h = WaveformGrid.ActualHeight;
            // Height falls back to 56 when the grid has not been measured yet.
            PlayedClip.Rect = new Rect(0, 0, Math.Max(0, w * Math.Clamp(progress, 0, 1)), h > 0 ? h : 56);
        }

        private void Waveform_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!MediaPlayer.NaturalDuration.HasTimeSpan) return;
            // The click's x position is the fraction of the track to seek to, e.g. x = 175 on a
            // 700 px grid of a 120 s file seeks to 30 s. The fraction is clamped to 0–1.
            double fraction = Math.Clamp(e.GetPosition(WaveformGrid).X / WaveformGrid.ActualWidth, 0.0, 1.0);
            MediaPlayer.Position = TimeSpan.FromSeconds(fraction * MediaPlayer.NaturalDuration.TimeSpan.TotalSeconds);
            UpdatePlayedClip();
            // Seeking while paused also resumes playback, keeping the button, flag and timer in
            // step.
            if (!_isPlaying)
            {
                MediaPlayer.Play();
                _isPlaying = true;
                BtnPlayPause.Content = "⏸";
                _timer.Start();
            }
        }

        private void AudioVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while InitializeComponent is still building the tree, before
            // these named elements are assigned.
            if (AudioVolumeLabel is null || MediaPlayer is null) return;
            AudioVolumeLabel.Text = $"{(int)Math.Round(e.NewValue)}%";
            MediaPlayer.Volume = e.NewValue / 100.0;
        }

        /// <summary>
        /// Toggles playback. _isPlaying, the button glyph and the timer always change together.
        /// </summary>
        private void BtnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_isPlaying)
            {
                MediaPlayer.Pause();
                _isPlaying = false;
                BtnPlayPause.Content = "▶";
                _timer.Stop();
            }
            else
            {
                MediaPlayer.Play();
                _isPlaying = true;
                BtnPlayPause.Content = "⏸";
                _timer.Start();
            }
        }

        private void MediaPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            UpdateTimeElapsed();
            UpdateTimeRemaining();
        }

        /// <summary>
        /// At the end the player rewinds to zero and the labels and clip are redrawn, so the next
        /// Play starts from the beginning.
        /// </summary>
        private void MediaPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            _isPlaying = false;
            BtnPlayPause.Content = "▶";
            MediaPlayer.Stop();
            MediaPlayer.Position = TimeSpan.Zero;
            UpdatePlayedClip();
            UpdateTimeElapsed();
            UpdateTimeRemaining();
        }

        /// <summary>
        /// Only playback state is reset; the waveform and source stay as they were.
        /// </summary>
        private void MediaPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            _timer.Stop();
            _isPlaying = false;
            BtnPlayPause.Content = "▶";
        }

        private void UpdateTimeRemaining()
        {
            if (!MediaPlayer.NaturalDuration.HasTimeSpan) { TimeRemaining.Text = "-:--"; return; }
            var rem = MediaPlayer.NaturalDuration.TimeSpan - MediaPlayer.Position;
            if (rem < TimeSpan.Zero) rem = TimeSpan.Zero;
            // Minutes are the whole total, so times over an hour show as e.g. "75:30". Seconds are
            // always two digits.
            TimeRemaining.Text = $"{(int)rem.TotalMinutes}:{rem.Seconds:D2}";
        }

        private void UpdateTimeElapsed()
        {
            // Shows 0:00 until a duration is known.
            var pos = MediaPlayer.NaturalDuration.HasTimeSpan ? MediaPlayer.Position : TimeSpan.Zero;
            TimeElapsed.Text = FormatMinSec(pos.TotalSeconds);
        }

        private void AudioAdvanceCheck_Toggled(object sender, RoutedEventArgs e)
        {
            AudioAdvanceTimeBox.IsEnabled = AudioAdvanceCheck.IsChecked == true;
        }

        private void AudioAdvanceTimeBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Each focus starts a fresh digit entry, and select-all makes the old value look
            // replaced.
            _advanceDigits = "";
            AudioAdvanceTimeBox.SelectAll();
        }

        // Masked M:SS input for the advance time. Digits fill right-to-left, locked to the
        // "M:SS" format the box always displays; seconds over 59 carry into minutes
        // (e.g. "175" -> "2:15"). Backspace/Delete pulls the last digit off for correction;
        // Enter clears focus, and focus-out re-parses through ParseMinSec.
        private void AudioAdvanceTimeBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // All text input is handled here, so the TextBox never inserts characters itself.
            // Non-digits are dropped.
            e.Handled = true;
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c)) continue;
                _advanceDigits += c;
                // Only the last four digits are kept, e.g. typing "12345" leaves "2345".
                if (_advanceDigits.Length > 4)
                    _advanceDigits = _advanceDigits[^4..];
            }

            RenderAdvanceTimeBox();
        }

        private void AudioAdvanceTimeBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Back or Key.Delete)
            {
                if (_advanceDigits.Length > 0)
                    _advanceDigits = _advanceDigits[..^1];
                RenderAdvanceTimeBox();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Clearing focus fires LostFocus, which normalises the text.
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Splits the digit buffer into the last two digits as seconds and the rest as minutes,
        /// then formats the total. Example: "5" → "05" → 0 min 5 s → "0:05". An empty buffer pads
        /// to "00" and shows "0:00".
        /// </summary>
        private void RenderAdvanceTimeBox()
        {
            string padded = _advanceDigits.PadLeft(2, '0');
            string secs = padded[^2..];
            string mins = padded.Length > 2 ? padded[..^2] : "0";
            // Four digits at most keep this small: "9999" gives 99 × 60 + 99 = 6039 s, shown as
            // "100:39".
            int total = (int.Parse(mins) * 60) + int.Parse(secs);
            AudioAdvanceTimeBox.Text = FormatMinSec(total);
            AudioAdvanceTimeBox.CaretIndex = AudioAdvanceTimeBox.Text.Length;
        }

        private void AudioAdvanceTimeBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Rewrites whatever the box holds in canonical M:SS form.
            AudioAdvanceTimeBox.Text = FormatMinSec(ParseMinSec(AudioAdvanceTimeBox.Text));
        }

        private void AudioAdvanceTimeBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            AudioAdvanceTimeBox.Text = FormatMinSec(ParseMinSec(AudioAdvanceTimeBox.Text));
            Keyboard.ClearFocus();
            e.Handled = true;
        }

        /// <summary>
        /// The fade-out option is only offered for Music items, and hiding it also unchecks it.
        /// </summary>
        private void UpdateFadeOutVisibility()
        {
            bool isMusic = FileListView.SelectedItem is MediaFileItem item &&
                           item.Category == MediaCategory.Music;
            AudioFadeOutCheck.Visibility = isMusic ? Visibility.Visible : Visibility.Collapsed;
            if (!isMusic) AudioFadeOutCheck.IsChecked = false;
        }

        private static string FormatMinSec(double totalSeconds)
        {
            if (totalSeconds < 0) totalSeconds = 0;
            var ts = TimeSpan.FromSeconds(totalSeconds);
            // Seconds truncate rather than round, e.g. 135.7 s → "2:15".
            return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}";
        }

        /// <summary>
        /// Accepts "M:SS" or a plain number of seconds. Example: "2:75" → 120 + 59 = 179 because
        /// seconds are capped at 59; "90" → 90. Extra colons or unparsable text give 0, and
        /// negative values become 0.
        /// </summary>
        private static double ParseMinSec(string text)
        {
            text = text.Trim();
            if (text.Contains(':'))
            {
                var parts = text.Split(':');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out int m) &&
                    int.TryParse(parts[1], out int s))
                    return Math.Max(0, m) * 60 + Math.Clamp(s, 0, 59);
                return 0;
            }
            // The plain-seconds form is parsed with the current culture's number format.
            if (!double.TryParse(text, out double sec)) return 0;
            return Math.Max(0, sec);
        }

        /// <summary>
        /// Shared reset for playback: the timer, flag and button all go back to stopped, and the
        /// source is released.
        /// </summary>
        private void StopMedia()
        {
            _timer.Stop();
            _isPlaying = false;
            // Errors from stopping or clearing the player are caught so this reset can always
            // finish.
            try
            {
                MediaPlayer.Stop();
                MediaPlayer.Source = null;
            }
            catch { }
            // The null check allows calls made before the named elements exist.
            if (BtnPlayPause is not null)
                BtnPlayPause.Content = "▶";
        }

        // ── Video card handlers ───────────────────────────────

        private void SyncBoxFromSlider(Slider slider, TextBox box)
        {
            // Writes the slider's whole value into its box, under the guard so the box's own
            // handlers do not act on the change.
            if (_suppressSync || box is null) return;
            _suppressSync = true;
            box.Text = ((int)slider.Value).ToString();
            _suppressSync = false;
        }

        /// <summary>
        /// Each box's Tag holds the name of its slider, found through FindName.
        /// </summary>
        private void SyncSliderFromBox(TextBox box)
        {
            if (_suppressSync) return;
            if (box.Tag is not string tag) return;
            if (FindName(tag) is not Slider slider) return;

            // Numbers are clamped to the slider range, e.g. "150" on a 0–100 slider becomes 100.
            // The box is then rewritten from the slider, so non-numeric text goes back to the
            // current value.
            _suppressSync = true;
            if (int.TryParse(box.Text, out int val))
                slider.Value = Math.Clamp(val, (int)slider.Minimum, (int)slider.Maximum);
            box.Text = ((int)slider.Value).ToString();
            _suppressSync = false;
        }

        private void Scr1MediaSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncBoxFromSlider(Scr1MediaSlider, Scr1MediaBox);
            // The debounce timer is created on first change; its tick stops itself and reloads the
            // screen 1 preview once.
            if (_scr1PreviewDebounce == null)
            {
                _scr1PreviewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                _scr1PreviewDebounce.Tick += (_, _) => { _scr1PreviewDebounce.Stop(); UpdateVideoPreview(1); };
            }
            // Stopping before starting restarts the 150 ms countdown on every change.
            _scr1PreviewDebounce.Stop();
            _scr1PreviewDebounce.Start();
        }

        private void Scr1IntensitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncBoxFromSlider(Scr1IntensitySlider, Scr1IntensityBox);
            // The preview's parent's opacity follows the intensity slider.
            if (Scr1Preview?.Parent is UIElement el)
                el.Opacity = Scr1IntensitySlider.Value / 100.0;
        }

        private void Scr1LoopSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { }

        /// <summary>
        /// Loop and stop act as a two-way exclusive choice; each click sets both buttons.
        /// </summary>
        private void Scr1Loop_Click(object sender, RoutedEventArgs e)
        {
            Scr1LoopBtn.IsChecked = true;
            Scr1StopBtn.IsChecked = false;
        }

        private void Scr1Stop_Click(object sender, RoutedEventArgs e)
        {
            Scr1LoopBtn.IsChecked = false;
            Scr1StopBtn.IsChecked = true;
        }

        private void Scr2MediaSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncBoxFromSlider(Scr2MediaSlider, Scr2MediaBox);
            if (_scr2PreviewDebounce == null)
            {
                _scr2PreviewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                _scr2PreviewDebounce.Tick += (_, _) => { _scr2PreviewDebounce.Stop(); UpdateVideoPreview(2); };
            }
            _scr2PreviewDebounce.Stop();
            _scr2PreviewDebounce.Start();
        }

        private void Scr2IntensitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncBoxFromSlider(Scr2IntensitySlider, Scr2IntensityBox);
            if (Scr2Preview?.Parent is UIElement el)
                el.Opacity = Scr2IntensitySlider.Value / 100.0;
        }

        private void Scr2LoopSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { }

        private void Scr2Loop_Click(object sender, RoutedEventArgs e)
        {
            Scr2LoopBtn.IsChecked = true;
            Scr2StopBtn.IsChecked = false;
        }

        private void Scr2Stop_Click(object sender, RoutedEventArgs e)
        {
            Scr2LoopBtn.IsChecked = false;
            Scr2StopBtn.IsChecked = true;
        }

        // ── Dimmer handlers ───────────────────────────────────

        private void Scr1DimmerNone_Click(object sender, RoutedEventArgs e)
        {
            // The three dimmer buttons act as an exclusive choice; None also resets the seconds
            // box to "0".
            Scr1DimmerNoneBtn.IsChecked = true;
            Scr1DimmerUpBtn.IsChecked = false;
            Scr1DimmerDownBtn.IsChecked = false;
            Scr1DimmerSecondsBox.Text = "0";
        }

        private void Scr1DimmerUp_Click(object sender, RoutedEventArgs e)
        {
            Scr1DimmerNoneBtn.IsChecked = false;
            Scr1DimmerUpBtn.IsChecked = true;
            Scr1DimmerDownBtn.IsChecked = false;
        }

        private void Scr1DimmerDown_Click(object sender, RoutedEventArgs e)
        {
            Scr1DimmerNoneBtn.IsChecked = false;
            Scr1DimmerUpBtn.IsChecked = false;
            Scr1DimmerDownBtn.IsChecked = true;
        }

        private void Scr2DimmerNone_Click(object sender, RoutedEventArgs e)
        {
            Scr2DimmerNoneBtn.IsChecked = true;
            Scr2DimmerUpBtn.IsChecked = false;
            Scr2DimmerDownBtn.IsChecked = false;
            Scr2DimmerSecondsBox.Text = "0";
        }

        private void Scr2DimmerUp_Click(object sender, RoutedEventArgs e)
        {
            Scr2DimmerNoneBtn.IsChecked = false;
            Scr2DimmerUpBtn.IsChecked = true;
            Scr2DimmerDownBtn.IsChecked = false;
        }

        private void Scr2DimmerDown_Click(object sender, RoutedEventArgs e)
        {
            Scr2DimmerNoneBtn.IsChecked = false;
            Scr2DimmerUpBtn.IsChecked = false;
            Scr2DimmerDownBtn.IsChecked = true;
        }

        // ── Slider box keyboard handlers ──────────────────────

        private void SliderBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Up and Down in a slider's text box step the linked slider, found by Tag name, by
            // exactly 1 within its range.
            if (sender is not TextBox box) return;
            if (e.Key != Key.Up && e.Key != Key.Down) return;
            if (box.Tag is not string sliderName) return;
            if (FindName(sliderName) is not Slider slider) return;

            slider.Value = Math.Clamp(slider.Value + (e.Key == Key.Up ? 1 : -1),
                slider.Minimum, slider.Maximum);
            e.Handled = true;
        }

        private void SliderBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies the typed value to the slider and leaves the box.
            if (e.Key == Key.Enter)
            {
                if (sender is TextBox box)
                {
                    SyncSliderFromBox(box);
                    Keyboard.ClearFocus();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Leaving the box applies its value too, so typed text is never left out of sync with the
        /// slider.
        /// </summary>
        private void SliderBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box)
                SyncSliderFromBox(box);
        }

        // ── Slider keyboard handlers ──────────────────────────

        private void SliderKeyDown(object sender, KeyEventArgs e)
        {
            // Up and Down step by the slider's SmallChange, capped at its limits.
            if (sender is not Slider slider) return;
            if (e.Key == Key.Up)
            {
                slider.Value = Math.Min(slider.Value + slider.SmallChange, slider.Maximum);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                slider.Value = Math.Max(slider.Value - slider.SmallChange, slider.Minimum);
                e.Handled = true;
            }
        }

        // ── Video preview helpers ─────────────────────────────

        private void UpdateVideoPreview(int screen)
        {
            // Slider values 0 and 255 mean no media; any other value is matched against files in
            // this screen's folder by parsed number.
            string? folder = screen == 1
                ? App.Current.Settings.VideoScreen1Folder
                : App.Current.Settings.VideoScreen2Folder;

            var mediaElement = screen == 1 ? Scr1Preview : Scr2Preview;
            var noFileLabel = screen == 1 ? Scr1NoFileText : Scr2NoFileText;
            var slider = screen == 1 ? Scr1MediaSlider : Scr2MediaSlider;
            var iconLabel = screen == 1 ? Scr1FileIcon : Scr2FileIcon;
            var nameLabel = screen == 1 ? Scr1FileNameLabel : Scr2FileNameLabel;

            // Returns before anything else if the preview element is not available.
            if (mediaElement is null) return;

            int val = (int)slider.Value;
            MediaFileItem? file = null;

            if (val != 0 && val != 255 && !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                // All top-level files are considered, images as well as video. If several share
                // the number, the lowest suffix (case-insensitive) wins.
                file = Directory.EnumerateFiles(folder)
                    .Select(f => new MediaFileItem(f, MediaCategory.Other))
                    .Where(item => item.Number == val)
                    .OrderBy(item => item.Suffix, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
            }

            // Without a match the preview is cleared and "No Media" is shown.
            if (file is null)
            {
                mediaElement.Stop();
                mediaElement.Source = null;
                if (noFileLabel is not null) noFileLabel.Visibility = Visibility.Visible;
                if (nameLabel is not null) nameLabel.Text = "No Media";
                if (iconLabel is not null) iconLabel.Text = "—";
                // ignore is true only for 0 and 255; a value that simply has no file reports
                // false.
                bool ignore = val == 0 || val == 255;
                if (screen == 1)
                    VideoFileSelected?.Invoke(null, ignore);
                else
                    VideoScreen2FileSelected?.Invoke(null, ignore);
                return;
            }

            if (iconLabel is not null) iconLabel.Text = file.IsImage ? "🖼" : "🎬";
            if (nameLabel is not null) nameLabel.Text = file.DisplayLabel;

            // Only reload if a different file
            var newUri = new Uri(file.FilePath, UriKind.Absolute);
            // When the same file is already loaded, the method returns before raising the event or
            // restarting playback.
            if (mediaElement.Source?.AbsolutePath == newUri.AbsolutePath) return;

            // The event carries the file's Name, and fires only when the preview source actually
            // changes.
            if (screen == 1)
                VideoFileSelected?.Invoke(file.Name, false);
            else
                VideoScreen2FileSelected?.Invoke(file.Name, false);

            if (noFileLabel is not null) noFileLabel.Visibility = Visibility.Collapsed;
            mediaElement.Stop();
            mediaElement.Source = newUri;
        }

        /// <summary>
        /// Both previews share this handler and start playing as soon as their media opens.
        /// </summary>
        private void ScnPreview_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (sender is MediaElement mp) mp.Play();
        }

        /// <summary>
        /// At the end the preview restarts from zero only when loop is checked; otherwise it stays
        /// on its final frame.
        /// </summary>
        private void Scr1Preview_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (Scr1LoopBtn.IsChecked == true)
            {
                Scr1Preview.Position = TimeSpan.Zero;
                Scr1Preview.Play();
            }
        }

        private void Scr2Preview_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (Scr2LoopBtn.IsChecked == true)
            {
                Scr2Preview.Position = TimeSpan.Zero;
                Scr2Preview.Play();
            }
        }
    }
}
