/*
 * Lets the user pick a gel colour as a hex string, either by clicking one of a fixed set of named
 * swatches or by typing into a hex box. The preview repaints on every edit of that box. The
 * constructor fills the box and preview from an initial value, and a swatch click only fills the
 * box without closing. The dialog ends through OK, Clear Gel or Cancel by setting DialogResult.
 * SelectedHex carries the outcome: an upper-cased hex string starting with '#', or null for no
 * gel, and typed text is checked only when OK is pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CueDirector.Views
{
    public partial class GelColorPickerWindow : Window
    {
        /// <summary>
        /// Shared read-only table bound to SwatchList; each entry's brush is built once when the
        /// type is initialised, so a malformed literal here would fail the first time the class is
        /// used.
        /// </summary>
        private static readonly GelSwatch[] Swatches = new[]
        {
            new GelSwatch("White",            "#FFFFFF", Brush("#FFFFFF")),
            new GelSwatch("No Color Straw",   "#FFFDE0", Brush("#FFFDE0")),
            new GelSwatch("Straw",            "#FFFF80", Brush("#FFFF80")),
            new GelSwatch("Yellow",           "#FFE030", Brush("#FFE030")),
            new GelSwatch("Gold",             "#FFD700", Brush("#FFD700")),
            new GelSwatch("Bastard Amber",    "#FFBF50", Brush("#FFBF50")),
            new GelSwatch("Amber",            "#FF9900", Brush("#FF9900")),
            new GelSwatch("Orange",           "#FF5500", Brush("#FF5500")),
            new GelSwatch("Red",              "#CC1010", Brush("#CC1010")),
            new GelSwatch("Deep Red",         "#880010", Brush("#880010")),
            new GelSwatch("Light Pink",       "#FFB0C8", Brush("#FFB0C8")),
            new GelSwatch("Surprise Pink",    "#FF70AF", Brush("#FF70AF")),
            new GelSwatch("Lavender",         "#C8A8E8", Brush("#C8A8E8")),
            new GelSwatch("Pale Lavender",    "#E0D0F0", Brush("#E0D0F0")),
            new GelSwatch("No Color Blue",    "#D0E8FF", Brush("#D0E8FF")),
            new GelSwatch("Light Blue",       "#80C8F8", Brush("#80C8F8")),
            new GelSwatch("Steel Blue",       "#4080CC", Brush("#4080CC")),
            new GelSwatch("Electric Blue",    "#2060EE", Brush("#2060EE")),
            new GelSwatch("Deep Blue",        "#002880", Brush("#002880")),
            new GelSwatch("Teal",             "#008878", Brush("#008878")),
            new GelSwatch("Green",            "#00B840", Brush("#00B840")),
        };

        private static SolidColorBrush Brush(string hex) =>
            new((Color)ColorConverter.ConvertFromString(hex));

        /// <summary>
        /// Null means no gel. It only means something once the dialog returns true, because Cancel
        /// leaves whatever a swatch click already stored.
        /// </summary>
        public string? SelectedHex { get; private set; }

        public GelColorPickerWindow(string? initialHex)
        {
            InitializeComponent();
            // An initial value that doesn't parse falls back to white through NormaliseHex, e.g.
            // 'zz' becomes '#zz' and then '#FFFFFF', while ' ff9900 ' becomes '#FF9900'.
            SelectedHex = string.IsNullOrEmpty(initialHex) ? null : NormaliseHex(initialHex);
            SwatchList.ItemsSource = Swatches;
            HexBox.Text = SelectedHex ?? "";
            UpdateHexPreview(SelectedHex ?? "");
        }

        private void Swatch_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from buttons whose Tag isn't a GelSwatch are ignored.
            if (sender is Button btn && btn.Tag is GelSwatch swatch)
            {
                // OK_Click recomputes SelectedHex from HexBox, so on confirmation the box text is
                // what counts, not this assignment.
                SelectedHex = swatch.Hex;
                HexBox.Text = swatch.Hex;
                UpdateHexPreview(swatch.Hex);
                // Do NOT close — let the user confirm with OK
            }
        }

        private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateHexPreview(HexBox.Text);
        }

        private void UpdateHexPreview(string hex)
        {
            try
            {
                // Text that doesn't parse, including an empty box which becomes just '#', throws
                // and is swallowed, so the preview keeps its last good colour.
                var color = (Color)ColorConverter.ConvertFromString(WithHash(hex));
                HexPreview.Background = new SolidColorBrush(color);
            }
            catch { }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Blank or whitespace-only text confirms with no gel rather than raising a
                // warning.
                if (!string.IsNullOrWhiteSpace(HexBox.Text))
                {
                    // Parsing here first means bad text lands in the catch and keeps the dialog
                    // open, so NormaliseHex's white fallback is not reached from OK.
                    ColorConverter.ConvertFromString(WithHash(HexBox.Text)); // validate
                    SelectedHex = NormaliseHex(HexBox.Text);
                }
                else
                {
                    SelectedHex = null;
                }
            }
            catch
            {
                MessageBox.Show(this, "Enter the colour as hex, e.g. #FF9900.", "Gel Color",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Setting DialogResult closes the window, which must have been opened with ShowDialog.
            DialogResult = true;
        }

        private void ClearGel_Click(object sender, RoutedEventArgs e)
        {
            // Clears whatever the box holds and still returns true, so the caller can tell
            // clearing apart from Cancel.
            SelectedHex = null;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private static string NormaliseHex(string hex)
        {
            // Whitespace-only input, which the constructor's IsNullOrEmpty check lets through,
            // becomes white here.
            if (string.IsNullOrWhiteSpace(hex)) return "#FFFFFF";
            hex = WithHash(hex);
            try
            {
                ColorConverter.ConvertFromString(hex);
                // Only the case changes, so a valid short form such as '#f90' comes back as '#F90'
                // and is not expanded to six digits.
                return hex.ToUpperInvariant();
            }
            catch { return "#FFFFFF"; }
        }

        // Typed hex may leave out the leading '#'.
        private static string WithHash(string hex)
        {
            // Trimming before the check keeps ' #FF9900' from turning into '##FF9900'.
            hex = hex.Trim();
            return hex.StartsWith('#') ? hex : "#" + hex;
        }

        /// <summary>
        /// Name is for display, Hex is the value copied into SelectedHex and the box, and Brush is
        /// the pre-built fill for that colour.
        /// </summary>
        public sealed record GelSwatch(string Name, string Hex, SolidColorBrush Brush);
    }
}
