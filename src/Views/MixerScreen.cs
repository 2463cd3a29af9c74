/*
 * Builds one strip per active mic of the current show, plus a Main strip, when the screen is
 * constructed. Strips are keyed by channel id, ignoring case. On Loaded it subscribes to console
 * and phone-remote events, starts metering, shows the connection state and asks for each strip's
 * current values. Unloaded removes exactly those subscriptions and stops metering. Incoming events
 * are marshalled to the UI thread with Dispatcher.BeginInvoke, while user edits go out to the
 * console and then to phones. The _syncing flag keeps those two directions apart for faders.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector.Services;

namespace CueDirector.Views;

/// <summary>
/// Live X32/M32 strips for the show's active mics and the main bus: name, mute, fader,
/// dB readout and meter — the desktop twin of the phone remote's mixer page.
/// Console changes arrive through X32Service events (UDP thread); local changes are
/// written to the console and echoed to connected phones.
/// </summary>
public class MixerScreen : SetupScreenBase
{
    /// <summary>
    /// Fixed red for a muted button. Unmuting clears it back to the style's background.
    /// </summary>
    private static readonly SolidColorBrush MutedBrush = new(Color.FromRgb(0xCC, 0x33, 0x33));

    /// <summary>
    /// Muted holds the last shown mute state, and a click toggles from this value rather than
    /// asking the console.
    /// </summary>
    private sealed class Strip
    {
        public required Slider Fader;
        public required TextBlock Db;
        public required Button Mute;
        public required ProgressBar Meter;
        public bool Muted;
    }

    /// <summary>
    /// If two mics share a channel id, the later BuildStrip replaces the entry, so only the last
    /// strip with that id receives updates.
    /// </summary>
    private readonly Dictionary<string, Strip> _strips = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly TextBlock _statusLabel;
    private bool _syncing; // set while a fader follows the console, so it isn't written back

    public MixerScreen() : base("Mixer")
    {
        var body = new StackPanel { Margin = new Thickness(32, 24, 32, 32) };
        _statusLabel = new TextBlock
        {
            Style = (Style)Application.Current.Resources["MetaStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        };
        body.Children.Add(_statusLabel);

        var strips = new WrapPanel();
        // With no current show, no mic strips are built but the Main strip still is. A blank mic
        // name falls back to its label.
        foreach (var mic in App.Current.CurrentShow?.X32Mics.Where(m => m.Active) ?? [])
            strips.Children.Add(BuildStrip(mic.ChannelId, string.IsNullOrWhiteSpace(mic.Name) ? mic.Label : mic.Name));
        strips.Children.Add(BuildStrip(X32Service.MainChannelId, "Main"));
        body.Children.Add(strips);

        SetBody(body);

        // Subscribing on Loaded and unsubscribing on Unloaded ties the service handlers to the
        // screen's time in the visual tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var x32 = App.Current.X32;
        x32.FaderChanged += OnFaderChanged;
        x32.MuteChanged += OnMuteChanged;
        x32.MeterLevelsChanged += OnMeterLevelsChanged;
        x32.ConnectionStateChanged += OnConnectionStateChanged;
        // Phone requests reuse the console handlers, so the strip follows a phone's change without
        // this screen writing it to the console or pushing it back to phones.
        App.Current.Remote.SetFaderRequested += OnFaderChanged;
        App.Current.Remote.SetMuteRequested += OnMuteChanged;
        x32.StartMetering();
        ShowConnection(x32.IsConnected);
        // The replies arrive later as FaderChanged and MuteChanged events.
        RequestValues();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        var x32 = App.Current.X32;
        x32.FaderChanged -= OnFaderChanged;
        x32.MuteChanged -= OnMuteChanged;
        x32.MeterLevelsChanged -= OnMeterLevelsChanged;
        x32.ConnectionStateChanged -= OnConnectionStateChanged;
        App.Current.Remote.SetFaderRequested -= OnFaderChanged;
        App.Current.Remote.SetMuteRequested -= OnMuteChanged;
        x32.StopMetering();
    }

    /// <summary>
    /// Also called after a reconnect, so the strips catch up with changes made while offline.
    /// </summary>
    private void RequestValues()
    {
        foreach (var id in _strips.Keys) App.Current.X32.RequestCurrentValue(id);
    }

    // ── Strip ────────────────────────────────────────────────────────────────

    private Border BuildStrip(string channelId, string name)
    {
        // Range 0 to 1 is the float fader scale that FloatToDb converts for the readout.
        var fader = new Slider
        {
            Orientation = Orientation.Vertical,
            Minimum = 0, Maximum = 1, Value = 0.75, // 0 dB until the console reports
            SmallChange = 0.01, LargeChange = 0.05,
            Height = 160,
        };
        var meter = new ProgressBar
        {
            Orientation = Orientation.Vertical,
            Minimum = 0, Maximum = 1,
            Width = 6, Height = 160,
            Margin = new Thickness(6, 0, 0, 0),
        };
        var strip = new Strip
        {
            Fader = fader,
            Meter = meter,
            Db = new TextBlock
            {
                Style = (Style)Application.Current.Resources["MetaStyle"],
                Foreground = (Brush)Application.Current.Resources["NumericValueBrush"],
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            },
            Mute = new Button
            {
                Content = "Mute",
                Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 6, 0, 6),
            },
        };
        // The strip is registered before its handlers are attached, and ShowFader fills the
        // initial dB text.
        _strips[channelId] = strip;
        ShowFader(strip);

        // The dB text always refreshes, but only a user-driven change is sent to the console and
        // to phones.
        fader.ValueChanged += (_, _) =>
        {
            ShowFader(strip);
            if (_syncing) return;
            var value = (float)fader.Value;
            App.Current.X32.SetFader(channelId, value);
            App.Current.Remote.PushFaderChanged(channelId, value);
        };
        // The new state is shown and sent at once, without waiting for the console to confirm it.
        strip.Mute.Click += (_, _) =>
        {
            ShowMute(strip, !strip.Muted);
            App.Current.X32.SetMute(channelId, strip.Muted);
            App.Current.Remote.PushMuteChanged(channelId, strip.Muted);
        };

        var faderRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        faderRow.Children.Add(fader);
        faderRow.Children.Add(meter);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = name,
            Style = (Style)Application.Current.Resources["LabelStyle"],
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(strip.Mute);
        stack.Children.Add(faderRow);
        stack.Children.Add(strip.Db);

        return new Border
        {
            Style = (Style)Application.Current.Resources["CardStyle"],
            Width = 96,
            Margin = new Thickness(0, 0, 10, 10),
            Child = stack,
        };
    }

    private static void ShowFader(Strip strip)
    {
        var db = X32Service.FloatToDb((float)strip.Fader.Value);
        // For example, 3.24 dB shows "+3.2" and -10 shows "-10.0". A value that rounds to zero
        // uses the third section, "0.0". Negative infinity shows "-∞".
        strip.Db.Text = double.IsNegativeInfinity(db) ? "-∞" : db.ToString("+0.0;-0.0;0.0");
    }

    private static void ShowMute(Strip strip, bool muted)
    {
        strip.Muted = muted;
        strip.Mute.Content = muted ? "Muted" : "Mute";
        // ClearValue hands the background back to the style rather than fixing another colour.
        if (muted) strip.Mute.Background = MutedBrush;
        else strip.Mute.ClearValue(BackgroundProperty);
    }

    private void ShowConnection(bool connected)
    {
        var ip = App.Current.Settings.X32IpAddress;
        _statusLabel.Text = (connected ? $"Connected — {ip}" : "Not connected — set the X32 IP address under Soundboard.")
            + (App.Current.IsLicensed ? "" : "  Unlicensed — changes are not sent to the console.");
    }

    // ── Console / phone events (raised off the UI thread) ─────────────────────

    private void OnFaderChanged(string channelId, float value) => Dispatcher.BeginInvoke(() =>
    {
        if (!_strips.TryGetValue(channelId, out var strip)) return;
        // Setting Value raises ValueChanged synchronously, and that handler sees _syncing and
        // skips the write-back, so a console or phone change is not echoed back out.
        _syncing = true;
        strip.Fader.Value = value;
        _syncing = false;
    });

    private void OnMuteChanged(string channelId, bool muted) => Dispatcher.BeginInvoke(() =>
    {
        if (_strips.TryGetValue(channelId, out var strip)) ShowMute(strip, muted);
    });

    /// <summary>
    /// For example, a peak of 0.1 gives 20·log10(0.1) = -20 dB, and 1 - 20/60 ≈ 0.67 of the meter
    /// height. A peak of 0.001 gives -60 dB and 0, and a peak of 1 fills the meter. The 1e-6 floor
    /// avoids taking the log of zero, and the clamp caps peaks above 1.
    /// </summary>
    private void OnMeterLevelsChanged(IReadOnlyDictionary<string, float> levels) => Dispatcher.BeginInvoke(() =>
    {
        // Linear peak → -60…0 dBFS across the meter's height.
        foreach (var (id, peak) in levels)
            if (_strips.TryGetValue(id, out var strip))
                strip.Meter.Value = System.Math.Clamp(1 + 20 * System.Math.Log10(System.Math.Max(peak, 1e-6f)) / 60, 0, 1);
    });

    /// <summary>
    /// On reconnect the status text is refreshed and every strip's values are requested again.
    /// </summary>
    private void OnConnectionStateChanged(bool connected) => Dispatcher.BeginInvoke(() =>
    {
        ShowConnection(connected);
        if (connected) RequestValues();
    });
}
