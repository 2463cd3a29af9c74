/*
 * Shows a grid of preset colour swatches and returns the one the user clicks. The constructor
 * builds one bordered swatch per Palette entry, highlights the swatch that matches the passed-in
 * colour, and stores each entry's byte triple in the swatch's Tag. Swatch_Click reads that Tag
 * back into the Picked properties and ends the dialog with a true result, while Cancel ends it
 * with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CueDirector.Views;

public partial class PixelColorPaletteDialog : Window
{
    /// <summary>
    /// These stay 0 unless a swatch was clicked, so callers should read them only after ShowDialog
    /// returned true.
    /// </summary>
    public byte PickedR { get; private set; }
    public byte PickedG { get; private set; }
    public byte PickedB { get; private set; }

    public PixelColorPaletteDialog(byte r = 255, byte g = 255, byte b = 255)
    {
        InitializeComponent();

        foreach (var (name, pr, pg, pb) in Palette)
        {
            // The match is exact on all three channels. With the default arguments 255, 255, 255
            // the White swatch gets the thicker white border, and a colour not in Palette
            // highlights no swatch.
            bool isCurrent = pr == r && pg == g && pb == b;
            var swatch = new Border
            {
                Width           = 26,
                Height          = 26,
                Margin          = new Thickness(3),
                Background      = new SolidColorBrush(Color.FromRgb(pr, pg, pb)),
                BorderBrush     = new SolidColorBrush(isCurrent
                                      ? Colors.White
                                      : Color.FromRgb(58, 58, 58)),
                BorderThickness = new Thickness(isCurrent ? 2 : 1),
                CornerRadius    = new CornerRadius(3),
                Cursor          = Cursors.Hand,
                ToolTip         = name,
                Tag             = (pr, pg, pb)
            };
            swatch.MouseLeftButtonDown += Swatch_Click;
            SwatchGrid.Children.Add(swatch);
        }
    }

    private void Swatch_Click(object sender, MouseButtonEventArgs e)
    {
        // The Tag holds the (byte, byte, byte) tuple set in the constructor, so this unboxing cast
        // must name that exact type.
        var (pr, pg, pb) = ((byte, byte, byte))((Border)sender).Tag;
        PickedR      = pr;
        PickedG      = pg;
        PickedB      = pb;
        // Setting DialogResult closes the window, which WPF allows only when the window was opened
        // with ShowDialog.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    // ── Preset colors ─────────────────────────────────────────────
    private static readonly (string Name, byte R, byte G, byte B)[] Palette =
    {
        ("Black",       0,   0,   0  ),
        ("White",       255, 255, 255),
        ("Red",         255, 0,   0  ),
        ("Orange",      255, 165, 0  ),
        ("Yellow",      255, 255, 0  ),
        ("Green",       0,   128, 0  ),
        ("Blue",        0,   0,   255),
        ("Indigo",      75,  0,   130),
        ("Violet",      238, 130, 238),
        ("Cyan",        0,   255, 255),
        ("Magenta",     255, 0,   255),
        ("Purple",      128, 0,   128),
        ("Hot Pink",    245, 39,  108),
        ("Dark Red",    139, 0,   0  ),
        ("Dark Green",  0,   100, 0  ),
        ("Dark Blue",   0,   0,   139),
    };
}
