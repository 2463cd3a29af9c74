/*
 * A WPF panel for browsing and editing lighting fixture profiles and pixel strands. Two lists show
 * built-in and custom profiles and a third shows pixel strands, and a single right-hand area
 * switches between an empty state, a read-only profile detail, a profile editor and a pixel strand
 * editor. Editing copies a profile's channels into observable row objects held in _editChannels.
 * Saving rebuilds a new FixtureProfile from those rows, puts it into App.Current.CustomFixtures
 * and writes the library through FixtureLibraryService. The pixel editor offers only start
 * universes whose whole span is free, then writes a PixelStrand into
 * App.Current.Settings.PixelStrands, saves settings and calls App.Current.Pixels.Configure. The
 * fields _selectedProfile, _isCreatingNew and _editingPixelStrandId carry the current selection
 * and edit mode between handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

public partial class FixturesScreen : UserControl
{
    /// <summary>
    /// Profile shown in the detail view. SaveFixture_Click removes it before adding the edited
    /// copy, CancelEdit_Click returns to it, and DeleteFixture_Click sets it back to null. Starting
    /// a new fixture does not clear it, so Cancel returns to whatever was shown before.
    /// </summary>
    private FixtureProfile? _selectedProfile;
    /// <summary>
    /// Set only by ShowEditView (true when no profile was passed) and cleared by ShowDetailView.
    /// When false, SaveFixture_Click treats the save as a replacement of _selectedProfile.
    /// </summary>
    private bool _isCreatingNew;
    /// <summary>
    /// Editor working copy bound to EditChannelGrid. The rows are fresh objects copied from the
    /// profile, so grid edits never touch the stored profile until Save builds a new one.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ChannelEditRow> _editChannels = new();
    /// <summary>
    /// Guid.Empty means the pixel editor is creating a new strand. Any other value identifies the
    /// strand being edited: save and delete look it up by this id, and the universe picker leaves
    /// that strand's own universes out of the taken set.
    /// </summary>
    private System.Guid _editingPixelStrandId = System.Guid.Empty;

    public FixturesScreen()
    {
        InitializeComponent();
        // ItemsSource is assigned before SelectedIndex, so index 0 ("Par Can") is the default type
        // in the editor.
        EditFixtureType.ItemsSource = _fixtureTypeItems;
        EditFixtureType.SelectedIndex = 0;
        EditChannelGrid.ItemsSource = _editChannels;
        RefreshProfileLists();
        RefreshPixelStrandsList();
        ShowEmptyState();
    }

    // ---- List management ----

    private void RefreshProfileLists()
    {
        // Built-in profiles come straight from BuiltInFixtures.All and are never edited or removed
        // here.
        BuiltInListBox.ItemsSource = CueDirector.Models.BuiltInFixtures.All;

        var custom = App.Current.CustomFixtures;
        // Setting ItemsSource to null and then back to the same collection makes the ListBox
        // rebuild its items. Assigning the same instance again without the null step would not
        // refresh it.
        CustomListBox.ItemsSource = null;
        CustomListBox.ItemsSource = custom;
        // The "no custom fixtures" label shows only when the collection is empty.
        NoCustomLabel.Visibility = custom.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshPixelStrandsList()
    {
        // Uses the same null-then-reassign refresh as the profile lists, so changed strands appear
        // after a save or delete.
        var strands = App.Current.Settings.PixelStrands;
        PixelStrandsListBox.ItemsSource = null;
        PixelStrandsListBox.ItemsSource = strands;
        NoPixelStrandsLabel.Visibility = strands.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- View state management ----

    private void ShowEmptyState()
    {
        // Hides the three detail panels and shows only the placeholder label.
        EmptyStateLabel.Visibility = Visibility.Visible;
        DetailView.Visibility = Visibility.Collapsed;
        EditView.Visibility = Visibility.Collapsed;
        PixelEditView.Visibility = Visibility.Collapsed;
    }

    private void ShowDetailView(FixtureProfile profile)
    {
        // Clearing the strand selection and hiding the pixel editor keeps exactly one right-hand
        // panel meaningful when a profile is chosen.
        PixelStrandsListBox.SelectedItem = null;
        PixelEditView.Visibility = Visibility.Collapsed;
        _selectedProfile = profile;
        // Viewing a profile always ends "new fixture" mode, so a later Edit and Save replaces this
        // profile instead of adding one.
        _isCreatingNew = false;

        DetailName.Text = profile.Name;
        DetailMeta.Text = profile.Manufacturer + "  ·  " + profile.ModeName;

        if (profile.IsBuiltIn)
        {
            // Built-in profiles use a brush looked up from resources, and custom profiles use a
            // flat dark grey.
            DetailBadge.Background = (Brush)FindResource("AccentGradientBrush");
            DetailBadgeText.Text = "BUILT-IN";
        }
        else
        {
            DetailBadge.Background = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
            DetailBadgeText.Text = "CUSTOM";
        }

        // Shows the stored ChannelCount. SaveFixture_Click derives it from the highest channel
        // offset, not from the number of rows.
        DetailChannelCount.Text = profile.ChannelCount.ToString();
        DetailFixtureType.Text = FormatFixtureType(profile.FixtureType);

        // Each channel definition is projected into a ChannelDisplayRow, and the list is a
        // snapshot taken when the view is shown.
        DetailChannelGrid.ItemsSource = profile.Channels.Select(ChannelDisplayRow.From).ToList();

        // Gel Colors — only for LED Par built-ins that have RGB channels
        if (profile.FixtureType == FixtureType.LedPar && profile.IsBuiltIn)
        {
            GelColorsSection.Visibility = Visibility.Visible;
            // Gel rows are found by matching fixture instances against the profile's Name.
            RefreshGelList(profile.Name);
        }
        else
        {
            GelColorsSection.Visibility = Visibility.Collapsed;
        }

        // Edit and Delete actions are offered only for custom profiles. The click handlers repeat
        // the IsBuiltIn check as well.
        CustomActionPanel.Visibility = profile.IsBuiltIn ? Visibility.Collapsed : Visibility.Visible;
        EmptyStateLabel.Visibility = Visibility.Collapsed;
        DetailView.Visibility = Visibility.Visible;
        EditView.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the gel swatch list for one profile. With no current show it shows the empty label
    /// and clears the list. Otherwise it takes every instance in Settings.Fixtures whose
    /// ProfileName equals profileName and pairs each with a brush made from its GelColor.
    /// </summary>
    private void RefreshGelList(string profileName)
    {
        if (App.Current.CurrentShow == null)
        {
            NoGelLabel.Visibility = Visibility.Visible;
            GelInstancesList.ItemsSource = null;
            return;
        }
        var rows = App.Current.Settings.Fixtures
            .Where(f => f.ProfileName == profileName)
            .Select(f =>
            {
                SolidColorBrush brush;
                // A null GelColor is shown as white. A string that ColorConverter cannot parse
                // throws, and the catch also falls back to white, so one bad value does not break
                // the list.
                try { brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(f.GelColor ?? "#FFFFFF")); }
                catch { brush = Brushes.White; }
                return new GelInstanceRow { Instance = f, GelBrush = brush };
            })
            .ToList();

        // The empty label also shows when a show is loaded but no instance uses this profile.
        NoGelLabel.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        GelInstancesList.ItemsSource = rows;
    }

    private async void GelColorSwatch_Click(object sender, RoutedEventArgs e)
    {
        // Each swatch button carries its GelInstanceRow in Tag, and any other sender is ignored.
        if (sender is not Button btn || btn.Tag is not GelInstanceRow row) return;
        var dlg = new GelColorPickerWindow(row.Instance.GelColor ?? "#FFFFFF")
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true) return;
        var picked = dlg.SelectedHex;
        // White is stored as null, the same value RefreshGelList treats as white. The comparison
        // is an exact string match, so only the hex exactly as written counts as white.
        row.Instance.GelColor = picked == "#FFFFFF" ? null : picked;
        // Rebuilds the rows so the swatch shows a brush parsed from the new value.
        if (_selectedProfile is not null) RefreshGelList(_selectedProfile.Name);
        // The settings write is started but not awaited, so the handler returns before the save
        // completes.
        _ = App.Current.SaveSettingsAsync();
    }

    /// <summary>
    /// Fills the profile editor. With null it blanks every field and clears the channel rows for a
    /// new profile. With a profile it copies the name, manufacturer, mode, type and every channel
    /// with its value ranges into new edit rows. _selectedProfile is left unchanged on purpose,
    /// because Save and Cancel rely on it.
    /// </summary>
    private void ShowEditView(FixtureProfile? existingProfile)
    {
        PixelStrandsListBox.SelectedItem = null;
        PixelEditView.Visibility = Visibility.Collapsed;
        _isCreatingNew = existingProfile == null;

        if (_isCreatingNew)
        {
            EditViewTitle.Text = "New Custom Fixture";
            EditName.Text = "";
            EditManufacturer.Text = "";
            EditModeName.Text = "";
            // Resets the type box to its first item, "Par Can", for a new profile.
            EditFixtureType.SelectedIndex = 0;
            _editChannels.Clear();
        }
        else
        {
            // The null-forgiving operator is valid because _isCreatingNew is false only when
            // existingProfile is not null.
            EditViewTitle.Text = $"Edit — {existingProfile!.Name}";
            EditName.Text = existingProfile.Name;
            EditManufacturer.Text = existingProfile.Manufacturer;
            EditModeName.Text = existingProfile.ModeName;

            // Select the matching fixture type item.
            EditFixtureType.SelectedItem = _fixtureTypeItems
                .FirstOrDefault(i => i.Value == existingProfile.FixtureType);

            _editChannels.Clear();
            foreach (var ch in existingProfile.Channels)
            {
                // Each channel becomes a new row. Object-initializer values go through the
                // notifying RangeStart and RangeEnd setters.
                var row = new ChannelEditRow
                {
                    ChannelOffset = ch.ChannelOffset,
                    ChannelName   = ch.ChannelName,
                    // Find matching item; fall back to Generic.
                    ChannelTypeItem = ChannelTypeItems.FirstOrDefault(i => i.Value == ch.ChannelType)
                                      ?? ChannelTypeItems.Last(),
                    RangeStart    = ch.RangeStart,
                    RangeEnd      = ch.RangeEnd,
                    IsHidden      = ch.IsHidden
                };
                // Value ranges are copied into new ValueRangeEditRow objects. Each Add raises
                // CollectionChanged, which subscribes the row to that range's End changes.
                foreach (var vr in ch.ValueRanges)
                    row.ValueRanges.Add(new ValueRangeEditRow { Name = vr.Name, Start = vr.Start, End = vr.End });
                _editChannels.Add(row);
            }
        }

        EmptyStateLabel.Visibility = Visibility.Collapsed;
        DetailView.Visibility = Visibility.Collapsed;
        EditView.Visibility = Visibility.Visible;

        // Focus is deferred through the dispatcher because EditView was collapsed until just now.
        // Focusing an element that has not yet become visible fails. Func<bool> matches Focus,
        // which returns bool.
        Dispatcher.BeginInvoke(new Func<bool>(() => EditName.Focus()));
    }

    // ---- List selection ----

    private void BuiltInListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the other list fires its SelectionChanged with a null item, which fails the
        // type check, so the two handlers do not call each other in a loop.
        if (BuiltInListBox.SelectedItem is FixtureProfile profile)
        {
            CustomListBox.SelectedItem = null;
            ShowDetailView(profile);
        }
    }

    private void CustomListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CustomListBox.SelectedItem is FixtureProfile profile)
        {
            BuiltInListBox.SelectedItem = null;
            ShowDetailView(profile);
        }
    }

    /// <summary>
    /// Clears both profile selections but not _selectedProfile, so cancelling a new fixture returns
    /// to the last viewed profile.
    /// </summary>
    private void NewFixtureButton_Click(object sender, RoutedEventArgs e)
    {
        BuiltInListBox.SelectedItem = null;
        CustomListBox.SelectedItem = null;
        ShowEditView(null);
    }

    /// <summary>
    /// Clears all three lists before opening a blank strand editor.
    /// </summary>
    private void NewPixelsButton_Click(object sender, RoutedEventArgs e)
    {
        BuiltInListBox.SelectedItem = null;
        CustomListBox.SelectedItem = null;
        PixelStrandsListBox.SelectedItem = null;
        ShowPixelEditView(null);
    }

    // ---- Pixel Strands management ----

    private void PixelStrandsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Null selections are ignored, which also happens when other code clears this list.
        if (PixelStrandsListBox.SelectedItem is not PixelStrand strand) return;
        BuiltInListBox.SelectedItem = null;
        CustomListBox.SelectedItem = null;
        ShowPixelEditView(strand);
    }

    /// <summary>
    /// Shows the pixel strand editor for an existing strand or, given null, a new one.
    /// _editingPixelStrandId is set before RebuildPixelUniverseOptions runs, so the strand's own
    /// universes count as free. Adapters are listed before the saved adapter is matched.
    /// </summary>
    private void ShowPixelEditView(PixelStrand? existing)
    {
        EmptyStateLabel.Visibility = Visibility.Collapsed;
        DetailView.Visibility = Visibility.Collapsed;
        EditView.Visibility = Visibility.Collapsed;
        PixelEditView.Visibility = Visibility.Visible;

        _editingPixelStrandId = existing?.Id ?? System.Guid.Empty;
        PixelEditErrorLabel.Visibility = Visibility.Collapsed;
        // Delete is offered only for a strand that already exists.
        DeletePixelStrandButton.Visibility = existing == null ? Visibility.Collapsed : Visibility.Visible;

        PixelEditViewTitle.Text = existing == null ? "New Pixels" : $"Edit — {existing.Name}";
        PixelEditName.Text = existing?.Name ?? "";

        // Both combo boxes are rebuilt on every open. Index 1 must stay RGBW and Right to Left,
        // because SelectedPixelType and the save code decode the choice by index.
        PixelEditType.Items.Clear();
        PixelEditType.Items.Add("RGB");
        PixelEditType.Items.Add("RGBW");
        // For a new strand existing is null, the comparison is false, and the default is index 0,
        // RGB.
        PixelEditType.SelectedIndex = existing?.PixelType == PixelType.Rgbw ? 1 : 0;

        PixelEditOrder.Items.Clear();
        PixelEditOrder.Items.Add("Left to Right");
        PixelEditOrder.Items.Add("Right to Left");
        PixelEditOrder.SelectedIndex = existing?.PixelOrder == PixelOrder.RightToLeft ? 1 : 0;

        PixelEditCount.Text = existing == null ? "" : existing.PixelCount.ToString();

        PopulatePixelAdapters();
        // Rebuilds against the count and type just written into the controls, so the offered
        // universes match this strand.
        RebuildPixelUniverseOptions();               // fills/rebuilds the universe dropdown for this pixel count

        // Pre-select the strand's current universe and adapter when editing.
        if (existing != null)
        {
            // Universe items are boxed ints, so matching is by value. If the saved start universe
            // is no longer free, nothing is selected, and Save asks for a choice.
            foreach (var item in PixelEditUniverse.Items)
                if (item is int u && u == existing.StartUniverse) { PixelEditUniverse.SelectedItem = item; break; }
            // The saved adapter is matched by IP ignoring case. If that interface is not currently
            // up, or has no IPv4 address, it is not listed and stays unselected.
            foreach (var item in PixelEditAdapter.Items)
                if (item is PixelNicEntry nic &&
                    string.Equals(nic.IpAddress, existing.NetworkAdapterIp, System.StringComparison.OrdinalIgnoreCase))
                { PixelEditAdapter.SelectedItem = item; break; }
            // Refreshes the span text after the saved start universe has been selected.
            UpdatePixelUniverseSpanLabel();
        }
    }

    private void CancelPixelEdit_Click(object sender, RoutedEventArgs e)
    {
        // Clears the strand selection so the same strand can be reopened by clicking it again.
        PixelStrandsListBox.SelectedItem = null;
        ShowEmptyState();
    }

    private void DeletePixelStrand_Click(object sender, RoutedEventArgs e)
    {
        // Only an existing strand can be deleted. A strand that has already gone from the list is
        // silently ignored.
        if (_editingPixelStrandId == System.Guid.Empty) return;
        var strands = App.Current.Settings.PixelStrands;
        var strand = strands.FirstOrDefault(s => s.Id == _editingPixelStrandId);
        if (strand == null) return;

        var confirm = MessageBox.Show(Window.GetWindow(this),
            $"Delete pixel strand \"{strand.Name}\"?",
            "Delete Strand", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // The strand is removed before the save and before Configure, so both see the shortened
        // list.
        strands.Remove(strand);
        _ = App.Current.SaveSettingsAsync();
        // Configure is called after the list change so the pixel output is set up from the
        // remaining strands.
        App.Current.Pixels.Configure();
        RefreshPixelStrandsList();
        PixelStrandsListBox.SelectedItem = null;
        ShowEmptyState();
    }

    /// <summary>
    /// Channel type choices in dropdown order, each with its display text. Lookups match on Value.
    /// Generic must remain last, because ShowEditView uses Last() as its fallback.
    /// </summary>
    public static readonly ChannelTypeItem[] ChannelTypeItems =
    [
        new(ChannelType.Dimmer,     "Dimmer"),
        new(ChannelType.Shutter,    "Shutter"),
        new(ChannelType.Red,        "Red"),
        new(ChannelType.Green,      "Green"),
        new(ChannelType.Blue,       "Blue"),
        new(ChannelType.Amber,      "Amber"),
        new(ChannelType.White,      "White"),
        new(ChannelType.WarmWhite,  "Warm White"),
        new(ChannelType.ColdWhite,  "Cold White"),
        new(ChannelType.Pan,        "Pan"),
        new(ChannelType.Tilt,       "Tilt"),
        new(ChannelType.PanFine,    "Pan Fine"),
        new(ChannelType.TiltFine,   "Tilt Fine"),
        new(ChannelType.Gobo,       "Gobo"),
        new(ChannelType.ColorWheel, "Color Wheel"),
        new(ChannelType.Strobe,     "Strobe"),
        new(ChannelType.Focus,      "Focus"),
        new(ChannelType.Zoom,       "Zoom"),
        new(ChannelType.Iris,       "Iris"),
        new(ChannelType.Speed,      "Speed"),
        new(ChannelType.Rotate,     "Rotate"),
        new(ChannelType.Prism,      "Prism"),
        new(ChannelType.Macro,      "Macro"),
        new(ChannelType.Reset,      "Reset"),
        new(ChannelType.Generic,    "Generic"),
    ];

    /// <summary>
    /// Fixture type choices for the editor. It is not a full list of FixtureType: Fresnel,
    /// Ellipsoidal and Followspot appear in FormatFixtureType but not here, so editing a profile
    /// with one of those types saves it as Generic.
    /// </summary>
    private static readonly FixtureTypeItem[] _fixtureTypeItems =
    [
        new(FixtureType.ParCan,         "Par Can"),
        new(FixtureType.LedPar,         "LED Par"),
        new(FixtureType.RGBPar,         "RGB Par"),   // grandMA2 imports give RGB Par / Spot:
        new(FixtureType.Spot,           "Spot"),      // listed so editing keeps the type
        new(FixtureType.StripLight,     "Strip Light"),
        new(FixtureType.MovingHeadSpot, "Moving Head Spot"),
        new(FixtureType.MovingHeadWash, "Moving Head Wash"),
        new(FixtureType.Generic,        "Generic"),
    ];

    /// <summary>
    /// Pairs a ChannelType with its label. ToString returns the label, so a combo box shows
    /// readable text without a template. As a record it compares by value.
    /// </summary>
    public sealed record ChannelTypeItem(ChannelType Value, string Display)
    {
        /// <summary>
        /// Returns Display so the combo box shows the label, not the record's generated text.
        /// </summary>
        public override string ToString() => Display;
    }

    // ---- Row view models (DataGrid needs observable + INPC on first-class row types) ----

    private sealed class ChannelDisplayRow
    {
        /// <summary>
        /// Read-only row shown in the detail grid, built once per channel by From. Every value is
        /// set through init and no change notification is raised.
        /// </summary>
        public int ChannelOffset { get; init; }
        public string ChannelName { get; init; } = "";
        public string ChannelType { get; init; } = "";
        public string RangeDisplay { get; init; } = "";      // "16 – 31"
        public string SubRangeCount { get; init; } = "";     // "3 ranges" on the collapsed row
        public bool HasRanges { get; init; }
        /// <summary>
        /// Holds the definition's own ValueRanges list by reference rather than a copy.
        /// </summary>
        public List<ChannelValueRange> SubValueRanges { get; init; } = new();

        /// <summary>
        /// Formats one channel for display. The type shows the enum identifier (for example
        /// "WarmWhite"), and a range of 16 to 31 shows as "16 – 31". A channel with 3 value ranges
        /// gets "3 ranges" and HasRanges true. With none, the count text is empty and HasRanges is
        /// false.
        /// </summary>
        public static ChannelDisplayRow From(FixtureChannelDefinition ch) => new()
        {
            ChannelOffset = ch.ChannelOffset,
            ChannelName   = ch.ChannelName,
            ChannelType   = ch.ChannelType.ToString(),
            RangeDisplay  = $"{ch.RangeStart} – {ch.RangeEnd}",
            SubRangeCount = ch.ValueRanges.Count > 0 ? $"{ch.ValueRanges.Count} ranges" : "",
            HasRanges     = ch.ValueRanges.Count > 0,
            SubValueRanges = ch.ValueRanges
        };
    }

    /// <summary>
    /// Links one fixture instance to its swatch brush in the gel list.
    /// </summary>
    private sealed class GelInstanceRow
    {
        /// <summary>
        /// InstanceName and AddressDisplay are read from this instance on each get.
        /// </summary>
        public required FixtureInstance Instance { get; init; }
        public string InstanceName => Instance.InstanceName;
        /// <summary>
        /// Universe 2 with start address 17 shows as "U2 / A17".
        /// </summary>
        public string AddressDisplay => $"U{Instance.Universe} / A{Instance.StartAddress}";
        public SolidColorBrush GelBrush { get; set; } = System.Windows.Media.Brushes.White;
    }

    /// <summary>
    /// Editable channel row bound to EditChannelGrid. Only RangeStart, RangeEnd, IsExpanded and the
    /// values derived from them raise PropertyChanged. ChannelOffset, ChannelName, ChannelTypeItem
    /// and IsHidden are plain properties, so values the code changes after binding do not refresh
    /// the grid.
    /// </summary>
    public sealed class ChannelEditRow : INotifyPropertyChanged
    {
        public int ChannelOffset { get; set; }
        public string ChannelName { get; set; } = "";
        public ChannelTypeItem? ChannelTypeItem { get; set; }
        public bool IsHidden { get; set; }

        private int _rangeStart;
        /// <summary>
        /// Besides itself, raises HasCustomRange and RangeStartDisplay, which both read
        /// _rangeStart.
        /// </summary>
        public int RangeStart { get => _rangeStart; set { _rangeStart = value; Notify(); Notify(nameof(HasCustomRange)); Notify(nameof(RangeStartDisplay)); } }
        private int _rangeEnd;
        /// <summary>
        /// Also raises CanAddRange, because the ceiling for new value ranges depends on _rangeEnd.
        /// </summary>
        public int RangeEnd { get => _rangeEnd; set { _rangeEnd = value; Notify(); Notify(nameof(HasCustomRange)); Notify(nameof(RangeEndDisplay)); Notify(nameof(CanAddRange)); } }
        // Master row shows its own start/end; when sub-ranges exist those carry the real per-range
        // values, so the master reads "---" rather than 0 →255 (which is just a placeholder).
        public string RangeStartDisplay => ValueRanges.Count > 0 ? "---" : _rangeStart.ToString();
        /// <summary>
        /// Shows "---" while any value ranges exist, matching RangeStartDisplay.
        /// </summary>
        public string RangeEndDisplay => ValueRanges.Count > 0 ? "---" : _rangeEnd.ToString();
        /// <summary>
        /// False only for the full default span 0 to 255 with no value ranges. For example, 0 to
        /// 127, or any row with one range, gives true.
        /// </summary>
        public bool HasCustomRange => _rangeStart != 0 || _rangeEnd != 255 || ValueRanges.Count > 0;
        /// <summary>
        /// A new range fits only while the highest existing End is below RangeEnd, capped at 255.
        /// For example, with RangeEnd 255 and ranges ending at 9 and 19, this is true. Once a range
        /// ends at 255 it is false, and a RangeEnd of 300 is treated as 255.
        /// </summary>
        public bool CanAddRange => ValueRanges.Count == 0 || ValueRanges.Max(r => r.End) < Math.Min(_rangeEnd, 255);

        /// <summary>
        /// Get-only, so the CollectionChanged subscription made in the constructor always covers
        /// the live collection.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ValueRangeEditRow> ValueRanges { get; } = new();

        private bool _isExpanded;
        /// <summary>
        /// Toggled by ToggleExpand_Click and forced to true when a value range is added.
        /// </summary>
        public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; Notify(nameof(IsExpanded)); } }

        public ChannelEditRow()
        {
            // The constructor body runs before any object-initializer or ShowEditView code adds
            // ranges, so every added range is subscribed.
            ValueRanges.CollectionChanged += OnValueRangesCollectionChanged;
        }

        /// <summary>
        /// Subscribes to ranges listed in NewItems and unsubscribes those in OldItems. It then
        /// raises every property that depends on the range count, so the add button and the "---"
        /// displays update.
        /// </summary>
        private void OnValueRangesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.NewItems != null)
                foreach (ValueRangeEditRow r in args.NewItems)
                    r.PropertyChanged += OnValueRangeChanged;
            if (args.OldItems != null)
                foreach (ValueRangeEditRow r in args.OldItems)
                    r.PropertyChanged -= OnValueRangeChanged;
            Notify(nameof(CanAddRange));
            Notify(nameof(HasCustomRange));
            Notify(nameof(RangeStartDisplay));
            Notify(nameof(RangeEndDisplay));
        }

        /// <summary>
        /// Only End feeds CanAddRange, so changes to Name and Start are ignored here.
        /// </summary>
        private void OnValueRangeChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ValueRangeEditRow.End))
                Notify(nameof(CanAddRange));
        }

        // Save path uses this to map back to the shared ChannelType enum.
        public ChannelType ChannelType => ChannelTypeItem?.Value ?? ChannelType.Generic;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills p with the calling property's name when no name is passed.
        /// </summary>
        private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));
    }

    /// <summary>
    /// One named value sub-range of a channel, editable in the expanded row. It starts as 0 to 255
    /// with an empty name, though AddValueRange_Click always sets Start and End.
    /// </summary>
    public sealed class ValueRangeEditRow : INotifyPropertyChanged
    {
        private string _name = "";
        public string Name { get => _name; set { _name = value; Notify(); } }

        private int _start;
        public int Start { get => _start; set { _start = value; Notify(); } }

        private int _end = 255;
        public int End { get => _end; set { _end = value; Notify(); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new(p));
    }

    /// <summary>
    /// Pairs a FixtureType with its label. ToString feeds the combo box, and SaveFixture_Click
    /// reads Value from the selected item.
    /// </summary>
    private sealed record FixtureTypeItem(FixtureType Value, string Display)
    {
        public override string ToString() => Display;
    }

    // ---- Editor row management ----

    private void AddChannel_Click(object sender, RoutedEventArgs e)
    {
        // Auto-assign the next offset.
        int nextOffset = _editChannels.Count > 0 ? _editChannels.Max(c => c.ChannelOffset) + 1 : 1;
        // The offset is one more than the highest existing offset, not the row count: offsets 1, 2
        // and 5 give 6, and an empty editor starts at 1.
        var row = new ChannelEditRow { ChannelOffset = nextOffset };
        _editChannels.Add(row);
        // Deferred so the grid has generated the new row before it scrolls to it and starts
        // editing its second column (index 1).
        Dispatcher.BeginInvoke(new Action(() =>
        {
            EditChannelGrid.ScrollIntoView(row);
            EditChannelGrid.SelectedItem = row;
            var col = EditChannelGrid.Columns[1];
            EditChannelGrid.CurrentCell = new DataGridCellInfo(row, col);
            EditChannelGrid.BeginEdit();
        }));
    }

    private void RemoveChannel_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row it belongs to, and any other sender does nothing.
        if (sender is Button { Tag: ChannelEditRow row })
            _editChannels.Remove(row);
    }

    private void ToggleExpand_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ChannelEditRow row })
            row.IsExpanded = !row.IsExpanded;
    }

    /// <summary>
    /// Appends a value range that starts after the last one and spans at most ten values, within
    /// the channel's RangeEnd. The first range starts at RangeStart. With 0 to 255 this gives 0–9,
    /// then 10–19. If the last range ends at 250, the next is 251–255.
    /// </summary>
    private void AddValueRange_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ChannelEditRow row }) return;
        // Stops when the channel's span is already used up to its end, as computed by CanAddRange.
        if (!row.CanAddRange) return;
        // The start is capped at RangeEnd, so the new range never begins beyond the channel's end.
        int start = row.ValueRanges.Count > 0 ? Math.Min(row.ValueRanges.Max(r => r.End) + 1, row.RangeEnd) : row.RangeStart;
        int end = Math.Min(row.RangeEnd, start + 9);
        // Both ends are clamped to the DMX value range 0 to 255 after the span is worked out.
        start = Math.Clamp(start, 0, 255);
        end = Math.Clamp(end, 0, 255);
        row.ValueRanges.Add(new ValueRangeEditRow { Start = start, End = end });
        // Expands the row so the new range is visible for editing.
        row.IsExpanded = true;
    }

    private void RemoveValueRange_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds only the range, so the owning channel is found by searching the rows, and
        // the search stops at the first match.
        if (sender is not Button { Tag: ValueRangeEditRow vr }) return;
        foreach (var ch in _editChannels)
            if (ch.ValueRanges.Contains(vr)) { ch.ValueRanges.Remove(vr); break; }
    }

    /// <summary>
    /// Validates the name, removes the profile being replaced, builds a new FixtureProfile from the
    /// editor fields and rows, adds it and saves the library. It then shows the new profile in the
    /// detail view.
    /// </summary>
    private async void SaveFixture_Click(object sender, RoutedEventArgs e)
    {
        // Commits any cell still being edited so the typed value reaches its row before the rows
        // are read.
        EditChannelGrid.CommitEdit(DataGridEditingUnit.Row, true);

        string name = EditName.Text.Trim();
        // The empty-name check runs before anything is removed, so a failed validation leaves the
        // library untouched.
        if (string.IsNullOrEmpty(name))
        {
            MessageBox.Show("Fixture name cannot be empty.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Remove the old profile being edited (by reference) so duplicate-name checks pass.
        if (!_isCreatingNew && _selectedProfile != null)
            App.Current.CustomFixtures.Remove(_selectedProfile);

        // Each row becomes a new FixtureChannelDefinition with copied value ranges, ordered by
        // offset whatever the grid order. A row with no type selected becomes Generic.
        var channels = _editChannels
            .Select(r => new FixtureChannelDefinition
            {
                ChannelOffset  = r.ChannelOffset,
                ChannelName    = r.ChannelName,
                ChannelType    = r.ChannelTypeItem?.Value ?? ChannelType.Generic,
                RangeStart     = r.RangeStart,
                RangeEnd       = r.RangeEnd,
                IsHidden       = r.IsHidden,
                ValueRanges    = r.ValueRanges.Select(v => new ChannelValueRange
                {
                    Name  = v.Name,
                    Start = v.Start,
                    End   = v.End
                }).ToList()
            })
            .OrderBy(c => c.ChannelOffset)
            .ToList();

        // ChannelCount is the highest offset, not the row count: offsets 1, 2 and 5 give 5, and no
        // channels give 0. A type outside the combo list falls back to Generic.
        var profile = new FixtureProfile
        {
            Name        = name,
            Manufacturer = EditManufacturer.Text.Trim(),
            ModeName    = EditModeName.Text.Trim(),
            FixtureType = (EditFixtureType.SelectedItem as FixtureTypeItem)?.Value ?? FixtureType.Generic,
            ChannelCount = channels.Count > 0 ? channels.Max(c => c.ChannelOffset) : 0,
            IsBuiltIn   = false,
            Channels    = channels
        };

        App.Current.CustomFixtures.Add(profile);
        // Points the selection at the new instance so a later Edit or Delete targets it, not the
        // removed original.
        _selectedProfile = profile;

        // A failed write is only reported. The in-memory library keeps the change and the screen
        // still moves on to the detail view.
        try
        {
            await FixtureLibraryService.SaveAsync(App.Current.CustomFixtures);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this),
                $"Failed to save the fixture library:\n{ex.Message}",
                "Save Fixture", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        RefreshProfileLists();
        CustomListBox.SelectedItem = profile;
        // ShowDetailView also resets _isCreatingNew and hides the editor.
        ShowDetailView(profile);
    }

    private void CancelEdit_Click(object sender, RoutedEventArgs e)
    {
        // Leaves the editor without saving. The edit rows are discarded, because the next
        // ShowEditView clears them.
        if (_selectedProfile != null)
            ShowDetailView(_selectedProfile);
        else
            ShowEmptyState();
    }

    /// <summary>
    /// Maps a fixture type to its detail-view label. Values without a case, such as RGBPar or Spot,
    /// fall back to the enum name.
    /// </summary>
    private static string FormatFixtureType(FixtureType t) => t switch
    {
        FixtureType.ParCan         => "Par Can",
        FixtureType.Fresnel        => "Fresnel",
        FixtureType.LedPar         => "LED Par",
        FixtureType.Ellipsoidal    => "Ellipsoidal",
        FixtureType.StripLight     => "Strip Light",
        FixtureType.Followspot     => "Followspot",
        FixtureType.MovingHeadSpot => "Moving Head Spot",
        FixtureType.MovingHeadWash => "Moving Head Wash",
        FixtureType.Generic        => "Generic",
        _                          => t.ToString()
    };

    // ---- Pixel strand editing ----

    private PixelType SelectedPixelType =>
        PixelEditType.SelectedIndex == 1 ? PixelType.Rgbw : PixelType.Rgb;

    // Rebuilds the universe dropdown to only show starting universes whose whole span is free.
    private void RebuildPixelUniverseOptions()
    {
        // A blank or non-numeric count leaves count at 0.
        int.TryParse(PixelEditCount.Text.Trim(), out var count);
        int needed = PixelStrand.UniversesNeeded(count, SelectedPixelType);

        // Captured before the items are cleared so the choice can be restored if it is still
        // valid.
        var previous = PixelEditUniverse.SelectedItem as int?;

        // Universes taken by OTHER strands (not the one being edited) + all fixture universes
        var taken = new System.Collections.Generic.HashSet<int>();
        // Universes of every other strand count as taken, and the strand being edited is skipped
        // so it can keep its own span.
        foreach (var s in App.Current.Settings.PixelStrands)
            if (s.Id != _editingPixelStrandId)
                foreach (var u in s.Universes) taken.Add(u);
        // Any universe used by a patched fixture is also unavailable.
        var fixtureUniverses = App.Current.Settings.Fixtures.Select(f => f.Universe).ToHashSet();

        var options = new System.Collections.Generic.List<int>();
        // Tries each start from 3 to 64 and keeps it only if every universe from start to
        // start+needed-1 is at most 64 and free. For example, with needed 2, a fixture on 3 and a
        // strand on 5, starts 3, 4 and 5 fail and 6 (6–7) is offered. Start 64 fails because 65
        // exceeds 64.
        for (var start = 3; start <= 64; start++)
        {
            bool conflict = false;
            for (var u = start; u < start + needed; u++)
                if (u > 64 || taken.Contains(u) || fixtureUniverses.Contains(u))
                { conflict = true; break; }
            if (!conflict) options.Add(start);
        }

        // Switching ItemsSource drops Items, so rebuild manually and restore what we can.
        PixelEditUniverse.ItemsSource = null;
        // Items can be modified directly only while ItemsSource is null. WPF throws
        // InvalidOperationException otherwise, hence the reset just before this.
        PixelEditUniverse.Items.Clear();
        foreach (var u in options) PixelEditUniverse.Items.Add(u);
        // A previous start that no longer fits is dropped, leaving no selection.
        if (previous.HasValue && options.Contains(previous.Value))
            PixelEditUniverse.SelectedItem = previous.Value;

        // An empty count clears the label, and a span over four universes explains the limit.
        // Otherwise the precomputed needed and option count are passed on, so they are not
        // computed again.
        if (count <= 0)
        {
            PixelUniverseSpanLabel.Text = "";
        }
        else if (needed > 4)
        {
            PixelUniverseSpanLabel.Text = $"{count} {(SelectedPixelType == PixelType.Rgbw ? "RGBW" : "RGB")} pixels needs {needed} universes — max 4 per strand. Reduce the pixel count or split into another strand.";
        }
        else
        {
            UpdatePixelUniverseSpanLabel(needed, options.Count);
        }
    }

    private void PixelEditUniverse_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        UpdatePixelUniverseSpanLabel();

    private void PixelEditType_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RebuildPixelUniverseOptions();

    /// <summary>
    /// Count and pixel type both change how many universes are needed, so either change rebuilds
    /// the options.
    /// </summary>
    private void PixelEditCount_TextChanged(object sender, TextChangedEventArgs e) =>
        RebuildPixelUniverseOptions();

    // Updates the "Uses Universes X–Y" label based on the current count + chosen start universe.
    private void UpdatePixelUniverseSpanLabel(int? neededOverride = null, int? optionCountOverride = null)
    {
        // Returns early, leaving the label as is, when the count is not positive or needs more
        // than four universes, because RebuildPixelUniverseOptions has already written the text
        // for those cases.
        int.TryParse(PixelEditCount.Text.Trim(), out var count);
        if (count <= 0) return;
        int needed = neededOverride ?? PixelStrand.UniversesNeeded(count, SelectedPixelType);
        if (needed > 4) return;   // already explained by RebuildPixelUniverseOptions

        if (PixelEditUniverse.SelectedItem is int start)
        {
            // Start 6 with needed 2 gives "Uses Universes 6–7", and needed 1 gives "Uses Universe
            // 6".
            PixelUniverseSpanLabel.Text = needed > 1
                ? $"Uses Universes {start}–{start + needed - 1}"
                : $"Uses Universe {start}";
        }
        else
        {
            // When called from RebuildPixelUniverseOptions, the override equals the number of
            // items just added.
            int available = optionCountOverride ?? PixelEditUniverse.Items.Count;
            PixelUniverseSpanLabel.Text = available == 0
                ? "No available starting universe fits this many pixels."
                : $"Uses {needed} universe(s) starting wherever you pick below.";
        }
    }

    /// <summary>
    /// Adapter dropdown item. ToString supplies the "name — address" text, and IpAddress is what
    /// the strand stores and what edits match against.
    /// </summary>
    private sealed class PixelNicEntry
    {
        public string IpAddress { get; }
        public PixelNicEntry(string displayName, string ipAddress) { IpAddress = ipAddress; _displayName = displayName; }
        private readonly string _displayName;
        public override string ToString() => _displayName;
    }

    /// <summary>
    /// Lists one entry per IPv4 unicast address on each interface that is up and is neither
    /// loopback nor tunnel. An interface with two IPv4 addresses appears twice, and IPv6 addresses
    /// are skipped.
    /// </summary>
    private void PopulatePixelAdapters()
    {
        PixelEditAdapter.Items.Clear();
        try
        {
            foreach (var iface in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                            n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                            n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel))
            {
                foreach (var addr in iface.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    PixelEditAdapter.Items.Add(new PixelNicEntry($"{iface.Name}  —  {addr.Address}", addr.Address.ToString()));
                }
            }
        }
        catch { /* NIC enumeration failed — dropdown stays empty */ }
    }

    /// <summary>
    /// Validates in order: name, a positive count, at most four universes, a start universe and an
    /// adapter. The first failure shows its message and returns with nothing changed. A valid form
    /// replaces or appends the strand, saves, reconfigures pixel output and closes the editor.
    /// </summary>
    private void SavePixelStrand_Click(object sender, RoutedEventArgs e)
    {
        string name = PixelEditName.Text.Trim();
        if (string.IsNullOrEmpty(name)) { ShowPixelEditError("Enter a name."); return; }
        if (!int.TryParse(PixelEditCount.Text.Trim(), out int count) || count <= 0) { ShowPixelEditError("Enter a pixel count greater than 0."); return; }
        // The same four-universe ceiling used by RebuildPixelUniverseOptions.
        if (PixelStrand.UniversesNeeded(count, SelectedPixelType) > 4)
        { ShowPixelEditError("Reduce the pixel count or split into another strand — max 4 universes per strand."); return; }
        if (PixelEditUniverse.SelectedItem is not int start) { ShowPixelEditError("Choose a starting DMX universe."); return; }
        if (PixelEditAdapter.SelectedItem is not PixelNicEntry nic) { ShowPixelEditError("Choose a network adapter for the sACN output."); return; }

        var strands = App.Current.Settings.PixelStrands;
        // FindIndex gives -1 for a new strand, and that selects the append branch below.
        int existingIndex = strands.FindIndex(s => s.Id == _editingPixelStrandId);
        // A new object is always built. Keeping the existing Id makes an edit replace the same
        // strand, while a new strand gets a fresh Guid.
        var strand = new PixelStrand
        {
            Id               = _editingPixelStrandId == System.Guid.Empty ? System.Guid.NewGuid() : _editingPixelStrandId,
            Name             = name,
            StartUniverse    = start,
            PixelType        = SelectedPixelType,
            PixelCount       = count,
            PixelOrder       = PixelEditOrder.SelectedIndex == 1 ? PixelOrder.RightToLeft : PixelOrder.LeftToRight,
            NetworkAdapterIp = nic.IpAddress,
        };

        if (existingIndex >= 0)
        {
            // These canvas positions are not in the form, so they are copied from the old strand.
            // Without this an edited strand would lose its position.
            strand.CanvasX = strands[existingIndex].CanvasX;   // preserve visual layout across edits
            strand.CanvasY = strands[existingIndex].CanvasY;
            strands[existingIndex] = strand;
        }
        else
        {
            // New strands go to the end of the list.
            strands.Add(strand);
        }

        // The save is not awaited. Configure runs on the updated list.
        _ = App.Current.SaveSettingsAsync();
        App.Current.Pixels.Configure();                          // rebind this strand's multicast socket
        RefreshPixelStrandsList();
        PixelStrandsListBox.SelectedItem = null;
        ShowEmptyState();
    }

    /// <summary>
    /// The message stays visible until ShowPixelEditView hides it on the next open.
    /// </summary>
    private void ShowPixelEditError(string message)
    {
        PixelEditErrorLabel.Text = message;
        PixelEditErrorLabel.Visibility = Visibility.Visible;
    }

    // ---- Import ----

    private async void ExportFixturesButton_Click(object sender, RoutedEventArgs e)
    {
        // Only custom profiles are exported. With none, the user is told and no file dialog opens.
        var custom = App.Current.CustomFixtures;
        if (custom.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "There are no custom fixtures to export.",
                "Export Fixtures", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Custom Fixtures",
            Filter = "Fixture Library (*.json)|*.json",
            DefaultExt = ".json",
            FileName = "CueDirector-Fixtures.json"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // The success message reports how many profiles were in the list when exported.
            await FixtureLibraryService.ExportAsync(custom, dlg.FileName);
            MessageBox.Show(Window.GetWindow(this),
                $"Exported {custom.Count} fixture(s) to:\n{dlg.FileName}",
                "Export Fixtures", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this),
                $"Failed to export fixtures:\n{ex.Message}",
                "Export Fixtures", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads custom profiles from a JSON file and merges them by name. Each name clash asks before
    /// replacing, and the library is saved only if something was added or replaced.
    /// </summary>
    private async void ImportFixturesButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Custom Fixtures",
            Filter = "Fixture Library (*.json)|*.json"
        };
        if (dlg.ShowDialog() != true) return;

        List<FixtureProfile> imported;
        try
        {
            // A read or parse failure is reported and the import stops before the library is
            // touched.
            imported = await FixtureLibraryService.ImportAsync(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), $"Could not read that file:\n{ex.Message}",
                "Import Fixtures", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (imported.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this), "No fixtures were found in that file.",
                "Import Fixtures", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        int added = 0, replaced = 0, skipped = 0;
        foreach (var fixture in imported)
        {
            // Every imported profile is made custom, so it can be edited and deleted like one made
            // here.
            fixture.IsBuiltIn = false;       // imported profiles are always editable

            // Matches on Name alone. A later entry with the same name in the same file also
            // matches the one just added, so it prompts too.
            var existing = App.Current.CustomFixtures.FirstOrDefault(f => f.Name == fixture.Name);
            if (existing is not null)
            {
                var overwrite = MessageBox.Show(Window.GetWindow(this),
                    $"A custom fixture named \"{fixture.Name}\" already exists. Overwrite it?",
                    "Import Fixtures", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Declining keeps the existing profile and counts the incoming one as skipped.
                if (overwrite != MessageBoxResult.Yes) { skipped++; continue; }
                App.Current.CustomFixtures.Remove(existing);
                replaced++;
            }
            else
            {
                added++;
            }
            App.Current.CustomFixtures.Add(fixture);
        }

        // A failed save is reported, but the in-memory changes stay and the summary is still
        // shown.
        if (added + replaced > 0)
        {
            try
            {
                await FixtureLibraryService.SaveAsync(App.Current.CustomFixtures);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), $"Failed to save the fixture library:\n{ex.Message}",
                    "Import Fixtures", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        RefreshProfileLists();

        // For example, 2 new, 1 replaced and 1 declined give "Imported 3 fixture(s) — 2 new, 1
        // replaced." followed by "1 skipped.".
        var summary = $"Imported {added + replaced} fixture(s) — {added} new, {replaced} replaced.";
        if (skipped > 0) summary += $"\n{skipped} skipped.";
        MessageBox.Show(Window.GetWindow(this), summary, "Import Fixtures", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Imports an XML fixture profile through GrandMaFixtureImportService and merges the results
    /// into the custom library. It works like the JSON import, but a clash needs both the same name
    /// and the same mode, and IsBuiltIn is left as the service set it.
    /// </summary>
    private async void ImportProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import grandMA2 Fixture Profile",
            Filter = "grandMA2 Fixture XML (*.xml)|*.xml"
        };
        if (dlg.ShowDialog() != true) return;

        List<FixtureProfile> imported;
        try
        {
            // Unlike the JSON import this call is synchronous, so the file is parsed on the UI
            // thread.
            imported = GrandMaFixtureImportService.Import(dlg.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), $"Could not read that file:\n{ex.Message}",
                "Import Profile", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (imported.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                "No usable fixture types were found in that file.\n\nMulti-cell fixtures (e.g. LED bars with repeated segments) aren't supported yet.",
                "Import Profile", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        int added = 0, replaced = 0, skipped = 0;
        foreach (var fixture in imported)
        {
            // Name and mode together identify a profile, so two modes of the same fixture can
            // exist side by side.
            var existing = App.Current.CustomFixtures
                .FirstOrDefault(f => f.Name == fixture.Name && f.ModeName == fixture.ModeName);
            if (existing is not null)
            {
                var overwrite = MessageBox.Show(Window.GetWindow(this),
                    $"A custom fixture named \"{fixture.Name}\" (mode \"{fixture.ModeName}\") already exists. Overwrite it?",
                    "Import Profile", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (overwrite != MessageBoxResult.Yes) { skipped++; continue; }
                App.Current.CustomFixtures.Remove(existing);
                replaced++;
            }
            else
            {
                added++;
            }
            App.Current.CustomFixtures.Add(fixture);
        }

        if (added + replaced > 0)
        {
            try { await FixtureLibraryService.SaveAsync(App.Current.CustomFixtures); }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), $"Failed to save the fixture library:\n{ex.Message}",
                    "Import Profile", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        RefreshProfileLists();

        var summary = $"Imported {added + replaced} fixture profile(s) — {added} new, {replaced} replaced.";
        if (skipped > 0) summary += $"\n{skipped} skipped.";
        // This note is always appended, because imported channels may need their types adjusted by
        // hand.
        summary += "\n\nSome channels (e.g. manufacturer-specific color-mix channels) may have imported as \"Generic\" — review the imported profile under Edit and adjust channel types/names as needed.";
        MessageBox.Show(Window.GetWindow(this), summary, "Import Profile", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---- Button handlers ----

    private void EditFixture_Click(object sender, RoutedEventArgs e)
    {
        // Built-in profiles cannot be edited, so the button does nothing for them.
        if (_selectedProfile != null && !_selectedProfile.IsBuiltIn)
            ShowEditView(_selectedProfile);
    }

    private async void DeleteFixture_Click(object sender, RoutedEventArgs e)
    {
        // Only a selected custom profile can be deleted.
        if (_selectedProfile == null || _selectedProfile.IsBuiltIn) return;

        var confirm = MessageBox.Show(
            $"Delete fixture profile \"{_selectedProfile.Name}\"?\nThis cannot be undone.",
            "Delete Fixture", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // Removed in memory first. _selectedProfile is then cleared so Edit and Cancel no longer
        // refer to the deleted profile.
        App.Current.CustomFixtures.Remove(_selectedProfile);
        _selectedProfile = null;

        // As with Save, a failed write is only reported and the removal stays in memory.
        try
        {
            await FixtureLibraryService.SaveAsync(App.Current.CustomFixtures);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this),
                $"Failed to save the fixture library:\n{ex.Message}",
                "Delete Fixture", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Clears the selection before the list rebinds, then shows the empty state.
        CustomListBox.SelectedItem = null;
        RefreshProfileLists();
        ShowEmptyState();
    }
}
