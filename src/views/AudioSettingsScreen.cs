using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector.Services;

namespace CueDirector.Views;

/// <summary>
/// Picks the audio playback and input devices by name (AppSettings.AudioPlaybackDeviceName /
/// AudioInputDeviceName). Works without a show open.
/// </summary>
public class AudioSettingsScreen : UserControl
{
    private const string DefaultDeviceText = "System default";

    public AudioSettingsScreen()
    {
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Border
        {
            Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(32, 20, 32, 20),
            Child = new TextBlock { Text = "Audio Settings", Style = (Style)Application.Current.Resources["HeadingStyle"] },
        };
        Grid.SetRow(header, 0);

        var content = new StackPanel
        {
            MaxWidth = 700,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(32, 24, 32, 24),
        };

        var settings = App.Current.Settings;
        content.Children.Add(MakeCard(
            "Playback Device",
            "Output for the audio CueDirector plays itself, such as the sound of a relayed NDI source. Takes effect the next time that audio starts.",
            AudioDevices.PlaybackNames(), settings.AudioPlaybackDeviceName,
            name => settings.AudioPlaybackDeviceName = name));
        content.Children.Add(MakeCard(
            "Input Device",
            "Microphone or line input for the audio CueDirector captures.",
            AudioDevices.InputNames(), settings.AudioInputDeviceName,
            name => settings.AudioInputDeviceName = name));

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content };
        Grid.SetRow(scroll, 1);

        root.Children.Add(header);
        root.Children.Add(scroll);
        Content = root;
    }

    private static StackPanel MakeCard(string heading, string description, List<string> devices, string saved, Action<string> store)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        panel.Children.Add(new TextBlock
        {
            Text = heading,
            Style = (Style)Application.Current.Resources["CardHeadingStyle"],
            Margin = new Thickness(0, 0, 0, 4),
        });
        panel.Children.Add(new TextBlock
        {
            Text = description,
            Style = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        var combo = new ComboBox
        {
            Width = 360,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = (Brush)Application.Current.Resources["SurfaceBrush"],
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize = (double)Application.Current.Resources["FontSizeBody"],
            Padding = new Thickness(8, 6, 8, 6),
        };
        combo.Items.Add(DefaultDeviceText);
        foreach (var d in devices) combo.Items.Add(d);
        // A chosen device that is unplugged stays listed, so the choice isn't lost.
        if (saved.Length > 0 && !devices.Contains(saved)) combo.Items.Add(saved);
        combo.SelectedItem = saved.Length > 0 ? saved : DefaultDeviceText;

        combo.SelectionChanged += async (_, _) =>
        {
            store(combo.SelectedIndex <= 0 ? string.Empty : (string)combo.SelectedItem);
            await App.Current.SaveSettingsAsync();
        };

        panel.Children.Add(combo);
        return panel;
    }
}
