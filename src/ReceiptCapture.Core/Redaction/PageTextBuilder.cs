/*
 * Orders a page's OCR words into searchable text and records where each word sits in that text. It
 * sorts by OCR line and then by X, joins words on one line with a space and starts each new line
 * with a line break. Word i of the returned list always owns span i, so a match in the text can be
 * mapped back to a box.
 */
namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// Turns a page's words into the text it will be searched as.
///
/// Comb-field boxes are merged first. The text is then built from the visual layout:
/// by OCR line, and left to right within a line. Two words on the same line are
/// separated by a space, and a new line starts with a line break.
/// </summary>
public static class PageTextBuilder
{
    /// <returns>
    /// The page text, and for each word the range of characters it occupies in it.
    ///
    /// A word's range and its box are the same word: the range is what a search finds,
    /// the box is what it lands on.
    /// </returns>
    public static Built Build(IReadOnlyList<WordBox> words)
    {
        // Merging runs first so a comb field becomes one word with one span. Blank words are
        // removed afterwards so they add no extra separators.
        var ordered = CombFieldMerger.Merge(words)
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.Line)
            .ThenBy(w => w.X)
            .ToList();

        var text = new System.Text.StringBuilder();
        var spans = new List<(int Start, int End)>();
        // Only a starting value; the first word never gets a separator because the text is still
        // empty at that point.
        int line = int.MinValue;

        foreach (var w in ordered)
        {
            if (text.Length > 0)
            {
                // The OCR line a word came from, not its height. A box's top and
                // bottom move with the letters in it, which could put two words on
                // one line a point or two apart on the axis this compares.
                text.Append(w.Line == line ? ' ' : '\n');
            }
            // Start is inclusive and End is exclusive. For "Total" and "12" on the same line the
            // text is "Total 12" and the spans are (0,5) and (6,8).
            var start = text.Length;
            text.Append(w.Text);
            spans.Add((start, text.Length));
            line = w.Line;
        }
        // The ordered list is returned instead of the input, because only that order matches the
        // spans.
        return new Built(text.ToString(), ordered, spans);
    }

    /// <summary>The page text, the words in reading order, and each word's range in the text.</summary>
    public sealed record Built(string Text, IReadOnlyList<WordBox> Words, IReadOnlyList<(int Start, int End)> Spans);
}
