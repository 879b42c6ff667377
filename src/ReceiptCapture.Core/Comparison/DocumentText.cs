using System.Text.RegularExpressions;

namespace ReceiptCapture.Core.Comparison;

public sealed record TextToken(string Text, bool ParagraphEnd, int? Page);

public static partial class DocumentText
{
    public static List<TextToken> FromParagraphs(IEnumerable<string> paragraphs) =>
        Tokenize(paragraphs.Select(p => (p, (int?)null)));

    public static List<TextToken> FromPages(IReadOnlyList<string> pageTexts) =>
        Tokenize(pageTexts.Select((p, i) => (p, (int?)(i + 1))));

    /// <summary>
    /// The comparison key for a word: itself with case, quotation marks and dash
    /// characters normalized (so "Board’s" and "Board's" are the same), invisible characters removed.
    /// </summary>
    public static string Key(string word, bool ignoreCase)
    {
        var sb = new System.Text.StringBuilder(word.Length);
        foreach (char c in word)
        {
            switch (c)
            {
                case '\u00AD' or '\u200B' or '\uFEFF': continue;          // invisible characters
                case '‘' or '’' or '‛' or '′': sb.Append('\''); break;
                case '“' or '”' or '‟' or '″': sb.Append('"'); break;
                case '‐' or '‑' or '‒' or '–' or '—' or '―' or '−': sb.Append('-'); break;
                default: sb.Append(ignoreCase ? char.ToLowerInvariant(c) : c); break;
            }
        }
        return sb.ToString();
    }

    private static List<TextToken> Tokenize(IEnumerable<(string Text, int? Page)> blocks)
    {
        var tokens = new List<TextToken>();
        foreach (var (text, page) in blocks)
        {
            int start = tokens.Count;
            foreach (Match m in WordPattern().Matches(text ?? ""))
                tokens.Add(new TextToken(m.Value, false, page));
            if (tokens.Count > start)
                tokens[^1] = tokens[^1] with { ParagraphEnd = true };
        }
        return tokens;
    }

    [GeneratedRegex(@"\S+")]
    private static partial Regex WordPattern();
}
