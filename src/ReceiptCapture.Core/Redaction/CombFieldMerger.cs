/*
 * Rebuilds numbers from comb fields. Merge classifies each OCR word as a digit, digit look-alike,
 * border glyph or separator and drops all other words. It groups the kept tokens into rows by
 * vertical centre and splits each row into runs wherever the horizontal gap grows too wide. Close
 * turns each run with enough digits into one word box and records the input indices it replaces.
 * Merge then rebuilds the list without those indices.
 */
using System.Text;

namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// Comb fields print one character in each ruled compartment, so OCR returns the individual boxes as separate
/// words and no whole-number rule can match them. Consecutive single digits, digit look-alikes, border glyphs
/// and separators on one row are merged back into a single word box when the run holds at least
/// <see cref="MinDigits"/> digits. The merged constituents are replaced by the merged box.
/// </summary>
public static class CombFieldMerger
{
    private const string BorderMarks = "|[]!¦‖";
    private const string Separators = "/-–—.";
    private const int MinDigits = 4;

    /// <summary>
    /// Merge compartmented digits from one page's words, returning the words that were not merged followed by
    /// the new merged boxes. When nothing merges, the input is returned unchanged.
    /// </summary>
    public static IReadOnlyList<WordBox> Merge(IReadOnlyList<WordBox> words)
    {
        var tokens = new List<Token>();
        for (var i = 0; i < words.Count; i++)
        {
            var kind = Classify(words[i].Text);
            if (kind is { } k) tokens.Add(new Token(i, words[i], k.Kind, k.Text));
        }
        // With one token or none, nothing can merge unless that token already holds four
        // characters, as a single border-separated word like "1|2|3|4" can.
        if (tokens.Count < 2 && !tokens.Any(t => t.Text.Length >= MinDigits)) return words;

        var remove = new HashSet<int>();
        var added = new List<WordBox>();
        foreach (var row in Rows(tokens))
        {
            var run = new List<Token>();
            foreach (var t in row)
            {
                // A gap wider than three glyph heights ends the field.
                if (run.Count > 0 && t.Word.X - run[^1].Right > 3 * Math.Max(t.Word.Height, run[^1].Word.Height)) { Close(run, remove, added); run.Clear(); }
                run.Add(t);
            }
            Close(run, remove, added);
        }
        if (added.Count == 0) return words;

        var merged = new List<WordBox>(words.Count);
        for (var i = 0; i < words.Count; i++) if (!remove.Contains(i)) merged.Add(words[i]);
        merged.AddRange(added);
        return merged;
    }

    private static void Close(List<Token> run, HashSet<int> remove, List<WordBox> added)
    {
        // Leading and trailing non-digit tokens are not part of the field.
        var first = run.FindIndex(t => t.Kind == Kind.Digit);
        var last = run.FindLastIndex(t => t.Kind == Kind.Digit);
        if (first < 0 || first > last) return;
        var trimmed = run.GetRange(first, last - first + 1);
        // Only Digit tokens count toward MinDigits; look-alikes are kept but add nothing, so "1",
        // "2", "O", "3" is too short while "1", "2", "O", "3", "4" becomes "12034".
        if (trimmed.Where(t => t.Kind == Kind.Digit).Sum(t => t.Text.Length) < MinDigits) return;
        var text = new StringBuilder();
        foreach (var t in trimmed)
            if (t.Kind != Kind.Border) text.Append(t.Kind == Kind.Maybe ? MaybeDigit(t.Text[0]) : t.Text);
        // The box spans only non-border tokens, so ruling lines at either end do not widen it, yet
        // the border tokens are still removed from the output below.
        var withoutBorders = trimmed.Where(t => t.Kind != Kind.Border).ToList();
        var x0 = withoutBorders.Min(t => t.Word.X);
        var y0 = withoutBorders.Min(t => t.Word.Y);
        var x1 = withoutBorders.Max(t => t.Right);
        var y1 = withoutBorders.Max(t => t.Word.Y + t.Word.Height);
        foreach (var t in trimmed) remove.Add(t.Index);
        // The merged word takes its Line value from the first token of the trimmed run.
        added.Add(new WordBox(text.ToString(), x0, y0, x1 - x0, y1 - y0, trimmed[0].Word.Line));
    }

    private static IEnumerable<List<Token>> Rows(List<Token> tokens)
    {
        var rows = new List<(double CenterY, List<Token> Tokens)>();
        // Tokens are visited top to bottom and may join only the most recently opened row, and
        // only when their centre lies within 0.6 times the taller of their own height and the
        // row's first token height from the row's average centre, e.g. 12 units for 20-unit
        // glyphs.
        foreach (var t in tokens.OrderBy(t => t.CenterY))
        {
            // On an empty list LastOrDefault yields a default tuple whose Tokens is null, which
            // opens the first row.
            var last = rows.LastOrDefault().Tokens;
            if (last is not null && Math.Abs(t.CenterY - last.Average(r => r.CenterY)) <= .6 * Math.Max(t.Word.Height, last[0].Word.Height))
                last.Add(t);
            else rows.Add((t.CenterY, new List<Token> { t }));
        }
        // Within each row tokens are ordered left to right so the gap test sees them in reading
        // order.
        return rows.Select(r => r.Tokens.OrderBy(t => t.Word.X).ToList());
    }

    private static (Kind Kind, string Text)? Classify(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var text = raw.Trim();
        // core drops border marks and whitespace anywhere in the word; a word made only of such
        // marks becomes a Border token with empty text.
        var core = new string(text.Where(c => !BorderMarks.Contains(c) && !char.IsWhiteSpace(c)).ToArray());
        if (core.Length == 0) return (Kind.Border, "");
        // bordered is true only when a border mark sits between other characters once the ends are
        // trimmed, as in "1|2|3"; "|1234|" is not bordered.
        var bordered = text.Trim(BorderMarks.ToCharArray()).IndexOfAny(BorderMarks.ToCharArray()) >= 0;
        // A multi-digit word passes only when bordered, so "1|2|3" gives Digit "123" while "1234"
        // or "|1234|" is left alone; only ASCII digits count.
        if (core.All(c => c is >= '0' and <= '9'))
            return core.Length == 1 || bordered ? (Kind.Digit, core) : null; // longer runs are already words
        if (core.Length == 1)
        {
            if (Separators.IndexOf(core[0]) >= 0) return (Kind.Separator, core);
            if ("OolI".IndexOf(core[0]) >= 0) return (Kind.Maybe, core);
        }
        return null;
    }

    private static char MaybeDigit(char c) => c is 'O' or 'o' ? '0' : '1';

    private sealed record Token(int Index, WordBox Word, Kind Kind, string Text)
    {
        /// <summary>
        /// CenterY drives row grouping, and Right drives the gap test and the merged box's right
        /// edge.
        /// </summary>
        public double CenterY => Word.Y + Word.Height / 2;
        public double Right => Word.X + Word.Width;
    }
    private enum Kind { Digit, Maybe, Border, Separator }
}
