/*
 * Shows a script PDF as a vertical stack of rendered page images, each with a transparent overlay
 * canvas on which cue flags are placed, dragged and highlighted. LoadScript starts a background
 * render that builds one wrapper grid per page and appends it to `_pageControls`; once every page
 * exists, saved cues from the current show are drawn as markers and the view is fitted and
 * scrolled to the show's start page. Cue positions are stored as fractions of page width and
 * height, so zoom (a LayoutTransform on the page container) never changes them. Clicks, drags and
 * deletions are reported through events, and opening a PDF also creates or loads the matching .cue
 * show file and its asset folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CueDirector.Models;
using CueDirector.Services;
using CueDirector.Views.Controls;

namespace CueDirector.Views
{
    public partial class ScriptPanel : UserControl
    {
        /// <summary>
        /// Holds the open document; LoadScript and CloseScript reuse this one instance, and every
        /// page count and render call goes through it.
        /// </summary>
        private readonly PdfService _pdf = new();
        /// <summary>
        /// Pixel width a page is rendered at when the zoom is 1.0; the actual render width is this
        /// times the zoom level at load time.
        /// </summary>
        private const int BaseRenderWidth = 1200;

        /// <summary>
        /// Current display scale, kept between ZoomMin and ZoomMax by SetZoom; scroll offsets
        /// divide or multiply by it to convert between screen and unscaled page coordinates.
        /// </summary>
        private double _zoomLevel = 0.9;
        private const double ZoomStep = 0.05;
        private const double ZoomMin = 0.5;
        private const double ZoomMax = 3.0;

        // Rendered pages: wrapper grid, overlay canvas and page image
        private readonly List<(Grid Wrapper, Canvas Overlay, Image PageImage)> _pageControls = new();

        // Per-cue visual record: flag + its connector line + connector square + any type icons
        private readonly Dictionary<Guid, (CueFlagControl Flag, Line Line, Rectangle Square, Canvas Canvas, List<UIElement> Icons)> _flagControls = new();

        /// <summary>
        /// Width of the strip left of each page where the flag control sits; flags are placed at
        /// this negative X so they hang outside the page image.
        /// </summary>
        private const double FlagGutterWidth = 48;

        /// <summary>
        /// True while the user is in add-cue mode; page clicks and drag starts are ignored unless
        /// it is set.
        /// </summary>
        private bool _isAddingCues = false;
        /// <summary>
        /// True for the single-page view, where zoom fits the whole page and line scrolling jumps
        /// by page; false for continuous scrolling fitted to width.
        /// </summary>
        private bool _pageViewMode = false;
        /// <summary>
        /// Id of the cue drawn in purple, so the next HighlightCue can return it to green.
        /// </summary>
        private Guid? _highlightedCueId = null;

        // Page-view navigation
        private int _currentVisiblePage = 0;

        // Drag-to-reposition
        private Guid? _draggingCueId   = null;
        /// <summary>
        /// Page, X and Y fractions computed during a drag; they are written into the cue only when
        /// the mouse button is released.
        /// </summary>
        private int    _dragPageIndex  = 0;
        private double _dragNormX      = 0.0;
        private double _dragNormY      = 0.0;

        // Cancellation token for render operations — increment to signal in-progress render to abort
        private int _loadToken;

        /// <summary>
        /// Hooks scroll and resize handling and the container-level drag handlers, then selects the
        /// first view mode, which runs ViewModeCombo_SelectionChanged.
        /// </summary>
        public ScriptPanel()
        {
            // Creates the XAML-defined controls; every handler below refers to them, so this must
            // run first.
            InitializeComponent();

            // Update page label on scroll
            ScriptScrollViewer.ScrollChanged += (_, _) => UpdateCurrentPageLabel();

            // Re-fit the view whenever the viewport is resized (e.g. toggling the sidebar)
            ScriptScrollViewer.SizeChanged += (_, _) =>
                Dispatcher.InvokeAsync(() => ApplyViewModeZoom(), System.Windows.Threading.DispatcherPriority.Loaded);

            // Handle drag-to-reposition
            PageContainer.MouseMove     += PageContainer_MouseMove;
            // Move and release are handled on the container rather than on each flag, because a
            // drag can cross onto another page's overlay and the container holds mouse capture
            // during it.
            PageContainer.MouseLeftButtonUp += PageContainer_MouseLeftButtonUp;

            // Setting the index raises SelectionChanged, which sets `_pageViewMode`; with no pages
            // yet the zoom fit returns early.
            ViewModeCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Resets all per-document state and UI, then starts the asynchronous page render without
        /// awaiting it; pages and markers appear as the render proceeds.
        /// </summary>
        public void LoadScript(string pdfPath)
        {
            // Each load takes a new token; the render loop compares against `_loadToken` after
            // each await and stops once a later load or CloseScript has moved it on.
            int token = ++_loadToken;

            _pdf.Load(pdfPath);
            _currentVisiblePage = 0;
            PageCountLabel.Text = $"Page 1 of {_pdf.PageCount}";
            // The start page is 0-based, so the labels show it plus one; a value of 0 means no
            // bookmark and hides the button.
            int startPage = App.Current.CurrentShow?.StartPage ?? 0;

            BtnStartHere.Visibility = startPage > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (startPage > 0)
            {
                BtnStartHere.ToolTip = $"Starting on page {startPage + 1} — click to update";
                BookmarkPageLabel.Text = $"Pg. {startPage + 1}";
                BookmarkPageLabel.Visibility = Visibility.Visible;
            }
            else
            {
                BookmarkPageLabel.Visibility = Visibility.Collapsed;
            }
            EmptyStateOverlay.Visibility = Visibility.Collapsed;
            ZoomControls.Visibility = Visibility.Visible;

            // Show render progress UI and reset it for the new document
            RenderingOverlay.Visibility = Visibility.Visible;
            RenderingProgress.Maximum = _pdf.PageCount;
            RenderingProgress.Value = 0;

            // Old pages and flag records are dropped before rendering so page indices in
            // `_pageControls` match PDF page numbers from 0 upward.
            PageContainer.Children.Clear();
            _pageControls.Clear();
            _flagControls.Clear();
            _highlightedCueId = null;

            // Discarded task: errors while rendering are shown in a message box inside the method,
            // so nothing waits on it here.
            _ = RenderAllPagesAsync(token);
        }

        /// <summary>
        /// Returns the panel to its empty state; bumping the token first makes any running render
        /// exit at its next check instead of adding pages after the clear.
        /// </summary>
        public void CloseScript()
        {
            _loadToken++;    // cancel any in-progress background render
            _pdf.Dispose();
            PageContainer.Children.Clear();
            _pageControls.Clear();
            _flagControls.Clear();
            _highlightedCueId = null;
            _currentVisiblePage = 0;
            PageCountLabel.Text = "";
            BookmarkPageLabel.Visibility = Visibility.Collapsed;
            BtnStartHere.Visibility = Visibility.Collapsed;
            ZoomControls.Visibility = Visibility.Collapsed;
            RenderingOverlay.Visibility = Visibility.Collapsed;
            EmptyStateOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>Re-create cue markers after loading a show that has saved markers.</summary>
        public void RestoreCueMarkers(IEnumerable<CompoundCue> cues)
        {
            // Markers are added in reading order, by page then by height on the page, so a flag
            // further down a page is added later and draws above earlier ones on the same overlay.
            foreach (var cue in cues.OrderBy(c => c.ScriptPage).ThenBy(c => c.ScriptYOffset))
            {
                // Cues whose page is beyond the rendered page count get no marker.
                if (cue.ScriptPage < _pageControls.Count)
                {
                    // The wrapper element is not needed here; only the page's overlay and image
                    // are used for placing the flag.
                    var (_, overlay, pageImage) = _pageControls[cue.ScriptPage];
                    PlaceFlagOnCanvas(cue, overlay, pageImage);
                }
            }
            // Any saved cue makes the start-here button available, even when no start page is
            // stored.
            if (cues.Any())
                BtnStartHere.Visibility = Visibility.Visible;
        }

        public void ScrollToTop() => ScriptScrollViewer.ScrollToTop();

        /// <summary>
        /// In page view it fits and jumps to the cue's page; in continuous view it scrolls so the
        /// cue's exact height lands about 30% down the viewport.
        /// </summary>
        public void ScrollToCue(CompoundCue cue)
        {
            if (cue.ScriptPage >= _pageControls.Count) return;

            if (_pageViewMode)
            {
                ApplyViewModeZoom(cue.ScriptPage);
                ScrollToPage(cue.ScriptPage);
                return;
            }

            // Sums the unscaled heights of earlier pages plus each wrapper's 8-pixel bottom
            // margin. Example: pages 1500 tall, cue on page index 2 at Y 0.5 gives 2×1508 + 750 =
            // 3766; at zoom 0.9 that is 3389.4, minus 240 for an 800-high viewport, scrolling to
            // 3149.4.
            double totalOffset = 0;
            for (int i = 0; i < cue.ScriptPage; i++)
            {
                var imgPrev = _pageControls[i].PageImage;
                totalOffset += (imgPrev.ActualHeight + 8);
            }
            var img = _pageControls[cue.ScriptPage].PageImage;
            totalOffset += cue.ScriptYOffset * img.ActualHeight;

            // Despite its name this is 30% of the viewport height, which puts the cue in the upper
            // third rather than the centre.
            double viewportCenter = ScriptScrollViewer.ViewportHeight * 0.3;
            ScriptScrollViewer.ScrollToVerticalOffset(totalOffset * _zoomLevel - viewportCenter);
        }

        /// <summary>
        /// Only one cue is highlighted at a time: the previous one is reset to green before the new
        /// one turns purple.
        /// </summary>
        public void HighlightCue(CompoundCue cue)
        {
            // Restore previous highlight to default colors
            if (_highlightedCueId.HasValue && _flagControls.TryGetValue(_highlightedCueId.Value, out var prev))
            {
                var defaultBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xCC, 0x00));
                prev.Line.Stroke = defaultBrush;
                prev.Square.Fill = defaultBrush;
                prev.Flag.SetHighlight(false);
            }
            // Cleared even when the new cue has no flag, so a stale id is never kept.
            _highlightedCueId = null;

            // Apply purple to new cue
            if (!_flagControls.TryGetValue(cue.Id, out var ctrl)) return;
            var purple = new SolidColorBrush(Color.FromRgb(0xAA, 0x33, 0xDD));
            ctrl.Line.Stroke = purple;
            ctrl.Square.Fill = purple;
            ctrl.Flag.SetHighlight(true);
            _highlightedCueId = cue.Id;
        }

        /// <summary>
        /// Arrow-style scrolling moves 60 screen pixels in continuous view, or a whole page in page
        /// view.
        /// </summary>
        public void ScrollLines(int direction) { if (_pageViewMode) GoToAdjacentPage(direction); else ScriptScrollViewer.ScrollToVerticalOffset(ScriptScrollViewer.VerticalOffset + direction * 60); }
        public void PageScroll(int direction) => GoToAdjacentPage(direction);

        /// <summary>
        /// Direction is +1 or -1 in normal use; the target is clamped, so stepping before the first
        /// or after the last page stays put instead of failing.
        /// </summary>
        private void GoToAdjacentPage(int direction)
        {
            if (_pageControls.Count == 0) return;
            int target = Math.Clamp(_currentVisiblePage + direction, 0, _pageControls.Count - 1);
            // The zoom is fitted to the target page before scrolling, because ScrollToPage
            // multiplies by the zoom level.
            ApplyViewModeZoom(target);
            ScrollToPage(target);
        }

        /// <summary>
        /// The Tag of the chosen item decides the mode; any Tag other than "PageView" means
        /// continuous view.
        /// </summary>
        private void ViewModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModeCombo.SelectedItem is not ComboBoxItem item) return;
            _pageViewMode = (string)item.Tag == "PageView";
            ApplyViewModeZoom();
        }

        /// <summary>
        /// Fits the zoom to one page: in page view to the smaller of the width and height ratios so
        /// the whole page shows, otherwise to width alone.
        /// </summary>
        private void ApplyViewModeZoom(int? pageIndex = null) // null → use current visible page
        {
            // Returns without change when there are no pages, the index is out of range, or layout
            // has not yet given the viewport or page a size.
            if (_pageControls.Count == 0) return;
            int targetIndex = pageIndex ?? _currentVisiblePage;
            if (targetIndex < 0 || targetIndex >= _pageControls.Count) return;

            double vw = ScriptScrollViewer.ViewportWidth;
            double vh = ScriptScrollViewer.ViewportHeight;
            if (vw <= 0 || vh <= 0) return;

            var img = _pageControls[targetIndex].PageImage;
            // Image.Width is the rendered bitmap width set at render time, which the
            // LayoutTransform does not change, so it is the unscaled page width.
            if (img.Width <= 0 || img.Height <= 0) return;

            // Width margin leaves room for the flag gutter and scroll bar; the height margin is
            // 40. Example: a 1000×800 viewport and a 1080×1400 page give 932 by 760 available;
            // page view picks min(0.863, 0.543) = 0.543, continuous picks 0.863.
            const double margin = 68;
            double availW = Math.Max(50.0, vw - margin);
            double availH = Math.Max(50.0, vh - 40);
            double fit = _pageViewMode
                ? Math.Min(availW / img.Width, availH / img.Height)
                : availW / img.Width;
            // SetZoom clamps the fit to 0.5–3.0, so very small viewports still show pages at half
            // size.
            SetZoom(fit);
        }

        // ── Render all pages ──────────────────────────────────────────────────

        private async Task RenderAllPagesAsync(int token)
        {
            // Uses the zoom at load time; at the default 0.9 pages render 1080 pixels wide, and
            // later zoom changes only rescale these bitmaps.
            int targetWidth = (int)(BaseRenderWidth * _zoomLevel);

            for (int i = 0; i < _pdf.PageCount; i++)
            {
                // Checked before and after each render because the user can open another script or
                // close this one while Task.Run is working.
                if (token != _loadToken) return;

                // Captured into a separate variable so the click handler below keeps this page's
                // index rather than the loop variable.
                int pageIndex = i;
                RenderingLabel.Text = $"Rendering page {i + 1} of {_pdf.PageCount}…";

                BitmapSource bitmap;
                // Rendering runs off the UI thread; the await returns here on the UI thread, so
                // the controls below can be created safely.
                try { bitmap = await Task.Run(() => _pdf.RenderPage(pageIndex, targetWidth)); }
                catch (Exception ex) when (token == _loadToken)
                {
                    RenderingOverlay.Visibility = Visibility.Collapsed;
                    MessageBox.Show($"Could not render page {pageIndex + 1} of the script:\n{ex.Message}", "Script", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (token != _loadToken) return;

                // Image and overlay share the bitmap's pixel size, so a fraction of the image's
                // size is also a position on the overlay.
                var pageImage = new Image
                {
                    Source = bitmap,
                    Width  = bitmap.PixelWidth,
                    Height = bitmap.PixelHeight,
                    Stretch = Stretch.None
                };

                // A transparent background makes the whole canvas hit-testable, so clicks anywhere
                // on the page reach the overlay; ClipToBounds false lets flags draw in the gutter
                // outside it.
                var overlay = new Canvas
                {
                    Width  = bitmap.PixelWidth,
                    Height = bitmap.PixelHeight,
                    Background = System.Windows.Media.Brushes.Transparent,
                    ClipToBounds = false,
                    IsHitTestVisible = true
                };

                // The 8-pixel bottom margin is the gap that every page-offset calculation adds to
                // each page height.
                var wrapper = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    ClipToBounds = false
                };
                // The overlay is added after the image so it sits on top and receives the clicks.
                wrapper.Children.Add(pageImage);
                wrapper.Children.Add(overlay);

                overlay.MouseLeftButtonDown += (s, e) =>
                    HandlePageLeftClick(e, pageIndex, pageImage, overlay);

                // Added in page order, so the list index equals the PDF page index used by cues.
                _pageControls.Add((wrapper, overlay, pageImage));
                PageContainer.Children.Add(wrapper);

                RenderingProgress.Value = i + 1;
            }

            // A final check so a cancelled load never hides the overlay or restores markers for
            // the wrong document.
            if (token != _loadToken) return;
            RenderingOverlay.Visibility = Visibility.Collapsed;

            // Applies the current zoom to the now-filled container, since pages were added
            // unscaled.
            ApplyZoomTransform();

            // Restore markers from loaded show (must happen after all pages are rendered and scaled)
            var savedCues = App.Current.CurrentShow?.Cues;
            // The note above is why markers are restored only here; restoring earlier would skip
            // cues on pages not yet in `_pageControls`.
            if (savedCues != null && savedCues.Count > 0)
                RestoreCueMarkers(savedCues);

            int startPage = App.Current.CurrentShow?.StartPage ?? 0;
            // Queued at Loaded priority so layout has run first; before that, page ActualHeight
            // and viewport sizes are zero and both the fit and the scroll offset would be wrong.
            Dispatcher.InvokeAsync(() =>
            {
                ApplyViewModeZoom(startPage);
                if (startPage > 0) ScrollToPage(startPage);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // ── Zoom ─────────────────────────────────────────────────────────────

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
            => SetZoom(_zoomLevel + ZoomStep);

        /// <summary>
        /// Each click changes zoom by 5 points; SetZoom clamps the result.
        /// </summary>
        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
            => SetZoom(_zoomLevel - ZoomStep);

        /// <summary>
        /// Only Ctrl alone zooms; marking the event handled stops the scroll viewer from also
        /// scrolling.
        /// </summary>
        private void ScriptScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                SetZoom(_zoomLevel + (e.Delta > 0 ? ZoomStep : -ZoomStep));
            }
        }

        /// <summary>
        /// Every zoom change goes through here, so the clamp, the percentage label and the
        /// transform stay in step.
        /// </summary>
        public void SetZoom(double level)
        {
            _zoomLevel = Math.Clamp(level, ZoomMin, ZoomMax);
            // P0 formats the fraction as a whole percent, e.g. 0.9 shows as 90%.
            ZoomLabel.Text = $"{_zoomLevel:P0}";
            ApplyZoomTransform();
        }

        private void ApplyZoomTransform()
        {
            // Scale the page display but keep logical coordinates consistent
            PageContainer.LayoutTransform = new ScaleTransform(_zoomLevel, _zoomLevel);
        }

        // ── Scroll helpers ────────────────────────────────────────────────────

        public void ScrollToPage(int pageIndex)
        {
            // Page 0 and any out-of-range index both scroll to the top instead of computing an
            // offset.
            if (pageIndex <= 0 || pageIndex >= _pageControls.Count)
            { ScriptScrollViewer.ScrollToTop(); return; }

            // Offsets are summed in unscaled page heights plus the 8-pixel gaps, then multiplied
            // by the zoom to get a scroll position.
            double offset = 0;
            for (int i = 0; i < pageIndex; i++)
            {
                var img = _pageControls[i].PageImage;
                offset += img.ActualHeight + 8;
            }
            ScriptScrollViewer.ScrollToVerticalOffset(offset * _zoomLevel);
        }

        /// <summary>
        /// Maps the scroll position back to a page, updates the label, and raises
        /// VisiblePageChanged only when the page actually changes.
        /// </summary>
        private void UpdateCurrentPageLabel()
        {
            if (_pageControls.Count == 0) return;
            // VerticalOffset is in scaled pixels, while page ActualHeight is unscaled, so the
            // offset is divided by the zoom before comparing.
            double scrollY = ScriptScrollViewer.VerticalOffset / _zoomLevel;
            double cumulative = 0;
            for (int i = 0; i < _pageControls.Count; i++)
            {
                double h = _pageControls[i].PageImage.ActualHeight + 8;
                // The first page whose bottom edge lies below the scroll position is the visible
                // one; the last page is taken if scrolling goes past all of them.
                if (scrollY < cumulative + h || i == _pageControls.Count - 1)
                {
                    if (_currentVisiblePage != i)
                    {
                        _currentVisiblePage = i;
                        VisiblePageChanged?.Invoke(i);
                    }
                    PageCountLabel.Text = $"Page {i + 1} of {_pdf.PageCount}";
                    break;
                }
                cumulative += h;
            }
        }

        /// <summary>
        /// Reports the current visible page as the new start page, and updates the tooltip and
        /// bookmark label to that page.
        /// </summary>
        private void BtnStartHere_Click(object sender, RoutedEventArgs e)
        {
            StartPageRequested?.Invoke(_currentVisiblePage);
            BtnStartHere.ToolTip = $"Starting on page {_currentVisiblePage + 1} — click to update";
            BookmarkPageLabel.Text = $"Pg. {_currentVisiblePage + 1}";
            BookmarkPageLabel.Visibility = Visibility.Visible;
            // Brief visual confirmation: fade the button to ghost then back
            BtnStartHere.Opacity = 0.4;
            // Restores full opacity 600 ms later on the UI dispatcher without blocking the click
            // handler.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(600);
                BtnStartHere.Opacity = 1.0;
            });
        }

        /// <summary>
        /// Switches add-cue mode and shows a crosshair cursor while active.
        /// </summary>
        public void SetAddingCues(bool active, string label = null)
        {
            _isAddingCues = active;
            ScriptScrollViewer.Cursor = active ? Cursors.Cross : Cursors.Arrow;
        }

        public event EventHandler<CompoundCue> CueAdded;
        public event EventHandler<CompoundCue> CueDeleted;
        public event EventHandler<CompoundCue> CueEditRequested;
        public event EventHandler<CompoundCue> CueMoved;
        public event EventHandler<ShowFile> ScriptOpened;

        // Fired when the user scrolls to a new page — arg is 0-based page index
        public event Action<int> VisiblePageChanged;

        // Fired when user clicks "I'm Starting Here" — arg is the current visible page (0-based)
        public event Action<int> StartPageRequested;

        /// <summary>
        /// Converts a click on a page into fractions of the page size and adds a cue there, only in
        /// add-cue mode.
        /// </summary>
        private void HandlePageLeftClick(
            MouseButtonEventArgs e,
            int pageIndex,
            Image pageImage,
            Canvas overlay)
        {
            if (!_isAddingCues) return;

            // Position relative to the image is in unscaled pixels, so dividing by the image's
            // Width and Height gives fractions that are valid at any zoom.
            var pagePos = e.GetPosition(pageImage);
            // Clamped so clicks in the overlay's area outside the image still give values between
            // 0 and 1.
            double normalizedY = Math.Clamp(pagePos.Y / pageImage.Height, 0.0, 1.0);
            double normalizedX = Math.Clamp(pagePos.X / pageImage.Width,  0.0, 1.0);

            AddCueAtPosition(pageIndex, normalizedY, normalizedX, overlay, pageImage);
            // Marks the click handled so it does not go on to other handlers.
            e.Handled = true;
        }

        private void AddCueAtPosition(
            int pageIndex,
            double normalizedY,
            double normalizedX,
            Canvas overlay,
            Image pageImage)
        {
            // A new cue starts with empty number and label; listeners of CueAdded are given it to
            // fill in.
            var cue = new CompoundCue
            {
                Number        = string.Empty,
                Label         = string.Empty,
                ScriptPage    = pageIndex,
                ScriptYOffset = normalizedY,
                ScriptXOffset = normalizedX
            };

            // The flag is drawn before the event is raised, so a listener can already find it by
            // the cue's id.
            PlaceFlagOnCanvas(cue, overlay, pageImage);
            BtnStartHere.Visibility = Visibility.Visible;
            CueAdded?.Invoke(this, cue);
        }

        /// <summary>
        /// Asks each flag to recompute its colour from its cue; despite the name, no numbers are
        /// changed here.
        /// </summary>
        public void RefreshFlagNumbers()
        {
            foreach (var entry in _flagControls.Values)
                entry.Flag.RefreshColor();
        }

        /// <summary>
        /// Removes all of a cue's visuals from whichever overlay currently holds them, then forgets
        /// the record and any highlight pointing at it.
        /// </summary>
        public void RemoveFlagForCue(CompoundCue cue)
        {
            if (!_flagControls.TryGetValue(cue.Id, out var entry)) return;
            entry.Canvas.Children.Remove(entry.Line);
            entry.Canvas.Children.Remove(entry.Square);
            foreach (var icon in entry.Icons) entry.Canvas.Children.Remove(icon);
            entry.Canvas.Children.Remove(entry.Flag);
            _flagControls.Remove(cue.Id);
            if (_highlightedCueId == cue.Id) _highlightedCueId = null;
        }

        // ── Shared flag-placement helper ─────────────────────────────────────────

        private void PlaceFlagOnCanvas(CompoundCue cue, Canvas overlay, Image pageImage)
        {
            // Converts the stored fractions to overlay pixels using the image's unscaled size.
            double yPos = cue.ScriptYOffset * pageImage.Height;
            double xPos = cue.ScriptXOffset * pageImage.Width;

            // The same green HighlightCue restores when a cue loses its highlight.
            var green = new SolidColorBrush(Color.FromRgb(0x00, 0xCC, 0x00));

            // Dashed connector line: flag → (dragX, dragY)
            var line = new Line
            {
                X1 = 0, Y1 = 0,
                Stroke = green,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 6, 3 },
                IsHitTestVisible = false
            };
            // The line starts at the page's left edge, next to the flag in the gutter, and
            // PositionFlagVisuals sets its end X to the cue's position, so it runs horizontally
            // from flag to square.
            Canvas.SetLeft(line, 0);  // X1 = 0 relative to Canvas left
            // Canvas.SetTop(line) is set in PositionFlagVisuals
            overlay.Children.Add(line);

            // 8×8 connector square
            var square = new Rectangle
            {
                Width  = 8,
                Height = 8,
                Fill   = green,
                Cursor = Cursors.SizeAll
            };
            // Size-all cursor marks the square as the drag handle.
            overlay.Children.Add(square);

            // Type icons between flag and square
            var icons = BuildTypeIcons(cue);
            // Icons are added before the flag so the flag draws above them.
            foreach (var icon in icons) overlay.Children.Add(icon);

            var flagControl = new CueFlagControl(cue);
            overlay.Children.Add(flagControl);

            // Uses the same layout routine as dragging, so a newly placed flag and a dragged one
            // line up identically.
            PositionFlagVisuals(line, square, flagControl, icons, xPos, yPos);
            // Keyed by cue id; a second placement of the same cue replaces the record, leaving
            // earlier visuals on the canvas.
            _flagControls[cue.Id] = (flagControl, line, square, overlay, icons);

            // Wire drag: clicking the square or the flag number lets you drag to reposition
            square.MouseLeftButtonDown      += (_, e) => BeginDragCue(cue, e);
            // Both handles start a drag; BeginDragCue ignores them outside add-cue mode.
            flagControl.MouseLeftButtonDown += (_, e) => BeginDragCue(cue, e);

            flagControl.EditRequested += (_, editedCue) => CueEditRequested?.Invoke(this, editedCue);
            // Removes the visuals from the overlay stored in the record, which after a cross-page
            // drag may differ from the one used at placement, then reports the deletion.
            flagControl.DeleteRequested += (_, deletedCue) =>
            {
                if (_flagControls.TryGetValue(deletedCue.Id, out var entry))
                {
                    entry.Canvas.Children.Remove(entry.Line);
                    entry.Canvas.Children.Remove(entry.Square);
                    foreach (var icon in entry.Icons) entry.Canvas.Children.Remove(icon);
                    entry.Canvas.Children.Remove(entry.Flag);
                    _flagControls.Remove(deletedCue.Id);
                }
                CueDeleted?.Invoke(this, deletedCue);
            };

        }

        // Positions all visual elements for a cue (used on place and during drag)
        private static void PositionFlagVisuals(
            Line line, Rectangle square, CueFlagControl flag,
            List<UIElement> icons, double xPos, double yPos)
        {
            // Line X1 is 0 at the canvas left, so only its end X and vertical position move with
            // the cue.
            line.X2 = xPos;
            Canvas.SetTop(line, yPos);
            // The 8×8 square is offset by 4 in both directions so its centre sits exactly on the
            // cue point.
            Canvas.SetLeft(square, xPos - 4);
            Canvas.SetTop(square, yPos - 4);

            // Icons: right-aligned to sit just left of the square
            double totalIconW = icons.Count > 0 ? icons.Count * 27 - 3 : 0;
            double leftStart  = xPos - 4 - 6 - totalIconW;
            for (int i = 0; i < icons.Count; i++)
            {
                Canvas.SetLeft(icons[i], leftStart + i * 27);
                // Top at y−26 places each 24-pixel icon's bottom 2 pixels above the line.
                Canvas.SetTop(icons[i], yPos - 24 - 2);
            }

            // The flag sits in the gutter left of the page, vertically centred on the line with a
            // 14-pixel offset.
            Canvas.SetLeft(flag, -FlagGutterWidth);
            Canvas.SetTop(flag,  yPos - 14);
        }

        /// <summary>
        /// Records the cue's current position as the drag result, so a press and release without
        /// movement leaves the cue where it was.
        /// </summary>
        private void BeginDragCue(CompoundCue cue, MouseButtonEventArgs e)
        {
            if (!_isAddingCues) return;
            e.Handled        = true;
            _draggingCueId   = cue.Id;
            _dragPageIndex   = cue.ScriptPage;
            _dragNormX       = cue.ScriptXOffset;
            _dragNormY       = cue.ScriptYOffset;
            // Capture goes to the container so move and release events keep coming even when the
            // pointer leaves the flag or crosses pages.
            PageContainer.CaptureMouse();
        }

        private void PageContainer_MouseMove(object sender, MouseEventArgs e)
        {
            // Only runs during a drag, and only if the dragged cue still has visuals and pages
            // exist.
            if (_draggingCueId is not Guid id) return;
            if (!_flagControls.TryGetValue(id, out var ctrl)) return;
            if (_pageControls.Count == 0) return;

            // Position relative to the container is in unscaled coordinates, matching page
            // ActualHeight values.
            var posInContainer = e.GetPosition(PageContainer);

            // Determine which page the cursor is over using cumulative heights
            double cumY = 0;
            // Defaults to the last page, so a pointer below all pages drags the cue onto the last
            // one.
            int newPageIdx = _pageControls.Count - 1;
            for (int p = 0; p < _pageControls.Count; p++)
            {
                double h = _pageControls[p].PageImage.ActualHeight + 8;
                // Stops at the first page whose bottom, including its 8-pixel gap, lies below the
                // pointer; cumY is then that page's top.
                if (posInContainer.Y < cumY + h) { newPageIdx = p; break; }
                cumY += h;
            }

            var (_, newOverlay, newPageImage) = _pageControls[newPageIdx];

            // Position within the target page's image (clamped to page bounds)
            double xWithin = Math.Clamp(posInContainer.X, 0, newPageImage.ActualWidth);
            // Y is measured from the chosen page's top and clamped to the page, so a pointer in
            // the gap snaps to the bottom edge.
            double yWithin = Math.Clamp(posInContainer.Y - cumY, 0, newPageImage.ActualHeight);

            _dragPageIndex = newPageIdx;
            // Guards against a zero-size page, giving 0 rather than dividing by zero.
            _dragNormX = newPageImage.ActualWidth  > 0 ? xWithin / newPageImage.ActualWidth  : 0;
            _dragNormY = newPageImage.ActualHeight > 0 ? yWithin / newPageImage.ActualHeight : 0;

            // Reparent visuals if moved to a different page
            if (ctrl.Canvas != newOverlay)
            {
                ctrl.Canvas.Children.Remove(ctrl.Line);
                ctrl.Canvas.Children.Remove(ctrl.Square);
                foreach (var icon in ctrl.Icons) ctrl.Canvas.Children.Remove(icon);
                ctrl.Canvas.Children.Remove(ctrl.Flag);

                newOverlay.Children.Add(ctrl.Line);
                newOverlay.Children.Add(ctrl.Square);
                foreach (var icon in ctrl.Icons) newOverlay.Children.Add(icon);
                newOverlay.Children.Add(ctrl.Flag);

                ctrl = (ctrl.Flag, ctrl.Line, ctrl.Square, newOverlay, ctrl.Icons);
                _flagControls[id] = ctrl;
            }

            // Visuals are drawn in page pixels, while the cue itself keeps its old values until
            // release.
            PositionFlagVisuals(ctrl.Line, ctrl.Square, ctrl.Flag, ctrl.Icons, xWithin, yWithin);
        }

        /// <summary>
        /// Ends the drag: releases capture, then writes the last computed page and fractions into
        /// the cue and raises CueMoved.
        /// </summary>
        private void PageContainer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_draggingCueId is not Guid id) return;
            PageContainer.ReleaseMouseCapture();
            _draggingCueId = null;
            // The drag state is cleared first, so even if the cue's flag is gone no drag stays
            // active.
            if (!_flagControls.TryGetValue(id, out var ctrl)) return;
            var cue = ctrl.Flag.Cue;
            cue.ScriptPage    = _dragPageIndex;
            cue.ScriptXOffset = _dragNormX;
            cue.ScriptYOffset = _dragNormY;
            CueMoved?.Invoke(this, cue);
        }

        // ── Cue type icons ────────────────────────────────────────────────────

        // Rebuilds type icons in-place after a cue's action type changes
        public void RefreshFlagIcons(CompoundCue cue)
        {
            if (!_flagControls.TryGetValue(cue.Id, out var ctrl)) return;
            foreach (var icon in ctrl.Icons) ctrl.Canvas.Children.Remove(icon);

            var newIcons = BuildTypeIcons(cue);
            var sq = ctrl.Square;
            // Recovers the cue point from the square's canvas position by adding back half its
            // size, since the square is stored offset by 4.
            double sqCX  = Canvas.GetLeft(sq) + ctrl.Square.Width / 2;
            double topY  = Canvas.GetTop(sq)  + ctrl.Square.Height / 2;
            double totalW = newIcons.Count > 0 ? newIcons.Count * 27 - 3 : 0;
            // Works out to the same x−4−6−total start as PositionFlagVisuals, with the square's
            // half-width in place of 4.
            double left  = sqCX - ctrl.Square.Width / 2 - 6 - totalW;
            for (int i = 0; i < newIcons.Count; i++)
            {
                Canvas.SetLeft(newIcons[i], left + i * 27);
                Canvas.SetTop(newIcons[i],  topY - 24 - 2);
                ctrl.Canvas.Children.Add(newIcons[i]);
            }
            // The record is replaced so later removal, dragging and repositioning use the new icon
            // list.
            _flagControls[cue.Id] = (ctrl.Flag, ctrl.Line, ctrl.Square, ctrl.Canvas, newIcons);
        }

        /// <summary>
        /// Adds one icon per active action type in a fixed order (lights, audio, video, timeline,
        /// FX, PTZ); a cue with none gets an empty list and only flag, line and square.
        /// </summary>
        private static List<UIElement> BuildTypeIcons(CompoundCue cue)
        {
            var paths = new List<string>();
            // Lights, audio and video count as present when either their active flag is set or an
            // action or file name is assigned.
            if (cue.LightsActive || cue.LightingAction != null) paths.Add("/Images/Stage Light_black.png");
            if (cue.AudioActive  || cue.AudioAction    != null) paths.Add("/Images/Audio_black.png");
            if (cue.VideoActive  || cue.VideoFileName  != null) paths.Add("/Images/Video Projector_black.png");
            if (cue.TimelineActive)                              paths.Add("/Images/Timeline_black.png");
            if (cue.FxActive)                                    paths.Add("/Images/Micro_black.png");
            if (cue.PtzActive)                                   paths.Add("/Images/PTZ_black.png");

            var icons = new List<UIElement>();
            foreach (var path in paths)
            {
                var img = new Image
                {
                    Source    = new BitmapImage(new Uri(path, UriKind.Relative)),
                    Width     = 24,
                    Height    = 24,
                    IsHitTestVisible = false
                };
                // High-quality scaling because the icon images are drawn at 24×24.
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                icons.Add(img);
            }
            return icons;
        }

        // ── PDF open ──────────────────────────────────────────────────────────

        public void OpenScriptDialog() => BtnOpenScript_Click(this, new RoutedEventArgs());

        /// <summary>
        /// Lets the user pick a PDF, then loads or creates the show file named after it, prepares
        /// per-show asset folders, and loads the script.
        /// </summary>
        private void BtnOpenScript_Click(object sender, RoutedEventArgs e)
        {
            var configuredFolder = App.Current.Settings.PdfScriptsFolder;
            // The configured scripts folder is used as the starting folder only if it is set and
            // exists; otherwise the dialog picks its own.
            string? initialDir = !string.IsNullOrEmpty(configuredFolder) && Directory.Exists(configuredFolder)
                ? configuredFolder : null;

            var dlg = new OpenFileDialog
            {
                Title  = "Open Script PDF",
                Filter = "PDF Files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                InitialDirectory = initialDir
            };

            if (dlg.ShowDialog() != true) return;

            // The PDF's file name without extension names the show, its .cue file and its asset
            // folders.
            string name = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName);

            string showFolder = App.Current.Settings.ShowFilesFolder;
            // Shows are saved in the configured show folder when it exists, otherwise beside the
            // PDF.
            string saveDir = !string.IsNullOrEmpty(showFolder) && Directory.Exists(showFolder)
                ? showFolder
                : System.IO.Path.GetDirectoryName(dlg.FileName)!;

            Directory.CreateDirectory(saveDir);

            string showSavePath = System.IO.Path.Combine(saveDir, name + ".cue");

            ShowFile newShow;
            // An existing .cue with the same name is reused, so reopening a PDF brings back its
            // cues; a load failure is reported and the open is abandoned.
            if (File.Exists(showSavePath))
            {
                // The asynchronous load runs on the thread pool and is waited on here, so the
                // dialog handler stays synchronous.
                try { newShow = Task.Run(() => ShowFileSerializer.LoadAsync(showSavePath)).GetAwaiter().GetResult(); }
                catch (Exception ex) { MessageBox.Show($"Could not open the show file {System.IO.Path.GetFileName(showSavePath)}:\n{ex.Message}", "Open Script", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            }
            else
            {
                newShow = ShowFileSerializer.CreateNew(name);
            }
            // Name and script path are overwritten even on a loaded show, so it always points to
            // the PDF just chosen.
            newShow.Name       = name;
            newShow.ScriptPath = dlg.FileName;

            // Ensure asset subfolders exist for the new show and wire up settings paths
            var docsDir  = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "CueDirector");
            // Asset folders sit under the user's Documents in a CueDirector folder, one subfolder
            // per show name for audio, video screens and credits.
            var audioRoot  = System.IO.Path.Combine(docsDir, "Audio");
            var videoRoot  = System.IO.Path.Combine(docsDir, "Video");
            var creditRoot = System.IO.Path.Combine(docsDir, "Credit");

            var audioShow    = System.IO.Path.Combine(audioRoot,  name);
            var videoShow    = System.IO.Path.Combine(videoRoot,  name);
            var screen1      = System.IO.Path.Combine(videoShow, "Screen 1");
            var screen2      = System.IO.Path.Combine(videoShow, "Screen 2");
            var creditShow   = System.IO.Path.Combine(creditRoot, name);

            // CreateDirectory also creates missing parents and does nothing if the folder exists,
            // so reopening a show is harmless.
            System.IO.Directory.CreateDirectory(audioShow);
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(audioShow, "Music"));
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(audioShow, "Sound Effects"));
            System.IO.Directory.CreateDirectory(screen1);
            System.IO.Directory.CreateDirectory(screen2);
            System.IO.Directory.CreateDirectory(creditShow);

            // Settings are pointed at this show's folders so other parts of the app read and write
            // assets there.
            App.Current.Settings.AudioLibraryFolder = audioShow;
            App.Current.Settings.VideoScreen1Folder = screen1;
            App.Current.Settings.VideoScreen2Folder = screen2;
            App.Current.Settings.CreditFolder       = creditShow;

            // The save path is set before ScriptOpened and LoadScript, so listeners and the render
            // loop work with the new show's path.
            App.Current.SetShowPath(showSavePath);

            ScriptOpened?.Invoke(this, newShow);

            // Starts the page render; markers from the loaded show are restored when it finishes.
            LoadScript(dlg.FileName);
            // Saves the show without awaiting, so a newly created .cue file is written right away.
            App.Current.SilentSaveAsync();
        }
    }
}
