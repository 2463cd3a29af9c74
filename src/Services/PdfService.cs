using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace CueDirector.Services;

/// <summary>
/// Wraps Docnet.Core (PDFium) to expose per-page rendering of PDF script files.
/// </summary>
public sealed class PdfService : IDisposable
{
    private string? _pdfPath;   // not held open between renders—opened on demand
    private int _pageCount;

    public bool IsLoaded => _pdfPath != null;
    public int PageCount => _pageCount;
    public string? PdfPath => _pdfPath;

    /// <summary>Loads a PDF file and reads its page count.</summary>
    public void Load(string pdfPath)
    {
        if (!File.Exists(pdfPath))
            throw new FileNotFoundException("PDF script file not found.", pdfPath);

        // Only the page count is needed, so a minimal 1x1 size is enough. The reader is disposed
        // at once, so the file is not held open.
        using var reader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(1, 1));
        _pageCount = reader.GetPageCount();
        // The path is set last, so a failed read leaves IsLoaded unchanged.
        _pdfPath = pdfPath;
    }

    /// <summary>
    /// Renders the given page (0-based) into a <see cref="BitmapSource"/> scaled so that
    /// its width equals <paramref name="targetWidth"/> (height is derived from the aspect ratio).
    /// Transparent regions are composited onto white.
    /// </summary>
    public BitmapSource RenderPage(int pageIndex, int targetWidth)
    {
        if (!IsLoaded || _pdfPath == null)
            throw new InvalidOperationException("No PDF loaded. Call Load() first.");

        // Open the document anchored to the desired output dimensions so PDFium
        // renders at screen resolution and is not constrained by the PDF's native
        // page dimensions.
        int requestedWidth  = targetWidth;
        // With a height allowance of twice the width, a request for 800 opens an 800 x 1600 box.
        // The real output size is read back from the page reader below rather than assumed.
        int requestedHeight = targetWidth * 2;

        using var docReader  = DocLib.Instance.GetDocReader(_pdfPath, new PageDimensions(requestedWidth, requestedHeight));
        using var pageReader = docReader.GetPageReader(pageIndex);

        // Composite onto white so the returned Bgr32 data never has transparent pixels.
        byte[] raw = pageReader.GetImage(new NaiveTransparencyRemover(255, 255, 255));
        int w      = pageReader.GetPageWidth();
        int h      = pageReader.GetPageHeight();

        // Bgr32 uses 4 bytes per pixel, so the stride is w * 4 and raw must hold w * h * 4 bytes.
        BitmapSource bmp = BitmapSource.Create(
            w, h,
            96.0, 96.0,
            System.Windows.Media.PixelFormats.Bgr32,
            null, raw, w * 4);
        // Freezing lets the bitmap be used from threads other than the one that rendered it.
        bmp.Freeze();
        return bmp;
    }

    public void Dispose()
    {
        _pdfPath  = null;
        _pageCount = 0;
    }
}
