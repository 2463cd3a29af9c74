using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CueDirector.Models;

namespace CueDirector.Services;

public static partial class CreditsRenderService
{
    private const double PreviewWidth = 860; // PublishCreditsStep's preview width; the render scales its layout up

    /// <summary>
    /// Draws the whole credits roll (sections, then the thank-you message) as one tall PNG,
    /// <paramref name="width"/> wide, laid out like the Publish preview. The publish render scrolls
    /// it up through the frame at <see cref="CrawlPxPerSec"/>. Returns the image height. UI thread only.
    /// </summary>
    public static int RenderCrawlImage(IReadOnlyList<CreditsSection> sections, string? thankYouMessage,
                                       int width, string pngPath)
    {
        double k = width / PreviewWidth;
        var grey = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA));
        var font = new FontFamily("Segoe UI");
        var panel = new StackPanel { Width = width, Background = Brushes.Black };

        TextBlock Text(string text, Brush brush, double size) => new()
        {
            Text = text, Foreground = brush, FontFamily = font, FontSize = size * k, TextWrapping = TextWrapping.Wrap,
        };
        void Heading(string text)
        {
            var t = Text(text, Brushes.White, 22);
            t.FontWeight = FontWeights.Bold;
            t.TextAlignment = TextAlignment.Center;
            t.Margin = new Thickness(0, 26 * k, 0, 10 * k);
            panel.Children.Add(t);
        }

        foreach (var section in sections)
        {
            Heading(section.Name);
            foreach (var role in section.Roles)
                foreach (var person in role.People)
                {
                    // A person's part, when set, overrides the role name as their position label.
                    var row = new Grid { Margin = new Thickness(90 * k, 2 * k, 90 * k, 2 * k) };
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.Children.Add(Text(person.Name, Brushes.White, 14));
                    var position = Text(string.IsNullOrWhiteSpace(person.Part) ? role.Name : person.Part, grey, 14);
                    position.TextAlignment = TextAlignment.Right;
                    Grid.SetColumn(position, 1);
                    row.Children.Add(position);
                    panel.Children.Add(row);
                }
        }
        if (!string.IsNullOrWhiteSpace(thankYouMessage))
        {
            Heading("Thank You");
            var message = Text(thankYouMessage.Trim(), grey, 14);
            message.TextAlignment = TextAlignment.Center;
            message.Margin = new Thickness(90 * k, 0, 90 * k, 0);
            panel.Children.Add(message);
        }

        panel.Measure(new Size(width, double.PositiveInfinity));
        panel.Arrange(new Rect(0, 0, width, panel.DesiredSize.Height));
        panel.UpdateLayout();
        int height = Math.Max(1, (int)Math.Ceiling(panel.ActualHeight));

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(panel);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(pngPath)) encoder.Save(file);
        return height;
    }
}
