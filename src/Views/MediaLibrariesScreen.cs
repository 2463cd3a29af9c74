/*
 * Builds a settings screen that shows each production folder in a read-only box, changed only
 * through a folder picker, plus a backup card that zips the app's folders and restores them
 * selectively. Every confirmed pick copies all eight boxes into App.Current.Settings and starts a
 * save. Backup stages each configured folder under a fixed top-level name in a temp directory,
 * zips it and deletes the staging copy. Restore lists a zip's entries, asks which groups to take,
 * then routes each entry by that top-level name to a folder it may not escape.
 */
#pragma warning disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CueDirector.Models;

namespace CueDirector.Views
{
    public class MediaLibrariesScreen : UserControl
    {
        /// <summary>
        /// Each box is read-only and changed only by BrowseFolder. SavePaths reads all eight, so a
        /// box's text is the current value of its setting, with empty or whitespace text meaning
        /// null.
        /// </summary>
        private readonly TextBox _audioBox;
        private readonly TextBox _video1Box;
        private readonly TextBox _video2Box;
        private readonly TextBox _presentationBox;
        private readonly TextBox _pdfScriptsBox;
        private readonly TextBox _showFilesBox;
        /// <summary>
        /// Created in the constructor like the others, but styled and placed by MakeBackupCard
        /// rather than MakeCard, because its row carries extra buttons.
        /// </summary>
        private readonly TextBox _backupBox;
        private readonly TextBox _creditBox;

        public MediaLibrariesScreen()
        {
            Background = (System.Windows.Media.Brush)Application.Current.Resources["AppBackgroundBrush"];

            // Two rows: the header sizes to its content and the scrolling card list takes the
            // remaining height.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var headerBorder = new System.Windows.Controls.Border
            {
                Background = (System.Windows.Media.Brush)Application.Current.Resources["SubtleSurfaceBrush"],
                BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["BorderDefaultBrush"],
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(32, 20, 32, 20)
            };
            headerBorder.Child = new TextBlock { Text = "Production Folders", Style = (Style)Application.Current.Resources["HeadingStyle"] };
            Grid.SetRow(headerBorder, 0);

            var scrollViewer = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Cards appear in the order they are added below. MaxWidth stops the path boxes from
            // stretching across wide windows.
            var content = new StackPanel
            {
                MaxWidth = 700,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(32, 24, 32, 24)
            };

            // Initial box texts come from the settings as they are when the screen is built; this
            // class never re-reads the boxes from settings afterwards.
            var settings = App.Current.Settings;
            // All eight boxes must exist before any card is built, because the browse lambdas
            // capture them and MakeBackupCard styles _backupBox directly. Readonly fields can also
            // only be assigned here.
            _audioBox        = new TextBox();
            _video1Box       = new TextBox();
            _video2Box       = new TextBox();
            _presentationBox = new TextBox();
            _pdfScriptsBox   = new TextBox();
            _showFilesBox    = new TextBox();
            _backupBox       = new TextBox();
            _creditBox       = new TextBox();

            // ── PDF Scripts ───────────────────────────────────────────────────
            content.Children.Add(MakeCard(
                heading:     "PDF Scripts",
                description: "Folder containing PDF script files. These are loaded as read-only scripts in the Script panel.",
                pathBox:     _pdfScriptsBox,
                initialValue: settings.PdfScriptsFolder,
                browseAction: () => BrowseFolder("Select PDF Scripts Folder", _pdfScriptsBox)));

            // ── Show Files ────────────────────────────────────────────────────
            content.Children.Add(MakeCard(
                heading:     "Show Files",
                description: "Folder where show files (.cue) are saved. Opening a PDF creates a new show file here.",
                pathBox:     _showFilesBox,
                initialValue: settings.ShowFilesFolder,
                browseAction: () => BrowseFolder("Select Show Files Folder", _showFilesBox)));

            // ── Backup ────────────────────────────────────────────────────────
            content.Children.Add(MakeBackupCard(settings));

            // ── Media Libraries (Audio, Video) ─────────────────────────────────
            content.Children.Add(MakeSectionHeading("Audio"));
            // Each MakeCard call pairs a box with a browse action that targets that same box, so a
            // pick lands in the matching setting when SavePaths runs.
            content.Children.Add(MakeCard(
                heading:     "Audio Files",
                description: "Folder containing audio files (WAV, MP3, AAC, etc.) available in cues.",
                pathBox:     _audioBox,
                initialValue: settings.AudioLibraryFolder,
                browseAction: () => BrowseFolder("Select Audio Library Folder", _audioBox)));

            // Section headings are plain text blocks placed between cards and hold no state.
            content.Children.Add(MakeSectionHeading("Video / Images"));
            content.Children.Add(MakeCard(
                heading:     "Screen 1",
                description: "Folder containing video and image files for Screen 1 (MP4, MOV, PNG, JPG, etc.).",
                pathBox:     _video1Box,
                initialValue: settings.VideoScreen1Folder,
                browseAction: () => BrowseFolder("Select Video / Images Folder — Screen 1", _video1Box)));

            content.Children.Add(MakeCard(
                heading:     "Screen 2",
                description: "Folder containing video and image files for Screen 2 (MP4, MOV, PNG, JPG, etc.).",
                pathBox:     _video2Box,
                initialValue: settings.VideoScreen2Folder,
                browseAction: () => BrowseFolder("Select Video / Images Folder — Screen 2", _video2Box)));

            // ── Presentation ──────────────────────────────────────────────────
            content.Children.Add(MakeSectionHeading("Presentation"));
            content.Children.Add(MakeCard(
                heading:     "Presentation Files",
                description: "Folder containing presentation assets (images and video) shown from the Presentation screen and sent to Screen 1 / Screen 2.",
                pathBox:     _presentationBox,
                initialValue: settings.PresentationFolder,
                browseAction: () => BrowseFolder("Select Presentation Folder", _presentationBox)));

            // ── Credits ───────────────────────────────────────────────────────
            content.Children.Add(MakeSectionHeading("Credits"));
            content.Children.Add(MakeCard(
                heading:     "Title / Sponsor Art",
                description: "Folder for this show's title card and sponsor card images (title.png/.jpg/... and sponsors.png/.jpg/...), used by Publish.",
                pathBox:     _creditBox,
                initialValue: settings.CreditFolder,
                browseAction: () => BrowseFolder("Select Credit Folder", _creditBox)));

            scrollViewer.Content = content;
            Grid.SetRow(scrollViewer, 1);

            root.Children.Add(headerBorder);
            root.Children.Add(scrollViewer);
            // The whole tree is built eagerly, so every card and box exists as soon as the
            // constructor returns.
            Content = root;
        }

        /// <summary>
        /// Uses the shared heading style but two units above the body font size, so a body size of
        /// 14 gives section headings of 16.
        /// </summary>
        private TextBlock MakeSectionHeading(string text) => new TextBlock
        {
            Text = text,
            Style = (Style)Application.Current.Resources["HeadingStyle"],
            FontSize = (double)Application.Current.Resources["FontSizeBody"] + 2,
            Margin = new Thickness(0, 8, 0, 12)
        };

        /// <summary>
        /// Builds one card: a heading, a wrapping description, then a row with the path box in a
        /// star column and the browse button in an auto column. The passed box is styled and filled
        /// here, so each box should go through MakeCard only once. A null initialValue shows as
        /// empty text.
        /// </summary>
        private StackPanel MakeCard(string heading, string description, TextBox pathBox,
                                    string? initialValue, Action browseAction)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
            panel.Children.Add(new TextBlock
            {
                Text   = heading,
                Style  = (Style)Application.Current.Resources["CardHeadingStyle"],
                Margin = new Thickness(0, 0, 0, 4)
            });
            panel.Children.Add(new TextBlock
            {
                Text         = description,
                Style        = (Style)Application.Current.Resources["LabelStyle"],
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 12)
            });

            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            pathBox.Background      = (System.Windows.Media.Brush)Application.Current.Resources["SurfaceBrush"];
            pathBox.Foreground      = (System.Windows.Media.Brush)Application.Current.Resources["TextSecondaryBrush"];
            pathBox.BorderBrush     = (System.Windows.Media.Brush)Application.Current.Resources["BorderDefaultBrush"];
            pathBox.BorderThickness = new Thickness(1);
            pathBox.FontFamily      = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"];
            pathBox.FontSize        = (double)Application.Current.Resources["FontSizeBody"];
            pathBox.Padding         = new Thickness(12, 10, 12, 10);
            pathBox.Text            = initialValue ?? string.Empty;
            // Read-only with an arrow cursor, the path can be selected and copied but not typed,
            // so every change goes through the folder dialog and is saved at once.
            pathBox.IsReadOnly      = true;
            pathBox.Cursor          = System.Windows.Input.Cursors.Arrow;
            pathBox.Margin          = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(pathBox, 0);

            var browseBtn = new Button
            {
                Content       = "Browse…",
                Style         = (Style)Application.Current.Resources["PrimaryButtonStyle"],
                Padding       = new Thickness(16, 10, 16, 10),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The click only invokes the action. The caller's lambda decides which box, and
            // therefore which setting, is affected.
            browseBtn.Click += (_, _) => browseAction();
            Grid.SetColumn(browseBtn, 1);

            rowGrid.Children.Add(pathBox);
            rowGrid.Children.Add(browseBtn);
            panel.Children.Add(rowGrid);
            return panel;
        }

        /// <summary>
        /// Opens the picker at the current path when there is one. Cancelling leaves the box
        /// unchanged and skips the save. Confirming replaces the text and persists all folders, not
        /// only this one.
        /// </summary>
        private void BrowseFolder(string title, TextBox target)
        {
            var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
            // An empty box leaves InitialDirectory unset, so the dialog chooses its own starting
            // folder.
            if (!string.IsNullOrEmpty(target.Text)) dialog.InitialDirectory = target.Text;
            if (dialog.ShowDialog() == true)
            {
                target.Text = dialog.FolderName;
                SavePaths();
            }
        }

        /// <summary>
        /// Copies every box into its setting, turning empty or whitespace text into null so unset
        /// folders stay null rather than empty strings. The save task is started but not awaited,
        /// so this method returns before the write finishes.
        /// </summary>
        private void SavePaths()
        {
            App.Current.Settings.PdfScriptsFolder  = string.IsNullOrWhiteSpace(_pdfScriptsBox.Text)  ? null : _pdfScriptsBox.Text;
            App.Current.Settings.AudioLibraryFolder   = string.IsNullOrWhiteSpace(_audioBox.Text)        ? null : _audioBox.Text;
            App.Current.Settings.VideoScreen1Folder   = string.IsNullOrWhiteSpace(_video1Box.Text)       ? null : _video1Box.Text;
            App.Current.Settings.VideoScreen2Folder   = string.IsNullOrWhiteSpace(_video2Box.Text)       ? null : _video2Box.Text;
            App.Current.Settings.PresentationFolder   = string.IsNullOrWhiteSpace(_presentationBox.Text) ? null : _presentationBox.Text;
            App.Current.Settings.ShowFilesFolder      = string.IsNullOrWhiteSpace(_showFilesBox.Text) ? null : _showFilesBox.Text;
            App.Current.Settings.BackupFolder         = string.IsNullOrWhiteSpace(_backupBox.Text)    ? null : _backupBox.Text;
            App.Current.Settings.CreditFolder         = string.IsNullOrWhiteSpace(_creditBox.Text)    ? null : _creditBox.Text;
            App.Current.SaveSettingsAsync();
        }

        /// <summary>
        /// Same layout as MakeCard but with Browse, Backup Now and Restore buttons. The box's text
        /// comes from settings.BackupFolder.
        /// </summary>
        private StackPanel MakeBackupCard(CueDirector.Models.AppSettings settings)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
            panel.Children.Add(new TextBlock
            {
                Text   = "Backup",
                Style  = (Style)Application.Current.Resources["CardHeadingStyle"],
                Margin = new Thickness(0, 0, 0, 4)
            });
            panel.Children.Add(new TextBlock
            {
                Text         = "Folder where backups are saved. Backups include show files, settings, and app data.",
                Style        = (Style)Application.Current.Resources["LabelStyle"],
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 12)
            });

            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _backupBox.Background      = (System.Windows.Media.Brush)Application.Current.Resources["SurfaceBrush"];
            _backupBox.Foreground      = (System.Windows.Media.Brush)Application.Current.Resources["TextSecondaryBrush"];
            _backupBox.BorderBrush     = (System.Windows.Media.Brush)Application.Current.Resources["BorderDefaultBrush"];
            _backupBox.BorderThickness = new Thickness(1);
            _backupBox.FontFamily      = (System.Windows.Media.FontFamily)Application.Current.Resources["DefaultFont"];
            _backupBox.FontSize        = (double)Application.Current.Resources["FontSizeBody"];
            _backupBox.Padding         = new Thickness(12, 10, 12, 10);
            _backupBox.Text            = settings.BackupFolder ?? string.Empty;
            _backupBox.IsReadOnly      = true;
            _backupBox.Cursor          = System.Windows.Input.Cursors.Arrow;
            _backupBox.Margin          = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(_backupBox, 0);

            var browseBtn = new Button
            {
                Content           = "Browse…",
                Style             = (Style)Application.Current.Resources["PrimaryButtonStyle"],
                Padding           = new Thickness(16, 10, 16, 10),
                Margin            = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            browseBtn.Click += (_, _) => BrowseFolder("Select Backup Folder", _backupBox);
            Grid.SetColumn(browseBtn, 1);

            var backupNowBtn = new Button
            {
                Content           = "Backup Now",
                Style             = (Style)Application.Current.Resources["PrimaryButtonStyle"],
                Padding           = new Thickness(16, 10, 16, 10),
                Margin            = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Passing the button lets each handler disable it and show progress text on it while
            // the task runs.
            backupNowBtn.Click += async (_, _) => await RunBackupAsync(backupNowBtn);
            Grid.SetColumn(backupNowBtn, 2);

            var restoreBtn = new Button
            {
                Content           = "Restore…",
                Style             = (Style)Application.Current.Resources["PrimaryButtonStyle"],
                Padding           = new Thickness(16, 10, 16, 10),
                VerticalAlignment = VerticalAlignment.Center
            };
            restoreBtn.Click += async (_, _) => await RunRestoreAsync(restoreBtn);
            Grid.SetColumn(restoreBtn, 3);
            // Adds the fourth column that Restore's column index 3 needs. Without it the Grid
            // would clamp the button into column 2, on top of Backup Now.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            rowGrid.Children.Add(_backupBox);
            rowGrid.Children.Add(browseBtn);
            rowGrid.Children.Add(backupNowBtn);
            rowGrid.Children.Add(restoreBtn);
            panel.Children.Add(rowGrid);
            return panel;
        }

        /// <summary>
        /// Reads the backup folder from settings, not from the box; the two agree because
        /// BrowseFolder saves right after each pick. Copying and zipping run on a worker thread.
        /// The finally block re-enables the button in every case, including the early return when
        /// no folder is set.
        /// </summary>
        private async Task RunBackupAsync(Button btn)
        {
            try
            {
                string destBase = App.Current.Settings.BackupFolder;
                if (string.IsNullOrWhiteSpace(destBase))
                {
                    MessageBox.Show("Please set a backup folder first.", "Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                btn.IsEnabled = false;
                btn.Content = "Backing up…";

                // Only file-system work and settings reads happen in this lambda. Button and
                // message-box calls stay on the UI thread outside it.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    Directory.CreateDirectory(destBase);
                    // The timestamp names both the archive and the staging folder, so a run at
                    // 14:05:09 ends both names in _140509. Two backups in the same second get the
                    // same archive name, and CreateFromDirectory then throws because the file
                    // exists; the outer catch reports that error.
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
                    string backupFile = Path.Combine(destBase, $"CueDirector_{timestamp}.zip");
                    string tmp = Path.Combine(Path.GetTempPath(), $"S2S_backup_{timestamp}");
                    Directory.CreateDirectory(tmp);
                    try
                    {
                        // Copy CueDirector user folder
                        string docsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CueDirector");
                        // (less the backup folder itself, which by default lives inside it)
                        if (Directory.Exists(docsDir))
                            CopyDirectory(docsDir, Path.Combine(tmp, "Documents_CueDirector"), Path.GetFullPath(destBase));

                        // Copy Show Files folder
                        string showDir = App.Current.Settings.ShowFilesFolder;
                        // Show Files is copied without the inside-docsDir check that ArchiveCopy
                        // applies to the other folders.
                        if (!string.IsNullOrWhiteSpace(showDir) && Directory.Exists(showDir))
                            CopyDirectory(showDir, Path.Combine(tmp, "Show Files"));

                        // Skips folders that are unset or missing. The separator appended before
                        // StartsWith keeps a sibling such as D:\Docs\CueDirectorMedia from
                        // counting as inside D:\Docs\CueDirector.
                        void ArchiveCopy(string? folder, string archiveName)
                        {
                            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
                            // Trailing separators are trimmed from both paths so that X\ and X
                            // compare as equal.
                            var full = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
                            var docs = Path.GetFullPath(docsDir).TrimEnd(Path.DirectorySeparatorChar);
                            // Skip if already lives inside the CueDirector user folder (covered above)
                            if (full.Equals(docs, StringComparison.OrdinalIgnoreCase) || 
                                full.StartsWith(docs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                                return;
                            CopyDirectory(folder, Path.Combine(tmp, archiveName));
                        }

                        // These archive names are the top-level prefixes RunRestoreAsync matches,
                        // so renaming one here stops that group from being restored.
                        // VideoLibraryFolder and VideoRecordingsFolder are archived even though
                        // this screen has no card for them.
                        ArchiveCopy(App.Current.Settings.PdfScriptsFolder,      "PDF Scripts");
                        ArchiveCopy(App.Current.Settings.AudioLibraryFolder,    "Audio Files");
                        ArchiveCopy(App.Current.Settings.VideoLibraryFolder,    "Video Library");
                        ArchiveCopy(App.Current.Settings.VideoScreen1Folder,    "Video Screen 1");
                        ArchiveCopy(App.Current.Settings.VideoScreen2Folder,    "Video Screen 2");
                        ArchiveCopy(App.Current.Settings.PresentationFolder,    "Presentation Files");
                        ArchiveCopy(App.Current.Settings.VideoRecordingsFolder, "Video Recordings");
                        ArchiveCopy(App.Current.Settings.CreditFolder,          "Credit Art");

                        // Copy AppData folder (settings, suggestions, etc.)
                        string appData = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "CueDirector");
                        if (Directory.Exists(appData))
                            CopyDirectory(appData, Path.Combine(tmp, "AppData_CueDirector"));

                        // Zips the staging folder's contents, so entries start with the names
                        // above and not with the temp folder's name.
                        System.IO.Compression.ZipFile.CreateFromDirectory(tmp, backupFile);
                    }
                    finally
                    {
                        // Runs whether or not the zip succeeded, so a failed backup leaves no
                        // staging copy behind. An exception thrown by Delete itself would replace
                        // the original error.
                        if (Directory.Exists(tmp))
                            Directory.Delete(tmp, true);
                    }
                });

                // The success text stays for two seconds before the finally block restores the
                // label.
                btn.Content = "✓ Done";
                await System.Threading.Tasks.Task.Delay(2000);
            }
            catch (Exception ex)
            {
                // Any failure in the worker, such as an unreadable source file, surfaces here with
                // its exception message.
                MessageBox.Show($"Backup failed:\n{ex.Message}", "Backup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "Backup Now";
            }
        }

        /// <summary>
        /// Works in three phases: pick an archive, scan its entry names to see which groups it
        /// holds and let the user choose, then extract on a worker thread. Nothing is written until
        /// the options dialog is confirmed. Errors in the scan and in the extraction phase are
        /// shown in message boxes.
        /// </summary>
        private async Task RunRestoreAsync(Button btn)
        {
            string backupFolder = App.Current.Settings.BackupFolder;

            var openDialog = new OpenFileDialog
            {
                Title      = "Select Backup to Restore",
                Filter     = "Backup archives (*.zip)|*.zip",
                InitialDirectory = !string.IsNullOrWhiteSpace(backupFolder) && Directory.Exists(backupFolder)
                    ? backupFolder : null
            };

            if (openDialog.ShowDialog() != true) return;

            // Peek at what's in the archive and ask what to restore.
            string archivePath = openDialog.FileName;
            var entries = new List<string>();
            try
            {
                // Only entry names are read here. Entries with an empty Name are directory entries
                // and are left out.
                using (var arch = System.IO.Compression.ZipFile.OpenRead(archivePath))
                    foreach (var e in arch.Entries)
                        if (!string.IsNullOrEmpty(e.Name)) entries.Add(e.FullName);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Restore failed:\n{ex.Message}", "Restore Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Both separators are accepted because zip tools differ in which one they write. The
            // routing below normalizes to '/' first.
            bool hasStagePlotImage = entries.Any(e => e.Contains("Stage Plot Image/") || e.Contains("Stage Plot Image\\"));
            // The settings group covers the media-library folders, the documents folder under
            // either its archive name or a bare CueDirector prefix, and the stage plot image.
            // These checks are case-sensitive and some use Contains, while the routing below
            // matches case-insensitively at the start of the name, so detection and routing need
            // not agree entry for entry.
            bool hasSettings = entries.Any(e =>
                e.StartsWith("PDF Scripts/") || e.StartsWith("PDF Scripts\\") ||
                e.StartsWith("Audio Files/") || e.StartsWith("Audio Files\\") ||
                e.StartsWith("Video Library/") || e.StartsWith("Video Library\\") ||
                e.StartsWith("Video Screen 1/") || e.StartsWith("Video Screen 1\\") ||
                e.StartsWith("Video Screen 2/") || e.StartsWith("Video Screen 2\\") ||
                e.StartsWith("Presentation Files/") || e.StartsWith("Presentation Files\\") ||
                e.StartsWith("Video Recordings/") || e.StartsWith("Video Recordings\\") ||
                e.StartsWith("Credit Art/") || e.StartsWith("Credit Art\\"))
                || entries.Any(e => e.Contains("Documents_CueDirector/") || e.Contains("Documents_CueDirector\\")
                    || e.StartsWith("CueDirector/") || e.StartsWith("CueDirector\\"))
                || hasStagePlotImage;
            // S2S Scripts is accepted alongside Show Files, and both restore into the show files
            // folder.
            bool hasShowFiles = entries.Any(e =>
                e.Contains("Show Files/") || e.Contains("Show Files\\") ||
                e.Contains("S2S Scripts/") || e.Contains("S2S Scripts\\"));
            bool hasAppData = entries.Any(e =>
                e.Contains("AppData_CueDirector/") || e.Contains("AppData_CueDirector\\"));

            // An archive with none of the known groups ends here, before any dialog opens or any
            // file changes.
            if (!hasSettings && !hasShowFiles && !hasAppData)
            {
                MessageBox.Show("This archive doesn't contain anything CueDirector recognizes.",
                    "Restore", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog is told which groups exist. Its three Restore flags are read only after
            // Confirmed is true.
            var dlg = new RestoreOptionsDialog(
                System.IO.Path.GetFileName(archivePath), hasSettings, hasShowFiles, hasAppData)
            {
                Owner = Application.Current.MainWindow
            };
            dlg.ShowDialog();
            if (!dlg.Confirmed) return;

            bool restoreSettings  = dlg.RestoreSettings;
            bool restoreShowFiles  = dlg.RestoreShowFiles;
            bool restoreAppData    = dlg.RestoreAppData;

            btn.IsEnabled = false;
            btn.Content = "Restoring…";
            try
            {
                // Destination roots are resolved on the UI thread before the worker starts. A null
                // ShowFilesFolder falls back to a Show Files folder directly under Documents.
                // settingsFile is the path compared below to detect that settings were restored.
                string docsDir   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CueDirector");
                string showDir   = App.Current.Settings.ShowFilesFolder
                                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Show Files");
                string appData   = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CueDirector");
                // This in-memory value is read before any file changes, and it is what gets
                // written back into each extracted settings file.
                string? currentLicenseKey = App.Current.Settings.LicenseKey;
                string settingsFile = Path.Combine(docsDir, "Settings", "settings.config");
                bool settingsRestored = false;

                await Task.Run(() =>
                {
                    // Entries are processed in archive order, and each one goes to at most one
                    // destination.
                    using var arch = System.IO.Compression.ZipFile.OpenRead(archivePath);
                    foreach (var entry in arch.Entries)
                    {
                        if (string.IsNullOrEmpty(entry.Name)) continue;

                        string? dest = null;
                        // Backslashes become '/' so each prefix only needs its '/' form below.
                        string entryPath = entry.FullName.Replace('\\', '/');

                        // Branches are tried in order and the first match wins. An entry whose
                        // group was not selected, or whose prefix is unknown, gets no destination
                        // and is skipped. For example, Audio Files/drums/kick.wav with settings
                        // selected goes to drums\kick.wav under AudioLibraryFolder, or under
                        // docsDir\Audio when that setting is null.
                        if (restoreSettings && TryStripPrefix(entryPath, "Documents_CueDirector/", out var rel))
                            dest = CombineInside(docsDir, rel);
                        else if (restoreSettings && TryStripPrefix(entryPath, "CueDirector/", out rel))
                            dest = CombineInside(docsDir, rel);
                        else if (restoreShowFiles && TryStripPrefix(entryPath, "Show Files/", out rel))
                            dest = CombineInside(showDir, rel);
                        else if (restoreShowFiles && TryStripPrefix(entryPath, "S2S Scripts/", out rel))
                            dest = CombineInside(showDir, rel);
                        else if (restoreAppData && TryStripPrefix(entryPath, "AppData_CueDirector/", out rel))
                            dest = CombineInside(appData, rel);
                        // Route the Stage Plot image to where it's read from.
                        else if (restoreSettings && TryStripPrefix(entryPath, "Stage Plot Image/", out rel))
                            dest = CombineInside(Path.Combine(docsDir, "Stage Plot Image"), rel);
                        // Media libraries live outside Documents_CueDirector, so their entries
                        // need to be routed back to their real configured destination folder.
                        else if (restoreSettings && TryStripPrefix(entryPath, "PDF Scripts/", out rel))
                            dest = CombineInside(App.Current.Settings.PdfScriptsFolder ?? Path.Combine(docsDir, "PDF Scripts"), rel);
                        else if (restoreSettings && TryStripPrefix(entryPath, "Audio Files/", out rel))
                            dest = CombineInside(App.Current.Settings.AudioLibraryFolder ?? Path.Combine(docsDir, "Audio"), rel);
                        else if (restoreSettings && TryStripPrefix(entryPath, "Video Library/", out rel))
                            dest = CombineInside(App.Current.Settings.VideoLibraryFolder ?? Path.Combine(docsDir, "Video"), rel);
                        else if (restoreSettings && TryStripPrefix(entryPath, "Video Screen 1/", out rel))
                            dest = CombineInside(App.Current.Settings.VideoScreen1Folder ?? Path.Combine(docsDir, "Video", "Screen-1"), rel);
                        else if (restoreSettings && TryStripPrefix(entryPath, "Video Screen 2/", out rel))
                            dest = CombineInside(App.Current.Settings.VideoScreen2Folder ?? Path.Combine(docsDir, "Video", "Screen-2"), rel);
                        else if (restoreSettings && TryStripPrefix(entryPath, "Presentation Files/", out rel))
                            dest = CombineInside(App.Current.Settings.PresentationFolder ?? Path.Combine(docsDir, "Presentation"), rel);
                        else if (restoreSettings && TryStripPrefix(entryPath, "Video Recordings/", out rel))
                            dest = CombineInside(App.Current.Settings.VideoRecordingsFolder ?? Path.Combine(docsDir, "Recordings"), rel);
                        else if (restoreSettings && TryStripPrefix(entryPath, "Credit Art/", out rel))
                            dest = CombineInside(App.Current.Settings.CreditFolder ?? Path.Combine(docsDir, "Credit Art"), rel);

                        // dest is null both for unrouted entries and for entries that
                        // CombineInside rejected as leaving their base folder.
                        if (dest is not null)
                        {
                            // Parent folders are created first because ExtractToFile does not
                            // create them. Existing files are overwritten.
                            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                            entry.ExtractToFile(dest, overwrite: true);
                            // Compares full paths case-insensitively. A settings.config routed to
                            // any other folder does not set this flag.
                            settingsRestored |= string.Equals(dest, settingsFile, StringComparison.OrdinalIgnoreCase);

                            // Re-apply this installation's own license key over whatever the
                            // archived settings.config contained, so a restore never moves a
                            // license from one computer to another.
                            if (restoreSettings && string.Equals(Path.GetFileName(dest), "settings.config", StringComparison.OrdinalIgnoreCase))
                            {
                                // The rewrite runs for every extracted file named settings.config,
                                // wherever it was routed, and not only for the one at
                                // settingsFile.
                                try
                                {
                                    var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(dest))!.AsObject();
                                    // A null current key is stored as JSON null rather than
                                    // removing the property.
                                    json["licenseKey"] = currentLicenseKey is null ? null : System.Text.Json.Nodes.JsonValue.Create(currentLicenseKey);
                                    // Runs only when the archive held a Stage Plot Image group.
                                    // Only the file name of the stored path is kept, so
                                    // E:\Art\plot.png becomes plot.png under docsDir\Stage Plot
                                    // Image.
                                    if (hasStagePlotImage && json["stagePlotImagePath"] is { } appSettingsImg)
                                    {
                                        // Redirect the image path back to where it's read from.
                                        string? imgName = Path.GetFileName(appSettingsImg.GetValue<string>());
                                        // An empty file name, as from a path ending in a
                                        // separator, leaves the property as it was.
                                        if (imgName is { Length: > 0 })
                                            json["stagePlotImagePath"] = Path.Combine(docsDir, "Stage Plot Image", imgName);
                                    }
                                    // The whole file is rewritten with indentation, so the
                                    // archived file's own formatting is not kept.
                                    File.WriteAllText(dest, json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                                }
                                catch { /* leave the restored settings.config untouched */ }
                            }
                        }
                    }
                });

                // Take the restored settings in memory too, or the settings save on exit writes the old ones back.
                if (settingsRestored)
                {
                    // Loads from settingsFile on disk, so the in-memory settings get the rewritten
                    // license key and image path rather than the archive's raw values.
                    App.Current.TakeRestoredSettings(await AppSettingsSerializer.LoadAsync(settingsFile));
                }

                btn.Content = "✓ Restored";
                // The message box blocks until it is dismissed. The success label then stays two
                // more seconds before the finally block resets the button.
                MessageBox.Show("Restore complete. Restart CueDirector to load the restored data.",
                    "Restore Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                await Task.Delay(2000);
            }
            catch (Exception ex)
            {
                // A failure partway through leaves the files already extracted in place; nothing
                // is rolled back.
                MessageBox.Show($"Restore failed:\n{ex.Message}", "Restore Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btn.IsEnabled = true;
                btn.Content = "Restore…";
            }
        }

        /// <summary>
        /// A case-insensitive prefix test that also returns the remainder, so audio files/a/b.wav
        /// with Audio Files/ gives a/b.wav. On no match, rest is empty, and callers ignore it
        /// because the method returned false.
        /// </summary>
        private static bool TryStripPrefix(string path, string prefix, out string rest)
        {
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                rest = path[prefix.Length..];
                return true;
            }
            rest = "";
            return false;
        }

        /// <summary>
        /// Resolves rel under baseDir and returns the full path only if it stays strictly inside.
        /// With base C:\Show, a/b.wav gives C:\Show\a\b.wav, while ../x.wav resolves to C:\x.wav
        /// and gives null. The added separator keeps C:\ShowOld from passing as inside C:\Show. An
        /// empty rel also gives null, because it resolves to the root itself.
        /// </summary>
        private static string? CombineInside(string baseDir, string rel)
        {
            string root = Path.GetFullPath(baseDir);
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            string rootWithSep = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            return full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Copies files first, overwriting any that exist, then recurses into subfolders. It skips
        /// folders named exactly bin, obj or .git at every depth, plus the folder equal to skipDir.
        /// skipDir is compared after trimming its trailing separator, since paths from
        /// GetDirectories have none. When skipDir is null, that test never matches.
        /// </summary>
        private static void CopyDirectory(string source, string dest, string? skipDir = null)
        {
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), overwrite: true);
            foreach (var dir in Directory.GetDirectories(source))
            {
                var name = Path.GetFileName(dir);
                if (name is "bin" or "obj" or ".git" || string.Equals(Path.GetFullPath(dir), skipDir?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) continue;
                CopyDirectory(dir, Path.Combine(dest, name), skipDir);
            }
        }
    }
}
