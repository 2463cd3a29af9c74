/*
 * Builds a fixed-size window with one dashed drop target per zone, a wrapping status line and a
 * Close button. Dropping files on a target blocks input to the window, runs CopyInto for that zone
 * on a worker thread, then shows the copied and skipped counts or the error text. AnyFilesCopied
 * accumulates over every drop, so the caller can read it after the window closes. Styles and
 * brushes are looked up from application resources by key, so each of those keys must exist.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CueDirector.Views;

// Drag-and-drop window that copies media into the library folders: one drop target per zone.
public sealed partial class MediaDropWindow : Window
{
    /// <summary>
    /// Set when a drop copied at least one file, and also after an IO or access failure. This class
    /// never resets it to false.
    /// </summary>
    public bool AnyFilesCopied { get; private set; }

    private readonly TextBlock _status;

    public MediaDropWindow(string title, params Zone[] zones)
    {
        Title                 = title;
        SizeToContent         = SizeToContent.WidthAndHeight;
        ResizeMode            = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background            = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        var body  = new StackPanel { Margin = new Thickness(20) };
        var row   = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var zone in zones)
            row.Children.Add(BuildZone(zone));
        body.Children.Add(row);

        // MaxWidth of 232 per zone matches a 220-wide target plus its 6-unit margin on each side,
        // so long messages wrap under the row instead of widening the window. Math.Max keeps a
        // usable width when there are no zones.
        _status = new TextBlock
        {
            Style        = (Style)Application.Current.Resources["MetaStyle"],
            TextWrapping = TextWrapping.Wrap,
            MaxWidth     = 232 * Math.Max(1, zones.Length),
            Margin       = new Thickness(6, 12, 6, 0),
        };
        body.Children.Add(_status);

        // IsCancel makes Escape click this button, so Escape closes the window too.
        var close = new Button
        {
            Content             = "Close",
            Style               = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Thickness(0, 12, 6, 0),
            IsCancel            = true,
        };
        close.Click += (_, _) => Close();
        body.Children.Add(close);

        Content = body;
    }

    private FrameworkElement BuildZone(Zone zone)
    {
        var idleStroke = (Brush)Application.Current.Resources["BorderDefaultBrush"];
        var outline = new Rectangle
        {
            Stroke          = idleStroke,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            RadiusX         = 8,
            RadiusY         = 8,
        };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12) };
        text.Children.Add(new TextBlock
        {
            Text                = zone.Label,
            Style               = (Style)Application.Current.Resources["CardHeadingStyle"],
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        text.Children.Add(new TextBlock
        {
            Text                = "Drop files here",
            Style               = (Style)Application.Current.Resources["LabelStyle"],
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin              = new Thickness(0, 6, 0, 6),
        });
        text.Children.Add(new TextBlock
        {
            Text          = string.Join("  ", zone.Extensions),
            Style         = (Style)Application.Current.Resources["MetaStyle"],
            TextWrapping  = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });

        // The transparent background makes the whole grid hit-testable for drag events, not only
        // the outline and the text on it.
        var target = new Grid
        {
            Width      = 220,
            Height     = 150,
            Margin     = new Thickness(6),
            AllowDrop  = true,
            Background = Brushes.Transparent,
        };
        target.Children.Add(outline);
        target.Children.Add(text);

        // Shared by DragEnter and DragOver. Only a file drop gets the Copy effect and the accent
        // outline; any other data gets None and the idle outline. Handled stops the event from
        // routing further.
        void OnDragOver(object sender, DragEventArgs e)
        {
            bool files = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects  = files ? DragDropEffects.Copy : DragDropEffects.None;
            outline.Stroke = files ? (Brush)Application.Current.Resources["AccentBrush"] : idleStroke;
            e.Handled  = true;
        }
        target.DragEnter += OnDragOver;
        target.DragOver  += OnDragOver;
        target.DragLeave += (_, _) => outline.Stroke = idleStroke;
        // The handler is an async lambda, so the status updates after the copy resume on the UI
        // thread. Data that is not a FileDrop string array is ignored.
        target.Drop      += async (_, e) =>
        {
            outline.Stroke = idleStroke;
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                await CopyAsync(zone, files);
        };
        return target;
    }

    /// <summary>
    /// IsEnabled is false for the whole copy, which blocks further drops and the Close button until
    /// it finishes.
    /// </summary>
    private async Task CopyAsync(Zone zone, string[] files)
    {
        _status.Text = $"Copying to {zone.Label}…";
        IsEnabled = false;
        try
        {
            // Task.Run keeps the file IO off the UI thread. For example, with five dropped files
            // of which two have other extensions, the status reads "Music: 3 file(s) copied, 2
            // skipped."
            var (copied, skipped) = await Task.Run(() => CopyInto(zone, files));
            AnyFilesCopied |= copied > 0;
            _status.Text = $"{zone.Label}: {copied} file(s) copied"
                         + (skipped > 0 ? $", {skipped} skipped." : ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AnyFilesCopied = true; // some files may have landed before the failure
            _status.Text = $"Copy failed: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure. Exception types other than IO and access errors
            // still propagate, but only after the window is re-enabled.
            IsEnabled = true;
        }
    }
}
