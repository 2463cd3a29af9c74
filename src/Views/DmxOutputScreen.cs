/*
 * Builds the DMX output settings screen. The left column holds collapsible cards for the remote
 * web control, sACN, Art-Net and Enttec USB outputs, and the right column holds a manual channel
 * tester. The constructor reads App.Current.Settings once to fill every control, and nothing is
 * written back until Save. Save copies control state into that same settings object, reconfigures
 * the three output services, persists the settings and raises the change event. The sACN and
 * Art-Net universe rows live in two lists that mirror their panels, and Save, Test Flash and
 * Loopback read those lists. The tester and Test Flash pass state dictionaries straight to the
 * sACN, Art-Net and Enttec services without touching the settings.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

public class DmxOutputScreen : UserControl
{
    // ── sACN tab state ────────────────────────────────────────────────────────
    private readonly CheckBox _sacnEnabledCb;
    private readonly TextBox _sourceNameBox;
    /// <summary>
    /// Free text. Save parses it as a byte, clamps it to 1–200 and falls back to 100.
    /// </summary>
    private readonly TextBox _priorityBox;
    /// <summary>
    /// Holds NicEntry items. The first is Auto with an empty address, and Save stores that empty
    /// string as the adapter.
    /// </summary>
    private readonly ComboBox _nicCombo;
    /// <summary>
    /// Visual container for the sACN rows. Each row's panel is added here in the same order as
    /// _universeRows.
    /// </summary>
    private StackPanel _universesPanel;
    /// <summary>
    /// One entry per sACN universe row on screen. Remove buttons keep this list and the panel in
    /// step, and Save rebuilds SacnUniverses from it in this order.
    /// </summary>
    private readonly List<UniverseRow> _universeRows = new();

    // ── Art-Net tab state ─────────────────────────────────────────────────────
    private readonly CheckBox _artNetEnabledCb;
    private readonly ComboBox _artNetNicCombo;
    /// <summary>
    /// Visual container for the Art-Net rows, kept in step with _artNetRows.
    /// </summary>
    private StackPanel _artNetUniversesPanel;
    /// <summary>
    /// One entry per Art-Net row. Save rebuilds ArtNetUniverses from it in this order.
    /// </summary>
    private readonly List<UniverseRow> _artNetRows = new();

    // ── Enttec tab state ──────────────────────────────────────────────────────
    private readonly CheckBox _enttecEnabledCb;
    /// <summary>
    /// The first item is an empty string meaning no port. Save stores whichever item is selected.
    /// </summary>
    private readonly ComboBox _enttecPort1Combo;

    // ── Remote tab state ──────────────────────────────────────────────────────
    private readonly CheckBox _remoteEnabledCb;
    /// <summary>
    /// Filled once in the constructor from the remote service's state and not refreshed after Save.
    /// </summary>
    private readonly TextBlock _remoteAddressText;
    private readonly TextBlock _remotePinText;

    // ── DMX tester state ──────────────────────────────────────────────────────
    private int? _testerSelected;
    /// <summary>
    /// 1-based universe chosen in the tester combo. Together with the 1-based channel in
    /// _testerSelected (null when nothing is picked), it forms the key for sends and for
    /// _testerValues.
    /// </summary>
    private int _testerUniverse = 1;
    /// <summary>
    /// Last value set for each universe/channel key while this screen lives. Reselecting a channel
    /// restores its slider position from here, and entries are never removed.
    /// </summary>
    private readonly Dictionary<string, byte> _testerValues = new();
    /// <summary>
    /// Index 0 is channel 1. BuildTesterCard fills the array, and SelectTesterChannel recolours a
    /// cell by its channel number minus one.
    /// </summary>
    private readonly Border[] _testerCells = new Border[512];
    private Slider _testerSlider;
    private TextBlock _testerChannelLabel;
    private TextBlock _testerValueLabel;
    private TextBlock _testerTargetsLabel;

    // ── Status ────────────────────────────────────────────────────────────────
    private TextBlock _statusText;
    /// <summary>
    /// Incremented on each ShowStatus call, so only the delay of the most recent message hides the
    /// strip.
    /// </summary>
    private int _statusToken;

    /// <summary>
    /// Builds the whole visual tree in code. Controls are created first from the current settings
    /// so that the layout code below can place them.
    /// </summary>
    public DmxOutputScreen()
    {
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        // Reference to the live settings object. Save later writes back into this same instance.
        var s = App.Current.Settings;

        // ── sACN controls ────────────────────────────────────────────────────
        _sacnEnabledCb  = new CheckBox { IsChecked = s.SacnEnabled };
        _sourceNameBox  = MakeTextBox(s.SacnSourceName);
        _priorityBox    = MakeTextBox(s.SacnPriority.ToString());
        _nicCombo       = MakeNicCombo(s.SacnNetworkAdapter);

        // ── Art-Net controls ─────────────────────────────────────────────────
        _artNetEnabledCb = new CheckBox { IsChecked = s.ArtNetEnabled };
        _artNetNicCombo  = MakeNicCombo(s.ArtNetNetworkAdapter);

        // Checking sACN unchecks Art-Net and the reverse, so a user check on one protocol clears
        // the other. Unchecking either one leaves the other alone.
        _sacnEnabledCb.Checked += (_, _) =>
        {
            if (_artNetEnabledCb.IsChecked == true) _artNetEnabledCb.IsChecked = false;
        };
        _artNetEnabledCb.Checked += (_, _) =>
        {
            if (_sacnEnabledCb.IsChecked == true) _sacnEnabledCb.IsChecked = false;
        };

        // ── Enttec controls ───────────────────────────────────────────────────
        _enttecEnabledCb   = new CheckBox { IsChecked = s.EnttecEnabled };
        _enttecPort1Combo  = MakePortCombo(s.EnttecUniverse1Port);

        // ── Remote controls ───────────────────────────────────────────────────
        _remoteEnabledCb   = new CheckBox { IsChecked = s.RemoteEnabled };
        // The address is computed once here. If the remote service is not running when the screen
        // is built, the text stays Not running.
        _remoteAddressText = new TextBlock
        {
            Style = (Style)Application.Current.Resources["LabelStyle"],
            Text  = App.Current.Remote.IsRunning
                ? $"http://{App.Current.Remote.LocalIp}:{App.Current.Remote.Port}"
                : "Not running",
        };
        // An empty saved PIN shows a placeholder. Regenerate PIN replaces this text with the new
        // value.
        _remotePinText     = new TextBlock
        {
            Style = (Style)Application.Current.Resources["LabelStyle"],
            Text  = string.IsNullOrEmpty(s.RemotePin) ? "(generated on next launch)" : s.RemotePin,
        };

        // ── Layout ────────────────────────────────────────────────────────────
        var root = new Grid();
        // Row 0 sizes to the header, and row 1 takes the remaining height for the two scrolling
        // columns.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Border
        {
            Background      = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding         = new Thickness(32, 20, 32, 20),
            Child           = new TextBlock
            {
                Text  = "DMX Output",
                Style = (Style)Application.Current.Resources["HeadingStyle"],
            },
        };
        Grid.SetRow(header, 0);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // MaxWidth caps the settings column, which is sized Auto in the columns grid below.
        var content = new StackPanel
        {
            MaxWidth            = 700,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin              = new Thickness(32, 24, 32, 24),
        };

        // ── Collapsible section: Remote ──────────────────────────────────────
        var (remoteSection, remoteBody) = MakeCollapsibleSection(
            "Remote Control",
            "Serves a phone/tablet web remote (Cue List + Mixer control) over the venue WiFi. Changes take effect on next launch.",
            startExpanded: false);

        remoteBody.Children.Add(MakeSectionHeading("ENABLE"));
        remoteBody.Children.Add(MakeCheckRow("Enable Remote Control", _remoteEnabledCb));
        remoteBody.Children.Add(MakeDivider());
        remoteBody.Children.Add(MakeSectionHeading("CONNECTION"));
        remoteBody.Children.Add(MakeLabeledField("ADDRESS", "Type this into a phone or tablet's browser on the same WiFi network.", _remoteAddressText));
        remoteBody.Children.Add(MakeLabeledField("PIN", "Required once per device before the remote accepts any command.", _remotePinText));

        var regenPinBtn = new Button
        {
            Content             = "Regenerate PIN",
            Style               = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding             = new Thickness(20, 8, 20, 8),
            Margin              = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        regenPinBtn.Click += RegenPinBtn_Click;
        remoteBody.Children.Add(regenPinBtn);

        content.Children.Add(remoteSection);

        // ── Collapsible section: sACN ─────────────────────────────────────────
        var (sacnSection, sacnBody) = MakeCollapsibleSection(
            "E1.31 sACN Output",
            "Sends live DMX data as sACN (ANSI E1.31) via UDP. Supports multicast and unicast.",
            startExpanded: false);

        // ── Enable ────────────────────────────────────────────────────────────
        sacnBody.Children.Add(MakeSectionHeading("ENABLE"));
        sacnBody.Children.Add(MakeCheckRow("Enable sACN", _sacnEnabledCb));
        sacnBody.Children.Add(MakeDivider());

        // ── Source ────────────────────────────────────────────────────────────
        sacnBody.Children.Add(MakeSectionHeading("SOURCE SETTINGS"));
        sacnBody.Children.Add(MakeLabeledField("SOURCE NAME",
            "Identifies this source in sACN packets. Visible to receiving devices.", _sourceNameBox));
        sacnBody.Children.Add(MakeLabeledField("PRIORITY (1–200)",
            "Packet priority. Higher value wins when multiple sACN sources are present. Default: 100.", _priorityBox));
        sacnBody.Children.Add(MakeLabeledField("NETWORK ADAPTER",
            "The local network card to send sACN packets from. Use ‘Auto’ to let the OS route automatically.", _nicCombo));
        sacnBody.Children.Add(MakeDivider());

        // ── Universes ─────────────────────────────────────────────────────────
        sacnBody.Children.Add(MakeSectionHeading("UNIVERSES  (up to 64)"));

        _universesPanel = new StackPanel();
        sacnBody.Children.Add(_universesPanel);

        // Each starting entry becomes an editable row. Its DMX universe is fixed, and its sACN
        // number and mode can change.
        foreach (var ue in s.EffectiveSacnUniverses())
            AddUniverseRow(ue.DmxUniverse, ue.SacnUniverseNumber, ue.IpAddress);

        var addUniverseBtn = new Button
        {
            Content             = "+ Add Universe",
            Style               = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding             = new Thickness(14, 7, 14, 7),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin              = new Thickness(0, 4, 0, 0),
        };
        // Picks the lowest DMX universe in 1–64 that no row uses: rows on 1, 2 and 4 give 3.
        // Because the count is checked first, at most 63 values are taken, so First always finds a
        // free one.
        addUniverseBtn.Click += (_, _) =>
        {
            if (_universeRows.Count >= 64) return;
            var used = _universeRows.Select(r => r.DmxUniverse).ToHashSet();
            int newUniverse = Enumerable.Range(1, 64).First(n => !used.Contains(n));
            // A new sACN row starts with its sACN number equal to its DMX universe and in
            // multicast mode, because the IP is empty.
            AddUniverseRow(newUniverse, newUniverse, string.Empty);
        };
        sacnBody.Children.Add(addUniverseBtn);

        content.Children.Add(sacnSection);

        // ── Collapsible section: Art-Net ──────────────────────────────────────
        var (artNetSection, artNetBody) = MakeCollapsibleSection(
            "Art-Net Output",
            "Sends live DMX data as Art-Net (UDP port 6454). Supports broadcast and unicast.",
            startExpanded: false);

        // ── Enable ────────────────────────────────────────────────────────────
        artNetBody.Children.Add(MakeSectionHeading("ENABLE"));
        artNetBody.Children.Add(MakeCheckRow("Enable Art-Net", _artNetEnabledCb));
        artNetBody.Children.Add(MakeDivider());

        // ── Network adapter ───────────────────────────────────────────────────
        artNetBody.Children.Add(MakeSectionHeading("NETWORK ADAPTER"));
        artNetBody.Children.Add(MakeLabeledField("NETWORK ADAPTER",
            "The local network card to send Art-Net packets from. Use ‘Auto’ to let the OS route automatically.", _artNetNicCombo));
        artNetBody.Children.Add(MakeDivider());

        // ── Universes ─────────────────────────────────────────────────────────
        artNetBody.Children.Add(MakeSectionHeading("UNIVERSES  (up to 64)"));

        _artNetUniversesPanel = new StackPanel();
        artNetBody.Children.Add(_artNetUniversesPanel);

        // Art-Net rows come straight from the saved list, whereas sACN rows come from
        // EffectiveSacnUniverses.
        foreach (var ue in s.ArtNetUniverses)
            AddArtNetUniverseRow(ue.DmxUniverse, ue.ArtNetUniverse, ue.IpAddress);

        var addArtNetBtn = new Button
        {
            Content             = "+ Add Universe",
            Style               = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Padding             = new Thickness(14, 7, 14, 7),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin              = new Thickness(0, 4, 0, 0),
        };
        addArtNetBtn.Click += (_, _) =>
        {
            if (_artNetRows.Count >= 64) return;
            var used = _artNetRows.Select(r => r.DmxUniverse).ToHashSet();
            int newUniverse = Enumerable.Range(1, 64).First(n => !used.Contains(n));
            // Art-Net numbering starts at zero, so the default is one below the DMX universe: DMX
            // 1 maps to Art-Net 0 and DMX 5 maps to 4.
            AddArtNetUniverseRow(newUniverse, newUniverse - 1, string.Empty);
        };
        artNetBody.Children.Add(addArtNetBtn);

        content.Children.Add(artNetSection);

        // ── Collapsible section: Enttec ───────────────────────────────────────
        var (enttecSection, enttecBody) = MakeCollapsibleSection(
            "Enttec DMX USB Pro",
            "Sends live DMX data directly to Enttec DMX USB Pro devices connected via USB. Each device drives one universe.",
            startExpanded: false);

        // ── Enable ────────────────────────────────────────────────────────────
        enttecBody.Children.Add(MakeSectionHeading("ENABLE"));
        enttecBody.Children.Add(MakeCheckRow("Enable Enttec DMX USB Pro", _enttecEnabledCb));
        enttecBody.Children.Add(MakeDivider());

        // ── COM ports ─────────────────────────────────────────────────────────
        enttecBody.Children.Add(MakeSectionHeading("COM PORTS"));
        enttecBody.Children.Add(MakeLabeledField(
            "UNIVERSE 1 — COM PORT",
            "The COM port for the device that drives DMX Universe 1 (e.g. COM3).",
            _enttecPort1Combo));

        content.Children.Add(enttecSection);

        // ── Bottom status strip ───────────────────────────────────────────────
        _statusText = new TextBlock
        {
            Style   = (Style)Application.Current.Resources["LabelStyle"],
            Margin  = new Thickness(0, 8, 0, 0),
            Opacity = 0,
        };

        var saveBtn = new Button
        {
            Content = "Save",
            Style   = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding = new Thickness(24, 10, 24, 10),
            Width   = 120,
        };
        saveBtn.Click += SaveBtn_Click;

        var testBtn = new Button
        {
            Content = "Test Flash",
            Style   = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding = new Thickness(24, 10, 24, 10),
            Width   = 120,
            Margin  = new Thickness(12, 0, 0, 0),
        };
        testBtn.Click += TestBtn_Click;

        var loopbackBtn = new Button
        {
            Content = "Loopback Test",
            Style   = (Style)Application.Current.Resources["PrimaryButtonStyle"],
            Padding = new Thickness(24, 10, 24, 10),
            Width   = 140,
            Margin  = new Thickness(12, 0, 0, 0),
        };
        loopbackBtn.Click += LoopbackBtn_Click;

        var testBtnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(0, 16, 0, 0),
        };
        testBtnPanel.Children.Add(saveBtn);
        testBtnPanel.Children.Add(testBtn);
        testBtnPanel.Children.Add(loopbackBtn);
        content.Children.Add(testBtnPanel);
        content.Children.Add(_statusText);

        scroll.Content = content;

        // The tester card has its own scroll viewer, so it scrolls independently of the settings
        // column.
        var testerScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        testerScroll.Content = BuildTesterCard();

        // Column 0 sizes to the settings content, and column 1 gives the tester the remaining
        // width.
        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(scroll, 0);
        Grid.SetColumn(testerScroll, 1);
        columns.Children.Add(scroll);
        columns.Children.Add(testerScroll);
        Grid.SetRow(columns, 1);

        root.Children.Add(header);
        root.Children.Add(columns);

        Content = root;
    }

    // ── DMX Channel Tester ───────────────────────────────────────────────────

    private Border BuildTesterCard()
    {
        // Reuses the collapsible-section builder but starts expanded. It fixes the card width so
        // the 750-wide channel grid fits inside the body's padding.
        var (card, body) = MakeCollapsibleSection(
            "DMX Channel Tester",
            "Manually drive a single channel for bench-testing — independent of any cue. Sends live to every enabled DMX output.",
            startExpanded: true);
        card.Margin              = new Thickness(24, 24, 32, 24);
        card.Width               = 806;
        card.HorizontalAlignment = HorizontalAlignment.Left;
        card.VerticalAlignment   = VerticalAlignment.Top;

        body.Children.Add(MakeSectionHeading("UNIVERSE"));
        var universeCombo = MakeComboBase();
        // Item index n maps to universe n+1, so index 0 is Universe 1, which matches the field's
        // initial value.
        universeCombo.ItemsSource        = Enumerable.Range(1, 64).Select(n => $"Universe {n}");
        universeCombo.SelectedIndex      = 0;
        universeCombo.HorizontalAlignment = HorizontalAlignment.Left;
        universeCombo.MinWidth           = 160;
        // Changing universe clears the selection, so the slider never sends to a channel chosen
        // under the previous universe.
        universeCombo.SelectionChanged  += (_, _) =>
        {
            _testerUniverse = universeCombo.SelectedIndex + 1;
            SelectTesterChannel(null);
        };
        body.Children.Add(universeCombo);

        body.Children.Add(MakeDivider());
        body.Children.Add(MakeSectionHeading("CHANNEL  (click to select)"));

        var unselectedFill   = (Brush)Application.Current.Resources["SurfaceBrush"];
        var unselectedBorder = (Brush)Application.Current.Resources["BorderDefaultBrush"];

        // 25 columns across 750 units give 30-unit cells. The 512 channels fill 20 full rows plus
        // 12 cells in a 21st row.
        var grid = new UniformGrid { Columns = 25, Width = 750 };

        for (int ch = 0; ch < 512; ch++)
        {
            // Copy of the loop index. Tag holds this 0-based index, which TesterCell_MouseDown
            // reads back.
            int captured = ch;
            var num = new TextBlock
            {
                Text                = (ch + 1).ToString(),
                FontSize            = 9.5,
                Foreground          = (Brush)Application.Current.Resources["TextMutedBrush"],
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            var cell = new Border
            {
                Height          = 23,
                Background      = unselectedFill,
                BorderBrush     = unselectedBorder,
                BorderThickness = new Thickness(1),
                Margin          = new Thickness(0.5),
                Cursor          = Cursors.Hand,
                Child           = num,
                Tag             = captured,
                ToolTip         = $"Channel {captured + 1}",
            };
            cell.MouseLeftButtonDown += TesterCell_MouseDown;
            _testerCells[captured]    = cell;
            grid.Children.Add(cell);
        }

        // Each row is 24 units high (23 plus two half-unit margins), so 21 rows need about 504.
        // The 460 cap therefore makes the grid scroll.
        var gridScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight                   = 460,
            Content                     = grid,
        };
        body.Children.Add(gridScroll);

        body.Children.Add(MakeDivider());
        body.Children.Add(MakeSectionHeading("VALUE  (0–255, sent live as you drag)"));

        _testerChannelLabel = new TextBlock
        {
            Text  = "No channel selected",
            Style = (Style)Application.Current.Resources["LabelStyle"],
        };
        body.Children.Add(_testerChannelLabel);

        var sliderRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        sliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sliderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Disabled until a channel is selected. IsMoveToPointEnabled makes a click on the track
        // jump straight to that value.
        _testerSlider = new Slider
        {
            Minimum           = 0,
            Maximum           = 255,
            Value             = 0,
            IsEnabled         = false,
            VerticalAlignment = VerticalAlignment.Center,
            IsMoveToPointEnabled = true,
        };
        _testerSlider.ValueChanged += TesterSlider_ValueChanged;
        Grid.SetColumn(_testerSlider, 0);

        _testerValueLabel = new TextBlock
        {
            Text                = "0",
            Style               = (Style)Application.Current.Resources["LabelStyle"],
            Width               = 40,
            TextAlignment       = TextAlignment.Right,
            VerticalAlignment   = VerticalAlignment.Center,
            Margin              = new Thickness(12, 0, 0, 0),
        };
        Grid.SetColumn(_testerValueLabel, 1);

        sliderRow.Children.Add(_testerSlider);
        sliderRow.Children.Add(_testerValueLabel);
        body.Children.Add(sliderRow);

        _testerTargetsLabel = new TextBlock
        {
            Style      = (Style)Application.Current.Resources["LabelStyle"],
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            Margin     = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        // Reads the saved settings, so the label shows what was last saved rather than the current
        // checkbox state.
        RefreshTesterTargetsLabel();
        body.Children.Add(_testerTargetsLabel);

        return card;
    }

    private void TesterCell_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Converts the 0-based Tag back to a 1-based channel, and cells without an int Tag are
        // ignored. Marking the event handled stops it from bubbling further.
        if (sender is not Border b || b.Tag is not int ch) return;
        SelectTesterChannel(ch + 1);
        e.Handled = true;
    }

    private void SelectTesterChannel(int? channel)
    {
        // Restores the previous cell's colours first. prev is 1-based, so its array index is prev
        // minus one.
        if (_testerSelected is int prev)
        {
            var prevCell              = _testerCells[prev - 1];
            prevCell.Background       = (Brush)Application.Current.Resources["SurfaceBrush"];
            prevCell.BorderBrush      = (Brush)Application.Current.Resources["BorderDefaultBrush"];
        }

        // Assigned before the slider value below, so the resulting ValueChanged sees the new
        // channel.
        _testerSelected = channel;

        // Clearing the selection zeroes the slider while _testerSelected is already null.
        // TesterSlider_ValueChanged then returns early and nothing is sent.
        if (channel is null)
        {
            _testerChannelLabel.Text = "No channel selected";
            _testerSlider.IsEnabled  = false;
            _testerSlider.Value      = 0;
            _testerValueLabel.Text   = "0";
            return;
        }

        var cell              = _testerCells[channel.Value - 1];
        cell.Background       = (Brush)Application.Current.Resources["AccentGradientBrush"];
        cell.BorderBrush      = (Brush)Application.Current.Resources["AccentHoverBrush"];

        _testerChannelLabel.Text = $"Universe {_testerUniverse}, Channel {channel.Value}";
        _testerSlider.IsEnabled  = true;

        // Restores the value last sent for this universe and channel, defaulting to 0. The slider
        // raises ValueChanged only when its value actually changes, and that event re-sends the
        // restored value to the outputs.
        string key   = DmxStateService.Key(_testerUniverse, channel.Value);
        byte current = _testerValues.GetValueOrDefault(key, (byte)0);
        _testerValueLabel.Text = current.ToString();
        _testerSlider.Value    = current;
    }

    private void TesterSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores changes while nothing is selected, including the reset to zero when the
        // selection clears.
        if (_testerSelected is not int ch) return;

        // The slider is continuous, so the value is rounded to the nearest whole number: 127.6
        // becomes 128. The 0–255 slider range keeps the cast inside byte range.
        byte value             = (byte)Math.Round(e.NewValue);
        _testerValueLabel.Text = value.ToString();

        string key             = DmxStateService.Key(_testerUniverse, ch);
        _testerValues[key]     = value;

        // Only the one changed channel is sent, as a single-entry dictionary, to all three output
        // services. This method does not check which outputs are enabled.
        var state = new Dictionary<string, byte> { [key] = value };
        App.Current.Sacn.SendState(state);
        App.Current.ArtNet.SendState(state);
        App.Current.Enttec.SendState(state);
    }

    private void RefreshTesterTargetsLabel()
    {
        // Builds the target list from the saved flags in sACN, Art-Net, Enttec order.
        var s       = App.Current.Settings;
        var targets = new List<string>();
        if (s.SacnEnabled)   targets.Add("sACN");
        if (s.ArtNetEnabled) targets.Add("Art-Net");
        if (s.EnttecEnabled) targets.Add("Enttec USB Pro");

        // The licence check takes precedence: when unlicensed, the enabled outputs are not listed
        // at all.
        _testerTargetsLabel.Text = !App.Current.IsLicensed
            ? "Unlicensed — output is disabled until a valid license key is entered."
            : targets.Count == 0
                ? "No DMX output is currently enabled — enable sACN, Art-Net, or Enttec above (and Save) to see this reach a fixture."
                : "Sending live to: " + string.Join(", ", targets);
    }

    // ── Save ─────────────────────────────────────────────────────────────────

    private async void SaveBtn_Click(object sender, RoutedEventArgs e)
    {
        // Writes into the live settings object field by field, then reconfigures and persists. The
        // fields must be set before the Configure calls below, because those calls take this same
        // object.
        var settings = App.Current.Settings;

        // sACN
        settings.SacnEnabled       = _sacnEnabledCb.IsChecked == true;
        // Blank or whitespace names fall back to CueDirector, and other names are trimmed.
        settings.SacnSourceName    = string.IsNullOrWhiteSpace(_sourceNameBox.Text) ? "CueDirector" : _sourceNameBox.Text.Trim();
        // byte.TryParse rejects anything outside 0–255. So 250 is clamped to 200, 0 becomes 1, and
        // 300 or non-numeric text falls back to 100.
        settings.SacnPriority      = byte.TryParse(_priorityBox.Text, out var p) ? (byte)Math.Clamp((int)p, 1, 200) : (byte)100;
        // Auto, or a selection that is not a NicEntry, yields an empty adapter string.
        settings.SacnNetworkAdapter = ((_nicCombo.SelectedItem as NicEntry)?.IpAddress) ?? string.Empty;

        // The list is cleared and rebuilt from the rows, so removed rows vanish from settings and
        // row order becomes list order.
        settings.SacnUniverses.Clear();
        foreach (var row in _universeRows)
        {
            // Numbers outside 1–63999 are clamped, so 70000 becomes 63999, and unparsable text
            // falls back to the row's DMX universe. In multicast mode the IP is stored empty,
            // which MakeModeCombo reads back as multicast on the next load.
            settings.SacnUniverses.Add(new SacnUniverseEntry
            {
                DmxUniverse       = row.DmxUniverse,
                SacnUniverseNumber = int.TryParse(row.NumBox.Text, out var n) ? Math.Clamp(n, 1, 63999) : row.DmxUniverse,
                IpAddress         = IsUnicast(row.ModeCombo) ? row.IpBox.Text.Trim() : string.Empty,
            });
        }

        // Art-Net
        settings.ArtNetEnabled        = _artNetEnabledCb.IsChecked == true;
        // Same adapter rule as sACN: Auto stores an empty string.
        settings.ArtNetNetworkAdapter = ((_artNetNicCombo.SelectedItem as NicEntry)?.IpAddress) ?? string.Empty;

        settings.ArtNetUniverses.Clear();
        foreach (var row in _artNetRows)
        {
            // Art-Net numbers are clamped to 0–32767, and unparsable text falls back to the DMX
            // universe minus one, so DMX 3 gives 2.
            settings.ArtNetUniverses.Add(new ArtNetUniverseEntry
            {
                DmxUniverse   = row.DmxUniverse,
                ArtNetUniverse = int.TryParse(row.NumBox.Text, out var n) ? Math.Clamp(n, 0, 32767) : row.DmxUniverse - 1,
                IpAddress     = IsUnicast(row.ModeCombo) ? row.IpBox.Text.Trim() : string.Empty,
            });
        }

        // Enttec
        settings.EnttecEnabled        = _enttecEnabledCb.IsChecked == true;
        // Stores the selected item, so the empty first entry saves as no port.
        settings.EnttecUniverse1Port  = GetComboText(_enttecPort1Combo);

        // Remote
        settings.RemoteEnabled = _remoteEnabledCb.IsChecked == true;

        // Apply — reconfigure all three services immediately.
        App.Current.Sacn.Configure(settings);
        App.Current.ArtNet.Configure(settings);
        App.Current.Enttec.Configure(settings);

        // The services are reconfigured before the settings are persisted, so output changes apply
        // even while this save is being awaited.
        await App.Current.SaveSettingsAsync();
        // Raised only after the save has completed.
        App.RaiseDmxOutputSettingsChanged();
        // Refreshed here because the label reads the enabled flags written just above.
        RefreshTesterTargetsLabel();
        ShowStatus("Saved ✓");
    }

    private async void RegenPinBtn_Click(object sender, RoutedEventArgs e)
    {
        // The upper bound of GetInt32 is exclusive, so this draws 0–9999 from a cryptographic
        // generator. D4 zero-pads the result, so 42 becomes 0042.
        App.Current.Settings.RemotePin = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
        await App.Current.SaveSettingsAsync();
        // The label updates only after the save completes.
        _remotePinText.Text = App.Current.Settings.RemotePin;
        ShowStatus("PIN regenerated ✓");
    }

    private void TestBtn_Click(object sender, RoutedEventArgs e)
    {
        // Keys are the DMX universe plus a zero-padded channel, so universe 2 channel 7 is 2:007.
        // With sACN rows on DMX 1 and 3 and an Art-Net row on 3, the universes are 1, 3 and 2, and
        // the state holds 1536 entries at 255.
        var state = new Dictionary<string, byte>();
        // Every output's DMX universes: the sACN and Art-Net rows, and the Enttec devices' universes 1 and 2.
        foreach (int uni in _universeRows.Concat(_artNetRows).Select(r => r.DmxUniverse).Concat([1, 2]).Distinct())
        {
            // the outputs key by DMX universe, not by the sACN / Art-Net number
            for (int ch = 1; ch <= 512; ch++)
                state[$"{uni}:{ch:D3}"] = 255;
        }

        // Sent to all three services whether or not each output is enabled.
        App.Current.Sacn.SendState(state);
        App.Current.ArtNet.SendState(state);
        App.Current.Enttec.SendState(state);
        ShowStatus("Test flash sent");

        // The timer stops itself on its first tick, so the blackout is sent once, about 500 ms
        // after the flash, on the UI thread.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) => { timer.Stop(); App.Current.Sacn.SendBlackout(); App.Current.ArtNet.SendBlackout(); App.Current.Enttec.SendBlackout(); };
        timer.Start();
    }

    private void LoopbackBtn_Click(object sender, RoutedEventArgs e)
    {
        // Takes the source and destination numbers from the first two sACN rows, clamped to
        // 1–63999. A missing row or unparsable text falls back to 1 for the source and 2 for the
        // destination.
        int srcUni = _universeRows.Count > 0 && int.TryParse(_universeRows[0].NumBox.Text, out var su)
            ? Math.Clamp(su, 1, 63999) : 1;
        int dstUni = _universeRows.Count > 1 && int.TryParse(_universeRows[1].NumBox.Text, out var du)
            ? Math.Clamp(du, 1, 63999) : 2;

        // The window is owned by this screen's window and shown modelessly, so the settings screen
        // stays usable while it is open.
        var win = new SacnLoopbackWindow(srcUni, dstUni)
        {
            Owner = Window.GetWindow(this),
        };
        win.Show();
    }

    // ── Universe row management ──────────────────────────────────────────────

    private void AddUniverseRow(int dmxUniverse, int sacnUniverseNumber, string ipAddress)
    {
        // Each row owns its own text boxes and mode combo. Their contents are read only by Save
        // and Loopback.
        var numBox    = MakeTextBox(sacnUniverseNumber.ToString());
        var modeCombo = MakeModeCombo(ipAddress);
        var ipBox     = MakeTextBox(ipAddress);
        var ipRow     = MakeIpRow(ipBox);

        // Sets the initial IP visibility from the starting mode, because SelectedIndex was
        // assigned before this handler existed.
        RefreshIpRow(modeCombo, ipRow);
        modeCombo.SelectionChanged += (_, _) => RefreshIpRow(modeCombo, ipRow);

        // The DMX universe is fixed for the life of the row. Only the sACN number, mode and IP can
        // be edited.
        var row = new UniverseRow(dmxUniverse, numBox, modeCombo, ipBox, ipRow);
        _universeRows.Add(row);

        var headerGrid = new Grid { Margin = new Thickness(0, 4, 0, 8) };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var headerLabel = MakeSectionHeading($"DMX UNIVERSE {dmxUniverse}");
        headerLabel.Margin = new Thickness(0);
        Grid.SetColumn(headerLabel, 0);

        var removeBtn = new Button
        {
            Content         = "−",
            FontSize        = 14,
            Width           = 24,
            Height          = 24,
            Padding         = new Thickness(0),
            Background      = Brushes.Transparent,
            Foreground      = (Brush)Application.Current.Resources["TextMutedBrush"],
            BorderThickness = new Thickness(0),
            Cursor          = Cursors.Hand,
            ToolTip         = "Remove this universe",
        };
        Grid.SetColumn(removeBtn, 1);

        headerGrid.Children.Add(headerLabel);
        headerGrid.Children.Add(removeBtn);

        var container = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        container.Children.Add(headerGrid);
        container.Children.Add(MakeLabeledField("sACN UNIVERSE NUMBER", null, numBox));
        container.Children.Add(MakeLabeledField("MODE", null, modeCombo));
        container.Children.Add(ipRow);
        container.Children.Add(MakeDivider());

        // The closure captures this row and its container, so one click removes both from the list
        // and the panel. The freed DMX universe becomes a candidate for + Add Universe again.
        removeBtn.Click += (_, _) =>
        {
            _universeRows.Remove(row);
            _universesPanel.Children.Remove(container);
        };

        _universesPanel.Children.Add(container);
    }

    private void AddArtNetUniverseRow(int dmxUniverse, int artNetUniverse, string ipAddress)
    {
        // Same structure as the sACN row builder, except rows go into _artNetRows and the Art-Net
        // panel, and the number label shows the 0–32767 range.
        var numBox    = MakeTextBox(artNetUniverse.ToString());
        var modeCombo = MakeModeCombo(ipAddress);
        var ipBox     = MakeTextBox(ipAddress);
        var ipRow     = MakeIpRow(ipBox);

        RefreshIpRow(modeCombo, ipRow);
        modeCombo.SelectionChanged += (_, _) => RefreshIpRow(modeCombo, ipRow);

        var row = new UniverseRow(dmxUniverse, numBox, modeCombo, ipBox, ipRow);
        _artNetRows.Add(row);

        var headerGrid = new Grid { Margin = new Thickness(0, 4, 0, 8) };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var headerLabel = MakeSectionHeading($"DMX UNIVERSE {dmxUniverse}");
        headerLabel.Margin = new Thickness(0);
        Grid.SetColumn(headerLabel, 0);

        var removeBtn = new Button
        {
            Content         = "−",
            FontSize        = 14,
            Width           = 24,
            Height          = 24,
            Padding         = new Thickness(0),
            Background      = Brushes.Transparent,
            Foreground      = (Brush)Application.Current.Resources["TextMutedBrush"],
            BorderThickness = new Thickness(0),
            Cursor          = Cursors.Hand,
            ToolTip         = "Remove this universe",
        };
        Grid.SetColumn(removeBtn, 1);

        headerGrid.Children.Add(headerLabel);
        headerGrid.Children.Add(removeBtn);

        var container = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        container.Children.Add(headerGrid);
        container.Children.Add(MakeLabeledField("ART-NET UNIVERSE NUMBER  (0–32767)", null, numBox));
        container.Children.Add(MakeLabeledField("MODE", null, modeCombo));
        container.Children.Add(ipRow);
        container.Children.Add(MakeDivider());

        // Removes the row from both the Art-Net list and its panel, so the next Save drops it from
        // settings.
        removeBtn.Click += (_, _) =>
        {
            _artNetRows.Remove(row);
            _artNetUniversesPanel.Children.Remove(container);
        };

        _artNetUniversesPanel.Children.Add(container);
    }

    // ── Collapsible section builder ───────────────────────────────────────────

    private static (Border section, StackPanel body) MakeCollapsibleSection(
        string title, string description, bool startExpanded)
    {
        // Returns the outer card for placement and the body panel for callers to fill. The arrow
        // glyph matches the body's starting visibility.
        var arrowText = new TextBlock
        {
            Text              = startExpanded ? "▼" : "►",
            FontSize          = 9,
            Foreground        = (Brush)Application.Current.Resources["TextMutedBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        };

        var headerGrid = new Grid { Cursor = Cursors.Hand };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock
        {
            Text   = title,
            Style  = (Style)Application.Current.Resources["CardHeadingStyle"],
            Margin = new Thickness(0, 0, 0, 4),
        });
        titleStack.Children.Add(new TextBlock
        {
            Text         = description,
            Style        = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
        });

        Grid.SetColumn(titleStack, 0);
        Grid.SetColumn(arrowText, 1);
        headerGrid.Children.Add(titleStack);
        headerGrid.Children.Add(arrowText);

        // Starts with no bottom border. The click handler adds a 1-unit bottom rule whenever the
        // body is shown.
        var headerBorder = new Border
        {
            Padding         = new Thickness(20, 16, 20, 16),
            Child           = headerGrid,
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 0, 0, 0),
        };

        var body = new StackPanel
        {
            Visibility = startExpanded ? Visibility.Visible : Visibility.Collapsed,
            Margin     = new Thickness(20, 0, 20, 16),
        };

        var card = new StackPanel();
        card.Children.Add(headerBorder);
        card.Children.Add(body);

        var section = new Border
        {
            Background      = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(8),
            Margin          = new Thickness(0, 0, 0, 16),
            Child           = card,
        };

        // A click anywhere on the header toggles the body between Visible and Collapsed. Collapsed
        // also removes the body from layout, which Hidden would not.
        headerBorder.MouseLeftButtonUp += (_, _) =>
        {
            bool expanding   = body.Visibility != Visibility.Visible;
            body.Visibility  = expanding ? Visibility.Visible : Visibility.Collapsed;
            arrowText.Text   = expanding ? "▼" : "►";
            headerBorder.BorderThickness = body.Visibility == Visibility.Visible
                ? new Thickness(0, 0, 0, 1)
                : new Thickness(0);
        };

        return (section, body);
    }

    // ── Sub-element helpers ───────────────────────────────────────────────────

    private static TextBlock MakeSectionHeading(string text)
    {
        // Small muted semibold label used for every sub-heading in the cards.
        return new TextBlock
        {
            Text       = text,
            Style      = (Style)Application.Current.Resources["LabelStyle"],
            FontSize   = 10,
            Margin     = new Thickness(0, 4, 0, 8),
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            FontWeight = FontWeights.SemiBold,
        };
    }

    /// <summary>
    /// A 1-unit top-only border draws a horizontal rule.
    /// </summary>
    private static Border MakeDivider() => new()
    {
        BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
        BorderThickness = new Thickness(0, 1, 0, 0),
        Margin          = new Thickness(0, 12, 0, 16),
    };

    private static FrameworkElement MakeLabeledField(string label, string hint, FrameworkElement control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(new TextBlock
        {
            Text   = label,
            Style  = (Style)Application.Current.Resources["LabelStyle"],
            Margin = new Thickness(0, 0, 0, hint != null ? 2 : 4),
        });
        // A null hint omits the hint line and gives the label a 4-unit gap below it instead of 2.
        if (hint != null)
            panel.Children.Add(new TextBlock
            {
                Text         = hint,
                Foreground   = (Brush)Application.Current.Resources["TextMutedBrush"],
                FontFamily   = (FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize     = (double)Application.Current.Resources["FontSizeBody"] - 1,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 4),
            });
        panel.Children.Add(control);
        return panel;
    }

    private static Grid MakeCheckRow(string label, CheckBox cb)
    {
        var panel = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Changes the passed checkbox's alignment and grid column, and a WPF element can have only
        // one parent, so each checkbox belongs in exactly one row.
        cb.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(cb, 0);

        var tb = new TextBlock
        {
            Text              = label,
            Style             = (Style)Application.Current.Resources["LabelStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(8, 0, 0, 0),
        };
        Grid.SetColumn(tb, 1);

        panel.Children.Add(cb);
        panel.Children.Add(tb);
        return panel;
    }

    private static TextBox MakeTextBox(string text)
    {
        var box = new TextBox { Text = text };
        box.Background      = (Brush)Application.Current.Resources["SurfaceBrush"];
        box.Foreground      = (Brush)Application.Current.Resources["TextSecondaryBrush"];
        box.BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"];
        box.BorderThickness = new Thickness(1);
        box.FontFamily      = (FontFamily)Application.Current.Resources["DefaultFont"];
        box.FontSize        = (double)Application.Current.Resources["FontSizeBody"];
        box.Padding         = new Thickness(12, 10, 12, 10);
        return box;
    }

    /// <summary>
    /// Shared styling for the mode, NIC and tester combos. The Enttec port combo builds its own.
    /// </summary>
    private static ComboBox MakeComboBase()
    {
        var combo = new ComboBox();
        combo.Background      = (Brush)Application.Current.Resources["SurfaceBrush"];
        combo.Foreground      = (Brush)Application.Current.Resources["TextSecondaryBrush"];
        combo.BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"];
        combo.BorderThickness = new Thickness(1);
        combo.FontFamily      = (FontFamily)Application.Current.Resources["DefaultFont"];
        combo.FontSize        = (double)Application.Current.Resources["FontSizeBody"];
        combo.Padding         = new Thickness(12, 10, 12, 10);
        return combo;
    }

    private static ComboBox MakeModeCombo(string existingIp)
    {
        var combo = MakeComboBase();
        combo.Items.Add("Multicast");
        combo.Items.Add("Unicast");
        // An empty or whitespace IP selects Multicast (index 0), and anything else selects Unicast
        // (index 1). IsUnicast depends on this item order.
        combo.SelectedIndex = string.IsNullOrWhiteSpace(existingIp) ? 0 : 1;
        return combo;
    }

    // ── Network adapter picker ────────────────────────────────────────────────

    private static ComboBox MakeNicCombo(string savedAdapter)
    {
        var combo = MakeComboBase();

        // First entry: empty string = let OS choose the route
        var autoEntry = new NicEntry("Auto (OS default)", string.Empty);
        // Auto carries an empty address and stays selected unless a saved address matches one of
        // the entries below.
        combo.Items.Add(autoEntry);
        combo.SelectedIndex = 0;

        try
        {
            // Lists only interfaces that are up and are neither loopback nor tunnel.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel))
            {
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    // Skips everything except IPv4, and an adapter with several IPv4 addresses
                    // gets one entry per address.
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var ip = addr.Address.ToString();
                    var entry = new NicEntry($"{nic.Name}  —  {ip}", ip);
                    combo.Items.Add(entry);
                    // If the saved address is not found among the current adapters, Auto stays
                    // selected, and the next Save stores an empty adapter.
                    if (string.Equals(ip, savedAdapter, System.StringComparison.OrdinalIgnoreCase))
                        combo.SelectedItem = entry;
                }
            }
        }
        catch { /* swallow */ }

        // If enumeration throws, the entries added so far stay in the list, including at least
        // Auto.
        return combo;
    }

    // ── Enttec COM port picker ────────────────────────────────────────────────

    private static ComboBox MakePortCombo(string savedPort)
    {
        var combo = new ComboBox { Width = 180, MinWidth = 100, HorizontalAlignment = HorizontalAlignment.Left };
        combo.Background  = (Brush)Application.Current.Resources["SurfaceBrush"];
        combo.Foreground  = (Brush)Application.Current.Resources["TextSecondaryBrush"];

        // The empty first item stands for no port.
        combo.Items.Add(string.Empty);
        // Port names are sorted as strings, so COM10 sorts before COM3.
        foreach (var p in SerialPort.GetPortNames().OrderBy(p => p))
            combo.Items.Add(p);

        // If the saved port is no longer present, the selection falls back to the empty entry.
        int idx = !string.IsNullOrEmpty(savedPort) ? combo.Items.IndexOf(savedPort) : -1;
        combo.SelectedIndex = idx >= 0 ? idx : 0;

        return combo;
    }

    private static string GetComboText(ComboBox combo)
    {
        // Prefers the selected string item and falls back to the combo's Text, with the result
        // trimmed.
        return (combo.SelectedItem as string ?? combo.Text ?? string.Empty).Trim();
    }

    // ── Status strip ─────────────────────────────────────────────────────────

    private async void ShowStatus(string msg)
    {
        int token        = ++_statusToken;
        _statusText.Text = msg;
        _statusText.Opacity = 1;
        await System.Threading.Tasks.Task.Delay(2500);
        // Example: after Save and then Regenerate PIN one second later, the first call wakes with
        // a stale token and leaves the strip visible. Only the second call hides it, 2.5 s after
        // it was shown.
        if (token == _statusToken)
            _statusText.Opacity = 0;
    }

    // ── Universe rows ─────────────────────────────────────────────────────────

    private sealed record UniverseRow(
        int DmxUniverse,
        TextBox NumBox,
        ComboBox ModeCombo,
        TextBox IpBox,
        Border IpRowBorder);

    /// <summary>
    /// Wraps the IP box and its label in one Border, so RefreshIpRow can collapse them together.
    /// </summary>
    private static Border MakeIpRow(TextBox ipBox)
    {
        var border = new Border { Margin = new Thickness(0, 0, 0, 12) };
        var panel  = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text   = "UNICAST IP ADDRESS",
            Style  = (Style)Application.Current.Resources["LabelStyle"],
            Margin = new Thickness(0, 0, 0, 4),
        });
        panel.Children.Add(ipBox);
        border.Child = panel;
        return border;
    }

    private static void RefreshIpRow(ComboBox modeCombo, Border ipRow)
    {
        // Shows the IP row only in Unicast mode. Collapsing it hides the text but keeps it, and
        // Save ignores the text unless the mode is Unicast.
        ipRow.Visibility = IsUnicast(modeCombo) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Index 1 is Unicast because of the item order in MakeModeCombo.
    /// </summary>
    private static bool IsUnicast(ComboBox combo) => combo.SelectedIndex == 1;

    private sealed class NicEntry
    {
        public string DisplayName { get; }
        public string IpAddress   { get; }
        public NicEntry(string displayName, string ipAddress)
        {
            DisplayName = displayName;
            IpAddress   = ipAddress;
        }
        /// <summary>
        /// The ComboBox shows items through ToString, so this supplies the display text, while
        /// IpAddress holds the value Save stores.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
