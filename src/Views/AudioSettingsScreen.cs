/*
 * Builds a settings page with two cards, one for the playback device and one for the input device,
 * each a combo box of device names. MakeCard fills the list, selects the saved name, and on each
 * later selection writes the name through the setter it was given (an empty string for the default
 * entry), then awaits SaveSettingsAsync.
 */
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
public class AudioSettingsScreen : SetupScreenBase
{
    /// <summary>
    /// Always item 0 of each list; an empty saved name selects it, and choosing it stores an empty
    /// string.
    /// </summary>
    private const string DefaultDeviceText = "System default";

    public AudioSettingsScreen() : base("Audio Settings")
    {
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

        SetBody(content);
    }

    private static StackPanel MakeCard(string heading, string description, List<string> devices, string saved, Action<string> store)
    {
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
        // Example: saved "" selects "System default"; a saved "USB Mic" missing from the device
        // list is added after the live names and selected. The selection is set before the handler
        // below is attached, so building the screen neither writes nor saves settings.
        combo.SelectedItem = saved.Length > 0 ? saved : DefaultDeviceText;

        combo.SelectionChanged += async (_, _) =>
        {
            // SelectedIndex <= 0 covers both the default entry and no selection (-1), so either
            // one clears the stored name. Each card's lambda holds its own setter, so it changes
            // only its own setting.
            store(combo.SelectedIndex <= 0 ? string.Empty : (string)combo.SelectedItem);
            await App.Current.SaveSettingsAsync();
        };

        return Card(heading, description, combo);
    }
}
