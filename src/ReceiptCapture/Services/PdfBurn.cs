/*
 * Turns a scanned page's PNG into a JPEG, with black boxes painted over any regions given, and
 * rebuilds a whole PDF from such pictures. Rebuilding first scans the source through the redaction
 * service. It then turns each page into a JPEG, with an optional recognised-text layer, collects
 * them in a list and hands the list to the image PDF writer in one go. Pages are handled one at a
 * time on the caller's context, yielding between them, and only the final write runs on the thread
 * pool.
 */
using System.IO;
using ReceiptCapture.Core.Pdf;
using ReceiptCapture.Core.Redaction;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ReceiptCapture.Services
{
    /// <summary>
    /// Draws a real picture of a page and hands it back as bytes the writer can place.
    /// </summary>
    public static class PageBurner
    {
        public static byte[] BurnToJpeg(ScannedPage page,
                                        IEnumerable<RedactionRegion> regions)
        {
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad decodes the whole picture during EndInit, so the MemoryStream is not read
            // again later.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.StreamSource = new MemoryStream(page.Png);
            decoded.EndInit();
            // A frozen bitmap is read-only and can be used from any thread, which the render below
            // may need.
            decoded.Freeze();

            var visual = new DrawingVisual();
            using (var ctx = visual.RenderOpen())
            {
                // White goes down first so any transparent parts of the PNG come out white, since
                // JPEG has no alpha channel.
                ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, page.PixelWidth, page.PixelHeight));
                ctx.DrawImage(decoded, new Rect(0, 0, page.PixelWidth, page.PixelHeight));

                foreach (var region in regions)
                {
                    // Region coordinates are taken as pixels of the page picture, the same space
                    // as the canvas above.
                    ctx.DrawRectangle(Brushes.Black, null,
                        new Rect(region.X, region.Y, region.Width, region.Height));
                }
            }

            // At 96 DPI one WPF unit is one pixel, so the Rects drawn above map pixel for pixel
            // onto this bitmap.
            var bitmap = new RenderTargetBitmap(page.PixelWidth, page.PixelHeight,
                                                96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
    }

    /// <summary>
    /// Rebuilds a PDF from pictures of its pages, optionally with the recognised text laid
    /// over them so the result stays searchable.
    /// </summary>
    public static class PdfRebuilder
    {
        /// <summary>
        /// Every page is redrawn as a picture with an empty region list, so nothing is covered;
        /// only the optional text layer carries words.
        /// </summary>
        public static async Task RebuildAsync(
            IRedactionService service,
            string source,
            string destination,
            bool keepSearchable,
            int maxPages,
            IProgress<string> progress,
            CancellationToken cancel)
        {
            var pages = await service.ScanAsync(source, progress, maxPages, null);

            var images = new List<PdfPageImage>();
            var nothingCovered = new List<RedactionRegion>();

            for (int i = 0; i < pages.Count; i++)
            {
                // Cancellation is checked once per page, before its picture is made.
                cancel.ThrowIfCancellationRequested();
                progress.Report($"rebuilding page {i + 1} of {pages.Count}…");

                // Cooperative: without it the loop runs to completion before anything else
                // on the dispatcher gets a turn.
                await Task.Yield();

                var page = pages[i];
                var jpeg = service.BurnToJpeg(page, nothingCovered);

                // The recognised words, kept so the rebuilt document stays searchable.
                var text = keepSearchable ? OcrTextLayer.Build(page, nothingCovered) : null;

                images.Add(new PdfPageImage(jpeg, page.PixelWidth, page.PixelHeight,
                    page.WidthPoints, page.HeightPoints, 3, text));
            }

            // GetFullPath first, so a bare file name still yields its containing folder rather
            // than an empty string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);

            // Set once this run has made the file, so a failure before that (the name taken, or
            // a cancel before the write started) deletes nothing that was already there.
            var created = false;
            try
            {
                // The token only stops the write from starting; once ImagePdfWriter.Write runs, it
                // finishes or fails on its own.
                await Task.Run(() =>
                {
                    // CreateNew raises an error rather than overwriting a file that is already at
                    // the destination.
                    using var stream = new FileStream(destination,
                        FileMode.CreateNew, FileAccess.Write);
                    created = true;
                    ImagePdfWriter.Write(stream, images);
                }, cancel);
            }
            catch
            {
                // A partial PDF left behind would look like a result.
                try { if (created && File.Exists(destination)) File.Delete(destination); }
                catch (IOException) { }
                throw;
            }
        }
    }
}
