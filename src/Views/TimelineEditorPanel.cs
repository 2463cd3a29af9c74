using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using CueDirector.Models;

namespace CueDirector.Views;

// Editor for a cue's timeline: an audio file from the library, played here, and markers dropped
// at the playhead, each with a note and the media Screen 1 / Screen 2 switch to.
// Writes TimelineAudioFilePath, TimelineMarkers and TimelineActive when Save is pressed.
public sealed class TimelineEditorPanel : UserControl
{
    public event EventHandler?          DoneEditing;
    public event Action<CompoundCue>?   CueTimelineUpdated;

    private readonly MediaPlayer     _player = new();
    /// <summary>
    /// 100 ms matches the tenths that FormatTime shows.
    /// </summary>
    private readonly DispatcherTimer _timer  = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly List<MarkerVm>  _markers = new();
    private List<MediaFileItem>      _screen1Media = new();
    private List<MediaFileItem>      _screen2Media = new();
    private CompoundCue? _cue;
    private bool _isPlaying;
    private bool _syncingSlider;

    private readonly ComboBox   _audioBox;
    private readonly Button     _playBtn;
    private readonly Button     _saveBtn;
    private readonly Slider     _positionSlider;
    private readonly TextBlock  _timeLabel;
    private readonly StackPanel _markerList;

    public TimelineEditorPanel()
    {
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        var dock = new DockPanel { LastChildFill = true };

        // header
        var header = new Border
        {
            Background      = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding         = new Thickness(12, 7, 8, 7),
        };
        DockPanel.SetDock(header, Dock.Top);

        var hGrid = new Grid();
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hGrid.Children.Add(new TextBlock
        {
            Text              = "Timeline",
            Style             = (Style)Application.Current.Resources["CardHeadingStyle"],
            VerticalAlignment = VerticalAlignment.Center,
        });

        _saveBtn = MakeButton("Add to Cue", "PrimaryButtonStyle", Save_Click);
        _saveBtn.IsEnabled = false;
        _saveBtn.Margin    = new Thickness(0, 0, 6, 0);
        Grid.SetColumn(_saveBtn, 1);
        hGrid.Children.Add(_saveBtn);

        var cancelBtn = MakeButton("Cancel", "SecondaryButtonStyle", (_, _) =>
        {
            StopPlayback();
            DoneEditing?.Invoke(this, EventArgs.Empty);
        });
        Grid.SetColumn(cancelBtn, 2);
        hGrid.Children.Add(cancelBtn);

        header.Child = hGrid;
        dock.Children.Add(header);

        // body
        var body = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };

        body.Children.Add(new TextBlock { Text = "Audio", Style = (Style)Application.Current.Resources["LabelStyle"] });
        _audioBox = new ComboBox { DisplayMemberPath = nameof(AudioFileItem.FileName), Margin = new Thickness(0, 4, 0, 10) };
        _audioBox.SelectionChanged += (_, _) => OpenSelectedAudio();
        body.Children.Add(_audioBox);

        // transport: play/pause, position, time, add marker
        var transport = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        transport.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        transport.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        transport.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        transport.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _playBtn = MakeButton("▶", "SecondaryButtonStyle", (_, _) => TogglePlay());
        _playBtn.MinWidth = 40;
        transport.Children.Add(_playBtn);

        _positionSlider = new Slider
        {
            Style             = (Style)Application.Current.Resources["DarkSliderStyle"],
            Minimum           = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(10, 0, 10, 0),
        };
        _positionSlider.ValueChanged += (_, e) =>
        {
            // Only user drags get here. Timer updates are filtered by _syncingSlider.
            if (_syncingSlider) return;
            _player.Position = TimeSpan.FromSeconds(e.NewValue);
            UpdateTimeLabel();
        };
        Grid.SetColumn(_positionSlider, 1);
        transport.Children.Add(_positionSlider);

        _timeLabel = new TextBlock
        {
            Style             = (Style)Application.Current.Resources["MetaStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(0, 0, 10, 0),
        };
        Grid.SetColumn(_timeLabel, 2);
        transport.Children.Add(_timeLabel);

        var addMarkerBtn = MakeButton("+ Marker", "PrimaryButtonStyle", (_, _) => AddMarkerAtPlayhead());
        Grid.SetColumn(addMarkerBtn, 3);
        transport.Children.Add(addMarkerBtn);
        body.Children.Add(transport);

        _markerList = new StackPanel();
        body.Children.Add(_markerList);

        dock.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body });
        Content = dock;

        _timer.Tick += (_, _) =>
        {
            // The flag keeps ValueChanged from seeking the player to the position it just
            // reported, which would seek on every tick while playing.
            _syncingSlider = true;
            _positionSlider.Value = _player.Position.TotalSeconds;
            _syncingSlider = false;
            UpdateTimeLabel();
        };
        _player.MediaOpened += (_, _) =>
        {
            // NaturalDuration is only known once the media has opened. Until then, or for a source
            // without a duration, the slider range stays 0.
            _positionSlider.Maximum = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : 0;
            UpdateTimeLabel();
        };
        // MediaPlayer.Stop also returns the position to the start.
        _player.MediaEnded += (_, _) => StopPlayback();
        // Without this, audio keeps playing after the panel leaves the visual tree.
        Unloaded += (_, _) => StopPlayback();
    }

    // --------- Public API ---------

    /// <summary>m:ss.f, e.g. 75.3 → "1:15.3".</summary>
    public static string FormatTime(double seconds)
    {
        // The value is rounded to whole tenths first and every field is taken from that count, so
        // 59.96 s becomes 600 tenths and reads "1:00.0", never "0:60.0". With 75.3 s: 753 tenths,
        // 753/600 = 1, 75 % 60 = 15, 753 % 10 = 3. Negative input shows as "0:00.0".
        long tenths = (long)Math.Round(Math.Max(0, seconds) * 10);
        return $"{tenths / 600}:{tenths / 10 % 60:00}.{tenths % 10}";
    }

    public void LoadCue(CompoundCue cue)
    {
        _cue = cue;
        StopPlayback();

        var settings  = App.Current.Settings;
        _screen1Media = ListScreenMedia(settings.VideoScreen1Folder);
        _screen2Media = ListScreenMedia(settings.VideoScreen2Folder);

        // Work on copies so Cancel leaves the cue untouched.
        _markers.Clear();
        foreach (var m in cue.TimelineMarkers.OrderBy(m => m.TimeSeconds))
            _markers.Add(new MarkerVm(new TimelineMarker
            {
                TimeSeconds          = m.TimeSeconds,
                Note                 = m.Note,
                VideoFileName        = m.VideoFileName,
                VideoScreen2FileName = m.VideoScreen2FileName,
                DmxDelta             = new Dictionary<string, byte>(m.DmxDelta),
            }));

        var audio = ListAudioLibrary(settings.AudioLibraryFolder);
        // A null or unmatched TimelineAudioFilePath leaves current null. File.Exists is then false
        // for null, so no item is added.
        var current = audio.FirstOrDefault(a => string.Equals(a.FilePath, cue.TimelineAudioFilePath, StringComparison.OrdinalIgnoreCase));
        if (current is null && File.Exists(cue.TimelineAudioFilePath))
            audio.Insert(0, current = new AudioFileItem(cue.TimelineAudioFilePath!));
        _audioBox.ItemsSource  = audio;
        _audioBox.SelectedItem = current;
        // Called directly because SelectionChanged does not fire when the selection is unchanged
        // (for example null to null). The player and Save state would otherwise stay from the
        // previous cue.
        OpenSelectedAudio();

        _saveBtn.Content = cue.TimelineActive ? "Update" : "Add to Cue";
        RebuildMarkerList();
    }

    public void StopPlayback()
    {
        _timer.Stop();
        _player.Stop();
        _isPlaying = false;
        _playBtn.Content = "▶";
    }

    // --------- Playback ---------

    private void OpenSelectedAudio()
    {
        StopPlayback();
        // This drops the previous file's range, so the slider cannot seek past the new file before
        // MediaOpened sets its length.
        _positionSlider.Maximum = 0;
        // Save needs both a cue and an audio choice. Without an audio file it stays disabled.
        _saveBtn.IsEnabled = _cue is not null && _audioBox.SelectedItem is AudioFileItem;
        if (_audioBox.SelectedItem is AudioFileItem item)
            _player.Open(new Uri(item.FilePath, UriKind.Absolute));
        else
            _player.Close();
        UpdateTimeLabel();
    }

    private void TogglePlay()
    {
        // After Close, or when nothing is selected, Source is null and the transport does nothing.
        if (_player.Source is null) return;
        if (_isPlaying)
        {
            _player.Pause();
            _timer.Stop();
        }
        else
        {
            _player.Play();
            _timer.Start();
        }
        _isPlaying = !_isPlaying;
        _playBtn.Content = _isPlaying ? "⏸" : "▶";
    }

    private void UpdateTimeLabel()
    {
        var duration = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : 0;
        _timeLabel.Text = $"{FormatTime(_player.Position.TotalSeconds)} / {FormatTime(duration)}";
    }

    // --------- Markers ---------

    private void AddMarkerAtPlayhead()
    {
        if (_player.Source is null) return;
        var vm = new MarkerVm(new TimelineMarker { TimeSeconds = _player.Position.TotalSeconds });
        // The match is on strictly later times, so the list stays sorted and a marker at an
        // existing time goes after the ones already there.
        int index = _markers.FindIndex(m => m.Marker.TimeSeconds > vm.Marker.TimeSeconds);
        _markers.Insert(index < 0 ? _markers.Count : index, vm);
        RebuildMarkerList();
    }

    private void RebuildMarkerList()
    {
        _markerList.Children.Clear();
        if (_markers.Count == 0)
        {
            _markerList.Children.Add(new TextBlock
            {
                Text         = "No markers yet. Play the audio and press + Marker where the screens should change.",
                Style        = (Style)Application.Current.Resources["MetaStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        var hdrRow = new Grid { Height = 28, Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"] };
        SetRowColumns(hdrRow);
        string[] headers = ["Time", "Note", "Screen 1", "Screen 2"];
        for (int i = 0; i < headers.Length; i++)
            AddCell(hdrRow, new TextBlock
            {
                Text              = headers[i],
                Style             = (Style)Application.Current.Resources["MetaStyle"],
                FontWeight        = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            }, i);
        _markerList.Children.Add(hdrRow);

        foreach (var vm in _markers)
            _markerList.Children.Add(BuildMarkerRow(vm));
    }

    private Grid BuildMarkerRow(MarkerVm vm)
    {
        var row = new Grid { Margin = new Thickness(0, 4, 0, 0), DataContext = vm };
        SetRowColumns(row);

        var time = new TextBlock { Style = (Style)Application.Current.Resources["LabelStyle"], VerticalAlignment = VerticalAlignment.Center };
        time.SetBinding(TextBlock.TextProperty, nameof(MarkerVm.TimeDisplay));
        AddCell(row, time, 0);

        var note = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        // Written on each keystroke, not on focus loss, so the typed note is in the marker before
        // Save is clicked.
        note.SetBinding(TextBox.TextProperty, new Binding(nameof(MarkerVm.Note)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        AddCell(row, note, 1);

        AddCell(row, MakeMediaBox(_screen1Media, vm.Marker.VideoFileName,        v => vm.Marker.VideoFileName        = v), 2);
        AddCell(row, MakeMediaBox(_screen2Media, vm.Marker.VideoScreen2FileName, v => vm.Marker.VideoScreen2FileName = v), 3);

        var remove = MakeButton("✕", "SecondaryButtonStyle", (_, _) =>
        {
            _markers.Remove(vm);
            RebuildMarkerList();
        });
        remove.ToolTip = "Remove marker";
        AddCell(row, remove, 4);
        return row;
    }

    // Media picker for one screen: "—" (no change) or a file of the screen folder, stored by name.
    private static ComboBox MakeMediaBox(List<MediaFileItem> media, string? current, Action<string?> set)
    {
        var box = new ComboBox { VerticalContentAlignment = VerticalAlignment.Center };
        // This item has no Tag, so picking it stores null, meaning no change for that screen.
        box.Items.Add(new ComboBoxItem { Content = "—" });
        foreach (var item in media)
            box.Items.Add(new ComboBoxItem { Content = item.DisplayLabel, Tag = item.Name });
        // A stored name that is no longer in the folder is still listed and selected. Saving then
        // keeps it rather than silently clearing it.
        if (current is not null && !media.Any(m => string.Equals(m.Name, current, StringComparison.OrdinalIgnoreCase)))
            box.Items.Add(new ComboBoxItem { Content = $"{current} (missing)", Tag = current });

        // When current is null, only the "—" item has a null Tag, so it is the one selected.
        box.SelectedItem = box.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag as string, current, StringComparison.OrdinalIgnoreCase));
        // Hooked after the initial selection, so building the box does not write back to the
        // marker.
        box.SelectionChanged += (_, _) => set((box.SelectedItem as ComboBoxItem)?.Tag as string);
        return box;
    }

    private static void SetRowColumns(Grid g)
    {
        // Five columns: time, note, screen 1, screen 2, remove. The cell indices in
        // RebuildMarkerList and BuildMarkerRow depend on this order.
        foreach (var width in new[] { new GridLength(70), new GridLength(1, GridUnitType.Star), new GridLength(160), new GridLength(160), new GridLength(40) })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
    }

    private static void AddCell(Grid row, FrameworkElement cell, int col)
    {
        cell.Margin = new Thickness(4, 0, 4, 0);
        Grid.SetColumn(cell, col);
        row.Children.Add(cell);
    }

    // --------- Save ---------

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_cue is null || _audioBox.SelectedItem is not AudioFileItem audio) return;
        // Playback stops before the cue changes and listeners are told.
        StopPlayback();

        _cue.TimelineAudioFilePath = audio.FilePath;
        // The editor's marker objects become the cue's list, sorted by time.
        _cue.TimelineMarkers       = _markers.Select(m => m.Marker).OrderBy(m => m.TimeSeconds).ToList();
        _cue.TimelineActive        = true;
        _saveBtn.Content           = "Update";

        CueTimelineUpdated?.Invoke(_cue);
        DoneEditing?.Invoke(this, EventArgs.Empty);
    }

    // --------- Helpers ---------

    private static Button MakeButton(string content, string styleKey, RoutedEventHandler click)
    {
        var btn = new Button { Content = content, Style = (Style)Application.Current.Resources[styleKey] };
        btn.Click += click;
        return btn;
    }

    private static List<AudioFileItem> ListAudioLibrary(string? root) =>
        string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)
            ? new()
            : Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Where(f => MediaSelectorPanel.AudioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Select(f => new AudioFileItem(f))
                .OrderBy(a => a.FileName, StringComparer.OrdinalIgnoreCase)
                .ToList();

    /// <summary>
    /// Only the top level of a screen folder is read. A blank or absent folder gives an empty list,
    /// leaving just "—" in the pickers.
    /// </summary>
    private static List<MediaFileItem> ListScreenMedia(string? folder) =>
        string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)
            ? new()
            : MediaSelectorPanel.SortAndGroup(Directory.EnumerateFiles(folder)
                .Where(f => MediaSelectorPanel.VideoExtensions.Concat(MediaFileItem.ImageExts)
                    .Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Select(f => new MediaFileItem(f))).ToList();
}
