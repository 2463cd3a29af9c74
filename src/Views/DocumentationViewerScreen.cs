/*
 * Lists the PDF files in a Documentation folder beside the executable as thumbnail cards, and
 * opens a chosen one in a zoomable, vertically scrolling page viewer that supports page jumps and
 * printing. The constructor builds the whole visual tree in code and starts the folder scan.
 * Opening a card or going back only toggles which header controls and row-1 containers are
 * visible, and page bitmaps are rendered off the UI thread through PdfService. After each await,
 * _currentDoc is checked so results that arrive after the user navigated elsewhere are dropped.
 * Zoom is a LayoutTransform on the pages panel, so the page-offset math divides or multiplies by
 * _zoomLevel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CueDirector.Services;

namespace CueDirector.Views;

public class DocumentationViewerScreen : UserControl
{
    /// <summary>
    /// Pixel width passed to RenderPage for card thumbnails; the card later shrinks the thumbnail
    /// to fit its box.
    /// </summary>
    private const int ThumbnailPixelWidth = 320;
    /// <summary>
    /// Pixel width for on-screen pages; at 100% zoom each page image is this many units wide.
    /// </summary>
    private const int ViewerPixelWidth = 1000;

    /// <summary>
    /// Each button click or Ctrl+wheel notch moves zoom by 10 points, within 50%..300%.
    /// </summary>
    private const double ZoomStep = 0.10;
    private const double ZoomMin = 0.5;
    private const double ZoomMax = 3.0;

    /// <summary>
    /// Path is the full file path, and Title is the file name without its extension, so "Setup.pdf"
    /// shows as "Setup".
    /// </summary>
    private sealed record DocEntry(string Path, string Title);

    private readonly Grid _root;
    private readonly TextBlock _headingText;
    private readonly Button _backButton;
    private readonly Button _printButton;

    private readonly StackPanel _viewerToolbar;
    private readonly TextBlock _zoomLabel;
    private readonly TextBox _pageJumpBox;
    private readonly TextBlock _pageCountLabel;

    private readonly WrapPanel _cardsPanel;
    private readonly ScrollViewer _gridScroll;

    private readonly StackPanel _pagesPanel;
    private readonly ScrollViewer _viewerScroll;
    /// <summary>
    /// Holds one Image per rendered page, in page order, parallel to the Borders in _pagesPanel. It
    /// is empty while loading and in grid mode, which turns the page-navigation methods into
    /// no-ops.
    /// </summary>
    private readonly List<Image> _pageImages = new();
    /// <summary>
    /// Zero-based index of the page last written into the jump box; it is updated only by
    /// UpdateCurrentPageLabel.
    /// </summary>
    private int _currentVisiblePage;
    /// <summary>
    /// Document currently shown, or null in grid mode. As a record it compares by value, and it is
    /// checked after each await to discard results for a document no longer displayed.
    /// </summary>
    private DocEntry? _currentDoc;
    /// <summary>
    /// A separate horizontal bar in row 1 of _viewerContainer that mirrors and drives
    /// _viewerScroll's horizontal offset.
    /// </summary>
    private readonly ScrollBar _viewerHScrollBar;
    private readonly Grid _viewerContainer;

    private readonly TextBlock _emptyStateText;
    /// <summary>
    /// Current scale factor; SetZoom keeps it within ZoomMin..ZoomMax.
    /// </summary>
    private double _zoomLevel = 1.0;

    public DocumentationViewerScreen()
    {
        // Root row 0 holds the header, and row 1 is shared by the card grid, the empty-state text
        // and the viewer container, with only one of them visible at a time.
        Background = (Brush)Application.Current.Resources["AppBackgroundBrush"];

        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Top bar.
        var headerBar = new Border
        {
            Background = (Brush)Application.Current.Resources["SubtleSurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(32, 20, 32, 20)
        };
        // Three columns: back button and heading on the left, the viewer toolbar centred in the
        // star column, and Print on the right.
        var headerGrid = new Grid();
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titlePanel = new StackPanel { Orientation = Orientation.Horizontal };
        _backButton = new Button
        {
            Content = "← Back",
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Margin = new Thickness(0, 0, 16, 0),
            Visibility = Visibility.Collapsed
        };
        // Returning to the grid also clears _currentDoc, so a page render still running for the
        // viewer is discarded.
        _backButton.Click += (_, _) => ShowGrid();
        titlePanel.Children.Add(_backButton);

        _headingText = new TextBlock
        {
            Text = "Documentation",
            Style = (Style)Application.Current.Resources["HeadingStyle"],
            VerticalAlignment = VerticalAlignment.Center
        };
        titlePanel.Children.Add(_headingText);

        Grid.SetColumn(titlePanel, 0);
        headerGrid.Children.Add(titlePanel);

        _viewerToolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };

        var zoomOut = new Button
        {
            Content = "−",
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Height = 22,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            ToolTip = "Zoom Out  (Ctrl + Scroll)"
        };
        // SetZoom clamps the new value, so clicking at 50% leaves the zoom unchanged.
        zoomOut.Click += (_, _) => SetZoom(_zoomLevel - ZoomStep);
        _viewerToolbar.Children.Add(zoomOut);

        _zoomLabel = new TextBlock
        {
            Text = "100%",
            Style = (Style)Application.Current.Resources["MetaStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
            MinWidth = 38,
            TextAlignment = TextAlignment.Center
        };
        _viewerToolbar.Children.Add(_zoomLabel);

        var zoomIn = new Button
        {
            Content = "+",
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Height = 22,
            Padding = new Thickness(8, 0, 8, 0),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            ToolTip = "Zoom In  (Ctrl + Scroll)"
        };
        zoomIn.Click += (_, _) => SetZoom(_zoomLevel + ZoomStep);
        _viewerToolbar.Children.Add(zoomIn);

        _viewerToolbar.Children.Add(new Border
        {
            Width = 1,
            Height = 16,
            Background = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        });

        _viewerToolbar.Children.Add(new TextBlock
        {
            Text = "Page",
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });

        _pageJumpBox = new TextBox
        {
            Text = "1",
            Style = (Style)Application.Current.Resources["NumericBoxStyle"],
            Width = 40,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Selecting everything on focus lets a typed number replace the current page number
        // outright.
        _pageJumpBox.GotFocus += (_, _) => _pageJumpBox.SelectAll();
        _pageJumpBox.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Only take over focus/selection when the box isn't already being edited -
            // otherwise this interferes with normal click-to-place-cursor editing.
            if (_pageJumpBox.IsKeyboardFocusWithin) return;
            // Marking the click handled stops the TextBox's own mouse handling, which would turn
            // the selection back into a caret.
            e.Handled = true;
            _pageJumpBox.Focus();
            _pageJumpBox.SelectAll();
        };
        // Enter is handled in PageJumpBox_KeyDown; any other key edits the box normally.
        _pageJumpBox.KeyDown += PageJumpBox_KeyDown;
        _viewerToolbar.Children.Add(_pageJumpBox);

        _pageCountLabel = new TextBlock
        {
            Text = "of 1",
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        _viewerToolbar.Children.Add(_pageCountLabel);

        Grid.SetColumn(_viewerToolbar, 1);
        headerGrid.Children.Add(_viewerToolbar);

        _printButton = new Button
        {
            Content = "Print",
            Style = (Style)Application.Current.Resources["SecondaryButtonStyle"],
            Visibility = Visibility.Collapsed
        };
        _printButton.Click += Print_Click;
        Grid.SetColumn(_printButton, 2);
        headerGrid.Children.Add(_printButton);

        headerBar.Child = headerGrid;
        Grid.SetRow(headerBar, 0);

        // Library grid view.
        _cardsPanel = new WrapPanel { Margin = new Thickness(32) };

        _gridScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _cardsPanel
        };
        Grid.SetRow(_gridScroll, 1);

        _emptyStateText = new TextBlock
        {
            Text = "No documentation files found.",
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            Margin = new Thickness(32),
            Visibility = Visibility.Collapsed
        };
        Grid.SetRow(_emptyStateText, 1);

        // Single-document vertical viewer.
        _pagesPanel = new StackPanel { Margin = new Thickness(32) };

        _viewerScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _pagesPanel
        };
        // ScrollChanged fires for offset, extent and viewport changes, so zooming or loading pages
        // also refreshes the page label and the custom scroll bar.
        _viewerScroll.ScrollChanged += ViewerScroll_ScrollChanged;
        _viewerScroll.PreviewMouseWheel += ViewerScroll_PreviewMouseWheel;
        Grid.SetRow(_viewerScroll, 0);

        _viewerHScrollBar = new ScrollBar
        {
            Orientation = Orientation.Horizontal,
            Style = (Style)Application.Current.Resources["DmxHScrollBarStyle"],
            Visibility = Visibility.Collapsed
        };
        // Dragging the custom bar scrolls the viewer, and the ScrollChanged that follows writes
        // the offset back into the bar's Value.
        _viewerHScrollBar.Scroll += (_, e) => _viewerScroll.ScrollToHorizontalOffset(e.NewValue);
        Grid.SetRow(_viewerHScrollBar, 1);

        _viewerContainer = new Grid { Visibility = Visibility.Collapsed };
        _viewerContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _viewerContainer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _viewerContainer.Children.Add(_viewerScroll);
        _viewerContainer.Children.Add(_viewerHScrollBar);
        Grid.SetRow(_viewerContainer, 1);

        _root.Children.Add(headerBar);
        _root.Children.Add(_gridScroll);
        _root.Children.Add(_emptyStateText);
        _root.Children.Add(_viewerContainer);

        Content = _root;
        // LoadDocumentsAsync contains no await, so the folder scan and card creation finish before
        // the constructor returns; only the thumbnail renders continue afterwards.
        _ = LoadDocumentsAsync();
    }

    /// <summary>
    /// Finds *.pdf files at the top level of the folder, sorted by file name without extension, and
    /// adds one card per file.
    /// </summary>
    private async Task LoadDocumentsAsync()
    {
        string? folder = FindDocumentationFolder();
        var docs = folder == null
            ? Array.Empty<DocEntry>()
            : Directory.EnumerateFiles(folder, "*.pdf")
                .OrderBy(p => Path.GetFileNameWithoutExtension(p))
                .Select(p => new DocEntry(p, Path.GetFileNameWithoutExtension(p) ?? p))
                .ToArray();

        // With no folder or no PDFs, the cards panel stays empty, and ShowGrid later relies on
        // that count to pick the empty-state text.
        if (docs.Length == 0)
        {
            _emptyStateText.Visibility = Visibility.Visible;
            _gridScroll.Visibility = Visibility.Collapsed;
            return;
        }

        // Cards appear at once with a blank white thumbnail box, and thumbnails fill in as their
        // independent renders complete, in any order.
        foreach (var doc in docs)
        {
            var (card, thumb) = BuildCard(doc);
            _cardsPanel.Children.Add(card);
            _ = LoadThumbnailAsync(doc, thumb);
        }
    }

    /// <summary>
    /// Opens a separate PdfService on the thread pool for each card and renders only the first
    /// page; the bitmap is assigned after the await, back on the calling context.
    /// </summary>
    private static async Task LoadThumbnailAsync(DocEntry doc, Image image)
    {
        try
        {
            BitmapSource bitmap = await Task.Run(() =>
            {
                using var service = new PdfService();
                service.Load(doc.Path);
                return service.RenderPage(0, ThumbnailPixelWidth);
            });
            image.Source = bitmap;
        }
        catch
        {
            // Leave the card's placeholder background in place if a thumbnail can't be rendered.
        }
    }

    /// <summary>
    /// Returns the Image alongside the card so the caller can fill in the thumbnail later. A
    /// 190-wide card with 14 padding and a 1-unit border leaves 160 units of content width, so
    /// Uniform stretch scales a 320-pixel render to at most 160 wide and 230 tall.
    /// </summary>
    private (Border Card, Image Thumb) BuildCard(DocEntry doc)
    {
        var thumb = new Image { Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.HighQuality);
        var thumbBorder = new Border
        {
            Background = Brushes.White,
            Height = 230,
            CornerRadius = new CornerRadius(4),
            Child = thumb
        };

        var title = new TextBlock
        {
            Text = doc.Title,
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var content = new StackPanel();
        content.Children.Add(thumbBorder);
        content.Children.Add(title);

        var card = new Border
        {
            Background = (Brush)Application.Current.Resources["CardBackgroundBrush"],
            BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Width = 190,
            Margin = new Thickness(0, 0, 16, 16),
            Cursor = Cursors.Hand,
            Child = content
        };

        // Releasing the left button anywhere on the card opens the document, while hovering only
        // swaps the border brush.
        card.MouseLeftButtonUp += (_, _) => ShowDocument(doc);
        card.MouseEnter += (_, _) => card.BorderBrush = (Brush)Application.Current.Resources["BorderHoverBrush"];
        card.MouseLeave += (_, _) => card.BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"];

        return (card, thumb);
    }

    /// <summary>
    /// Async void because it runs from a card's mouse handler. Every step of the view state is
    /// reset before rendering: clearing _pageImages keeps the page methods inert while "Loading…"
    /// shows, and zoom returns to 100%.
    /// </summary>
    private async void ShowDocument(DocEntry doc)
    {
        _currentDoc = doc;
        _headingText.Text = doc.Title;
        _backButton.Visibility = Visibility.Visible;
        _printButton.Visibility = Visibility.Visible;
        _viewerToolbar.Visibility = Visibility.Visible;
        _gridScroll.Visibility = Visibility.Collapsed;
        _emptyStateText.Visibility = Visibility.Collapsed;
        _viewerContainer.Visibility = Visibility.Visible;

        _pageImages.Clear();
        _currentVisiblePage = 0;
        _pageJumpBox.Text = "1";
        _pageCountLabel.Text = "of 1";
        SetZoom(1.0);

        _pagesPanel.Children.Clear();
        _pagesPanel.Children.Add(new TextBlock
        {
            Text = "Loading…",
            FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"]
        });

        try
        {
            // All pages are rendered in one background task, so nothing but the loading text
            // appears until the last page is done.
            List<BitmapSource> pages = await Task.Run(() =>
            {
                using var service = new PdfService();
                service.Load(doc.Path);
                var rendered = new List<BitmapSource>(service.PageCount);
                for (int i = 0; i < service.PageCount; i++)
                    rendered.Add(service.RenderPage(i, ViewerPixelWidth));
                return rendered;
            });

            // The user went back to the grid or opened a different document while rendering, so
            // these pages are dropped.
            if (_currentDoc != doc) return;

            _pagesPanel.Children.Clear();
            _pageImages.Clear();
            foreach (BitmapSource bitmap in pages)
            {
                var image = new Image
                {
                    Source = bitmap,
                    // Fixed to the rendered pixel size so page spacing/margins stay
                    // constant at any zoom - ScaleTransform alone handles zooming.
                    Width = bitmap.PixelWidth,
                    Height = bitmap.PixelHeight,
                    Stretch = Stretch.None,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                // The 1-unit border on each side and the 16-unit bottom margin make up the "+ 2 +
                // 16" used by GoToPage and UpdateCurrentPageLabel, so changing either here
                // requires changing both there.
                var border = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = (Brush)Application.Current.Resources["BorderDefaultBrush"],
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 0, 16),
                    Child = image
                };
                _pagesPanel.Children.Add(border);
                _pageImages.Add(image);
            }
            // The jump box stays at "1" until a scroll makes UpdateCurrentPageLabel pick another
            // page.
            _pageCountLabel.Text = $"of {_pageImages.Count}";
        }
        catch (Exception ex)
        {
            // Failures for a document the user has already left are ignored just like successes.
            if (_currentDoc != doc) return;
            _pagesPanel.Children.Clear();
            _pagesPanel.Children.Add(new TextBlock
            {
                Text = $"Could not open this document: {ex.Message}",
                FontFamily = (FontFamily)Application.Current.Resources["DefaultFont"],
                FontSize = 13,
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    /// <summary>
    /// Switching back to the grid drops the page bitmaps and clears _currentDoc, which tells any
    /// render still in flight to discard its result.
    /// </summary>
    private void ShowGrid()
    {
        _currentDoc = null;
        _headingText.Text = "Documentation";
        _backButton.Visibility = Visibility.Collapsed;
        _printButton.Visibility = Visibility.Collapsed;
        _viewerToolbar.Visibility = Visibility.Collapsed;
        _viewerContainer.Visibility = Visibility.Collapsed;
        _pagesPanel.Children.Clear();
        _pageImages.Clear();

        // An empty cards panel means no PDFs were found, so the empty-state text is shown in place
        // of the grid.
        if (_cardsPanel.Children.Count > 0)
            _gridScroll.Visibility = Visibility.Visible;
        else
            _emptyStateText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clamps the level, for example 0.5 - 0.1 = 0.4 becomes 0.5. The label uses culture percent
    /// formatting, so 1.1 shows as "110%" under en-US. A LayoutTransform is used so the scaled size
    /// takes part in layout and the scroll extent grows with zoom.
    /// </summary>
    private void SetZoom(double level)
    {
        _zoomLevel = Math.Clamp(level, ZoomMin, ZoomMax);
        _zoomLabel.Text = $"{_zoomLevel:P0}";
        _pagesPanel.LayoutTransform = new ScaleTransform(_zoomLevel, _zoomLevel);
    }

    private void ViewerScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl alone counts as a modifier here; Ctrl+Shift or an unmodified wheel falls
        // through to normal scrolling.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        e.Handled = true;
        // Marking the event handled stops the scroll viewer from also scrolling. Each wheel event
        // moves exactly one step, whatever its Delta size.
        SetZoom(_zoomLevel + (e.Delta > 0 ? ZoomStep : -ZoomStep));
    }

    private void ViewerScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateCurrentPageLabel();

        // The range is recomputed on every change because zooming alters ScrollableWidth. The bar
        // appears only when the content is wider than the viewport, for example 1000-unit pages at
        // 150% in a narrower window.
        _viewerHScrollBar.Minimum = 0;
        _viewerHScrollBar.Maximum = _viewerScroll.ScrollableWidth;
        _viewerHScrollBar.ViewportSize = _viewerScroll.ViewportWidth;
        _viewerHScrollBar.Value = _viewerScroll.HorizontalOffset;
        _viewerHScrollBar.Visibility = _viewerScroll.ScrollableWidth > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Clamps out-of-range indexes to the first or last page. For example, at zoom 2.0 with
    /// 1294-unit pages, index 2 gives offset 2 × (1294 + 18) = 2624 and scrolls to 32 + 5248 =
    /// 5280. _currentVisiblePage is not set here; the resulting ScrollChanged updates it.
    /// </summary>
    private void GoToPage(int pageIndex)
    {
        if (_pageImages.Count == 0) return;
        pageIndex = Math.Clamp(pageIndex, 0, _pageImages.Count - 1);

        // Page 1 always sits at the scrollable top, so jump straight there.
        if (pageIndex == 0)
        {
            _viewerScroll.ScrollToTop();
            return;
        }

        // ActualHeight is not affected by the LayoutTransform, so the summed
        // page heights (plus each page's 1px border top and bottom and 16px gap)
        // are scaled by the zoom level; the panel's own margin is not scaled.
        double offset = 0;
        for (int i = 0; i < pageIndex; i++)
            offset += _pageImages[i].ActualHeight + 2 + 16;

        _viewerScroll.ScrollToVerticalOffset(_pagesPanel.Margin.Top + offset * _zoomLevel);
    }

    /// <summary>
    /// Performs the inverse of GoToPage: it maps the viewport's top edge back into unscaled panel
    /// coordinates, then walks the pages to find the first one whose bottom, including the gap,
    /// lies below that edge.
    /// </summary>
    private void UpdateCurrentPageLabel()
    {
        if (_pageImages.Count == 0) return;

        // At zoom 1 with 1312-unit page slots, offset 1500 maps to 1468, which falls in the second
        // slot, so the box shows "2". Offsets above the margin map to negative values and pick
        // page 1.
        double scrollOffset = (_viewerScroll.VerticalOffset - _pagesPanel.Margin.Top) / _zoomLevel;
        double accumulated = 0;
        for (int i = 0; i < _pageImages.Count; i++)
        {
            double pageHeight = _pageImages[i].ActualHeight + 2 + 16;
            // Past the end of the content, the last page is chosen.
            if (scrollOffset < accumulated + pageHeight || i == _pageImages.Count - 1)
            {
                // The box text is written only when the page changes, so scrolling within a page
                // leaves typed text alone.
                if (_currentVisiblePage != i)
                {
                    _currentVisiblePage = i;
                    _pageJumpBox.Text = (i + 1).ToString();
                }
                break;
            }
            accumulated += pageHeight;
        }
    }

    private void PageJumpBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;

        // Only whole numbers from 1 to the page count jump; anything else, such as "0", "abc" or
        // 99 in a 12-page document, restores the current page number.
        if (int.TryParse(_pageJumpBox.Text, out int pageNumber) &&
            pageNumber >= 1 && pageNumber <= _pageImages.Count)
        {
            GoToPage(pageNumber - 1);
        }
        else
        {
            _pageJumpBox.Text = (_currentVisiblePage + 1).ToString();
        }

        // Dropping focus means the next click goes through the PreviewMouseLeftButtonDown handler
        // again and reselects the text.
        Keyboard.ClearFocus();
    }

    /// <summary>
    /// The document is captured before the dialog so that navigating away during the await cannot
    /// change what gets printed. The button stays disabled until the job is handed off or fails.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDoc == null) return;
        var doc = _currentDoc;

        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;

        _printButton.IsEnabled = false;
        try
        {
            // Use the printer queue's imageable area when available, falling
            // back to the dialog's printable area.
            PrintCapabilities capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);
            double pageWidth = capabilities.PageImageableArea?.ExtentWidth ?? dialog.PrintableAreaWidth;
            double pageHeight = capabilities.PageImageableArea?.ExtentHeight ?? dialog.PrintableAreaHeight;

            // Render at 300 dpi across the printable width.
            const double printDpi = 300;
            // Print sizes are in 1/96-inch units, so an 8-inch imageable width of 768 gives 768 ×
            // 300 / 96 = 2400 pixels. Math.Max keeps the render width at least 1 if the area
            // reports zero.
            int pixelWidth = Math.Max(1, (int)(pageWidth * (printDpi / 96.0)));

            // Re-render every page at print resolution rather than reusing the
            // on-screen bitmaps - those are sized for a ~1000px wide viewer, well
            // below a 300 dpi print's needs.
            List<BitmapSource> printPages = await Task.Run(() =>
            {
                using var service = new PdfService();
                service.Load(doc.Path);
                var rendered = new List<BitmapSource>(service.PageCount);
                for (int i = 0; i < service.PageCount; i++)
                    rendered.Add(service.RenderPage(i, pixelWidth));
                return rendered;
            });

            var paginator = new DocumentPagesPaginator(printPages, new Size(pageWidth, pageHeight));
            dialog.PrintDocument(paginator, doc.Title);
        }
        catch (Exception ex)
        {
            // Errors from reading capabilities, rendering or spooling all end up here and are
            // reported, rather than being thrown out of the async void handler.
            MessageBox.Show($"Could not print this document: {ex.Message}",
                "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _printButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Presents a prepared list of bitmaps as a printable document, one bitmap per page. All pages
    /// exist before printing starts, which is why the page count is reported as valid.
    /// </summary>
    private sealed class DocumentPagesPaginator : DocumentPaginator
    {
        private readonly IReadOnlyList<BitmapSource> _pages;

        public DocumentPagesPaginator(IReadOnlyList<BitmapSource> pages, Size pageSize)
        {
            _pages = pages;
            PageSize = pageSize;
        }

        /// <summary>
        /// For a 768 × 1056 page and a 2400 × 3106 bitmap, scale = min(0.32, 0.34) = 0.32, giving
        /// about 768 × 994 centred with y ≈ 31. A pageNumber outside the list throws from the
        /// indexer.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            BitmapSource bitmap = _pages[pageNumber];
            // Scale the page uniformly to fit the printable area and center it.
            double scale = Math.Min(
                PageSize.Width / bitmap.PixelWidth,
                PageSize.Height / bitmap.PixelHeight);
            double width = bitmap.PixelWidth * scale;
            double height = bitmap.PixelHeight * scale;
            double x = (PageSize.Width - width) / 2;
            double y = (PageSize.Height - height) / 2;

            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
                context.DrawImage(bitmap, new Rect(x, y, width, height));

            // The bleed box and content box both cover the full page, with the image placed inside
            // by the offsets above.
            return new DocumentPage(visual, PageSize, new Rect(new Point(), PageSize), new Rect(new Point(), PageSize));
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => _pages.Count;
        public override Size PageSize { get; set; }
        /// <summary>
        /// No source object backs this paginator; it serves only the bitmaps it was given.
        /// </summary>
        public override IDocumentPaginatorSource? Source => null;
    }

    // Looks for a Documentation folder next to the executable.
    private static string? FindDocumentationFolder()
    {
        // AppContext.BaseDirectory is the application's base directory rather than the working
        // directory, so the lookup does not depend on where the program was launched from. A
        // missing folder yields null, which LoadDocumentsAsync treats as having no documents.
        string directory = AppContext.BaseDirectory;
        string candidate = Path.Combine(directory, "Documentation");
        return Directory.Exists(candidate) ? candidate : null;
    }
}
