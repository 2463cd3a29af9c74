/*
 * Lists the patched fixtures from App.Current.Settings as rows sorted by universe, then start
 * address, and binds them to PatchRows through PatchRowVM objects. Refresh rebuilds every row from
 * the settings and the built-in plus custom fixture profiles, holding _suppressSave so TextChanged
 * handlers firing during the rebuild return early. The location text box and gel button find their
 * fixture by the Guid in the control's Tag and change the settings object. Each edit then starts
 * DmxPatchExporter.ExportAsync without awaiting it, and the gel path also saves settings.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CueDirector.Models;
using CueDirector.Services;

namespace CueDirector.Views;

public partial class DmxPatchListPanel : UserControl
{
    /// <summary>
    /// Only Location and GelColor raise PropertyChanged; the other properties are init-only and
    /// fixed when Refresh builds the row.
    /// </summary>
    public sealed class PatchRowVM : INotifyPropertyChanged
    {
        public Guid   FixtureId      { get; init; }
        public string UniverseLabel  { get; init; } = "";
        public string AddressLabel   { get; init; } = "";
        public string FixtureName    { get; init; } = "";
        public Brush  AccentBrush    { get; init; } = System.Windows.Media.Brushes.Gray;
        private string _location = "";
        public bool IsGelCapable { get; init; }

        public string Location
        {
            get => _location;
            set { _location = value; Notify(); }
        }

        private string? _gelColor;
        public string? GelColor
        {
            get => _gelColor;
            // GelBrush and GelDisplay are computed from _gelColor, so they are notified too or the
            // bound swatch would go stale.
            set { _gelColor = value; Notify(); Notify(nameof(GelBrush)); Notify(nameof(GelDisplay)); }
        }

        /// <summary>
        /// A null or empty gel gives dark grey (40,40,40); otherwise the string is parsed, e.g.
        /// "#FF8000" gives orange. A new brush is built on every read.
        /// </summary>
        public Brush GelBrush => string.IsNullOrEmpty(_gelColor)
            ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40))
            : TryParseBrush(_gelColor);

        public string GelDisplay => string.IsNullOrEmpty(_gelColor) ? "—" : "";

        static Brush TryParseBrush(string hex)
        {
            // Any exception from parsing or the cast falls back to the same dark grey used for no
            // gel.
            try { return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)); }
            catch { return new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is passed.
        /// </summary>
        void Notify([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    readonly ObservableCollection<PatchRowVM> _rows = new();
    /// <summary>
    /// True only while Refresh runs, so LocationBox_TextChanged ignores text set by the rebuild.
    /// </summary>
    bool _suppressSave;

    public DmxPatchListPanel()
    {
        InitializeComponent();
        PatchRows.ItemsSource = _rows;
    }

    public void Refresh()
    {
        _suppressSave = true;
        _rows.Clear();

        var allProfiles = BuiltInFixtures.All.Cast<FixtureProfile>()
            .Concat(App.Current.CustomFixtures)
            .ToList();

        var colors = new[]
        {
            System.Windows.Media.Color.FromRgb( 60,210,180),
            System.Windows.Media.Color.FromRgb( 80,200, 80),
            System.Windows.Media.Color.FromRgb( 80,140,255),
            System.Windows.Media.Color.FromRgb(255,200, 55),
            System.Windows.Media.Color.FromRgb(190, 80,255),
            System.Windows.Media.Color.FromRgb( 60,210,220),
            System.Windows.Media.Color.FromRgb(255,140, 55),
            System.Windows.Media.Color.FromRgb(255,100,200),
            System.Windows.Media.Color.FromRgb(100,255,180),
            System.Windows.Media.Color.FromRgb(255,180,100),
        };

        var profileNames = BuiltInFixtures.All.Cast<FixtureProfile>()
            .Concat(App.Current.CustomFixtures)
            .Select(p => p.Name).ToList();

        foreach (var fi in App.Current.Settings.Fixtures
                     .OrderBy(f => f.Universe)
                     .ThenBy(f => f.StartAddress))
        {
            // Accent comes from the profile's position in the combined list, matched without case,
            // wrapping over ten colours: position 12 gives colors[2]. An unknown profile gets grey
            // (100,100,100).
            int idx = profileNames.FindIndex(n =>
                string.Equals(n, fi.ProfileName, StringComparison.OrdinalIgnoreCase));
            var accent = idx >= 0 ? colors[idx % colors.Length] : System.Windows.Media.Color.FromRgb(100, 100, 100);
            // With no matching profile this is null, so IsGelCapable ends up false.
            var fixtureType = allProfiles.FirstOrDefault(p =>
                string.Equals(p.Name, fi.ProfileName, StringComparison.OrdinalIgnoreCase))?.FixtureType;
            _rows.Add(new PatchRowVM
            {
                FixtureId     = fi.Id,
                UniverseLabel = $"U{fi.Universe}",
                AddressLabel  = fi.StartAddress.ToString("D3"),
                FixtureName   = fi.ProfileName,
                AccentBrush   = new SolidColorBrush(accent),
                Location      = fi.Location,
                IsGelCapable  = fixtureType is FixtureType.Fresnel or FixtureType.Ellipsoidal or FixtureType.Spot,
                GelColor      = fi.GelColor,
            });
        }

        _suppressSave = false;
    }

    private void LocationBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSave) return;
        if (sender is not TextBox tb) return;
        // Only controls whose Tag holds a Guid are handled; anything else is ignored.
        if (tb.Tag is not Guid id) return;
        var fi = App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id);
        if (fi == null) return;
        // Runs on every keystroke, each one starting a new export whose task is discarded, so its
        // outcome is not observed here.
        fi.Location = tb.Text;
        var allProfiles = BuiltInFixtures.All.Cast<FixtureProfile>().Concat(App.Current.CustomFixtures);
        _ = DmxPatchExporter.ExportAsync(allProfiles);
    }

    private void GelColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        if (btn.Tag is not Guid id) return;
        var fi = App.Current.Settings.Fixtures.FirstOrDefault(f => f.Id == id);
        if (fi == null) return;
        var row = _rows.FirstOrDefault(r => r.FixtureId == id);
        if (row == null) return;

        var picker = new GelColorPickerWindow(fi.GelColor) { Owner = Window.GetWindow(this) };
        // A null or false dialog result leaves the gel unchanged.
        if (picker.ShowDialog() != true) return;

        // The settings fixture and the row are both updated so the saved data and the shown swatch
        // agree.
        fi.GelColor  = picker.SelectedHex;
        row.GelColor = picker.SelectedHex;
        var allProfiles = BuiltInFixtures.All.Cast<FixtureProfile>()
            .Concat(App.Current.CustomFixtures);
        _ = DmxPatchExporter.ExportAsync(allProfiles);
        // Export and save are started together and neither is awaited.
        _ = App.Current.SaveSettingsAsync();
    }
}
