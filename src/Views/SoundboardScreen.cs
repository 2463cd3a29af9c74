/*
 * Builds a WPF settings screen for an X32/M32 mixer link with three collapsible cards: per-channel
 * mic assignment, DCA group membership, and the mixer's IP address. Every control is created in
 * code, and mic edits flow back through Save, which copies the state of each registered mic row
 * into the current show's X32Mics list and starts an async save. Activation changes, and name or
 * icon changes on active channels, are also sent to App.Current.X32.PushChannelConfig. DCA
 * memberships and labels live in App.Current.Settings.X32Dcas, which EnsureDefaults seeds before
 * the DCA card reads it. The IP card subscribes to the X32 service's ConnectionStateChanged event
 * and unsubscribes when the control is unloaded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CueDirector.Models;
using CueDirector.Services;
using CheckBox = System.Windows.Controls.CheckBox;
using Grid = System.Windows.Controls.Grid;
using RowDefinition = System.Windows.Controls.RowDefinition;
using TextBox = System.Windows.Controls.TextBox;

namespace CueDirector.Views;

/// <summary>
/// The whole control tree is built once in the constructor; afterwards only the backup dropdown
/// items, the DCA channel list and a few labels are rebuilt or rewritten.
/// </summary>
public class SoundboardScreen : UserControl
{
    /// <summary>
    /// Pairs each display name with the icon number stored in X32MicChannel.IconIndex. The order
    /// here is the order of the Icon dropdown, and the first entry is selected when a mic's stored
    /// index matches none of these.
    /// </summary>
    private static readonly (string Name, int Index)[] IconMap =
    [
        ("Blank", 1),
        ("Male Singer", 41),
        ("Female Singer", 42),
        ("Choir / Group", 43),
        ("Talker A", 45),
        ("Talker B", 46),
        ("Mic 1", 47),
        ("Mic 2", 50),
        ("Wireless Mic", 51),
        ("Table Mic", 52),
        ("In-Ear / Headset", 53),
        ("PC / Computer", 62),
    ];

    /// <summary>
    /// Default labels for DCA 1 through 8, read at position number minus one. EnsureDefaults seeds
    /// settings from them, and the DCA selector falls back to them when a DCA number has no
    /// settings entry.
    /// </summary>
    private static readonly string[] DcaDefaultNames =
    [
        "Cast", "Leads", "Ensemble", "Pit", "Effects", "Monitors", "User Defined", "House",
    ];

    /// <summary>
    /// Ties the controls of one mic row to the channel id they edit, so Save can read every row
    /// back into the model and GetUsedBackupIds can see which backups other rows have picked.
    /// </summary>
    private sealed record MicRowRef(
        string ChannelId,
        CheckBox ActiveBox,
        TextBox NameBox,
        ComboBox EnsembleBox,
        ComboBox BackupBox,
        ComboBox IconBox);

    /// <summary>
    /// Filled by BuildMicRow in the order of Mics; it stays empty when no show was open at
    /// construction, so Save then updates no mics.
    /// </summary>
    private readonly List<MicRowRef> _rows = [];
    /// <summary>
    /// Number (1 to 8) of the DCA whose members the channel list shows; written by the selector's
    /// SelectionChanged handler and read by RefreshDcaChannelList.
    /// </summary>
    private int _activeDca = 1;

    /// <summary>
    /// Assigned while BuildDcaCard runs; RefreshDcaChannelList dereferences the list with ! and is
    /// only reached from that card's selector handler.
    /// </summary>
    private StackPanel? _dcaChannelList;
    private TextBox? _dcaUserLabelBox;
    private ComboBox? _dcaSelector;

    /// <summary>
    /// Assigned in BuildIpCard; UpdateConnectionStatusLabel and ScanForX32Async use them with ! and
    /// rely on that having happened first.
    /// </summary>
    private TextBlock? _ipStatusLabel;
    private TextBox? _ipAddressBox;

    public SoundboardScreen()
    {
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];
        // Must run before BuildDcaCard so the selector and the channel list find DCA entries in
        // settings.
        EnsureDefaults();

        // Row 0 sizes to the header, row 1 takes the remaining height for the scrolling cards.
        var outer = new Grid();
        outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new Border
        {
            Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(32, 20, 32, 20),
            Child = new TextBlock
            {
                Text = "Soundboard",
                Style = (Style)Application.Current.Resources["HeadingStyle"],
            },
        };
        Grid.SetRow(header, 0);

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var stack = new StackPanel { Margin = new Thickness(32, 24, 32, 32) };
        // Card order here is the on-screen order; the DCA card's initial refresh reads the mic
        // model directly, so it does not depend on the mic rows being built first.
        stack.Children.Add(BuildMicCard());
        stack.Children.Add(BuildDcaCard());
        stack.Children.Add(BuildIpCard());
        scroll.Content = stack;
        Grid.SetRow(scroll, 1);

        outer.Children.Add(header);
        outer.Children.Add(scroll);
        Content = outer;
    }

    /// <summary>
    /// Reads the open show's list on every call; with no show it yields a new empty list, so loops
    /// over it do nothing and anything added to it is not kept.
    /// </summary>
    private static List<X32MicChannel> Mics => App.Current.CurrentShow?.X32Mics ?? [];

    private static void EnsureDefaults()
    {
        var s = App.Current.Settings;
        // Seeds only when the list is completely empty; a list that already has some entries is
        // left as it is, and missing numbers are then covered by the fallbacks in BuildDcaCard and
        // RefreshDcaChannelList.
        if (s.X32Dcas.Count == 0)
        {
            for (var i = 1; i <= 8; i++)
                s.X32Dcas.Add(new X32DcaAssignment { DcaNumber = i, DcaLabel = DcaDefaultNames[i - 1] });
        }
    }

    // ---------------------------------------------------------------
    //  Mic Assignment card
    // ---------------------------------------------------------------

    private StackPanel BuildMicCard()
    {
        var wrapper = new StackPanel { Margin = new Thickness(0, 0, 0, 40) };
        // The captured local is the only record of whether the card is open; this card starts
        // expanded, while the DCA and IP cards start collapsed.
        var expanded = true;
        var body = new StackPanel();

        var arrowLabel = new TextBlock
        {
            Text = "▼", FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            Margin = new Thickness(0, 0, 8, 0),
        };

        var toggleBtn = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    arrowLabel,
                    new TextBlock
                    {
                        Text = "Mic Assignment",
                        Style = (Style)Application.Current.Resources["CardHeadingStyle"],
                    },
                },
            },
        };

        // Toggles visibility of the body only; the heading and the description text stay visible
        // when collapsed.
        toggleBtn.Click += (_, _) =>
        {
            expanded = !expanded;
            body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            arrowLabel.Text = expanded ? "▼" : "►";
        };
        wrapper.Children.Add(toggleBtn);

        wrapper.Children.Add(new TextBlock
        {
            Text = "Assign X32/M32 input channels to cast members. Name (max 12 chars) writes to the scribble strip. Aux 1–8 appear after channel 32.",
            Style = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        // With no show there is nothing to edit, so the body holds only a message and no rows are
        // registered in _rows.
        if (App.Current.CurrentShow is null)
        {
            body.Children.Add(new TextBlock
            {
                Text = "Open or create a show to configure mic assignment — it's saved with the show.",
                Style = (Style)Application.Current.Resources["MetaStyle"],
                Margin = new Thickness(0, 0, 0, 8),
            });
            wrapper.Children.Add(body);
            return wrapper;
        }

        // Horizontal scrolling is needed because the six fixed columns add up to 816 px (44 + 72 +
        // 160 + 100 + 210 + 230).
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var grid = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        grid.Children.Add(BuildMicGridHeader());

        var rowsPanel = new StackPanel();
        // Flipped after each row so every second row gets the tinted background.
        var alt = false;
        foreach (var mic in Mics)
        {
            rowsPanel.Children.Add(BuildMicRow(mic, alt));
            alt = !alt;
        }
        grid.Children.Add(rowsPanel);
        scroll.Content = grid;
        body.Children.Add(scroll);
        wrapper.Children.Add(body);
        return wrapper;
    }

    /// <summary>
    /// The header and every row are separate Grids, so each one gets these identical fixed widths
    /// to keep the columns lined up.
    /// </summary>
    private static void SetMicColumns(Grid g)
    {
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
    }

    private Grid BuildMicGridHeader()
    {
        var header = new Grid { Height = 30, Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"] };
        SetMicColumns(header);

        // Local helper that adds one bold caption to the header grid in the given column.
        void Header(string text, int col, HorizontalAlignment ha = HorizontalAlignment.Left)
        {
            var tb = new TextBlock
            {
                Text = text,
                Style = (Style)Application.Current.Resources["MetaStyle"],
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = ha,
                Padding = new Thickness(6, 0, 6, 0),
                FontWeight = FontWeights.SemiBold,
            };
            Grid.SetColumn(tb, col);
            header.Children.Add(tb);
        }

        // Column 0 sits above the active checkboxes and has no caption.
        Header("", 0, HorizontalAlignment.Center);
        Header("Channel", 1);
        Header("Name", 2);
        Header("Ensemble", 3);
        Header("Backup Mic", 4);
        Header("Icon", 5);
        return header;
    }

    private Grid BuildMicRow(X32MicChannel mic, bool alt)
    {
        // Alternate rows are tinted with white at alpha 15 of 255, about 6% opacity, and each such
        // row gets its own brush.
        var row = new Grid { Height = 34, Background = alt ? new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)) : Brushes.Transparent };
        SetMicColumns(row);

        var activeBox = new CheckBox { IsChecked = mic.Active, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(activeBox, 0);
        row.Children.Add(activeBox);

        var chLabel = new TextBlock
        {
            Text = FormatChannelId(mic.ChannelId),
            Style = (Style)Application.Current.Resources["MetaStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 0),
        };
        Grid.SetColumn(chLabel, 1);
        row.Children.Add(chLabel);

        // MaxLength limits typing to 12 characters; Save also truncates, which covers text set
        // longer from code.
        var nameBox = MakeInlineTextBox(mic.Name, 12);
        Grid.SetColumn(nameBox, 2);
        row.Children.Add(nameBox);

        var ensembleBox = new ComboBox { Margin = new Thickness(4, 3, 4, 3), VerticalAlignment = VerticalAlignment.Center };
        ApplyComboStyle(ensembleBox);
        ensembleBox.Items.Add("No");
        ensembleBox.Items.Add("Yes");
        // Index 0 is "No" and 1 is "Yes"; Save turns the selection back into Ensemble by testing
        // SelectedIndex == 1.
        ensembleBox.SelectedIndex = mic.Ensemble ? 1 : 0;
        Grid.SetColumn(ensembleBox, 3);
        row.Children.Add(ensembleBox);

        var backupBox = new ComboBox { Margin = new Thickness(4, 3, 4, 3), VerticalAlignment = VerticalAlignment.Center };
        ApplyComboStyle(backupBox);
        Grid.SetColumn(backupBox, 4);
        row.Children.Add(backupBox);

        var iconCombo = new ComboBox { Margin = new Thickness(4, 3, 4, 3), VerticalAlignment = VerticalAlignment.Center };
        ApplyComboStyle(iconCombo);
        // Tag carries the icon number so Save can read it back from the selected item.
        foreach (var (name, idx) in IconMap)
        {
            var item = new ComboBoxItem { Content = name, Tag = idx };
            iconCombo.Items.Add(item);
            if (idx == mic.IconIndex) iconCombo.SelectedItem = item;
        }
        // Example: a stored IconIndex of 44 matches no entry, so "Blank" is selected, and the next
        // Save for any row writes 1 into that mic.
        if (iconCombo.SelectedIndex < 0) iconCombo.SelectedIndex = 0;
        Grid.SetColumn(iconCombo, 5);
        row.Children.Add(iconCombo);

        var rowRef = new MicRowRef(mic.ChannelId, activeBox, nameBox, ensembleBox, backupBox, iconCombo);
        // The row is registered before PopulateBackupDropdown below, so its own channel is skipped
        // by GetUsedBackupIds; rows further down the list are not registered yet.
        _rows.Add(rowRef);

        // Handlers are attached only after all initial values are set, so building a row never
        // triggers Save. Save runs before the push so the model, Active included, already holds
        // the new state; activation is pushed in both directions, while name and icon edits are
        // pushed only for active channels.
        activeBox.Checked += (_, _) => { Save(); App.Current.X32.PushChannelConfig(mic); };
        activeBox.Unchecked += (_, _) => { Save(); App.Current.X32.PushChannelConfig(mic); };
        // Fires on every keystroke, so each typed character saves and, on an active channel,
        // pushes the config.
        nameBox.TextChanged += (_, _) =>
        {
            Save();
            if (mic.Active) App.Current.X32.PushChannelConfig(mic);
        };
        // Ensemble only changes the model and the save; nothing is pushed to the mixer.
        ensembleBox.SelectionChanged += (_, _) => { Save(); };
        // A named method, not a lambda, so PopulateBackupDropdown can detach and reattach it.
        backupBox.SelectionChanged += OnBackupSelectionChanged;
        iconCombo.SelectionChanged += (_, _) =>
        {
            Save();
            if (mic.Active) App.Current.X32.PushChannelConfig(mic);
        };

        // Rebuilt every time the list opens, so backups chosen in other rows since the last build
        // drop out of this row's choices.
        backupBox.DropDownOpened += (_, _) =>
        {
            PopulateBackupDropdown(mic.ChannelId, backupBox);
        };

        // Initial fill; at this point the used set reflects only rows built earlier in the loop.
        PopulateBackupDropdown(mic.ChannelId, backupBox);
        return row;
    }

    /// <summary>
    /// Lists every other channel that is active and not already chosen as another row's backup, and
    /// also always keeps this channel's saved backup, which it reselects. Example: if the ch/01 row
    /// has ch/05 selected, the ch/02 list omits ch/05, while the ch/01 list still shows and selects
    /// it.
    /// </summary>
    private void PopulateBackupDropdown(string channelId, ComboBox backupBox)
    {
        var used = GetUsedBackupIds(channelId);
        // Taken from the model rather than from the control, because Items.Clear below discards
        // the control's current selection.
        var persistedBackupId = Mics.FirstOrDefault(m => m.ChannelId == channelId)?.BackupChannelId;

        // Detached so that clearing and reselecting do not call Save and start a save for each
        // intermediate selection.
        backupBox.SelectionChanged -= OnBackupSelectionChanged;
        backupBox.Items.Clear();

        // An empty Tag marks "(None)": Save stores it as an empty BackupChannelId and
        // GetUsedBackupIds ignores it.
        var noneItem = new ComboBoxItem { Content = "(None)", Tag = "" };
        backupBox.Items.Add(noneItem);

        var persistedFound = false;
        foreach (var other in Mics)
        {
            if (other.ChannelId == channelId) continue;
            // A channel already used as a backup elsewhere is hidden unless it is this row's own
            // saved backup.
            if (used.Contains(other.ChannelId) && other.ChannelId != persistedBackupId) continue;
            // Inactive channels are hidden unless one is this row's saved backup, so an existing
            // choice is still shown after its channel is deactivated.
            if (!other.Active && other.ChannelId != persistedBackupId) continue;

            // Example: channel "ch/05" named "Vox" shows as "Ch 05: Vox"; with a blank name it
            // shows as just "Ch 05".
            var otherLabel = string.IsNullOrWhiteSpace(other.Name)
                ? FormatChannelId(other.ChannelId)
                : $"{FormatChannelId(other.ChannelId)}: {other.Name}";
            var item = new ComboBoxItem { Content = otherLabel, Tag = other.ChannelId };
            backupBox.Items.Add(item);

            if (other.ChannelId == persistedBackupId)
            {
                backupBox.SelectedItem = item;
                persistedFound = true;
            }
        }

        // Covers a null or empty saved id and one that matches no channel. The model keeps that
        // value until the next Save, which then stores an empty string.
        if (!persistedFound)
            backupBox.SelectedItem = noneItem;

        backupBox.SelectionChanged += OnBackupSelectionChanged;
    }

    /// <summary>
    /// Any backup pick rewrites every row through Save, not only the row that changed.
    /// </summary>
    private void OnBackupSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Save();
    }

    /// <summary>
    /// Collects the backups currently selected in other rows' controls, skipping the given
    /// channel's own row and the "(None)" item. Lookups in the returned set ignore case.
    /// </summary>
    private HashSet<string> GetUsedBackupIds(string excludeChannelId)
    {
        var used = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var r in _rows)
        {
            if (r.ChannelId == excludeChannelId) continue;
            if (r.BackupBox.SelectedItem is ComboBoxItem item && item.Tag is string bid && !string.IsNullOrEmpty(bid))
                used.Add(bid);
        }
        return used;
    }

    // ---------------------------------------------------------------
    //  DCA Assignment card
    // ---------------------------------------------------------------

    private StackPanel BuildDcaCard()
    {
        var wrapper = new StackPanel { Margin = new Thickness(0, 0, 0, 40) };
        var expanded = false;
        // The DCA body starts collapsed, matching the ► arrow and expanded = false.
        var body = new StackPanel { Visibility = Visibility.Collapsed };

        var arrowLabel = new TextBlock
        {
            Text = "►", FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            Margin = new Thickness(0, 0, 8, 0),
        };

        var toggleBtn = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    arrowLabel,
                    new TextBlock
                    {
                        Text = "DCA Assignment",
                        Style = (Style)Application.Current.Resources["CardHeadingStyle"],
                    },
                },
            },
        };

        toggleBtn.Click += (_, _) =>
        {
            expanded = !expanded;
            body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            arrowLabel.Text = expanded ? "▼" : "►";
        };
        wrapper.Children.Add(toggleBtn);

        wrapper.Children.Add(new TextBlock
        {
            Text = "Select a DCA group, then check which active channels belong to it.",
            Style = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        var selectorRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 16),
        };

        selectorRow.Children.Add(new TextBlock
        {
            Text = "DCA Group:",
            Style = (Style)Application.Current.Resources["LabelStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });

        _dcaSelector = new ComboBox { MinWidth = 220 };
        ApplyComboStyle(_dcaSelector);

        var dcas = App.Current.Settings.X32Dcas;
        // Always adds eight items with item i for DCA i + 1, which is why the DCA 7 item is
        // reached as Items[6] below. Example: a settings entry for DCA 3 labelled "Brass" shows as
        // "DCA 3 — Brass".
        for (var i = 0; i < 8; i++)
        {
            var num = i + 1;
            var dcaLabel = dcas.FirstOrDefault(d => d.DcaNumber == num)?.DcaLabel ?? DcaDefaultNames[i];
            _dcaSelector.Items.Add(new ComboBoxItem { Content = $"DCA {num} — {dcaLabel}", Tag = num });
        }

        var userLabelWrapper = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(16, 0, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        userLabelWrapper.Children.Add(new TextBlock
        {
            Text = "Label:",
            Style = (Style)Application.Current.Resources["LabelStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        // Only DCA 7's label is editable, up to 20 characters; the text is set here before the
        // TextChanged handler is attached, so construction does not trigger a save.
        _dcaUserLabelBox = MakeInlineTextBox(
            dcas.FirstOrDefault(d => d.DcaNumber == 7)?.DcaLabel ?? "User Defined", 20);
        _dcaUserLabelBox.MinWidth = 150;
        _dcaUserLabelBox.TextChanged += (_, _) =>
        {
            // With no DCA 7 entry in settings, edits change only the text box and are neither
            // stored nor shown in the selector.
            var userDca = App.Current.Settings.X32Dcas.FirstOrDefault(d => d.DcaNumber == 7);
            if (userDca is not null)
            {
                userDca.DcaLabel = _dcaUserLabelBox.Text;
                // Updates the selector item in place, so the new label appears without rebuilding
                // the item list.
                if (_dcaSelector.Items[6] is ComboBoxItem comboItem)
                    comboItem.Content = $"DCA 7 — {_dcaUserLabelBox.Text}";
                Save();
            }
        };
        userLabelWrapper.Children.Add(_dcaUserLabelBox);

        selectorRow.Children.Add(_dcaSelector);
        selectorRow.Children.Add(userLabelWrapper);

        _dcaChannelList = new StackPanel();
        _dcaSelector.SelectionChanged += (_, _) =>
        {
            if (_dcaSelector.SelectedItem is ComboBoxItem { Tag: int num })
            {
                _activeDca = num;
                // The label editor is shown only while DCA 7 is selected.
                userLabelWrapper.Visibility = num == 7 ? Visibility.Visible : Visibility.Collapsed;
                RefreshDcaChannelList();
            }
        };
        // Set after the handler is attached, so the handler fires once during construction and
        // fills the channel list for DCA 1, even though the card is collapsed.
        _dcaSelector.SelectedIndex = 0;

        body.Children.Add(selectorRow);
        body.Children.Add(_dcaChannelList);
        wrapper.Children.Add(body);
        return wrapper;
    }

    /// <summary>
    /// Rebuilds the list from scratch for _activeDca, listing only channels whose Active flag is
    /// set in the model. It runs only on selector changes, so activation changed in the mic card
    /// appears here the next time a DCA is selected.
    /// </summary>
    private void RefreshDcaChannelList()
    {
        _dcaChannelList!.Children.Clear();
        var dca = App.Current.Settings.X32Dcas.FirstOrDefault(d => d.DcaNumber == _activeDca);
        // A DCA number with no settings entry leaves the list completely empty, with no header or
        // message.
        if (dca is null) return;

        // Memberships of inactive channels stay in dca.ChannelIds; those channels are just not
        // listed, so they cannot be unchecked here.
        var activeMics = Mics.Where(m => m.Active).ToList();
        if (activeMics.Count == 0)
        {
            _dcaChannelList.Children.Add(new TextBlock
            {
                Text = "No active channels. Enable channels in Mic Assignment above.",
                Style = (Style)Application.Current.Resources["MetaStyle"],
                Margin = new Thickness(0, 8, 0, 0),
            });
            return;
        }

        // Header
        var hdr = new Grid { Height = 28, Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"] };
        // The header and each row use the same 44 / 80 / star columns so checkbox, channel and
        // name line up.
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        void DcaHeader(string text, int col)
        {
            var tb = new TextBlock
            {
                Text = text,
                Style = (Style)Application.Current.Resources["MetaStyle"],
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                FontWeight = FontWeights.SemiBold,
            };
            Grid.SetColumn(tb, col);
            hdr.Children.Add(tb);
        }

        DcaHeader("", 0);
        DcaHeader("Channel", 1);
        DcaHeader("Name", 2);
        _dcaChannelList.Children.Add(hdr);

        var alt = false;
        foreach (var mic in activeMics)
        {
            var row = new Grid { Height = 32, Background = alt ? new SolidColorBrush(Color.FromArgb(15, 255, 255, 255)) : Brushes.Transparent };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The initial state is set before the handlers are attached, so building the list does
            // not save.
            var cb = new CheckBox
            {
                IsChecked = dca.ChannelIds.Contains(mic.ChannelId),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            cb.Checked += (_, _) =>
            {
                // Guards against adding the same channel twice to one DCA.
                if (!dca.ChannelIds.Contains(mic.ChannelId))
                    dca.ChannelIds.Add(mic.ChannelId);
                Save();
            };
            cb.Unchecked += (_, _) =>
            {
                // Removing a channel that is not in the list leaves it unchanged; Save still runs.
                dca.ChannelIds.Remove(mic.ChannelId);
                Save();
            };

            var idLabel = new TextBlock
            {
                Text = FormatChannelId(mic.ChannelId),
                Style = (Style)Application.Current.Resources["MetaStyle"],
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
            };

            // Falls back to the mic's Label when no name has been entered.
            var nameLabel = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(mic.Name) ? mic.Label : mic.Name,
                Style = (Style)Application.Current.Resources["LabelStyle"],
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
            };

            Grid.SetColumn(cb, 0);
            Grid.SetColumn(idLabel, 1);
            Grid.SetColumn(nameLabel, 2);
            row.Children.Add(cb);
            row.Children.Add(idLabel);
            row.Children.Add(nameLabel);

            _dcaChannelList.Children.Add(row);
            alt = !alt;
        }
    }

    // ---------------------------------------------------------------
    //  IP Address card
    // ---------------------------------------------------------------

    private StackPanel BuildIpCard()
    {
        var wrapper = new StackPanel { Margin = new Thickness(0, 0, 0, 32) };
        var expanded = false;
        // Collapsed at start, like the DCA card.
        var body = new StackPanel { Visibility = Visibility.Collapsed };

        var arrowLabel = new TextBlock
        {
            Text = "►", FontSize = 10, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["TextMutedBrush"],
            Margin = new Thickness(0, 0, 8, 0),
        };

        var toggleBtn = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(0),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    arrowLabel,
                    new TextBlock
                    {
                        Text = "IP Address",
                        Style = (Style)Application.Current.Resources["CardHeadingStyle"],
                    },
                },
            },
        };

        toggleBtn.Click += (_, _) =>
        {
            expanded = !expanded;
            body.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            arrowLabel.Text = expanded ? "▼" : "►";
        };
        wrapper.Children.Add(toggleBtn);

        wrapper.Children.Add(new TextBlock
        {
            Text = "CueDirector will try to locate your X32/M32 automatically. If auto-scan fails, enter the IP address manually.",
            Style = (Style)Application.Current.Resources["LabelStyle"],
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 12),
        };

        row.Children.Add(new TextBlock
        {
            Text = "X32 IP Address",
            Style = (Style)Application.Current.Resources["LabelStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });

        // The saved address is placed in the box before TextChanged is attached, so showing it
        // does not save again.
        _ipAddressBox = MakeInlineTextBox(App.Current.Settings.X32IpAddress, 64);
        _ipAddressBox.Width = 180;
        _ipAddressBox.Margin = new Thickness(4, 3, 12, 3);
        // Stores and saves the trimmed text on every keystroke but does not connect; connecting
        // waits for LostFocus, so half-typed addresses are never tried.
        _ipAddressBox.TextChanged += (_, _) =>
        {
            App.Current.Settings.X32IpAddress = _ipAddressBox.Text.Trim();
            _ = App.Current.SaveSettingsAsync();
        };
        _ipAddressBox.LostFocus += (_, _) =>
        {
            var ip = _ipAddressBox.Text.Trim();
            // An address that is empty after trimming is not passed to Connect.
            if (ip.Length > 0) App.Current.X32.Connect(ip);
        };
        row.Children.Add(_ipAddressBox);

        var scanBtn = new Button
        {
            Content = "Scan Network",
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
        };
        // The returned task is discarded; the button is passed in so the scan can disable it while
        // running.
        scanBtn.Click += (_, _) => _ = ScanForX32Async(scanBtn);
        row.Children.Add(scanBtn);

        _ipStatusLabel = new TextBlock
        {
            Style = (Style)Application.Current.Resources["MetaStyle"],
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Shows the current state once; after that, the connection event keeps the label current.
        UpdateConnectionStatusLabel(App.Current.X32.IsConnected);

        // Dispatcher.Invoke runs the update on this control's UI thread, whichever thread raises
        // ConnectionStateChanged, and blocks that thread until the update finishes.
        void OnConnectionChanged(bool connected)
        {
            Dispatcher.Invoke(() => UpdateConnectionStatusLabel(connected));
        }

        App.Current.X32.ConnectionStateChanged += OnConnectionChanged;
        // Unsubscribing stops the service's event from holding a reference to this control after
        // it leaves the tree.
        Unloaded += (_, _) => App.Current.X32.ConnectionStateChanged -= OnConnectionChanged;

        body.Children.Add(row);
        body.Children.Add(_ipStatusLabel);
        wrapper.Children.Add(body);
        return wrapper;
    }

    /// <summary>
    /// Reports the address saved in settings, not necessarily the one the connection was made to;
    /// an empty saved address shows "Not configured" even when connected.
    /// </summary>
    private void UpdateConnectionStatusLabel(bool connected)
    {
        var ip = App.Current.Settings.X32IpAddress;
        _ipStatusLabel!.Text = string.IsNullOrEmpty(ip)
            ? "Not configured"
            : connected
                ? $"Connected — {ip}"
                : $"Not connected — {ip}";
    }

    private async Task ScanForX32Async(Button scanBtn)
    {
        // Disabled for the duration of the scan so a second click cannot start an overlapping
        // scan.
        scanBtn.IsEnabled = false;
        _ipStatusLabel!.Text = "Scanning network…";

        // The await resumes on the UI thread's synchronization context, so the controls below can
        // be touched directly.
        var found = await X32Service.ScanForDeviceAsync();

        if (found is not null)
        {
            // Assigning Text also runs the box's TextChanged handler, which stores and saves the
            // same trimmed value.
            _ipAddressBox!.Text = found;
            App.Current.Settings.X32IpAddress = found;
            _ = App.Current.SaveSettingsAsync();
            // Connects here directly, because setting the text does not trigger the LostFocus
            // handler that normally connects.
            App.Current.X32.Connect(found);
            _ipStatusLabel.Text = $"Found X32 at {found} — connecting…";
        }
        else
        {
            _ipStatusLabel.Text = "No X32 found. Enter IP address manually.";
        }

        scanBtn.IsEnabled = true;
    }

    // ---------------------------------------------------------------
    //  Helpers
    // ---------------------------------------------------------------

    private static string FormatChannelId(string channelId)
    {
        // Example: "ch/05" becomes "Ch 05", keeping its digits as written, while "auxin/03"
        // becomes "Aux 3" because int.Parse drops the leading zero. Any other id is shown
        // unchanged.
        if (channelId.StartsWith("ch/", System.StringComparison.OrdinalIgnoreCase))
            return "Ch " + channelId[3..];
        if (channelId.StartsWith("auxin/", System.StringComparison.OrdinalIgnoreCase))
            return $"Aux {int.Parse(channelId[6..])}";
        return channelId;
    }

    /// <summary>
    /// Builds an underline-only text box styled from application resources. MaxLength limits what
    /// the user can type, but not text assigned from code.
    /// </summary>
    private static TextBox MakeInlineTextBox(string value, int maxLength) => new()
    {
        Text = value,
        MaxLength = maxLength,
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0, 0, 0, 1),
        BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
        Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
        FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
        FontSize = (double)Application.Current.Resources["FontSizeBody"],
        Padding = new Thickness(6, 4, 6, 4),
        Margin = new Thickness(4, 3, 4, 3),
        VerticalAlignment = VerticalAlignment.Center,
        CaretBrush = (Brush)Application.Current.Resources["TextPrimaryBrush"],
        SelectionBrush = (Brush)Application.Current.Resources["AccentBrush"],
    };

    /// <summary>
    /// Gives combo boxes the shared surface, text and border brushes and the body font from
    /// application resources.
    /// </summary>
    private static void ApplyComboStyle(ComboBox cb)
    {
        cb.Background = (Brush)Application.Current.Resources["SurfaceBrush"];
        cb.Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"];
        cb.BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"];
        cb.FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"];
        cb.FontSize = (double)Application.Current.Resources["FontSizeBody"];
    }

    /// <summary>
    /// Rewrites every registered row into the model, not only the one that changed, matching each
    /// row to the first mic with the same channel id.
    /// </summary>
    private void Save()
    {
        var mics = Mics;
        foreach (var r in _rows)
        {
            var mic = mics.FirstOrDefault(m => m.ChannelId == r.ChannelId);
            if (mic is null) continue;
            mic.Active = r.ActiveBox.IsChecked == true;
            mic.Name = r.NameBox.Text.Length > 12 ? r.NameBox.Text[..12] : r.NameBox.Text;
            mic.Ensemble = r.EnsembleBox.SelectedIndex == 1;
            // When no item is selected the stored backup is left as it is; choosing "(None)"
            // stores an empty string.
            if (r.BackupBox.SelectedItem is ComboBoxItem selectedBackupItem)
                mic.BackupChannelId = selectedBackupItem.Tag as string;
            // Only items carrying an int Tag from IconMap change IconIndex.
            if (r.IconBox.SelectedItem is ComboBoxItem item && item.Tag is int idx) mic.IconIndex = idx;
        }

        // With a show open the show is saved silently; otherwise only the settings are saved,
        // which also covers DCA and IP edits made with no show.
        if (App.Current.CurrentShow is not null)
            _ = App.Current.SilentSaveAsync();
        else
            _ = App.Current.SaveSettingsAsync();
    }
}
