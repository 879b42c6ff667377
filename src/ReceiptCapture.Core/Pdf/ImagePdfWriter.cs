/*
 * Builds a PDF 1.4 file in memory from JPEG page images, then copies it to the caller's stream.
 * Write first validates every page. It then emits numbered objects in a fixed ascending order, and
 * the local Begin helper records each object's byte offset for the cross-reference table.
 * BuildContent produces each page's drawing commands. The shared Courier font object is written
 * only when some page carries words. Nothing reaches the output until the whole file is assembled,
 * so a validation failure leaves it untouched.
 */
using System.Text;

namespace ReceiptCapture.Core.Pdf;

/// <summary>
/// Minimal emitter: a real, viewable PDF whose every page is one JPEG image drawn edge to edge.
/// JPEG data goes in via DCTDecode (passed through untouched); the page size is in PDF points,
/// which is how Preview/Acrobat interpret the rendering DPI the page was rasterized at.
/// </summary>
public static class ImagePdfWriter
{
    /// <summary>
    /// Courier's advance width, as a fraction of the font size (every glyph, always, per
    /// the Core-14 AFM) — the invisible OCR text layer below leans on it to make a word's
    /// box land on the same pixels it occupies in the page image.
    /// </summary>
    private const double CourierAdvance = 0.6;

    // Windows-1252, matching the font's /WinAnsiEncoding.
    private static readonly System.Text.Encoding TextEncoding = CreateTextEncoding();

    public static void Write(Stream output, IReadOnlyList<PdfPageImage> pages)
    {
        if (pages.Count == 0)
            throw new ArgumentException("A PDF needs at least one page.", nameof(pages));
        foreach (var page in pages)
        {
            if (page.Jpeg.Length == 0)
                throw new ArgumentException("A page image is empty.", nameof(pages));
            if (page.PixelWidth < 1 || page.PixelHeight < 1 || page.WidthPoints <= 0 || page.HeightPoints <= 0)
                throw new ArgumentException("A page has an invalid size.", nameof(pages));
            if (page.Components is not (1 or 3))
                throw new ArgumentException("JPEG images must be grayscale (1) or RGB (3).", nameof(pages));
        }

        // Objects: 1 Catalog, 2 Pages, then 3+3i = Page i, 4+3i = contents stream,
        // 5+3i = JPEG image — one shared Courier font (resource /F0) for the OCR layer, if any.
        var file = new MemoryStream();
        List<long> offsets;
        try
        {
            offsets = new List<long>();
            // Uses the same test as each page's font resource below, so a page never references a
            // font object that was not written.
            var hasText = pages.Any(p => p.Text is { Count: > 0 });
            // The font takes the number after the last page's image: with 2 pages, the pages use
            // objects 3 to 8 and the font is 9.
            var fontObject = 3 + (3 * pages.Count);
            Text("%PDF-1.4\n");
            file.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]); // binary-file marker comment

            Begin(1);
            Text("<< /Type /Catalog /Pages 2 0 R >>\n");
            End();

            Begin(2);
            // Kids lists the page objects in order, e.g. three pages give "3 0 R 6 0 R 9 0 R".
            var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{3 + (3 * i)} 0 R"));
            Text($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>\n");
            End();

            for (var i = 0; i < pages.Count; i++)
            {
                var page = pages[i];
                var pageObj = 3 + (3 * i);
                var contentObj = pageObj + 1;
                var imageObj = pageObj + 2;
                // Num uses invariant culture, so a comma decimal separator never reaches the PDF;
                // the same strings scale the image in BuildContent.
                var w = Num(page.WidthPoints);
                var h = Num(page.HeightPoints);

                var textRes = page.Text is { Count: > 0 } ? $"/Font << /F0 {fontObject} 0 R >> " : "";
                Begin(pageObj);
                Text($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] " +
                     $"/Resources << /XObject << /Im0 {imageObj} 0 R >> {textRes}/ProcSet [/PDF /Text /ImageC /ImageB] >> " +
                     $"/Contents {contentObj} 0 R >>\n");
                End();

                var content = BuildContent(page, w, h);
                Begin(contentObj);
                // Length is the exact byte count of content; BuildContent always ends with a
                // newline, so endstream starts its own line.
                Text($"<< /Length {content.Length} >>\nstream\n");
                file.Write(content);
                Text("endstream\n");
                End();

                Begin(imageObj);
                var colorSpace = page.Components == 1 ? "/DeviceGray" : "/DeviceRGB";
                Text($"<< /Type /XObject /Subtype /Image /Width {page.PixelWidth} /Height {page.PixelHeight} " +
                     $"/ColorSpace {colorSpace} /BitsPerComponent 8 /Filter /DCTDecode /Length {page.Jpeg.Length} >>\nstream\n");
                file.Write(page.Jpeg);
                Text("\nendstream\n");
                End();
            }

            if (hasText)
            {
                // Written last, so objects stay in ascending order and the offsets list stays
                // aligned with object numbers 1 to N, as the table below assumes.
                Begin(fontObject);
                Text("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>\n");
                End();
            }

            // Cross-reference table: each entry is exactly 20 bytes ("NNNNNNNNNN GGGGG n \n").
            var xrefOffset = file.Position;
            // Size counts object 0, the free-list head, plus every written object; e.g. one page
            // without text writes 5 objects, giving 6.
            var count = offsets.Count + 1;
            Text($"xref\n0 {count}\n");
            Text("0000000000 65535 f \n");
            foreach (var offset in offsets)
                Text($"{offset:D10} 00000 n \n");
            Text($"trailer\n<< /Size {count} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");

            file.Position = 0;
            file.CopyTo(output);
        }
        finally
        {
            file.Dispose();
        }

        void Text(string text) => file.Write(Encoding.ASCII.GetBytes(text));

        void Begin(int number)
        {
            // The offset is taken before the header is written, so the xref entry points at the "N
            // 0 obj" line itself.
            offsets.Add(file.Position);
            Text($"{number} 0 obj\n");
        }

        void End() => Text("endobj\n");
    }

    // Draw order: the JPEG at full page size first (opaque), then — if the page carries
    // words — its text layer invisibly over the top.
    private static byte[] BuildContent(PdfPageImage page, string w, string h)
    {
        using var content = new MemoryStream();
        void Raw(string s) => content.Write(Encoding.ASCII.GetBytes(s));

        // cm scales the image's unit square to the full w by h page at the origin.
        Raw($"q {w} 0 0 {h} 0 0 cm /Im0 Do Q\n");
        foreach (var word in page.Text ?? [])
        {
            // Characters that Windows-1252 cannot encode become '?' through the replacement
            // fallback instead of throwing.
            var bytes = TextEncoding.GetBytes(word.Text);
            // Skipping these keeps naturalWidth above zero, since bytes are non-empty and fontSize
            // is at least 1.
            if (bytes.Length == 0 || word.Width <= 0 || word.Height <= 0)
                continue;
            // Courier size follows the word's box height; Tz then stretches the glyph run
            // to exactly the box width. PDF y is bottom-up, so the baseline sits 80% of
            // the way down the box, measured from the page's top edge.
            var fontSize = Math.Max(1d, word.Height * 1.2);
            // e.g. a 4-character word 10 high gets font size 12 and natural width 4 × 0.6 × 12 =
            // 28.8; a box 36 wide then gives Tz 125.
            var naturalWidth = bytes.Length * CourierAdvance * fontSize;
            // Keep the horizontal scale within a sane range.
            var horizontalScale = Math.Clamp(word.Width / naturalWidth * 100d, 1d, 10000d);
            // e.g. on a page 800 high, a word at Top 100 with Height 10 gets baseline 800 − 108 =
            // 692.
            var baseline = page.HeightPoints - (word.Top + (word.Height * 0.8));
            // Render mode 3 paints nothing, so the glyphs can be searched and selected but never
            // cover the image.
            Raw($"BT 3 Tr /F0 {Num(fontSize)} Tf {Num(horizontalScale)} Tz 1 0 0 1 {Num(word.Left)} {Num(baseline)} Tm (");
            foreach (var b in bytes)
                if (b is 0x28 or 0x29 or 0x5C) // ( ) \ are the only string escapes a literal needs
                {
                    content.WriteByte(0x5C);
                    content.WriteByte(b);
                }
                else if (b is < 32 or > 126) // outside the printable ASCII block: octal escape
                    Raw("\\" + Convert.ToString(b, 8).PadLeft(3, '0'));
                else
                    content.WriteByte(b);
            Raw(") Tj ET\n");
        }

        return content.ToArray();
    }

    // Register the code-page provider so 1252 is available on .NET 8 (it does not
    // ship the legacy single-byte encodings by default).
    private static System.Text.Encoding CreateTextEncoding()
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(
            1252,
            System.Text.EncoderFallback.ReplacementFallback,
            System.Text.DecoderFallback.ReplacementFallback);
    }

    /// <summary>
    /// Up to four decimals with trailing zeros dropped: 612.0 gives "612" and 1.23456 gives
    /// "1.2346".
    /// </summary>
    private static string Num(double value) =>
        value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}
