using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CueDirector.Services;

/// <summary>
/// Draws the Publish title card: the show's title image letterboxed on black, with the location,
/// date and show time along the bottom. Used for the live preview and for the rendered video.
/// </summary>
public static class TitleCardRenderService
{
    public sealed record TitleInfo(string Location, string ShowTime, DateTime Date);

    /// <summary>The card as a frozen bitmap of width × height pixels.</summary>
    public static BitmapSource Compose(string imagePath, TitleInfo info, int width, int height)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad; // don't keep the file locked
        image.UriSource = new Uri(Path.GetFullPath(imagePath));
        image.EndInit();
        image.Freeze();

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
            double scale = Math.Min(width / (double)image.PixelWidth, height / (double)image.PixelHeight);
            double w = image.PixelWidth * scale, h = image.PixelHeight * scale;
            dc.DrawImage(image, new Rect((width - w) / 2, (height - h) / 2, w, h));

            var line = string.Join("   ·   ", new[] { info.Location, info.Date.ToString("MMMM d, yyyy"), info.ShowTime }
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
            double size = height / 24.0;
            var text = new FormattedText(line, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, Brushes.White, 1.0)
            {
                MaxTextWidth = width * 0.9,
                TextAlignment = TextAlignment.Center,
            };
            // A dark fade behind the text keeps it readable over any artwork.
            double band = text.Height + size * 3;
            dc.DrawRectangle(new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(0xC0, 0, 0, 0), 90),
                null, new Rect(0, height - band, width, band));
            dc.DrawText(text, new Point(width * 0.05, height - text.Height - size * 1.2));
        }

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
