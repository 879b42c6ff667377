/*
 * Turns a PDF, a Word/RTF file or a picture into a list of page bitmaps, each paired with the OCR
 * word boxes found on that same bitmap. ScanAsync picks a path by input kind. Word files are
 * converted to a temporary PDF and then take the PDF path. PDF pages are rendered by RenderAsync,
 * and images are re-encoded to PNG at a capped size. Every page's PNG bytes then go through
 * RecognizeWordsAsync, so word coordinates are always in that PNG's pixel space. The lazily
 * created OCR engine is the only state shared between calls.
 */
using System.IO;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using ReceiptCapture.Core.Pdf;
using ReceiptCapture.Core.Redaction;
using WinColor = Windows.UI.Color;

namespace ReceiptCapture.Services;

/// <summary>
/// Raster/OCR redaction, Windows-native end to end: WinRT PDF rendering and
/// Windows.Media.Ocr for the words. The page bitmap a page's word boxes come
/// from is the one kept with the page and burned under.
/// </summary>
public sealed class WindowsRedactionService : IRedactionService
{
    /// <summary>Long side of the rendered bitmap: ~220 DPI for a letter page.</summary>
    private const double TargetLongSidePixels = 2400;

    /// <summary>
    /// Cached after the first successful creation; stays null while no OCR language exists.
    /// </summary>
    private OcrEngine? _engine;

    /// <summary>
    /// The ??= stores nothing when the throw fires, so every later access retries creation instead
    /// of caching a failure.
    /// </summary>
    private OcrEngine Engine => _engine ??= OcrEngine.TryCreateFromUserProfileLanguages()
        ?? throw new InvalidOperationException(
            "Windows has no OCR language installed. Add one under Settings > Time & language > " +
            "Language & region.");

    public async Task<List<ScannedPage>> ScanAsync(string path, IProgress<string> progress,
        int maxPages, string? password = null)
    {
        // Any kind other than the three handled here reaches the default branch and is rejected
        // with a message listing the accepted formats.
        switch (InputFile.Classify(path))
        {
            case InputKind.Pdf:
                var document = await LoadAsync(path, password);
                return await ScanPdfAsync(document, Path.GetFileName(path), progress, maxPages);

            case InputKind.Word:
                return await ScanWordAsync(path, progress, maxPages);

            case InputKind.Image:
                return await ScanImageAsync(path, progress, maxPages);

            default:
                throw new InvalidOperationException(
                    Path.GetFileName(path) + ": choose a PDF, a Word document (.docx, .doc, .rtf) or an " +
                    "image (.png, .jpg, .tif, …).");
        }
    }

    /// <summary>
    /// Always loads the path as a PDF, whatever its extension, and runs OCR on every page with no
    /// page limit.
    /// </summary>
    public async Task<List<string>> ReadPageTextsAsync(string path, IProgress<string> progress,
        string? password = null)
    {
        var pdf = await LoadAsync(path, password);
        var texts = new List<string>();
        for (uint i = 0; i < pdf.PageCount; i++)
        {
            progress.Report($"page {i + 1} of {pdf.PageCount}…");
            var page = await RenderAsync(pdf, i);
            var words = await RecognizeWordsAsync(page.Png);
            texts.Add(string.Join("\n", words
                .GroupBy(w => w.Line)
                .Select(line => string.Join(" ", line.Select(w => w.Text)))));
        }
        return texts;
    }

    public byte[] BurnToJpeg(ScannedPage page, IEnumerable<RedactionRegion> regions) =>
        PageBurner.BurnToJpeg(page, regions);

    // ---- scanning --------------------------------------------------------

    private async Task<List<ScannedPage>> ScanPdfAsync(PdfDocument pdf, string name,
        IProgress<string> progress, int maxPages)
    {
        // The page limit is checked before any rendering, so an oversized file costs no OCR work.
        if (pdf.PageCount > maxPages)
            throw new InvalidOperationException(
                $"{name} has {pdf.PageCount} pages. This version handles up to {maxPages} pages at a " +
                "time; split the file first (Documents tab) and redact the parts.");

        var pages = new List<ScannedPage>();
        for (uint i = 0; i < pdf.PageCount; i++)
        {
            progress.Report($"Reading page {i + 1} of {pdf.PageCount}…");
            var rendered = await RenderAsync(pdf, i);
            var words = await RecognizeWordsAsync(rendered.Png);
            // Replaces only the empty word list from RenderAsync, so the boxes and the bitmap they
            // were measured on travel together.
            pages.Add(rendered with { Words = words });
        }
        return pages;
    }
    private static async Task<PdfDocument> LoadAsync(string path, string? password)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            // A null password selects the overload without a password.
            return password == null
                ? await PdfDocument.LoadFromFileAsync(file)
                : await PdfDocument.LoadFromFileAsync(file, password);
        }
        catch (Exception ex)
        {
            // Any load failure is re-checked with the encryption probe, so a protected file
            // becomes a PdfPasswordException that records whether a password was tried. Everything
            // else becomes a generic error that keeps the original as the inner exception.
            if (PdfEncryptionProbe.IsEncrypted(path))
                throw new PdfPasswordException(path, wrongPassword: password != null);
            throw new InvalidOperationException(
                $"Couldn't open {Path.GetFileName(path)} ({ex.Message}). The file may be damaged.", ex);
        }
    }

    private static async Task<ScannedPage> RenderAsync(PdfDocument pdf, uint index)
    {
        using var page = pdf.GetPage(index);
        var size = page.Size;
        // Scales the long side to 2400 pixels. A letter page of 816×1056 DIPs gives scale ≈ 2.273,
        // so w = round(1854.5) = 1855 and h = 2400. The Math.Max(1, …) keeps a degenerate page
        // from producing a zero-sized render.
        double scale = TargetLongSidePixels / Math.Max(size.Width, size.Height);
        uint w = (uint)Math.Max(1, Math.Round(size.Width * scale));
        uint h = (uint)Math.Max(1, Math.Round(size.Height * scale));

        var options = new PdfPageRenderOptions
        {
            DestinationWidth = w,
            DestinationHeight = h,
            // White, not transparent: receipts print black-on-white and a
            // transparent background OCRs as nothing.
            BackgroundColor = new WinColor { A = 255, R = 255, G = 255, B = 255 },
        };

        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, options);
        var bytes = await ReadAllBytesAsync(stream);

        // WinRT reports page size in DIPs (1/96 inch), so multiplying by 0.75 turns it into points
        // (1/72 inch).
        return new ScannedPage(bytes, (int)w, (int)h, size.Width * 0.75, size.Height * 0.75, Array.Empty<WordBox>());
    }

    // ---- non-PDF inputs --------------------------------------------------

    /// <summary>
    /// Word/RTF are converted to a temporary PDF and then go down the PDF
    /// path — same rendering and same box scaling, so the suggest token
    /// ranges and the burn always agree.
    /// </summary>
    private async Task<List<ScannedPage>> ScanWordAsync(string path, IProgress<string> progress, int maxPages)
    {
        progress.Report("Converting the Word document to a PDF…");
        // A fresh GUID-named folder for each call keeps concurrent conversions from touching each
        // other's output.
        var scratch = Path.Combine(Path.GetTempPath(), "AegisDocs", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        byte[] pdfBytes;
        try
        {
            var pdfPath = await DocumentConverter.ToPdfAsync(path, scratch);
            pdfBytes = await File.ReadAllBytesAsync(pdfPath);
        }
        finally
        {
            // Runs even when conversion fails. The bytes are already in memory, so a failed delete
            // is ignored.
            try { Directory.Delete(scratch, recursive: true); } catch { /* temp; the OS cleans it */ }
        }

        using var stream = new InMemoryRandomAccessStream();
        // DetachStream keeps disposal of the writer from closing the stream. Seek(0) rewinds the
        // stream so the PDF loader reads from the first byte.
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(pdfBytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            writer.DetachStream();
        }
        stream.Seek(0);

        PdfDocument document;
        try
        {
            document = await PdfDocument.LoadFromStreamAsync(stream);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                Path.GetFileName(path) + " was converted, but the result couldn't be read (" + ex.Message + ").", ex);
        }

        // Error messages name the original Word file, not the temporary PDF.
        return await ScanPdfAsync(document, Path.GetFileName(path), progress, maxPages);
    }

    private async Task<List<ScannedPage>> ScanImageAsync(string path, IProgress<string> progress, int maxPages)
    {
        var storage = await StorageFile.GetFileFromPathAsync(path);
        using var source = await storage.OpenAsync(FileAccessMode.Read);

        var name = Path.GetFileName(path);
        BitmapDecoder decoder;
        try
        {
            decoder = await BitmapDecoder.CreateAsync(source);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Couldn't open {name} as a picture ({ex.Message}).", ex);
        }

        // Multi-frame only means pages for TIFF; every other raster has one.
        uint frames = Path.GetExtension(path).StartsWith(".tif", StringComparison.OrdinalIgnoreCase)
            ? decoder.FrameCount : 1;
        if (frames > maxPages)
            throw new InvalidOperationException(
                $"{name} has {frames} pages. This version handles up to {maxPages} pages at a time.");

        var pages = new List<ScannedPage>();
        for (uint i = 0; i < frames; i++)
        {
            progress.Report(frames == 1 ? "Reading the picture…" : $"Reading page {i + 1} of {frames}…");

            var frame = await decoder.GetFrameAsync(i);
            // Oriented sizes account for EXIF rotation, matching the RespectExifOrientation bitmap
            // below.
            int pixelWidth = (int)frame.OrientedPixelWidth, pixelHeight = (int)frame.OrientedPixelHeight;
            // The page size in document units comes from the pixel count and the frame's DPI. The
            // output pixel size is capped by the same 2400 target used for PDF rendering.
            var (pageWidth, pageHeight) = ImagePageSizing.PageSize(pixelWidth, pixelHeight, frame.DpiX);
            var (width, height) = ImagePageSizing.PixelSize(pixelWidth, pixelHeight, (int)TargetLongSidePixels);

            // Oriented and colour-managed to sRGB: the bitmap Windows.Media
            // .Ocr reads and the one whose indices the cover image burns under.
            using var pixelsData = await frame.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                new BitmapTransform(), ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb);

            byte[] png;
            var output = new InMemoryRandomAccessStream();
            try
            {
                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
                encoder.SetSoftwareBitmap(pixelsData);
                // The image is resampled only when the target size differs, so a picture already
                // within the target is encoded at its own size.
                if (width != pixelsData.PixelWidth || height != pixelsData.PixelHeight)
                {
                    encoder.BitmapTransform.ScaledWidth = (uint)width;
                    encoder.BitmapTransform.ScaledHeight = (uint)height;
                    encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
                }
                await encoder.FlushAsync();
                png = await ReadAllBytesAsync(output);
            }
            finally { output.Dispose(); }

            // OCR runs on the encoded PNG, not on pixelsData, so the word boxes match the stored,
            // possibly downscaled, bitmap.
            pages.Add(new ScannedPage(png, width, height, pageWidth, pageHeight,
                await RecognizeWordsAsync(png)));
        }
        return pages;
    }

    // ---- OCR -------------------------------------------------------------

    private async Task<List<WordBox>> RecognizeWordsAsync(byte[] png)
    {
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(png);
            await writer.StoreAsync();
            await writer.FlushAsync();
            writer.DetachStream();
        }
        stream.Seek(0);

        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var pixels = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var result = await Engine.RecognizeAsync(pixels);

        var words = new List<WordBox>();
        // Each word carries the ordinal of its OCR line, which ReadPageTextsAsync groups on to
        // rebuild line breaks. A line with no words still advances the counter.
        int lineIndex = 0;
        foreach (var line in result.Lines)
        {
            foreach (var word in line.Words)
            {
                var box = word.BoundingRect;
                words.Add(new WordBox(word.Text, box.X, box.Y, box.Width, box.Height, lineIndex));
            }
            lineIndex++;
        }
        return words;
    }

    /// <summary>
    /// Reads from offset 0 whatever the stream's current position is, so callers do not need to
    /// rewind after writing.
    /// </summary>
    private static async Task<byte[]> ReadAllBytesAsync(IRandomAccessStream stream)
    {
        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }
}
