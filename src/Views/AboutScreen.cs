using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CueDirector.Views;

/// <summary>
/// Programmatic About screen — no .xaml/.g.cs file needed.
/// </summary>
public class AboutScreen : UserControl
{
    public AboutScreen()
    {
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        // Root grid: auto header + scrollable content
        var root = new Grid();
        // Row 0 sizes to the header. Row 1 takes the remaining height, which gives the
        // ScrollViewer a bounded height so it can scroll; an Auto row would grow with the content
        // instead.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Header
        var headerBorder = new Border
        {
            Background          = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush         = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness     = new Thickness(0, 0, 0, 1),
            Padding             = new Thickness(32, 20, 32, 20),
            Child               = new TextBlock
            {
                Text  = "About",
                Style = (Style)Application.Current.Resources["HeadingStyle"]
            }
        };
        Grid.SetRow(headerBorder, 0);

        // Content
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // MaxWidth keeps text lines readable on wide windows, and Left alignment pins the column
        // to the left instead of centering it.
        var panel  = new StackPanel { MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(32, 32, 32, 40) };

        // Logo
        var logo = new Image
        {
            Source         = new BitmapImage(new Uri("pack://application:,,,/Images/CueDirector.png")),
            MaxWidth       = 220,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin         = new Thickness(0, 0, 0, 28)
        };
        // The logo is scaled down to at most 220 wide, so high-quality scaling avoids jagged
        // edges.
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        panel.Children.Add(logo);

        // Copyright
        panel.Children.Add(new TextBlock
        {
            Text       = "Copyright © 2026 Jordan Ellery.",
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = 13,
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            Margin     = new Thickness(0, 0, 0, 28)
        });

        // Technologies label
        panel.Children.Add(new TextBlock
        {
            Text       = "This application uses the following third-party technologies:",
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = 12,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin     = new Thickness(0, 0, 0, 16)
        });

        // NDI card
        panel.Children.Add(MakeCard("NDI®",
            "NDI® is a registered trademark of Vizrt NDI AB.",
            "ndi.video"));

        // FFmpeg card
        panel.Children.Add(MakeCard("FFmpeg",
            "This software uses libraries from the FFmpeg project under the LGPLv2.1.\n" +
            "FFmpeg is a trademark of Fabrice Bellard.",
            "ffmpeg.org"));

        // DMX card
        panel.Children.Add(MakeCard("DMX Output", "Haukcode.sACN — Copyright © Hakan Lindestaf. Licensed under the MIT License.\nDMX transport uses sACN (ANSI E1.31).\n\nDMX USB Pro is a trademark of ENTTEC Pty Ltd.", null));
        // Version label
        panel.Children.Add(new TextBlock
        {
            Text  = "CueDirector Version 1.5.0",
            Style = (Style)Application.Current.Resources["MetaStyle"]
        });

        // EULA link button
        var eulaBtn = new Button
        {
            Content             = "View License Agreement (EULA)",
            Style               = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin              = new Thickness(0, 16, 0, 0)
        };
        // Each click creates a new dialog owned by the main window, and ShowDialog blocks this
        // handler until the dialog closes.
        eulaBtn.Click += (_, _) =>
        {
            var dlg = new EulaWindow(true) { Owner = Application.Current.MainWindow };
            dlg.ShowDialog();
        };
        panel.Children.Add(eulaBtn);

        scroll.Content = panel;
        // Rows are assigned through the attached property, so the order of the Children.Add calls
        // below does not affect where each element appears.
        Grid.SetRow(scroll, 1);

        root.Children.Add(headerBorder);
        root.Children.Add(scroll);
        Content = root;
    }

    private static Border MakeCard(string name, string body, string? url)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text       = name,
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            Margin     = new Thickness(0, 0, 0, 4)
        });

        // Body text
        stack.Children.Add(new TextBlock
        {
            Text       = body,
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize   = 12,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
            Margin     = new Thickness(0, 0, 0, url != null ? 6 : 0)
        });

        if (url != null)
        {
            var link = new Hyperlink { NavigateUri = new Uri("https://" + url) };
            link.Inlines.Add(url);
            // A Hyperlink outside a navigation host does not open anything on its own. This
            // handler passes the URI to the shell so the default browser opens it, and Handled
            // stops further routing.
            link.RequestNavigate += (_, e) =>
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                e.Handled = true;
            };
            var linkBlock = new TextBlock
            {
                FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize   = 12,
            };
            linkBlock.Inlines.Add(link);
            stack.Children.Add(linkBlock);
        }

        // Each card has a 10-unit bottom margin, which spaces consecutive cards in the panel.
        return new Border
        {
            Background      = (Brush)Application.Current.Resources["CardBackgroundBrush"],
            BorderBrush     = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(16, 12, 16, 12),
            Margin          = new Thickness(0, 0, 0, 10),
            Child           = stack
        };
    }
}
