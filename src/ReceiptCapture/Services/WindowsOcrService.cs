/*
 * Turns an image or the first pages of a PDF into plain text using the Windows OCR engine. Each
 * PDF page is rendered into an in-memory image stream, then decoded, downscaled if needed and
 * recognised exactly like an image file. One engine, created on first use, serves every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

using ReceiptCapture.Core;

namespace ReceiptCapture.Services;

/// <summary>
/// OCR via the built-in Windows.Media.Ocr engine (WinRT, driven from .NET) — no download, no packages.
///
/// Images are decoded with BitmapDecoder into a SoftwareBitmap, scaled down when larger than
/// OcrEngine.MaxImageDimension. PDFs are opened with Windows.Data.Pdf; the first 5 pages are
/// rendered at 2000px wide and sent through the same image path.
/// </summary>
public sealed class WindowsOcrService : IOcrService
{
    /// <summary>
    /// For example, a 3-page PDF is read in full, while a 40-page PDF stops after page 5.
    /// </summary>
    private const int MaxPdfPages = 5;

    // Single OCR engine instance shared across calls — creating one per receipt is wasted work.
    // Engine creation can throw if no OCR language pack is installed, so build it lazily and let
    // the caller decide what to do.
    private OcrEngine? _engine;

    /// <summary>
    /// ExtractTextAsync doesn't consult this list: any non-PDF path is handed to the image decoder.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"
    };

    /// <summary>Whether OCR can extract text from this file (PDF or a supported image).</summary>
    public static bool IsSupported(string path)
    {
        var ext = Path.GetExtension(path);
        return ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)
               || ImageExtensions.Contains(ext);
    }

    /// <summary>
    /// ??= stores only a created engine, so a missing language pack throws on this access and is
    /// retried on the next one.
    /// </summary>
    private OcrEngine Engine => _engine ??= OcrEngine.TryCreateFromUserProfileLanguages()
        ?? throw new InvalidOperationException(
            "Windows has no OCR language installed. Add one under Settings > Time & language > Language & region.");

    public async Task<string> ExtractTextAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);

        // The extension alone decides the route, matched without regard to case.
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return await ReadPdfAsync(file);

        // Images go straight to the engine via a decoded SoftwareBitmap.
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        return await RecognizeAsync(stream);
    }

    private async Task<string> ReadPdfAsync(StorageFile file)
    {
        // WinRT's built-in PDF renderer — no PDF package needed.
        var doc = await PdfDocument.LoadFromFileAsync(file);

        // Cap the pages we OCR — a 40-page PDF of policy wording would otherwise stall the first
        // import while it reads text that will never be the part you needed.
        var pageCount = Math.Min(doc.PageCount, MaxPdfPages);
        var text = new StringBuilder();

        for (uint i = 0; i < pageCount; i++)
        {
            using var page = doc.GetPage(i);
            using var stream = new InMemoryRandomAccessStream();

            // Render at 2000px wide: enough for OCR, small enough to stay in memory.
            var options = new PdfPageRenderOptions
            {
                DestinationWidth = 2000,
                BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 },
            };
            await page.RenderToStreamAsync(stream, options);
            // Rendering leaves the stream positioned at its end; rewinding lets the decoder read
            // it from the start.
            stream.Seek(0);

            // AppendLine puts a line break after each page's text.
            text.AppendLine(await RecognizeAsync(stream));
        }

        return text.ToString();
    }

    private async Task<string> RecognizeAsync(IRandomAccessStream stream)
    {
        var decoder = await BitmapDecoder.CreateAsync(stream);

        // OcrEngine throws on bitmaps bigger than MaxImageDimension, and a 4000px phone photo hits
        // that, so scale down first rather than fail on it.
        var scale = Math.Min(1.0, (double)OcrEngine.MaxImageDimension / Math.Max(decoder.PixelWidth, decoder.PixelHeight));

        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Floor(decoder.PixelWidth * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Floor(decoder.PixelHeight * scale)),
        };

        // Respecting EXIF orientation delivers rotated phone photos upright before recognition.
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);

        var result = await Engine.RecognizeAsync(bitmap);
        // Only the text of each recognised line is kept, one per output line; word positions are
        // dropped.
        return string.Join("\n", result.Lines.Select(line => line.Text));
    }
}
