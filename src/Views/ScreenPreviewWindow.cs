/*
 * A borderless, resizable tool window owned by the main window shows two side-by-side preview
 * tiles. Each tile is a rectangle painted with a live VisualBrush of an element passed to
 * SetMirrorVisuals, with a source file name underneath set by UpdateSources. On Loaded the window
 * takes its saved position, or a spot near the owner's bottom-right corner, and is then clamped
 * into the virtual screen. Moves restart a 400 ms timer so settings are written once dragging
 * stops, and closing writes them at once. SetMirrorVisuals touches the rectangles directly, so it
 * needs the UI thread, while UpdateSources marshals itself.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CueDirector.Models;
using MediaBrush = System.Windows.Media.Brush;

namespace CueDirector.Views
{
    /// <summary>
    /// Borderless preview window.
    /// Shows a small preview rectangle for SCREEN 1 and SCREEN 2.
    /// Position is persisted as Left/Top.
    /// </summary>
    public sealed class ScreenPreviewWindow : Window
    {
        /// <summary>
        /// A 224 by 126 tile is a 16:9 area; TileW also caps the width of the source label.
        /// </summary>
        private const double TileW = 224;
        private const double TileH = 126;

        private readonly Rectangle _preview1Rect;
        private readonly Rectangle _preview2Rect;
        private readonly TextBlock _srcLabel1;
        private readonly TextBlock _srcLabel2;
        /// <summary>
        /// Created on the first move and shared by SavePosition and SavePositionNow.
        /// </summary>
        private DispatcherTimer? _savePositionTimer;

        public ScreenPreviewWindow(MainWindow owner)
        {
            Owner           = owner;
            WindowStyle     = WindowStyle.None;
            AllowsTransparency = false;
            ResizeMode      = ResizeMode.CanResizeWithGrip;
            Background      = (MediaBrush)Application.Current.Resources["AppBackgroundBrush"];
            ShowInTaskbar   = false;
            Title           = "Screen Preview";

            _preview1Rect = MakePreviewRect();
            _preview2Rect = MakePreviewRect();
            _srcLabel1    = MakeSrcLabel();
            _srcLabel2    = MakeSrcLabel();

            Width  = 488; // tile width * 2 + margins
            Height = 206;

            BuildContent();

            // Positioning waits for Loaded because ActualWidth and ActualHeight are 0 before
            // layout, which would skew the near-owner offset.
            Loaded += (_, _) =>
            {
                RestoreOrPositionNearOwner(owner);
            };
            // LocationChanged fires many times during a drag, so this goes through the debounce
            // rather than saving each time.
            LocationChanged += (_, _) => SavePosition();
            // Closing saves directly, so a move made less than 400 ms before closing is still
            // recorded.
            Closed          += (_, _) => SavePositionNow(null, EventArgs.Empty);
        }

        // ── UI construction ────────────────────────────────────────────────────

        private void BuildContent()
        {
            var outerPanel = new DockPanel { LastChildFill = true };
            outerPanel.Background = (MediaBrush)Application.Current.Resources["AppBackgroundBrush"];

            // ── Draggable title bar ───────────────────────────────────────
            var titleBar = new Border
            {
                Background = (MediaBrush)Application.Current.Resources["SubtleSurfaceBrush"],
                Height     = 34,
                Padding    = new Thickness(10, 0, 6, 0)
            };
            // With WindowStyle.None there is no system caption, so this bar drags the window;
            // DragMove throws unless the left button is down, hence the check.
            titleBar.MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            };

            var titleGrid = new Grid();
            // The star column gives the label the spare width and the Auto column fits the close
            // button on the right.
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleLabel = new TextBlock
            {
                Text                = "Screen Preview",
                Foreground          = (MediaBrush)Application.Current.Resources["TextPrimaryBrush"],
                FontFamily          = (FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize            = 12,
                FontWeight          = FontWeights.SemiBold,
                VerticalAlignment   = VerticalAlignment.Center
            };

            var closeBtn = new Button
            {
                Content             = "✕",
                Width               = 28,
                Height              = 28,
                Style               = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                Padding             = new Thickness(0),
                FontSize            = 13,
                Cursor              = System.Windows.Input.Cursors.Hand,
                VerticalContentAlignment   = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            closeBtn.Click += (_, _) => Close();

            Grid.SetColumn(titleLabel, 0);
            Grid.SetColumn(closeBtn,   1);
            titleGrid.Children.Add(titleLabel);
            titleGrid.Children.Add(closeBtn);
            titleBar.Child = titleGrid;

            // Docked on top; with LastChildFill the tiles panel takes the rest, and its bottom
            // alignment keeps the tiles at the bottom when the window is resized taller.
            DockPanel.SetDock(titleBar, Dock.Top);
            outerPanel.Children.Add(titleBar);

            // ── Preview tiles (SCREEN 1 | SCREEN 2) ──────────────────────
            var tilesPanel = new StackPanel
            {
                Orientation      = System.Windows.Controls.Orientation.Horizontal,
                Margin           = new Thickness(8, 6, 8, 6),
                VerticalAlignment = VerticalAlignment.Bottom
            };

            tilesPanel.Children.Add(BuildTile(_preview1Rect, _srcLabel1, "SCREEN 1"));
            tilesPanel.Children.Add(BuildTile(_preview2Rect, _srcLabel2, "SCREEN 2"));

            outerPanel.Children.Add(tilesPanel);

            Content = outerPanel;
        }

        /// <summary>
        /// Stacks a name label, the bordered preview and the source label. The passed srcLabel is
        /// styled in place, so the same TextBlock held in the field appears here and UpdateSources
        /// can change its text later.
        /// </summary>
        private static Border BuildTile(UIElement previewElement, TextBlock srcLabel, string screenName)
        {
            var nameLabel = new TextBlock
            {
                Text                = screenName,
                Foreground          = new SolidColorBrush(Color.FromRgb(0x00, 0xAA, 0xFF)),
                FontFamily          = (FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize            = 9,
                FontWeight          = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin              = new Thickness(0, 2, 0, 0)
            };

            srcLabel.Foreground          = (MediaBrush)Application.Current.Resources["TextMutedBrush"];
            srcLabel.FontFamily          = (FontFamily)Application.Current.Resources["DefaultFont"];
            srcLabel.FontSize            = 10;
            srcLabel.HorizontalAlignment = HorizontalAlignment.Center;
            srcLabel.Margin              = new Thickness(0, 3, 0, 0);
            srcLabel.TextTrimming        = TextTrimming.CharacterEllipsis;
            // Ellipsis trimming with MaxWidth keeps a long file name from widening the tile past
            // its preview.
            srcLabel.MaxWidth            = TileW;

            // The near-black layer under the preview shows before SetMirrorVisuals gives the
            // rectangle a Fill, and in the bands Uniform stretch leaves around a mirrored visual.
            var previewHost = new Grid();
            previewHost.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(0x04, 0x04, 0x04)) });
            previewHost.Children.Add(previewElement);

            var previewBorder = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x0A)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x00, 0xAA, 0xFF)),
                BorderThickness = new Thickness(1),
                Child           = previewHost
            };

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            stack.Children.Add(nameLabel);
            stack.Children.Add(previewBorder);
            stack.Children.Add(srcLabel);

            return new Border
            {
                Child             = stack,
                Margin            = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Bottom
            };
        }

        private static Rectangle MakePreviewRect() => new()
        {
            Width  = TileW,
            Height = TileH
        };

        /// <summary>
        /// The dash is the placeholder for both "not set yet" and a null source.
        /// </summary>
        private static TextBlock MakeSrcLabel() => new() { Text = "—" };

        /// <summary>
        /// Dispatcher.Invoke runs the update synchronously on the UI thread, so callers on any
        /// thread can use it; a Uri whose LocalPath ends in clips\intro.mp4 shows "intro".
        /// </summary>
        public void UpdateSources(Uri? s1, Uri? s2, bool loop = true)
        {
            Dispatcher.Invoke(() =>
            {
                _srcLabel1.Text = s1 != null ? System.IO.Path.GetFileNameWithoutExtension(s1.LocalPath) : "—";
                _srcLabel2.Text = s2 != null ? System.IO.Path.GetFileNameWithoutExtension(s2.LocalPath) : "—";
            });
        }

        /// <summary>
        /// Uniform stretch keeps each visual's aspect ratio inside the 224 by 126 tile.
        /// AutoLayoutContent false stops the brush from laying out the visual itself, so it is
        /// drawn with the layout it already has.
        /// </summary>
        public void SetMirrorVisuals(UIElement v1, UIElement v2)
        {
            _preview1Rect.Fill = new System.Windows.Media.VisualBrush(v1) { Stretch = Stretch.Uniform, AutoLayoutContent = false };
            _preview2Rect.Fill = new System.Windows.Media.VisualBrush(v2) { Stretch = Stretch.Uniform, AutoLayoutContent = false };
        }

        private void RestoreOrPositionNearOwner(MainWindow owner)
        {
            AppSettings settings = App.Current.Settings;
            // NaN in either setting means no saved position; double.IsNaN is needed because NaN
            // never compares equal.
            if (!double.IsNaN(settings.ScreenPreviewLeft) && !double.IsNaN(settings.ScreenPreviewTop))
            {
                Left = settings.ScreenPreviewLeft;
                Top  = settings.ScreenPreviewTop;
            }
            else
            {
                const double OffsetX = 40.0;
                const double OffsetY = 60.0;
                // Example: owner Left 100 and ActualWidth 1600 with this window 488 wide gives
                // Left = 100 + 1600 − 488 − 40 = 1172, so the right edge sits 40 px inside the
                // owner's.
                Left = owner.Left + owner.ActualWidth - ActualWidth - OffsetX;
                Top  = owner.Top + owner.ActualHeight - ActualHeight - OffsetY;
            }

            // Each edge is clamped against the box spanning all monitors with a 16 px inset, using
            // Width and Height. The right and bottom checks run last, so they win when the window
            // is larger than that box.
            if (Left < SystemParameters.VirtualScreenLeft)
                Left = SystemParameters.VirtualScreenLeft + 16;
            if (Top < SystemParameters.VirtualScreenTop)
                Top = SystemParameters.VirtualScreenTop + 16;
            if (Left + Width > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth)
                Left = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Width - 16;
            if (Top + Height > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
                Top = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Height - 16;
        }

        private void SavePosition()
        {
            // Each call stops and restarts the timer, so the tick comes only 400 ms after the last
            // move. Removing the handler before adding it keeps exactly one subscription across
            // repeated calls.
            _savePositionTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            _savePositionTimer.Stop();
            _savePositionTimer.Tick -= SavePositionNow;
            _savePositionTimer.Tick += SavePositionNow;
            _savePositionTimer.Start();
        }

        private void SavePositionNow(object? sender, EventArgs e)
        {
            // Stopping the timer makes each debounce fire once; when called from Closed it also
            // cancels a pending tick.
            _savePositionTimer?.Stop();
            AppSettings settings = App.Current.Settings;
            settings.ScreenPreviewLeft = Left;
            settings.ScreenPreviewTop  = Top;
            // The returned task is not awaited, so this method returns without waiting for the
            // save to finish.
            App.Current.SaveSettingsAsync();
        }
    }
}
