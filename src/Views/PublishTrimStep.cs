/*
 * Builds a WPF control that plays a recording muted and lets the user mark an in and an out point
 * from the current playhead. The constructor lays out the video, scrub strip and trim row, wires
 * their events, then starts LoadAsync without awaiting it. When the media opens, the handler sets
 * the duration, the slider range and the full-length out point, then shows a paused frame near the
 * start. The play button, the slider and a 200 ms tick timer share the _isPlaying and _seeking
 * flags. The tick timer moves the slider during playback and pauses once the playhead reaches
 * TrimOut.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using System.Windows.Threading;
using CueDirector.Services;

namespace CueDirector.Views;

/// <summary>
/// Embedded MediaElement preview used inside the publish-trim dialog.
/// Plays the recording (via <see cref="RecordingPreviewCacheService"/>) with a
/// play/pause button and scrub slider, plus "set in here / set out here" buttons
/// so the producer dials in the publish range visually rather than typing decimals.
///
/// Exposes the chosen <see cref="TrimIn"/> / <see cref="TrimOut"/>. The in/out readouts
/// are in mm:ss.f format (h:mm:ss.f from an hour on).
/// </summary>
public sealed class PublishTrimStep : UserControl
{
    private readonly MediaElement _player;
    private readonly Slider _scrub;
    private readonly TextBlock _statusLabel;
    private readonly TextBlock _inLabel;
    private readonly TextBlock _outLabel;
    private readonly Button _playPauseBtn;
    private readonly DispatcherTimer _tickTimer;

    /// <summary>
    /// Stays zero until MediaOpened reports a duration, which keeps IsValid false until then.
    /// </summary>
    private TimeSpan _duration;
    private bool _isPlaying;
    /// <summary>
    /// Set from mouse-down to mouse-up on the slider, so the tick timer does not overwrite the
    /// thumb while it is being dragged.
    /// </summary>
    private bool _seeking;

    public TimeSpan TrimIn { get; private set; } = TimeSpan.Zero;
    /// <summary>
    /// Starts at zero and only becomes the full length in MediaOpened, so before loading both trim
    /// points are zero.
    /// </summary>
    public TimeSpan TrimOut { get; private set; }

    /// <summary>
    /// For example, with in at 10 s and out at 10 s this is false, and it is also false for any
    /// range while the duration is zero.
    /// </summary>
    public bool IsValid => TrimOut > TrimIn && _duration > TimeSpan.Zero;

    public PublishTrimStep(string recordingPath)
    {
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // video
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                       // scrub
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                       // trim buttons + readouts

        // ---- Video pane (letterboxed) ----
        var host = new Border
        {
            Background        = new SolidColorBrush(Color.FromRgb(0x04, 0x04, 0x04)),
            BorderBrush       = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness   = new Thickness(1),
        };
        // With Manual behaviour, playback runs only through the Play, Pause and Position calls
        // made in this class.
        _player = new MediaElement
        {
            LoadedBehavior   = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Stretch          = Stretch.Uniform,
            IsMuted          = true,
        };
        _statusLabel = new TextBlock
        {
            Text                = "Loading preview…",
            Style               = (Style)Application.Current.Resources["MetaStyle"],
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
        };
        _scrub = new Slider
        {
            Style             = (Style)Application.Current.Resources["DarkSliderStyle"],
            Minimum           = 0,
            Maximum           = 1,
            VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true,
        };
        _inLabel  = MakeReadout();
        _outLabel = MakeReadout();

        _player.MediaOpened += (_, _) =>
        {
            // NaturalDuration can lack a TimeSpan, and then the duration stays zero, so IsValid
            // remains false.
            _duration = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan : TimeSpan.Zero;
            // The floor of 1 keeps the slider range non-empty, for example a zero or 0.4 s
            // duration still gives a maximum of 1.
            _scrub.Maximum = Math.Max(1, _duration.TotalSeconds);
            TrimOut       = _duration;
            _statusLabel.Text = "";
            UpdateInOutLabels();
            // Plays from 1 ms and pauses 80 ms later, so a frame near the start is left on screen.
            SeekWhilePaused(TimeSpan.FromMilliseconds(1));
        };
        _player.MediaFailed += (_, e) =>
        {
            _statusLabel.Text = "Could not load preview: " + e.ErrorException?.Message;
        };

        host.Child = _player;
        Grid.SetRow(host, 0);
        root.Children.Add(host);
        // The status text shares row 0 with the video, so it is drawn over the pane.
        Grid.SetRow(_statusLabel, 0);
        root.Children.Add(_statusLabel);

        // scrub strip
        var scrubStrip = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        scrubStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        scrubStrip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _playPauseBtn = new Button
        {
            Content = BuildPlayIcon(),
            Width   = 36,
            Height  = 32,
            Style   = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding = new Thickness(0),
            Margin  = new Thickness(0, 0, 10, 0),
        };
        _playPauseBtn.Click += (_, _) => TogglePlay();
        Grid.SetColumn(_playPauseBtn, 0);
        scrubStrip.Children.Add(_playPauseBtn);

        _scrub.PreviewMouseDown += (_, _) => _seeking = true;
        // Releasing the slider applies its value as the new position, in seconds.
        _scrub.PreviewMouseUp += (_, _) =>
        {
            _seeking = false;
            // When paused, the seek goes through SeekWhilePaused, which plays briefly and then
            // pauses so the paused view moves to the new point; while playing, the position is
            // simply set.
            if (!_isPlaying) SeekWhilePaused(TimeSpan.FromSeconds(_scrub.Value));
            else _player.Position = TimeSpan.FromSeconds(_scrub.Value);
        };
        Grid.SetColumn(_scrub, 1);
        scrubStrip.Children.Add(_scrub);

        Grid.SetRow(scrubStrip, 1);
        root.Children.Add(scrubStrip);

        // ---- Trim buttons + readouts ----
        var trimRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var setInBtn = new Button
        {
            Content = "Set In (at playhead)",
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0)
        };
        setInBtn.Click += (_, _) =>
        {
            TrimIn = _player.Position;
            // A new in point at or after the out point falls back to zero, for example out 30 s
            // and playhead 45 s gives in 0.
            if (TrimIn >= TrimOut) TrimIn = TimeSpan.Zero;
            UpdateInOutLabels();
        };

        var setOutBtn = new Button
        {
            Content = "Set Out (at playhead)",
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 20, 0)
        };
        setOutBtn.Click += (_, _) =>
        {
            TrimOut = _player.Position;
            // A new out point at or before the in point falls back to the full duration, for
            // example in 10 s and playhead 5 s gives the whole length.
            if (TrimOut <= TrimIn) TrimOut = _duration;
            UpdateInOutLabels();
        };

        trimRow.Children.Add(setInBtn);
        trimRow.Children.Add(setOutBtn);
        trimRow.Children.Add(new TextBlock
        {
            Text              = "In:",
            Style             = (Style)Application.Current.Resources["LabelStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        trimRow.Children.Add(_inLabel);
        trimRow.Children.Add(new TextBlock
        {
            Text              = "Out:",
            Style             = (Style)Application.Current.Resources["LabelStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 6, 0)
        });
        trimRow.Children.Add(_outLabel);

        Grid.SetRow(trimRow, 2);
        root.Children.Add(trimRow);

        Content = root;

        _tickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _tickTimer.Tick += (_, _) =>
        {
            // The timer does nothing while paused or while the slider is held, so a drag is not
            // overwritten.
            if (!_isPlaying || _seeking) return;
            _scrub.Value = _player.Position.TotalSeconds;
            // The check runs once per 200 ms tick, so the pause can land up to one interval after
            // TrimOut.
            if (_player.Position >= TrimOut)
            {
                _player.Pause();
                TogglePlayVisual(false);
            }
        };
        _tickTimer.Start();
        // Stopped while the wizard shows another step (and after it closes), started again on Back.
        Unloaded += (_, _) => _tickTimer.Stop();
        Loaded   += (_, _) => _tickTimer.Start();

        // The task is discarded, so the constructor returns before the preview is ready and any
        // result arrives through the status label or MediaOpened.
        _ = LoadAsync(recordingPath);
    }

    private async System.Threading.Tasks.Task LoadAsync(string recordingPath)
    {
        // A null path means preparation failed, and err carries the text shown to the user.
        var (path, err) = await RecordingPreviewCacheService.GetPlayablePathAsync(recordingPath);
        if (path is null)
        {
            _statusLabel.Text = "Could not prepare preview: " + err;
            return;
        }
        // UriKind.Absolute requires a rooted path, and the Uri constructor throws if the path is
        // not one.
        _player.Source = new Uri(path, UriKind.Absolute);
        _player.Play();
    }

    private void TogglePlay()
    {
        // The flag is flipped before Play or Pause is called, and TogglePlayVisual then sets it
        // again to the same value.
        _isPlaying = !_isPlaying;
        if (_isPlaying) _player.Play(); else _player.Pause();
        TogglePlayVisual(_isPlaying);
    }

    private void TogglePlayVisual(bool playing)
    {
        // Also setting the flag here keeps it in step when the tick timer pauses at TrimOut, so
        // the next click plays instead of pausing.
        _isPlaying = playing;
        _playPauseBtn.Content = playing ? BuildPauseIcon() : BuildPlayIcon();
    }

    private void SeekWhilePaused(TimeSpan position)
    {
        _player.Position = position;
        _player.Play();
        // Each call creates its own one-shot timer, so several seeks in quick succession each
        // schedule their own pause.
        var nudge = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        nudge.Tick += (_, _) =>
        {
            nudge.Stop();
            _player.Pause();
        };
        nudge.Start();
    }

    private void UpdateInOutLabels()
    {
        _inLabel.Text = Format(TrimIn);
        _outLabel.Text = Format(TrimOut);
    }

    /// <summary>
    /// For example, 75.25 s gives "01:15.2" and 3725 s gives "1:02:05.0"; the "f" specifier keeps
    /// tenths without rounding. Because "mm" holds only minutes within the hour, the hour field is
    /// added from one hour on.
    /// </summary>
    private static string Format(TimeSpan t) => t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss\.f" : @"mm\:ss\.f");

    private static Path BuildPlayIcon()
    {
        // A triangle pointing right, scaled uniformly into a 14 by 16 box.
        return new Path
        {
            Data    = Geometry.Parse("M0,0 L10,6 L0,12 Z"),
            Fill    = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            Width   = 14,
            Height  = 16,
            Stretch = Stretch.Uniform,
        };
    }

    private static Path BuildPauseIcon()
    {
        // Two bars make the pause symbol, scaled into a 12 by 16 box.
        return new Path
        {
            Data    = Geometry.Parse("M0,0 L3,0 L3,12 L0,12 Z M6,0 L9,0 L9,12 L6,12 Z"),
            Fill    = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            Width   = 12,
            Height  = 16,
            Stretch = Stretch.Uniform,
        };
    }

    /// <summary>
    /// The starting text is replaced by Format output the first time UpdateInOutLabels runs in
    /// MediaOpened.
    /// </summary>
    private static TextBlock MakeReadout() => new TextBlock
    {
        Text              = "0:00.0",
        Foreground        = (Brush)Application.Current.Resources["TextPrimaryBrush"],
        FontFamily        = (FontFamily)Application.Current.Resources["MonospaceFont"],
        FontSize          = 13,
        VerticalAlignment = VerticalAlignment.Center,
    };
}
