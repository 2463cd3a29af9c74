/*
 * Shows a borderless preview window with a large main-output image on the left and four fixed
 * camera tiles. It also drives camera moves for its owner window. The layout is built in code
 * before the window loads. On load, the window positions itself, opens an NDI receiver for each
 * enabled camera to draw into that camera's tile image, points the output image at the output
 * camera's tile source, and after two seconds recalls each camera's home framing. The `_images`,
 * `_recOverlay` and `_receivers` arrays share one slot index from 0 to 3. Receivers exist only
 * between load and close, so `RecallHomePresets` and `ExecutePtzChanges` skip any slot without a
 * connected receiver. Window moves are saved to settings after a short debounce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

// ─────────────────────────────────────────────────────────────────────────────
// PtzThumbnailWindow — compact camera preview panel.
//
// Shows a main output preview (left) for the current output camera, plus a strip
// of 4 smaller thumbnails for the configured cameras.
//
// Creates its own NDI receivers for the thumbnails and disposes them on close.
// Location is persisted in Settings.PtzThumbnailLeft/Top.
// ─────────────────────────────────────────────────────────────────────────────

public sealed class PtzThumbnailWindow : Window
{
    /// <summary>
    /// Slot count for the tiles and for every per-camera array; camera indices at or above it are
    /// ignored throughout.
    /// </summary>
    private const int   CamCount  = 4;
    private const double TileW   = 155;
    private const double ImageH  = 87;
    /// <summary>
    /// 155 + 55 gives a 210-wide output image, which at 16:9 is 118.125 high.
    /// </summary>
    private const double OutTileW = TileW + 55;

    /// <summary>
    /// Indexed by camera slot: BuildContent fills every slot, the receivers draw into them, and the
    /// output preview takes its Source from the slot of the output camera.
    /// </summary>
    private readonly Image[] _images = new Image[CamCount];
    private readonly Border[] _recOverlay = new Border[CamCount];
    /// <summary>
    /// Null for any slot whose camera is missing, disabled or has no NDI source name, and for every
    /// slot after the window closes.
    /// </summary>
    private readonly NdiVideoReceiver?[] _receivers = new NdiVideoReceiver?[CamCount];
    private readonly Image _outputImage;
    private readonly TextBlock _outputCamLabel;
    private          Border?            _outputBorder;
    /// <summary>
    /// Created lazily on the first move and reused, so one timer debounces every later move.
    /// </summary>
    private          DispatcherTimer?   _savePositionTimer;

    public PtzThumbnailWindow(MainWindow owner)
    {
        // These two readonly fields must be assigned in the constructor, so they are created here
        // and only configured later in BuildContent.
        _outputImage = new Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            Width   = OutTileW,
            Height  = OutTileW * 9 / 16,
        };
        _outputCamLabel = new TextBlock();
        Owner           = owner;
        WindowStyle     = WindowStyle.None;
        AllowsTransparency = false;
        ResizeMode      = ResizeMode.CanResizeWithGrip;
        Background      = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppBackgroundBrush"];
        ShowInTaskbar   = false;
        Title           = "Camera Preview";
        Width           = 894;
        // 83 units of title bar and labels plus the 118.125-high output image, giving a height of
        // about 201.
        Height = 83 + (OutTileW * 9 / 16);

        // Must run before Loaded, because StartThumbnails hands `_images[i]` to the receivers and
        // would find empty slots otherwise.
        BuildContent();

        // Positioning waits for Loaded so that ActualWidth is laid out. Receivers start before the
        // recall because the NDI preset path skips receivers that are not yet connected; the
        // two-second delay gives them time to connect.
        Loaded += async (_, _) =>
        {
            RestoreOrPositionNearOwner(owner);
            StartThumbnails();
            await Task.Delay(2000);
            RecallHomePresets();
        };

        // Every move restarts the debounce, so a drag produces one save after it ends rather than
        // one save per pixel.
        LocationChanged += (_, _) => SavePosition();
        // Saving immediately here covers a move still waiting on the timer; disposing the
        // receivers stops the NDI video.
        Closed          += (_, _) => { SavePositionNow(null, EventArgs.Empty); StopThumbnails(); };
    }

    // ── Position ──────────────────────────────────────────────────────────

    private void RestoreOrPositionNearOwner(MainWindow owner)
    {
        var s = App.Current.Settings;
        // NaN in either coordinate means no position has been saved yet.
        if (!double.IsNaN(s.PtzThumbnailLeft) && !double.IsNaN(s.PtzThumbnailTop))
        {
            Left = s.PtzThumbnailLeft;
            Top  = s.PtzThumbnailTop;
        }
        else
        {
            // Position near the right edge of the owner window.
            Left = owner.Left + owner.ActualWidth - ActualWidth - 20;
            // Places the window 56 units below the owner's top edge.
            Top  = owner.Top  + 56;
        }

        // Clamp to visible screen area.
        if (Left < SystemParameters.VirtualScreenLeft)
            Left = SystemParameters.VirtualScreenLeft + 16;
        if (Top < SystemParameters.VirtualScreenTop)
            Top = SystemParameters.VirtualScreenTop + 16;
        // The clamp uses Width (894) rather than ActualWidth. For example, on a 0–1920 virtual
        // screen with Left at 1500, 1500 + 894 overflows the screen, so Left becomes 1920 − 894 −
        // 16 = 1010.
        if (Left + Width > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth)
            Left = SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Width - 16;
        if (Top + Height > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
            Top = SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Height - 16;
    }

    /// <summary>
    /// Debounce: each call stops and restarts a 400 ms timer, so SavePositionNow runs only after
    /// 400 ms with no further move.
    /// </summary>
    private void SavePosition()
    {
        _savePositionTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _savePositionTimer.Stop();
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // SavePosition is called.
        _savePositionTimer.Tick -= SavePositionNow;
        _savePositionTimer.Tick += SavePositionNow;
        _savePositionTimer.Start();
    }

    /// <summary>
    /// Also called directly on close. Stopping the timer first keeps a pending tick from saving a
    /// second time.
    /// </summary>
    private void SavePositionNow(object? sender, EventArgs e)
    {
        _savePositionTimer?.Stop();
        var s = App.Current.Settings;
        s.PtzThumbnailLeft = Left;
        s.PtzThumbnailTop  = Top;
        // The save task is not awaited, so the handler returns at once.
        App.Current.SaveSettingsAsync();
    }

    // ── UI construction ───────────────────────────────────────────────────

    private void BuildContent()
    {
        var settings = App.Current.Settings.Ptz;

        // The title bar is docked to the top, and the content, added last, fills the remaining
        // space because LastChildFill is true.
        var root = new DockPanel
        {
            LastChildFill = true,
            Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AppBackgroundBrush"],
        };

        // Custom title bar
        var titleBar = new Border
        {
            Background  = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SubtleSurfaceBrush"],
            Height      = 34,
            Padding     = new Thickness(10, 0, 6, 0),
        };
        // WindowStyle.None removes the system title bar, so dragging is done here. DragMove throws
        // unless the left button is down, which is why the state is checked.
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };

        var titleGrid = new Grid();
        // The star column stretches the title text, and the auto column fits the close button to
        // the right.
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleText = new TextBlock
        {
            Text              = "Camera Preview",
            Foreground        = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["TextPrimaryBrush"],
            FontFamily        = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["DefaultFont"],
            FontSize          = 12,
            FontWeight        = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var closeBtn = new Button
        {
            Content             = "✕",
            Width               = 28,
            Height              = 28,
            Style               = (System.Windows.Style)System.Windows.Application.Current.Resources["SecondaryButtonStyle"],
            Padding             = new Thickness(0),
            FontSize            = 13,
            Cursor              = System.Windows.Input.Cursors.Hand,
            VerticalContentAlignment   = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        // Close raises Closed, which saves the position and disposes the receivers.
        closeBtn.Click += (_, _) => Close();
        Grid.SetColumn(titleText, 0);
        Grid.SetColumn(closeBtn,  1);
        titleGrid.Children.Add(titleText);
        titleGrid.Children.Add(closeBtn);
        titleBar.Child = titleGrid;
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);

        // Content area
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(8, 6, 0, 6),
            VerticalAlignment = VerticalAlignment.Bottom,
        };

        // ── Output preview ───────────────────────────────────────────────────
        var outCamIdx = App.Current.Settings.Ptz.OutputCameraIndex;
        // An index outside the configured list gives no config and a placeholder name. For
        // example, index 5 with four cameras is shown as "Camera 6".
        var outCamConfig = outCamIdx >= 0 && App.Current.Settings.Ptz.Cameras.Count > outCamIdx
            ? App.Current.Settings.Ptz.Cameras[outCamIdx]
            : null;
        var outCamName = outCamConfig?.DisplayName ?? $"Camera {outCamIdx + 1}";
        _outputCamLabel.Text       = outCamName;
        _outputCamLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x99, 0x00));
        _outputCamLabel.FontFamily = (FontFamily)System.Windows.Application.Current.Resources["DefaultFont"];
        _outputCamLabel.FontSize   = 10;
        _outputCamLabel.FontWeight = FontWeights.SemiBold;
        _outputCamLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _outputCamLabel.Margin     = new Thickness(0, 3, 0, 0);

        var outLabel = new TextBlock
        {
            Text              = "MAIN OUTPUT",
            Foreground        = new SolidColorBrush(Color.FromRgb(0xFF, 0x99, 0x00)),
            FontFamily        = (FontFamily)System.Windows.Application.Current.Resources["DefaultFont"],
            FontSize          = 9,
            FontWeight        = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin            = new Thickness(0, 2, 0, 0),
        };

        // The dark border sits behind the image and fills any area the Uniform stretch leaves
        // empty, or the whole tile before a frame arrives.
        var outGrid = new Grid();
        outGrid.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(0x04, 0x04, 0x04)) });
        outGrid.Children.Add(_outputImage);
        _outputBorder = new Border
        {
            Background      = new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x0A)),
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0xFF, 0x99, 0x00)),
            BorderThickness = new Thickness(2),
            Child           = outGrid,
        };

        var outPanel = new StackPanel();
        outPanel.Children.Add(outLabel);
        outPanel.Children.Add(_outputBorder);
        outPanel.Children.Add(_outputCamLabel);

        content.Children.Add(new Border { Child = outPanel, Margin = new Thickness(0, 0, 12, 0) });

        // Separator
        content.Children.Add(new Border
        {
            Width      = 1,
            Background = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44)),
            Margin     = new Thickness(0, 4, 12, 4),
            VerticalAlignment = VerticalAlignment.Stretch,
        });

        // Always builds exactly CamCount tiles, whatever the configured list holds; missing
        // cameras get a placeholder name and a muted label.
        for (int i = 0; i < CamCount; i++)
        {
            var config = settings.Cameras.Count > i ? settings.Cameras[i] : null;
            var name   = config?.DisplayName ?? $"Camera {i + 1}";
            // This is the same test StartThumbnails uses, so a muted label marks a tile that will
            // never get a receiver.
            var active = config?.Enabled == true && !string.IsNullOrWhiteSpace(config.NdiSourceName);

            var img = new Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width   = TileW,
                Height  = ImageH,
            };
            _images[i] = img;

            var label = new TextBlock
            {
                Text              = name,
                Foreground        = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources[active ? "TextSecondaryBrush" : "TextMutedBrush"],
                FontFamily        = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["DefaultFont"],
                FontSize          = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin            = new Thickness(0, 0, 0, 3),
            };

            // Per-camera REC badge — collapsed unless this camera is the output and recording is on.
            var recBadgeText = new TextBlock
            {
                Text       = "● REC",
                FontSize   = 9,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x33, 0x22)),
                FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["DefaultFont"],
            };
            var recBadge = new Border
            {
                Child            = recBadgeText,
                Background       = new SolidColorBrush(Color.FromArgb(0xBB, 0x0A, 0x0A, 0x0A)),
                CornerRadius     = new CornerRadius(3),
                Padding          = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Bottom,
                Margin           = new Thickness(0, 0, 0, 4),
                Visibility       = Visibility.Collapsed,
            };
            // Stored by slot so SetRecording can show or hide each badge by camera index.
            _recOverlay[i] = recBadge;

            // The Grid stacks the badge over the bottom of the image instead of placing it below.
            var imgGrid = new Grid();
            imgGrid.Children.Add(img);
            imgGrid.Children.Add(recBadge);

            var border = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x0A)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
                BorderThickness = new Thickness(1),
                Child           = imgGrid,
            };

            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            panel.Children.Add(label);
            panel.Children.Add(border);

            content.Children.Add(new Border
            {
                Child             = panel,
                Margin            = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
            });
        }

        root.Children.Add(content);
        Content = root;
    }

    // ── Thumbnail management ──────────────────────────────────────────────

    private void StartThumbnails()
    {
        var ptz = App.Current.Settings.Ptz;

        // Initialized before any receiver is created, and before the URL lookups below.
        NdiService.Initialize(ptz);

        for (int i = 0; i < CamCount; i++)
        {
            var config = ptz.Cameras.Count > i ? ptz.Cameras[i] : null;
            // Skipped slots keep a null receiver, which the recall and change methods check for
            // before using a handle.
            if (config?.Enabled != true || string.IsNullOrWhiteSpace(config.NdiSourceName)) continue;

            var url = NdiService.GetUrlForSource(config.NdiSourceName);
            // The receiver is given the tile's Image to render into.
            _receivers[i] = new NdiVideoReceiver(config.NdiSourceName, _images[i], url, false);
        }

        // Start output preview directly from the config.
        var outCamIdx = ptz.OutputCameraIndex;
        // The upper bound matters because `_images` has only four slots. An index configured
        // beyond them leaves the output preview empty and keeps the label set in BuildContent.
        if (outCamIdx >= 0 && outCamIdx < CamCount)
        {
            // Assigns whatever Source the output tile holds at this moment.
            _outputImage.Source = _images[outCamIdx].Source;
            var outConfig = ptz.Cameras.Count > outCamIdx ? ptz.Cameras[outCamIdx] : null;
            _outputCamLabel.Text = outConfig?.DisplayName ?? $"Camera {outCamIdx + 1}";
        }
    }

    private void StopThumbnails()
    {
        // Each slot is nulled after disposal, so later PTZ calls find no receiver and skip the
        // camera.
        for (int i = 0; i < CamCount; i++)
        {
            _receivers[i]?.Dispose();
            _receivers[i] = null;
        }

        _outputImage.Source = null;
    }

    /// <summary>
    /// Shows only the badge at outputCameraIndex, and only while recording; an index outside 0–3
    /// hides every badge.
    /// </summary>
    public void SetRecording(bool isRecording, int outputCameraIndex)
    {
        for (int i = 0; i < CamCount; i++)
        {
            var badge = _recOverlay[i];
            if (badge == null) continue;
            badge.Visibility = (i == outputCameraIndex && isRecording)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    // ── NDI PTZ ───────────────────────────────────────────────────────────

    // Recalls each camera's Home position or preset (if set) on window open so the switcher always
    // starts from a consistent, known-good framing.
    public async void RecallHomePresets()
    {
        // Cameras are handled one at a time, and each VISCA move is awaited before the next camera
        // starts.
        var ptz = App.Current.Settings.Ptz;
        for (int i = 0; i < CamCount; i++)
        {
            var cam = ptz.Cameras.Count > i ? ptz.Cameras[i] : null;
            if (cam == null) continue;

            // A VISCA home position takes precedence over an NDI preset. It needs a position
            // string, an IP address and a successful parse, or the code falls through to the
            // preset branch.
            if (!string.IsNullOrEmpty(cam.HomeViscaPosition) &&
                !string.IsNullOrWhiteSpace(cam.ViscaIpAddress) &&
                ViscaService.TryParsePosition(cam.HomeViscaPosition, out var pan, out var tilt, out var zoom))
            {
                // Pan and tilt are sent first, then zoom, with no pause between them.
                await ViscaService.AbsoluteMoveAsync(cam.ViscaIpAddress, pan, tilt, 12, 12, cam.ViscaPort);
                await ViscaService.DirectZoomAsync(cam.ViscaIpAddress, zoom, cam.ViscaPort);
            }
            else if (cam.HomePreset >= 0)
            {
                var recv = _receivers[i];
                // A receiver that is missing or not yet connected causes this camera's home preset
                // to be skipped; there is no retry.
                if (recv == null || recv.RecvHandle == IntPtr.Zero || !recv.IsConnected) continue;
                float speed = (float)cam.MoveSpeed;
                NdiService.NDIlib_recv_ptz_recall_preset(recv.RecvHandle, cam.HomePreset, speed);
                // A negative HomeZoom means no zoom is applied after the preset recall.
                if (cam.HomeZoom >= 0) NdiService.NDIlib_recv_ptz_zoom(recv.RecvHandle, (float)cam.HomeZoom);
            }
        }
    }

    // Called by MainWindow to execute a saved batch of PTZ property changes.
    public async void ExecutePtzChanges(List<PtzCameraChange> changes)
    {
        // Changes run in list order. Awaited VISCA moves hold back the later changes, while NDI
        // commands are sent without waiting.
        foreach (var c in changes)
        {
            // A negative CameraIndex marks a change that targets no camera: an output switch or a
            // record toggle.
            if (c.CameraIndex < 0)
            {
                if (c.Field == "OutputCamera" && int.TryParse(c.Value, out var outCamIdx))
                {
                    // The new index is stored even when out of range; only indices 0–3 update the
                    // preview and label.
                    App.Current.Settings.Ptz.OutputCameraIndex = outCamIdx;
                    if (outCamIdx is >= 0 and < CamCount)
                    {
                        // Invoke runs the update on the UI thread and waits for it, because code
                        // after an await may resume elsewhere.
                        Dispatcher.Invoke(() =>
                        {
                            _outputImage.Source = _images[outCamIdx].Source;
                            var outConfig = App.Current.Settings.Ptz.Cameras.Count > outCamIdx
                                ? App.Current.Settings.Ptz.Cameras[outCamIdx] : null;
                            _outputCamLabel.Text = outConfig?.DisplayName ?? $"Camera {outCamIdx + 1}";
                        });
                    }
                }
                else if (c.Field == "Action" &&
                         c.Value is "Rec On" or "Rec Off")
                {
                    var recOn = c.Value == "Rec On";
                    // This reads the stored output index, so an OutputCamera change earlier in the
                    // same batch decides which badge appears.
                    SetRecording(recOn, App.Current.Settings.Ptz.OutputCameraIndex);
                }
                continue;
            }

            // Slots beyond the four tiles have no receiver or image, so these changes are dropped.
            if (c.CameraIndex >= CamCount) continue;

            // ViscaPosition is a VISCA command, not an NDI operation — handle it before resolving the NDI receiver.
            if (c.Field == "ViscaPosition")
            {
                // ElementAtOrDefault returns null when the index is past the configured list,
                // which skips the move.
                var viscaCam = App.Current.Settings.Ptz.Cameras.ElementAtOrDefault(c.CameraIndex);
                if (viscaCam != null && !string.IsNullOrWhiteSpace(viscaCam.ViscaIpAddress) &&
                    ViscaService.TryParsePosition(c.Value, out var viscaPan, out var viscaTilt, out var viscaZoom))
                {
                    await ViscaService.AbsoluteMoveAsync(viscaCam.ViscaIpAddress, viscaPan, viscaTilt, 12, 12, viscaCam.ViscaPort);
                    // Waits 200 ms between the pan/tilt command and the zoom command.
                    await Task.Delay(200);
                    await ViscaService.DirectZoomAsync(viscaCam.ViscaIpAddress, viscaZoom, viscaCam.ViscaPort);
                }
                continue;
            }

            var recv = _receivers[c.CameraIndex];
            // Every remaining field needs a live NDI receiver; without one the change is silently
            // dropped.
            if (recv == null || recv.RecvHandle == IntPtr.Zero || !recv.IsConnected) continue;

            switch (c.Field)
            {
                case "Action":
                    // "Preset P" is eight characters. For example, "Preset P3" parses to 3 and
                    // recalls preset index 2 at that entry's Speed, or 0.5 if no entry has Number
                    // 2.
                    if (!c.Value.StartsWith("Preset P")) { break; }
                    if (!int.TryParse(c.Value[8..], out var preset)) { break; }
                    var camConfig = App.Current.Settings.Ptz.Cameras.ElementAtOrDefault(c.CameraIndex);
                    var presetEntry = camConfig?.Presets.FirstOrDefault(p => p.Number == preset - 1);
                    float moveSpeed = (float)(presetEntry?.Speed ?? 0.5);
                    NdiService.NDIlib_recv_ptz_recall_preset(recv.RecvHandle, preset - 1, moveSpeed);
                    break;

                case "X/Y":
                    // c.Value format: "X:{pan:F3} Y:{tilt:F3}"
                    var xyMatch = System.Text.RegularExpressions.Regex.Match(c.Value, @"X:([-\d.]+)\s+Y:([-\d.]+)");
                    if (xyMatch.Success &&
                        float.TryParse(xyMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
                        float.TryParse(xyMatch.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                    {
                        // The handle is captured in a local so the delayed stop goes to the same
                        // receiver handle that started the motion.
                        var panTiltHandle = recv.RecvHandle;
                        NdiService.NDIlib_recv_ptz_pan_tilt_speed(panTiltHandle, x, y);
                        // The zero-speed command 350 ms later turns the move into a short nudge.
                        // The continuation runs off the UI thread, hence the Invoke.
                        Task.Delay(350).ContinueWith(_ => Dispatcher.Invoke(() => NdiService.NDIlib_recv_ptz_pan_tilt_speed(panTiltHandle, 0f, 0f)));
                    }
                    break;

                case "Zoom":
                    // A numeric value sets zoom directly. "In" and "Out" nudge at ±0.5 for 350 ms,
                    // and any other text is ignored.
                    if (float.TryParse(c.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var zoomValue))
                        NdiService.NDIlib_recv_ptz_zoom(recv.RecvHandle, zoomValue);
                    else
                    {
                        var zoomSpeed = c.Value == "In" ? 0.5f : c.Value == "Out" ? -0.5f : 0f;
                        if (zoomSpeed != 0f)
                        {
                            var zoomHandle = recv.RecvHandle;
                            NdiService.NDIlib_recv_ptz_zoom_speed(zoomHandle, zoomSpeed);
                            Task.Delay(350).ContinueWith(_ => Dispatcher.Invoke(() => NdiService.NDIlib_recv_ptz_zoom_speed(zoomHandle, 0f)));
                        }
                    }
                    break;

                case "White Balance":
                    // Values other than these four are ignored.
                    switch (c.Value)
                    {
                        case "Auto":
                            NdiService.NDIlib_recv_ptz_white_balance_auto(recv.RecvHandle);
                            break;
                        case "Indoor":
                            NdiService.NDIlib_recv_ptz_white_balance_indoor(recv.RecvHandle);
                            break;
                        case "Outdoor":
                            NdiService.NDIlib_recv_ptz_white_balance_outdoor(recv.RecvHandle);
                            break;
                        case "One-shot":
                            NdiService.NDIlib_recv_ptz_white_balance_oneshot(recv.RecvHandle);
                            break;
                    }
                    break;

                case "Exposure":
                    // "Auto" switches to automatic exposure, a number sets manual exposure, and
                    // anything else is ignored.
                    if (c.Value == "Auto")
                        NdiService.NDIlib_recv_ptz_exposure_auto(recv.RecvHandle);
                    else if (float.TryParse(c.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var exp))
                        NdiService.NDIlib_recv_ptz_exposure_manual(recv.RecvHandle, exp);
                    break;
            }
        }
    }
}
