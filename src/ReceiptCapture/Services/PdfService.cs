/*
 * Does local PDF work with PDFsharp: merging, splitting, reordering, rotating, Bates numbering,
 * watermarking and shrinking embedded JPEGs. Every open goes through one helper that applies a
 * session password kept in a process-wide dictionary keyed by full path. It turns a refused
 * password into a dedicated exception and any other failure into one that names the file.
 * Operations that draw on pages or change them open through a second helper. That helper copies an
 * encrypted document into a fresh one first, so the changed pages can be saved. All outputs get a
 * free name in the target folder, so no existing file is overwritten.
 */
using System.Collections.Concurrent;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using ReceiptCapture.Core.Documents;
using ReceiptCapture.Core.Pdf;

namespace ReceiptCapture.Services
{
    /// <summary>
    /// Local PDF work: merge, split, page edit, Bates stamp, watermark, compress.
    /// </summary>
    public static class PdfService
    {
        /// <summary>
        /// Runs once, before the first use of any member of this class.
        /// </summary>
        static PdfService()
        {
            // PDFsharp carries its own font data so the output does not depend on what is
            // installed. The resolver has to be declared once, before anything draws.
            GlobalFontSettings.FontResolver = new WindowsFontResolver();
        }

        /// <summary>
        /// Passwords remembered so a protected document only has to be unlocked once in a
        /// session.
        ///
        /// Keyed by absolute path. Never persisted.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string?> Passwords
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by full path, compared without regard to case, so relative and absolute spellings
        /// of one file share an entry. A null password is stored as an entry too.
        /// </summary>
        public static void RememberPassword(string path, string? password)
            => Passwords[Path.GetFullPath(path)] = password;

        public static void ForgetPassword(string path)
            => Passwords.TryRemove(Path.GetFullPath(path), out _);

        public static int GetPageCount(string path)
        {
            // InformationOnly is enough to read the page count without opening the document for
            // editing.
            using var document = OpenPdf(path, PdfDocumentOpenMode.InformationOnly);
            return document.PageCount;
        }

        /// <summary>
        /// Appends every page of every input in order and returns the total page count. Each source
        /// stays open until after the save and is disposed in the finally block, whether or not the
        /// save succeeded.
        /// </summary>
        public static int Merge(IReadOnlyList<string> inputs, string outputPath)
        {
            var opened = new List<PdfDocument>();
            try
            {
                using var merged = new PdfDocument();
                foreach (string input in inputs)
                {
                    var source = OpenPdf(input, PdfDocumentOpenMode.Import);
                    opened.Add(source);
                    foreach (PdfPage page in source.Pages)
                        merged.AddPage(page);   // adding an imported page copies it across
                }

                Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
                // PDFsharp refuses any use of a document once it is saved, so the count comes first.
                int pageCount = merged.PageCount;
                merged.Save(outputPath);
                return pageCount;
            }
            finally
            {
                foreach (var document in opened)
                    document.Dispose();
            }
        }

        /// <summary>One PDF per group of 1-based pages, written side by side into the folder.</summary>
        public static List<string> Split(string input, IReadOnlyList<List<int>> groups, string outputFolder)
        {
            // Each group must hold at least one page, since its first and last entries name the
            // file. Page numbers are 1-based and index the source directly.
            Directory.CreateDirectory(outputFolder);

            string stem = Path.GetFileNameWithoutExtension(input);
            var written = new List<string>();

            using var source = OpenPdf(input, PdfDocumentOpenMode.Import);
            foreach (var group in groups)
            {
                using var part = new PdfDocument();
                foreach (int page in group)
                    part.AddPage(source.Pages[page - 1]);

                int first = group[0], last = group[^1];
                // The name uses the group's first and last entries as listed, not its smallest and
                // largest. A stem "receipt" with group [3,4,5] gives "receipt_p3-5.pdf", and with
                // [7] gives "receipt_p7.pdf".
                string range = first == last ? $"p{first}" : $"p{first}-{last}";

                string output = UniquePath(outputFolder, $"{stem}_{range}.pdf");
                part.Save(output);
                written.Add(output);
            }
            return written;
        }

        /// <summary>
        /// Writes the label into the bottom-right corner of every page.
        /// Returns the files written and the number after the last one used.
        ///
        /// A corner, not a centre: the centre is the likeliest place for a signature or a
        /// stamp already on the page.
        /// </summary>
        public static (List<string> Written, long NextNumber) StampBates(
            IReadOnlyList<string> inputs, string outputFolder,
            BatesFormatter format, long start)
        {
            Directory.CreateDirectory(outputFolder);

            var font = new XFont("Arial", 10);
            var written = new List<string>();
            // The counter runs on across all inputs. Starting at 100 with files of 3 and 2 pages,
            // the labels are 100 to 104 and NextNumber is 105.
            long number = start;

            foreach (string input in inputs)
            {
                using var stampable = OpenForStamping(input);
                var document = stampable.Document;

                foreach (PdfPage page in document.Pages)
                {
                    using var gfx = XGraphics.FromPdfPage(page);
                    var size = gfx.PageSize;
                    // The box stops 36 points short of the right edge and 24 short of the bottom,
                    // so bottom-right alignment leaves that margin around the label.
                    var rect = new XRect(0, 0, size.Width - 36, size.Height - 24);

                    gfx.DrawString(format.Label(number), font, XBrushes.Black,
                                   rect, XStringFormats.BottomRight);
                    number++;
                }

                string output = UniquePath(outputFolder, Path.GetFileName(input));
                document.Save(output);
                written.Add(output);
            }

            return (written, number);
        }

        /// <summary>
        /// A grey diagonal word across every page. A visual mark, not a security control:
        /// it says nothing to anyone who removes it.
        /// </summary>
        public static List<string> Watermark(
            IReadOnlyList<string> inputs, string outputFolder, string text)
        {
            Directory.CreateDirectory(outputFolder);

            // Alpha 60 of 255 keeps the grey faint enough for the page beneath to stay readable.
            var brush = new XSolidBrush(XColor.FromArgb(60, 128, 128, 128));
            var written = new List<string>();

            foreach (string input in inputs)
            {
                using var stampable = OpenForStamping(input);
                var document = stampable.Document;

                foreach (PdfPage page in document.Pages)
                {
                    using var gfx = XGraphics.FromPdfPage(page);
                    var size = gfx.PageSize;

                    // Fit the word across the page, kept between a smallest and a largest size.
                    double em = Math.Clamp(size.Width / Math.Max(text.Length, 6d) * 1.5,
                                           20, 96);
                    // On a 612-point-wide page, "DRAFT" counts as 6 characters: 612 / 6 × 1.5 =
                    // 153, clamped to 96. "CONFIDENTIAL" gives 612 / 12 × 1.5 = 76.5.
                    var font = new XFont("Arial", em);

                    // The origin moves to the page centre before rotating, so the word turns about
                    // the middle. The box is then centred on that origin, two em tall.
                    gfx.TranslateTransform(size.Width / 2, size.Height / 2);
                    gfx.RotateTransform(-45);
                    gfx.DrawString(text, font, brush,
                        new XRect(-size.Width / 2, -em, size.Width, em * 2),
                        XStringFormats.Center);
                }

                string output = UniquePath(outputFolder, Path.GetFileName(input));
                document.Save(output);
                written.Add(output);
            }

            return written;
        }

        /// <summary>
        /// Writes the given 1-based pages, in the given order, as a new PDF. A page may
        /// appear more than once. Returns the file written.
        /// </summary>
        public static string ReorderPages(string input,
            IReadOnlyList<int> pages, string outputFolder, string label)
        {
            Directory.CreateDirectory(outputFolder);

            // Each appearance of a page gets its own copy of its source, so a page needed
            // twice is imported from two separate documents.
            var sources = new List<PdfDocument>();
            try
            {
                // Counts how often each page has appeared so far. That count picks which open copy
                // of the source supplies this appearance.
                var needed = new Dictionary<int, int>();

                using var sheet = new PdfDocument();
                foreach (int page in pages)
                {
                    needed.TryGetValue(page, out int used);
                    needed[page] = used + 1;

                    // Another copy is opened only when a page repeats more often than ever before.
                    // For [2,1,2], pages 2 and 1 come from copy 0 and the second 2 from copy 1, so
                    // two copies are opened.
                    while (sources.Count <= used)
                        sources.Add(OpenPdf(input, PdfDocumentOpenMode.Import));

                    sheet.AddPage(sources[used].Pages[page - 1]);
                }

                string output = UniquePath(outputFolder,
                    Path.GetFileNameWithoutExtension(input) + " (" + label + ").pdf");
                sheet.Save(output);
                return output;
            }
            finally
            {
                foreach (var source in sources)
                    source.Dispose();
            }
        }

        /// <summary>
        /// Page numbers in the set are 1-based. Pages not listed keep their rotation, and the
        /// result is always written as a new file.
        /// </summary>
        public static string RotatePages(string input, ISet<int> pages, int degrees, string outputFolder)
        {
            Directory.CreateDirectory(outputFolder);

            using var stampable = OpenForStamping(input);
            var document = stampable.Document;

            for (int i = 0; i < document.PageCount; i++)
            {
                if (!pages.Contains(i + 1)) continue;
                var page = document.Pages[i];
                page.Rotate = PageSelection.Rotated(page.Rotate, degrees);
            }

            string output = UniquePath(outputFolder,
                Path.GetFileNameWithoutExtension(input) + " (rotated).pdf");
            document.Save(output);
            return output;
        }

        /// <summary>
        /// What a squeeze did, with both sizes so the saving can be shown rather than asked
        /// for.
        ///
        /// <see cref="OutputPath"/> is null when nothing was returned, and that is a real
        /// result, not an error: see <see cref="Compress"/> for how it comes about.
        /// </summary>
        public sealed record CompressOutcome(
            string? OutputPath,
            int     PicturesShrunk,
            int     PicturesLeftAlone,
            long    BytesBefore,
            long    BytesAfter);

        /// <summary>
        /// Rewrites the JPEG photographs a scanner or phone camera embedded, so the file is
        /// small enough to email.
        ///
        /// This is image squeezing and nothing else. It never rasterises a page, so text
        /// stays text: selectable and searchable.
        /// </summary>
        public static CompressOutcome Compress(string input, ShrinkSettings settings,
                                               string outputFolder)
        {
            Directory.CreateDirectory(outputFolder);

            // The input's size is taken before anything changes, for comparison with the output.
            long before = new FileInfo(input).Length;

            using var stampable = OpenForStamping(input);
            var document = stampable.Document;

            // Several pages can point at the one picture; shrink each once.
            var seen = new HashSet<int>();

            int shrunk = 0, left = 0;

            foreach (PdfPage page in document.Pages)
            {
                // The pictures are in /Resources /XObject.
                var xobjects = ((PdfDictionary)page.Resources!).Elements.GetDictionary("/XObject");
                // A page without an /XObject dictionary has no pictures to visit.
                if (xobjects is null) continue;

                // Walks a copy of the values, so the dictionary is not enumerated while its
                // pictures are being rewritten.
                foreach (var item in xobjects.Elements.Values.ToList())
                {
                    if (item is not PdfReference reference) continue;
                    if (reference.Value is not PdfDictionary image)    continue;
                    if (!seen.Add(reference.ObjectNumber))             continue;

                    switch (TryShrinkPicture(image, settings))
                    {
                        case true:  shrunk++; break;
                        case false: left++;   break;
                        // null: not a picture, e.g. a form. Not counted either way.
                    }
                }
            }

            // With nothing shrunk, nothing is saved, and before and after report the same size.
            if (shrunk == 0)
                return new CompressOutcome(null, 0, left, before, before);

            // Content-stream compression is switched on only for a document that will actually be
            // written.
            document.Options.CompressContentStreams = true;
            document.Options.NoCompression = false;
            document.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;

            string output = UniquePath(outputFolder,
                Path.GetFileNameWithoutExtension(input) + " (compressed).pdf");
            // Counted before the save, since PDFsharp refuses any use of a saved document.
            int pageCount = document.PageCount;
            document.Save(output);

            long after = new FileInfo(output).Length;

            // Keep the result only if it is smaller and reads back with every page.
            // A larger result is dropped: 2,000,000 bytes before and 2,100,000 after deletes the
            // output and returns no path.
            bool good = after < before;
            if (good)
            {
                try
                {
                    // Reading the saved file back confirms it opens and holds as many pages as the
                    // document that was written.
                    using var check = PdfReader.Open(output, PdfDocumentOpenMode.Import);
                    good = check.PageCount == pageCount;
                }
                catch (Exception) { good = false; }
            }

            if (!good)
            {
                File.Delete(output);
                // Every picture that was taken goes back down as left, so nothing is reported
                // as shrunk that is not in the file this hands back.
                return new CompressOutcome(null, 0, left + shrunk, before, before);
            }

            return new CompressOutcome(output, shrunk, left, before, after);
        }

        /// <summary>
        /// Yes / no / null-for-not-a-picture
        /// </summary>
        private static bool? TryShrinkPicture(PdfDictionary image, ShrinkSettings settings)
        {
            try
            {
                if (image.Elements.GetName("/Subtype") != "/Image") return null;

                // Only JPEG pictures are re-encoded.
                if (image.Elements.GetName("/Filter") != "/DCTDecode")
                    return false;

                // A mask or a decode array travels with the pixels. Changing the
                // dimensions, or what a component means, under one of those is wrong.
                if (image.Elements.ContainsKey("/SMask") || image.Elements.ContainsKey("/Mask")
                    || image.Elements.ContainsKey("/Decode") || image.Elements.ContainsKey("/ImageMask"))
                    return false;

                string space = image.Elements.GetName("/ColorSpace");
                // Only plain RGB or grey at 8 bits per component is re-encoded; any other colour
                // space is left as it is.
                if (space != "/DeviceRGB" && space != "/DeviceGray")
                    return false;

                if (image.Elements.GetInteger("/BitsPerComponent") != 8)
                    return false;

                byte[] before = image.Stream.Value;
                var    result = JpegShrinker.Reencode(before,
                                    space == "/DeviceGray", settings);
                if (result is null)
                    return false;

                // And not when what we would write does not beat what is already there.
                if (!ImageShrink.WorthKeeping(before.LongLength, result.Bytes.LongLength))
                    return false;

                // The stream bytes and the dimensions are changed together, so the dictionary
                // never describes a size the JPEG does not have.
                image.Stream.Value = result.Bytes;
                image.Elements.SetInteger("/Width",  result.Width);
                image.Elements.SetInteger("/Height", result.Height);
                return true;
            }
            catch (InvalidCastException)
            {
                // An entry of an unexpected type: leave the picture as it is.
                return false;
            }
        }

        /// <summary>
        /// folder\name.pdf, or folder\name (2).pdf, folder\name (3).pdf - whichever is free.
        /// </summary>
        public static string UniquePath(string folder, string fileName)
        {
            string candidate = Path.Combine(folder, fileName);
            string stem      = Path.GetFileNameWithoutExtension(fileName);
            string ext       = Path.GetExtension(fileName);

            // If "a.pdf" and "a (2).pdf" both exist, the loop tries "a (3).pdf" next. Numbering
            // starts at 2, so the plain name is always tried first.
            int n = 2;
            while (File.Exists(candidate))
            {
                candidate = Path.Combine(folder, $"{stem} ({n}){ext}");
                n++;
            }
            return candidate;
        }

        /// <summary>
        /// Opens a PDF with the password remembered for it, if any. A document that needs a
        /// password that is not known raises <see cref="PdfPasswordException"/>.
        /// </summary>
        private static PdfDocument OpenPdf(string path, PdfDocumentOpenMode mode)
        {
            // With no remembered entry, remembered stays null and the reader is given no password.
            Passwords.TryGetValue(Path.GetFullPath(path), out var remembered);

            PdfDocument? document;
            try
            {
                // The provider aborts instead of asking, so an unknown or refused password ends
                // the open without a prompt.
                document = PdfReader.Open(path, remembered, mode,
                    new PdfPasswordProvider(args => args.Abort = true));
            }
            catch (Exception ex)
            {
                // Name the file rather than passing the library's message on alone.
                throw new InvalidOperationException(
                    $"{Path.GetFileName(path)}: couldn't open it ({ex.Message}). " +
                    "The file may be damaged.", ex);
            }

            // A null document becomes PdfPasswordException, flagged with whether a remembered
            // password was tried. That separates a wrong password from a missing one.
            return document ?? throw new PdfPasswordException(path,
                remembered is not null);
        }

        /// <summary>
        /// Opens a document whose pages will be marked up and written back out.
        ///
        /// An encrypted document is copied into a fresh one first, carrying every page with
        /// it, and both are returned so the caller disposes both.
        /// </summary>
        private static Stampable OpenForStamping(string path)
        {
            // An unencrypted file is opened for modification and saved straight from the same
            // document.
            if (!PdfEncryptionProbe.IsEncrypted(path))
                return new Stampable(OpenPdf(path, PdfDocumentOpenMode.Modify));

            // The encrypted original is opened in Import mode and its pages copied into an
            // unencrypted new document, which is the one written out.
            var original = OpenPdf(path, PdfDocumentOpenMode.Import);
            var editable = new PdfDocument();
            foreach (PdfPage page in original.Pages)
                editable.AddPage(page);   // copies it across

            return new Stampable(editable, original);
        }

        /// <summary>A document to write out, with the source it was copied from if any.</summary>
        private sealed class Stampable(PdfDocument document, PdfDocument? source = null)
            : IDisposable
        {
            public PdfDocument Document { get; } = document;
            private readonly PdfDocument? _source = source;

            /// <summary>
            /// Both documents are disposed, the copy first and then the source it was taken from.
            /// </summary>
            public void Dispose()
            {
                Document.Dispose();
                _source?.Dispose();
            }
        }
    }
}
