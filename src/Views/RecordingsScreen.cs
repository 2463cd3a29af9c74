using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector.Services;

namespace CueDirector.Views;

/// <summary>
/// The current show's recordings in the recordings folder, newest first: thumbnail, date, size and
/// duration, and a tag (Practice / Production) kept in recording-tags.json beside them. Each can be
/// played (in the system's video player), deleted, or published through <see cref="PublishWizardWindow"/>.
/// </summary>
public sealed class RecordingsScreen : SetupScreenBase
{
    private static readonly string[] VideoExtensions = { ".mp4", ".mov", ".mkv", ".avi" };

    private readonly string _folder = App.Current.Settings.VideoRecordingsFolder ?? string.Empty;
    private readonly StackPanel _list = new();

    public RecordingsScreen()
        : base(App.Current.CurrentShow is { } show ? $"Recordings — {show.Name}" : "Recordings")
    {
        _list.MaxWidth = 900;
        _list.HorizontalAlignment = HorizontalAlignment.Left;
        _list.Margin = new Thickness(32, 24, 32, 24);
        SetBody(_list);

        Refresh();
    }

    private void Refresh()
    {
        _list.Children.Clear();
        var show = App.Current.CurrentShow;
        var files = Directory.Exists(_folder)
            ? new DirectoryInfo(_folder).EnumerateFiles()
                .Where(f => VideoExtensions.Contains(f.Extension.ToLowerInvariant())
                            && (show == null || NdiRecordingService.IsRecordingOf(f.Name, show.Name)))
                .OrderByDescending(f => f.LastWriteTime)
                .ToList()
            : new List<FileInfo>();

        if (files.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text         = $"No recordings of this show in {_folder} yet.\n\nRecord the show with REC in the cue list; the folder and quality are set under Video Capture.",
                Style        = (Style)Application.Current.Resources["MetaStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        var tags = RecordingTagStore.Load(_folder);
        foreach (var file in files)
            _list.Children.Add(BuildRow(file, tags.GetValueOrDefault(file.Name)));
    }

    private Border BuildRow(FileInfo file, RecordingTag tag)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var thumb = new Image { Stretch = Stretch.Uniform };
        row.Children.Add(new Border
        {
            Width      = 160,
            Height     = 90,
            Background = Brushes.Black,
            Margin     = new Thickness(0, 0, 16, 0),
            Child      = thumb,
        });
        _ = LoadThumbnailAsync(thumb, file.FullName);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text         = Path.GetFileNameWithoutExtension(file.Name),
            Style        = (Style)Application.Current.Resources["CardHeadingStyle"],
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var started = NdiRecordingService.RecordingStart(file.Name) ?? file.LastWriteTime;
        var meta = new TextBlock
        {
            Text   = $"{started:ddd d MMM yyyy, h:mm tt}  ·  {FormatSize(file.Length)}",
            Style  = (Style)Application.Current.Resources["MetaStyle"],
            Margin = new Thickness(0, 4, 0, 8),
        };
        info.Children.Add(meta);
        _ = LoadDurationAsync(meta, file.FullName);

        var tagCombo = new ComboBox
        {
            ItemsSource         = Enum.GetValues<RecordingTag>(),
            SelectedItem        = tag,
            Width               = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip             = "Tag",
        };
        tagCombo.SelectionChanged += (_, _) =>
        {
            try { RecordingTagStore.Set(_folder, file.Name, (RecordingTag)tagCombo.SelectedItem); }
            catch (Exception ex) { MessageBox.Show($"Could not save the tag:\n{ex.Message}", "Recordings", MessageBoxButton.OK, MessageBoxImage.Error); }
        };
        info.Children.Add(tagCombo);
        Grid.SetColumn(info, 1);
        row.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(MakeButton("Play", "SecondaryButtonStyle", () => Play(file.FullName)));
        actions.Children.Add(MakeButton("Publish…", "PrimaryButtonStyle", () =>
        {
            new PublishWizardWindow(file.FullName) { Owner = Window.GetWindow(this) }.ShowDialog();
            Refresh(); // a published video may have been saved here
        }));
        actions.Children.Add(MakeButton("Delete", "SecondaryButtonStyle", () => Delete(file)));
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        return new Border
        {
            Background      = (Brush)Application.Current.Resources["SurfaceBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(12),
            Margin          = new Thickness(0, 0, 0, 12),
            Child           = row,
        };
    }

    private static Button MakeButton(string text, string style, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            Style   = (Style)Application.Current.Resources[style],
            Padding = new Thickness(14, 7, 14, 7),
            Margin  = new Thickness(8, 0, 0, 0),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    private static async Task LoadThumbnailAsync(Image target, string path)
    {
        target.Source = await VideoThumbnailService.GetThumbnailAsync(path, 320);
    }

    private static async Task LoadDurationAsync(TextBlock meta, string path)
    {
        if (NdiRecordingService.FindFfmpeg() is not { } ffmpeg) return;
        var (duration, _) = await NdiRecordingService.ProbeAsync(ffmpeg, path);
        if (duration is { } d)
            meta.Text += "  ·  " + (d.TotalHours >= 1 ? d.ToString(@"h\:mm\:ss") : d.ToString(@"m\:ss"));
    }

    private static string FormatSize(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB" : $"{bytes / (double)(1L << 20):0} MB";

    private static void Play(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show($"Could not open the recording:\n{ex.Message}", "Recordings", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Delete(FileInfo file)
    {
        if (MessageBox.Show($"Delete \"{file.Name}\"? This cannot be undone.", "Delete Recording",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Before the delete: the thumbnail's cache key includes the file's last-write time.
        VideoThumbnailService.InvalidateCache(file.FullName);
        try { File.Delete(file.FullName); }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not delete the recording:\n{ex.Message}", "Recordings", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        try { RecordingTagStore.Set(_folder, file.Name, RecordingTag.None); } catch { }
        Refresh();
    }
}
