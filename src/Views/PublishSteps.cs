/*
 * Three WPF user controls that make up the title card, credits and review steps of a publish flow,
 * each built entirely in code from shared application resources. The title step renders a
 * 1920x1080 preview through TitleCardRenderService from a title image plus three editable fields,
 * re-rendering a short moment after the user stops typing, and exposes the current values through
 * GetInfo. The credits step asks CreditsRenderService for the effective sections and rolls them,
 * followed by an optional thank-you block, through a clipped black window on an endless animation.
 * The review step does not render anything itself: it raises RenderRequested with the path text or
 * CancelRenderRequested, and its owner reports back through SetRendering, SetProgress, ShowSuccess
 * and ShowError.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views
{
    // Step 2: Title Card.
    public sealed class PublishTitleStep : UserControl
    {
        /// <summary>
        /// A null path means there is no title card; the constructor then returns early and leaves
        /// the image and the three text boxes null, which is why RefreshPreview and GetInfo check
        /// them before use.
        /// </summary>
        private readonly string _titleImagePath;
        private readonly Image _previewImage;
        private readonly TextBox _locationBox;
        private readonly TextBox _dateBox;
        private readonly TextBox _showTimeBox;
        /// <summary>
        /// Created lazily on the first edit and reused after that, so one timer serves all three
        /// text boxes.
        /// </summary>
        private DispatcherTimer _previewDebounce;

        public bool HasTitleImage => _titleImagePath != null;

        public PublishTitleStep(string titleImagePath, string defaultLocation,
                                DateTime defaultDate, string defaultShowTime)
        {
            _titleImagePath = titleImagePath;
            Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

            // The early return skips building the preview and fields entirely, so readonly fields
            // other than _titleImagePath keep their default null.
            if (titleImagePath == null)
            {
                Content = new TextBlock
                {
                    Text = "No title card found in this show's Credit folder.\n\nAdd a title.png or title.jpg image there to enable a title card.",
                    Style = (Style)Application.Current.Resources["MetaStyle"],
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                return;
            }

            // The star row lets the preview take all the remaining height, while the auto row
            // sizes to the field strip underneath it.
            var root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The near-black backing shows as letterbox bars around the Uniform-stretched image
            // whenever the pane's shape differs from 16:9.
            var previewBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x04, 0x04, 0x04)),
                BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                BorderThickness = new Thickness(1),
            };
            _previewImage = new Image { Stretch = Stretch.Uniform };
            previewBorder.Child = _previewImage;
            Grid.SetRow(previewBorder, 0);
            root.Children.Add(previewBorder);

            // Editable fields (pre-filled from the show's last render)
            var fieldPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            // Each MakeField call appends a labelled box to the panel, so the call order sets the
            // left-to-right order; a null location becomes an empty box.
            _locationBox = MakeField(fieldPanel, "Location", defaultLocation ?? "", 260);
            // The date is written as full month name, day without leading zero and four-digit
            // year; GetInfo reads it back with DateTime.TryParse, so the user can retype it in any
            // form the current culture accepts.
            _dateBox = MakeField(fieldPanel, "Date", defaultDate.ToString("MMMM d, yyyy"), 160);
            _showTimeBox = MakeField(fieldPanel, "Show Time", defaultShowTime, 120);
            Grid.SetRow(fieldPanel, 1);
            root.Children.Add(fieldPanel);

            Content = root;

            // Live preview updates as the user edits (debounced slightly so it doesn't re-render every keystroke)
            _locationBox.TextChanged += (_, _) => DebouncedRefreshPreview();
            _dateBox.TextChanged += (_, _) => DebouncedRefreshPreview();
            _showTimeBox.TextChanged += (_, _) => DebouncedRefreshPreview();

            // The first preview is drawn immediately rather than through the debounce timer, so
            // the image appears as soon as the step is shown.
            RefreshPreview();
        }

        /// <summary>
        /// Builds one vertical label-over-box group, adds it to the parent and returns the box so
        /// the caller can read and watch it.
        /// </summary>
        private static TextBox MakeField(StackPanel parent, string label, string initialValue, double width)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            panel.Children.Add(new TextBlock
            {
                Text = label.ToUpperInvariant(),
                Style = (Style)Application.Current.Resources["LabelStyle"],
                Margin = new Thickness(0, 0, 0, 4),
            });
            var box = new TextBox
            {
                Text = initialValue,
                Style = (Style)Application.Current.Resources["NumericBoxStyle"],
                FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
                TextAlignment = TextAlignment.Left,
                FontSize = 13,
                Width = width,
            };
            panel.Children.Add(box);
            parent.Children.Add(panel);
            return box;
        }

        /// <summary>
        /// Each edit stops and restarts the 250 ms timer, so a burst of typing yields a single
        /// render 250 ms after the last keystroke; removing the handler before adding it keeps
        /// exactly one Tick subscription however many edits arrive.
        /// </summary>
        private void DebouncedRefreshPreview()
        {
            if (_previewDebounce == null) _previewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _previewDebounce.Stop();
            _previewDebounce.Tick -= OnDebounceTick;
            _previewDebounce.Tick += OnDebounceTick;
            _previewDebounce.Start();
        }

        /// <summary>
        /// Stopping the timer here makes each restart fire only once instead of re-rendering every
        /// 250 ms.
        /// </summary>
        private void OnDebounceTick(object sender, EventArgs e)
        {
            _previewDebounce?.Stop();
            RefreshPreview();
        }

        /// <summary>
        /// Any exception from composing, such as a failure reading the image or parsing the text,
        /// is swallowed, so the previous preview stays on screen.
        /// </summary>
        private void RefreshPreview()
        {
            if (_previewImage == null || _titleImagePath == null) return;
            try
            {
                var bmp = TitleCardRenderService.Compose(_titleImagePath, GetInfo(), 1920, 1080);
                _previewImage.Source = bmp;
            }
            catch { }
        }

        /// <summary>
        /// When the fields were never built (no title image), this returns empty location and show
        /// time with today's date.
        /// </summary>
        public TitleCardRenderService.TitleInfo GetInfo()
        {
            if (_locationBox == null || _dateBox == null || _showTimeBox == null)
                return new TitleCardRenderService.TitleInfo("", "", DateTime.Today);

            // Text that does not parse as a date falls back to today instead of failing, so the
            // preview and GetInfo callers always receive a valid date.
            if (!DateTime.TryParse(_dateBox.Text, out var date))
                date = DateTime.Today;
            return new TitleCardRenderService.TitleInfo(_locationBox.Text, _showTimeBox.Text, date);
        }
    }

    // Step 3: Credits. Rolls top-to-bottom over a fixed 16:9 window, matching the final render's
    // crawl feel (fixed scroll speed, viewport clipped to the window) so the preview reads the same.
    public sealed class PublishCreditsStep : UserControl
    {
        /// <summary>
        /// The preview window is a fixed 860 by 420 pixel area; the scroll speed and minimum
        /// duration together set how long one pass takes.
        /// </summary>
        private const double PreviewWidth = 860;
        private const double PreviewHeight = 420;
        private const double SideMargin = 90;            // keeps long names/roles away from the box edges while scrolling
        private const double ScrollPxPerSec = 40;
        private const double MinSeconds = 6;

        public List<CreditsSection> Sections { get; }
        public string ThankYouMessage { get; }

        /// <summary>
        /// A whitespace-only or missing thank-you message is stored as null, and any other message
        /// is trimmed; the property's null value is what later decides whether the thank-you block
        /// is drawn.
        /// </summary>
        public PublishCreditsStep(CreditsProfile profile)
        {
            Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

            Sections = CreditsRenderService.BuildEffectiveSections(profile);
            ThankYouMessage = string.IsNullOrWhiteSpace(profile?.ThankYouMessage) ? null : profile.ThankYouMessage.Trim();

            // The empty-state text appears only when there are no sections and no thank-you
            // message; either one alone still produces the scrolling preview.
            Content = Sections.Count == 0 && ThankYouMessage == null ? BuildEmptyState() : BuildScrollingPreview();
        }

        private static TextBlock BuildEmptyState()
        {
            return new TextBlock
            {
                Text = "No credits saved for this show yet.\n\nAdd them from the Credits option under Recordings, then come back to Publish.",
                Style = (Style)Application.Current.Resources["MetaStyle"],
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(40),
            };
        }

        private UIElement BuildScrollingPreview()
        {
            // The fixed width gives the centered headings and wrapping rows a definite width,
            // because the Canvas that hosts this panel does not pass a width constraint down.
            var content = new StackPanel { Width = PreviewWidth };

            foreach (var section in Sections)
            {
                // Each section gets a bold centered heading with extra space above it, followed by
                // one row per person across all of its roles.
                content.Children.Add(new TextBlock
                {
                    Text = section.Name,
                    Foreground = Brushes.White,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontWeight = FontWeights.Bold,
                    FontSize = 22,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 26, 0, 10),
                });

                foreach (var role in section.Roles)
                {
                    foreach (var person in role.People)
                    {
                        // A person's part, when set, overrides the role name as their position label.
                        string position = string.IsNullOrWhiteSpace(person.Part) ? role.Name : person.Part;
                        content.Children.Add(BuildPersonRow(person.Name, position));
                    }
                }
            }

            // The thank-you block reuses the section heading style, so it reads as one more
            // section at the end of the roll.
            if (ThankYouMessage != null)
            {
                content.Children.Add(new TextBlock
                {
                    Text = "Thank You",
                    Foreground = Brushes.White,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontWeight = FontWeights.Bold,
                    FontSize = 22,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 26, 0, 10),
                });
                content.Children.Add(new TextBlock
                {
                    Text = ThankYouMessage,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 14,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(SideMargin, 0, SideMargin, 0),
                });
            }

            // Content starts just below the bottom edge of the clipped window and scrolls up off the top.
            var transform = new TranslateTransform();
            // The transform moves the panel only when drawn, so layout measures its full natural
            // height regardless of the scroll position.
            content.RenderTransform = transform;

            // Hosting the panel in a Canvas lets it keep its full height instead of being squeezed
            // to the window; the Border's ClipToBounds then hides every part outside the 420 px
            // window.
            var viewport = new Canvas { Width = PreviewWidth };
            viewport.Children.Add(content);

            var window = new Border
            {
                Width = PreviewWidth,
                Height = PreviewHeight,
                Background = Brushes.Black,
                BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                BorderThickness = new Thickness(1),
                ClipToBounds = true,
                Child = viewport,
            };

            // The height is read on Loaded because ActualHeight is only known after layout; for a
            // 1180 px tall roll the travel is 1180 + 420 = 1600 px, which at 40 px per second is a
            // 40 second pass.
            content.Loaded += (_, _) =>
            {
                double contentHeight = content.ActualHeight;
                double travel = contentHeight + PreviewHeight;
                double seconds = Math.Max(MinSeconds, travel / ScrollPxPerSec);

                // Starting at PreviewHeight puts the top of the roll at the window's bottom edge,
                // and ending at minus the content height puts its bottom at the top edge, so each
                // pass begins and ends on an empty window before repeating.
                var anim = new DoubleAnimation
                {
                    From = PreviewHeight,
                    To = -contentHeight,
                    Duration = TimeSpan.FromSeconds(seconds),
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                // BeginAnimation replaces any animation already running on Y, so a second Loaded
                // event restarts the roll rather than stacking animations.
                transform.BeginAnimation(TranslateTransform.YProperty, anim);
            };

            // The caption and window are centered as one unit with the caption above the window.
            var stage = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0) };
            stage.Children.Add(new TextBlock
            {
                Text = "PREVIEW — scrolls automatically, matches the final render",
                Style = (Style)Application.Current.Resources["LabelStyle"],
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
            });
            stage.Children.Add(window);

            return stage;
        }

        /// <summary>
        /// Two equal star columns split the width left over after the side margins, 860 minus 2 x
        /// 90 = 680 px, into 340 px each; the name sits left, the position is right-aligned, and
        /// both wrap within their half.
        /// </summary>
        private static Grid BuildPersonRow(string name, string position)
        {
            var grid = new Grid { Margin = new Thickness(SideMargin, 2, SideMargin, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            grid.Children.Add(new TextBlock
            {
                Text = name,
                Foreground = Brushes.White,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
            });

            var positionBlock = new TextBlock
            {
                Text = position,
                Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 14,
                TextAlignment = TextAlignment.Right,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(positionBlock, 1);
            grid.Children.Add(positionBlock);

            return grid;
        }
    }

    // Step 4: Review & Publish. Summarizes what's included, lets the user pick the output path,
    // and renders.
    public sealed class PublishReviewStep : UserControl
    {
        /// <summary>
        /// The argument is the raw text of the path box at click time; nothing in this control
        /// checks that it is a valid or writable path.
        /// </summary>
        public event Action<string> RenderRequested;   // outputPath
        public event Action CancelRenderRequested;

        private readonly TextBox _outputPathBox;
        private readonly ProgressBar _progressBar;
        private readonly TextBlock _stageLabel;
        private readonly Button _renderBtn;
        private readonly Button _cancelRenderBtn;
        private readonly TextBlock _resultLabel;
        private readonly Button _openFolderBtn;
        /// <summary>
        /// Set only by ShowSuccess and read by OpenFolder_Click, so the folder button opens the
        /// last successful output, not the current text of the path box.
        /// </summary>
        private string _outputPath;

        /// <summary>
        /// The flags and counts only choose the summary wording and its brush; they do not enable,
        /// disable or change rendering.
        /// </summary>
        public PublishReviewStep(string defaultOutputPath, bool titleFound, bool sponsorsFound,
                                 TimeSpan showDuration, int sectionCount, int roleCount)
        {
            Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

            var root = new StackPanel { Margin = new Thickness(16) };

            // Summary of what will be included
            root.Children.Add(MakeSummaryLine(titleFound ? "✓ Title card found" : "— No title card (will be skipped)", titleFound));
            root.Children.Add(MakeSummaryLine(sponsorsFound ? "✓ Sponsors card found" : "— No sponsors card (will be skipped)", sponsorsFound));
            // Durations under an hour show minutes and seconds, such as 42:07 for 42 min 7 s; from
            // one hour up the hours are added, such as 1:05:03.
            root.Children.Add(MakeSummaryLine($"Show segment: {showDuration.ToString(showDuration.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss")} (trimmed)", true));
            // The role count is shown only when there is at least one section; with zero sections
            // the line reports that credits will be skipped.
            root.Children.Add(MakeSummaryLine(
                sectionCount > 0 ? $"Credits: {sectionCount} section(s), {roleCount} role(s) with people" : "— No credits (all roles empty, will be skipped)",
                sectionCount > 0));

            // Output path
            var pathRow = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _outputPathBox = new TextBox
            {
                Text = defaultOutputPath,
                Style = (Style)Application.Current.Resources["NumericBoxStyle"],
                FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
                TextAlignment = TextAlignment.Left,
                FontSize = 12,
            };
            Grid.SetColumn(_outputPathBox, 0);
            pathRow.Children.Add(_outputPathBox);

            var browseBtn = new Button
            {
                Content = "Browse…",
                Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(8, 0, 0, 0),
            };
            // The dialog opens on the folder and file name taken from the current path text, and
            // the box changes only when the user confirms with Save.
            browseBtn.Click += (_, _) =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save Published Video",
                    Filter = "MP4 Video (*.mp4)|*.mp4",
                    FileName = System.IO.Path.GetFileName(_outputPathBox.Text),
                    InitialDirectory = System.IO.Path.GetDirectoryName(_outputPathBox.Text),
                };
                if (dlg.ShowDialog() == true)
                    _outputPathBox.Text = dlg.FileName;
            };
            Grid.SetColumn(browseBtn, 1);
            pathRow.Children.Add(browseBtn);
            root.Children.Add(pathRow);

            // Render / Cancel / progress / result
            var renderRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
            _renderBtn = new Button
            {
                Content = "Render",
                Style = (Style)Application.Current.Resources["PrimaryButtonStyle"],
                Padding = new Thickness(16, 8, 16, 8),
                Width = 120,
            };
            // The current box text is read at click time, so manual edits and Browse choices are
            // both picked up.
            _renderBtn.Click += (_, _) => RenderRequested?.Invoke(_outputPathBox.Text);

            // Hidden until SetRendering(true) shows it, so Cancel is only offered while a render
            // is in progress.
            _cancelRenderBtn = new Button
            {
                Content = "Cancel Render",
                Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(8, 0, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            _cancelRenderBtn.Click += (_, _) => CancelRenderRequested?.Invoke();

            renderRow.Children.Add(_renderBtn);
            renderRow.Children.Add(_cancelRenderBtn);
            root.Children.Add(renderRow);

            // The bar runs from 0 to 100 and SetProgress clamps into that range, so values are
            // read as percentages.
            _progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 8,
                Margin = new Thickness(0, 16, 0, 4),
                Visibility = Visibility.Collapsed,
            };
            root.Children.Add(_progressBar);

            _stageLabel = new TextBlock
            {
                Style = (Style)Application.Current.Resources["MetaStyle"],
                Visibility = Visibility.Collapsed,
            };
            root.Children.Add(_stageLabel);

            _resultLabel = new TextBlock
            {
                Style = (Style)Application.Current.Resources["MetaStyle"],
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            root.Children.Add(_resultLabel);

            _openFolderBtn = new Button
            {
                Content = "Open Containing Folder",
                Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Visibility = Visibility.Collapsed,
            };
            root.Children.Add(_openFolderBtn);

            Content = root;
        }

        /// <summary>
        /// Lines for items that are included use the secondary text brush; lines for skipped items
        /// use the muted brush.
        /// </summary>
        private static TextBlock MakeSummaryLine(string text, bool positive)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = (Brush)Application.Current.Resources[positive ? "TextSecondaryBrush" : "TextMutedBrush"],
                FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 6),
            };
        }

        // Render state visibility helpers
        public void SetRendering(bool rendering)
        {
            // Turning rendering on disables Render, shows Cancel, the bar and the stage text, and
            // hides any earlier result; turning it off leaves the result label and folder button
            // as they are, so ShowSuccess or ShowError can be called before or after it.
            _renderBtn.IsEnabled = !rendering;
            _cancelRenderBtn.Visibility = rendering ? Visibility.Visible : Visibility.Collapsed;
            _progressBar.Visibility = rendering ? Visibility.Visible : Visibility.Collapsed;
            _stageLabel.Visibility = rendering ? Visibility.Visible : Visibility.Collapsed;
            if (rendering)
            {
                _resultLabel.Visibility = Visibility.Collapsed;
                _openFolderBtn.Visibility = Visibility.Collapsed;
            }
        }

        public void SetProgress(int percent, string stage)
        {
            // Out-of-range values are pinned to the bar's limits, so 130 shows as 100 and -5 as 0.
            _progressBar.Value = Math.Clamp(percent, 0, 100);
            _stageLabel.Text = stage;
        }

        /// <summary>
        /// Removing the click handler before adding it keeps a single subscription when ShowSuccess
        /// is called for several renders in a row.
        /// </summary>
        public void ShowSuccess(string outputPath)
        {
            _resultLabel.Text = "Published successfully:\n" + outputPath;
            _resultLabel.Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"];
            _resultLabel.Visibility = Visibility.Visible;
            _openFolderBtn.Visibility = Visibility.Visible;
            _openFolderBtn.Click -= OpenFolder_Click;
            _openFolderBtn.Click += OpenFolder_Click;
            _outputPath = outputPath;
        }

        /// <summary>
        /// The failure text is drawn in a fixed red brush instead of a resource brush so it stands
        /// apart from the summary lines.
        /// </summary>
        public void ShowError(string error)
        {
            _resultLabel.Text = "Publish failed:\n" + error;
            _resultLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x66));
            _resultLabel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Explorer's /select switch opens the containing folder with the file highlighted; the
        /// path is quoted so spaces survive, and a failure to start Explorer is silently ignored.
        /// </summary>
        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_outputPath == null) return;
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{_outputPath}\"");
            }
            catch { }
        }
    }
}
