using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using CueDirector.Services;

namespace CueDirector.Views;

/// <summary>
/// Recording settings: quality, audio input device and recordings folder, plus whether ffmpeg
/// (which does the encoding) was found. Recording itself starts from the cue list's REC button
/// or the PTZ panel, and records the PTZ Main Output. Each change is saved at once.
/// </summary>
public sealed class VideoCaptureScreen : SetupScreenBase
{
    private const string DefaultDevice = "Default input device";
    private static readonly string[] Qualities = { "Low", "Medium", "High" };

    public VideoCaptureScreen() : base("Video Capture")
    {
        var settings = App.Current.Settings;

        var content = new StackPanel
        {
            MaxWidth            = 700,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin              = new Thickness(32, 24, 32, 24),
        };

        // ── FFmpeg ────────────────────────────────────────────────────────────
        var ffmpeg = NdiRecordingService.FindFfmpeg();
        content.Children.Add(Card("FFmpeg",
            "Recording and publishing use ffmpeg, a free program installed separately from CueDirector.",
            new TextBlock
            {
                Text         = ffmpeg ?? "Not found. " + NdiRecordingService.FfmpegMissingHint + " Then reopen this page.",
                Style        = (Style)Application.Current.Resources["MetaStyle"],
                Foreground   = ffmpeg != null
                    ? (Brush)Application.Current.Resources["TextSecondaryBrush"]
                    : new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x66)),
                TextWrapping = TextWrapping.Wrap,
            }));

        // ── Quality ───────────────────────────────────────────────────────────
        var quality = MakeCombo();
        foreach (var q in Qualities) quality.Items.Add(q);
        quality.SelectedItem = Qualities.Contains(settings.RecordingQuality) ? settings.RecordingQuality : "Medium";
        quality.SelectionChanged += async (_, _) =>
        {
            settings.RecordingQuality = (string)quality.SelectedItem;
            await App.Current.SaveSettingsAsync();
        };
        content.Children.Add(Card("Quality",
            "Low makes the smallest files, High the sharpest picture (and the largest files). Recordings are 1920×1080 at 30 fps.",
            quality));

        // ── Audio input ───────────────────────────────────────────────────────
        var device = MakeCombo();
        device.Items.Add(DefaultDevice);
        foreach (var name in AudioDevices.InputNames()) device.Items.Add(name);
        var saved = settings.RecordingAudioDeviceName;
        if (!string.IsNullOrWhiteSpace(saved) && !device.Items.Contains(saved))
            device.Items.Add(saved); // keep showing a device that is unplugged right now
        device.SelectedItem = string.IsNullOrWhiteSpace(saved) ? DefaultDevice : saved;
        device.SelectionChanged += async (_, _) =>
        {
            var name = (string)device.SelectedItem;
            settings.RecordingAudioDeviceName = name == DefaultDevice ? string.Empty : name;
            await App.Current.SaveSettingsAsync();
        };
        content.Children.Add(Card("Audio Input",
            "The sound recorded with the video, e.g. a feed from the mixer. A device that is not connected falls back to the default input.",
            device));

        // ── Folder ────────────────────────────────────────────────────────────
        var folderBox = new TextBox
        {
            Text            = settings.VideoRecordingsFolder ?? string.Empty,
            IsReadOnly      = true,
            Background      = (Brush)Application.Current.Resources["SurfaceBrush"],
            Foreground      = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(1),
            FontFamily      = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize        = (double)Application.Current.Resources["FontSizeBody"],
            Padding         = new Thickness(12, 10, 12, 10),
            Margin          = new Thickness(0, 0, 8, 0),
        };
        var browse = new Button
        {
            Content           = "Browse…",
            Style             = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding           = new Thickness(16, 10, 16, 10),
            VerticalAlignment = VerticalAlignment.Center,
        };
        browse.Click += async (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = "Select Recordings Folder", Multiselect = false };
            if (Directory.Exists(folderBox.Text)) dialog.InitialDirectory = folderBox.Text;
            if (dialog.ShowDialog() != true) return;
            folderBox.Text = settings.VideoRecordingsFolder = dialog.FolderName;
            await App.Current.SaveSettingsAsync();
        };
        var folderRow = new Grid();
        folderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        folderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(browse, 1);
        folderRow.Children.Add(folderBox);
        folderRow.Children.Add(browse);
        content.Children.Add(Card("Recordings Folder",
            "Where recordings are saved. The Recordings page lists the current show's recordings from here.",
            folderRow));

        SetBody(content);
    }

    private static ComboBox MakeCombo() => new()
    {
        Background      = (Brush)Application.Current.Resources["SurfaceBrush"],
        Foreground      = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
        BorderThickness = new Thickness(1),
        FontFamily      = (FontFamily)Application.Current.Resources["DefaultFont"],
        FontSize        = (double)Application.Current.Resources["FontSizeBody"],
        Padding         = new Thickness(12, 10, 12, 10),
    };
}
