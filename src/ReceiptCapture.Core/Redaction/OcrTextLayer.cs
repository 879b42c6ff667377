/*
 * Builds the hidden text layer for one redacted page from its OCR words, converting each kept
 * word's box from scan pixels to page points. Every word whose box touches a covered area is
 * dropped whole. Words are also dropped when they are empty once control characters are stripped,
 * or when their box has no size. Regions are expected in the same pixel space as the word boxes,
 * because the overlap test compares them directly without scaling.
 */
using ReceiptCapture.Core.Pdf;

namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// Builds the searchable text for a cleaned page.
///
/// Cleaning a file means redrawing it as pictures, which throws the wording away and
/// makes the copy impossible to search or copy from. But most of what is in a document
/// isn't sensitive, and throwing all of it away is throwing away the benefit. So this
/// keeps everything that wasn't covered, and leaves out exactly what was.
/// </summary>
public static class OcrTextLayer
{
    /// <summary>
    /// The words for one page: every word that doesn't overlap a covered area.
    /// If a word is only partly covered, the whole word is left out. Half a word is
    /// useless for search and isn't worth the risk of showing the other half.
    /// </summary>
    public static List<PdfTextWord> Build(ScannedPage page, IEnumerable<RedactionRegion> regionsOnThisPage)
    {
        // Materialised once because the overlap test below walks the regions again for every word.
        var regions = regionsOnThisPage.ToList();
        var words = new List<PdfTextWord>();
        if (page.PixelWidth < 1 || page.PixelHeight < 1)
        {
            // A page with no pixels has no reliable scale. Skip it rather than place
            // words wrongly.
            return words;
        }
        // Points per pixel on each axis. For example, a page 612 points wide scanned at 2550
        // pixels gives sx = 0.24, so a word at X = 1000 pixels is placed at 240 points.
        var sx = page.WidthPoints / page.PixelWidth;
        var sy = page.HeightPoints / page.PixelHeight;
        foreach (var word in page.Words)
        {
            var clean = Clean(word.Text);
            // A word that is empty after cleaning adds nothing to search. A box with no width or
            // height could not be placed, so both are skipped.
            if (clean.Length == 0 || word.Width <= 0 || word.Height <= 0)
            {
                continue;
            }
            // The test runs on the unscaled pixel boxes, before any conversion to points.
            if (regions.Any(r => Overlaps(word, r)))
            {
                continue;
            }
            words.Add(new PdfTextWord(clean, word.X * sx, word.Y * sy, word.Width * sx, word.Height * sy));
        }
        return words;
    }

    /// <summary>The text of a set of words, for checking or showing what the copy reads as.</summary>
    public static string PlainText(IEnumerable<PdfTextWord> words)
        => string.Join(" ", words.Select(w => w.Text));

    /// <summary>
    /// The comparisons are strict, so boxes that only share an edge do not count. A word at X = 10
    /// with Width = 20 ends at 30, and a region starting at X = 30 leaves it in.
    /// </summary>
    private static bool Overlaps(WordBox w, RedactionRegion r)
        => w.X < r.X + r.Width && r.X < w.X + w.Width
        && w.Y < r.Y + r.Height && r.Y < w.Y + w.Height;

    // Some OCR engines put a control character in the middle of a word where they're
    // unsure about a letter. Those survive a trim, so strip them anywhere in the word.
    private static string Clean(string text)
        => new string(text.Where(c => !char.IsControl(c)).ToArray()).Trim();
}
