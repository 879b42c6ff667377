/*
 * Turns a diff of two token lists into summary counts and a printable HTML report. BuildBlocks
 * walks the diff segments in order and rebuilds paragraphs from the tokens' ParagraphEnd marks. It
 * takes equal and inserted words from the revised list and deleted words from the original, so the
 * segment indexes must refer to the very lists passed in. Summarize counts the changed blocks and
 * works out similarity. ToHtml writes the header, file table and summary, then renders blocks
 * through AppendBlock, either all of them or only changed ones with their neighbours. Every piece
 * of outside text is HTML-encoded.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace ReceiptCapture.Core.Comparison;

/// <summary>
/// Summary and HTML report of a word comparison, grouped by paragraph: the paragraph
/// a change is in, and which words were added, removed, or left alone.
/// </summary>
public static class ComparisonReport
{
    public const string Disclaimer =
        "This compares the words of the two documents. It does not compare formatting, images, " +
        "tables' layout, headers or footers, and it is a reading aid, not a certified legal redline. " +
        "Check anything important against the documents themselves.";

    public static ComparisonSummary Summarize(IReadOnlyList<TextToken> original, IReadOnlyList<TextToken> revised, DiffResult diff)
    {
        var blocks = BuildBlocks(original, revised, diff);
        int compared = original.Count + revised.Count;
        // Similarity is twice the unchanged words over all words in both texts. For example, 80
        // unchanged out of 100 original and 90 revised gives 200*80/190 ≈ 84.2, shown as 84. Two
        // empty texts count as 100.
        double percent = compared == 0 ? 100 : 200.0 * diff.Unchanged / compared;
        return new ComparisonSummary(diff.Unchanged, diff.Removed, diff.Added,
            blocks.Count(b => b.Changed), percent, diff.TooDifferent);
    }

    /// <summary>
    /// <paramref name="changesOnly"/> keeps each change with one paragraph of
    /// context above and below, and skips everything else.
    /// </summary>
    public static string ToHtml(ComparisonInfo info, IReadOnlyList<TextToken> original, IReadOnlyList<TextToken> revised, DiffResult diff, bool changesOnly)
    {
        // Invariant N0 adds thousands separators and no decimals, so 12345 prints as "12,345"
        // whatever the machine's culture.
        string N(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

        var summary = Summarize(original, revised, diff);
        var blocks = BuildBlocks(original, revised, diff);
        var sb = new StringBuilder();

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.AppendLine("<title>Aegis Docs document comparison</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;color:#1b1f2a;margin:32px auto;max-width:900px;padding:0 20px;line-height:1.55}");
        sb.AppendLine("h1{font-size:24px;margin:0 0 4px}h2{font-size:18px;margin:28px 0 8px}");
        sb.AppendLine(".meta{color:#586074;margin:0 0 16px}.notice{background:#f1f3fb;border:1px solid #d5daee;border-radius:8px;padding:12px 16px;margin:16px 0}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;margin:8px 0}th,td{border-bottom:1px solid #dfe3ee;padding:6px 10px;text-align:left;vertical-align:top;font-size:13.5px}");
        sb.AppendLine("th{background:#f6f7fb;font-weight:600;width:130px}code{font-family:Consolas,monospace;font-size:12.5px;word-break:break-all}");
        sb.AppendLine("p.para{margin:0 0 12px}p.gap{margin:0 0 12px;color:#8a91a5;text-align:center}.pg{display:inline-block;min-width:44px;margin-right:8px;color:#7a8196;font-size:11.5px;font-variant-numeric:tabular-nums}");
        sb.AppendLine("ins{background:#e3f4e8;color:#0b6b2e;text-decoration:underline}del{background:#fde7e7;color:#a31515;text-decoration:line-through}");
        sb.AppendLine(".small{color:#586074;font-size:12.5px}.key ins,.key del{padding:1px 6px;border-radius:4px;margin-right:6px}");
        sb.AppendLine("@media print{body{margin:0;max-width:none}.notice{break-inside:avoid}p.para{break-inside:avoid}}");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine("<h1>Document comparison</h1>");
        // The timestamp and version are encoded like all other outside text, so stray markup in
        // them cannot break the page.
        sb.AppendLine($"<p class=\"meta\">Run on {Html(info.GeneratedAt.ToString("MMMM d, yyyy 'at' h:mm tt zzz", CultureInfo.InvariantCulture))} with Aegis Docs {Html(info.AppVersion)}</p>");
        sb.AppendLine($"<div class=\"notice\"><strong>How to read this.</strong> {Html(Disclaimer)}</div>");
        foreach (var note in info.Notes)
            sb.AppendLine($"<div class=\"notice\">{Html(note)}</div>");

        sb.AppendLine("<table>");
        sb.AppendLine($"<tr><th>Original</th><td>{Html(info.OriginalName)}<br><span class=\"small\">{Html(ByteSize.Format(info.OriginalBytes))} · SHA-256 <code>{Html(info.OriginalSha256)}</code></span></td></tr>");
        sb.AppendLine($"<tr><th>Revised</th><td>{Html(info.RevisedName)}<br><span class=\"small\">{Html(ByteSize.Format(info.RevisedBytes))} · SHA-256 <code>{Html(info.RevisedSha256)}</code></span></td></tr>");
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>Summary</h2>");
        sb.AppendLine(summary.Identical
            ? "<p><strong>No differences in the words.</strong> The two documents read exactly the same.</p>"
            : $"<p>{N(summary.WordsRemoved)} word(s) removed, {N(summary.WordsAdded)} word(s) added, " +
              $"{N(summary.WordsUnchanged)} unchanged. {N(summary.ParagraphsChanged)} paragraph(s) contain changes. " +
              $"The texts are about {summary.SimilarityPercent.ToString("0", CultureInfo.InvariantCulture)}% alike.</p>");
        if (summary.TooDifferent)
            sb.AppendLine("<div class=\"notice\"><strong>These documents are very different.</strong> Too much changed to line the text up " +
                          "word by word, so everything between the shared beginning and the shared ending is shown as removed and added.</div>");

        sb.AppendLine("<p class=\"key small\"><del>removed</del><ins>added</ins> Unmarked text is the same in both.</p>");

        sb.AppendLine(changesOnly ? "<h2>Changes</h2>" : "<h2>Full text with changes marked</h2>");
        if (changesOnly && summary.Identical)
        {
            sb.AppendLine("<p>Nothing to show.</p>");
        }
        else
        {
            // When limited to the changes, keep one paragraph of context around each one.
            var keep = new bool[blocks.Count];
            for (int i = 0; i < blocks.Count; i++)
            {
                if (!changesOnly) { keep[i] = true; continue; }
                if (!blocks[i].Changed) continue;
                keep[i] = true;
                if (i > 0) keep[i - 1] = true;
                if (i + 1 < blocks.Count) keep[i + 1] = true;
            }

            // The gap marker is written just before the next kept block. A hidden run at the start
            // gets one, but a hidden run at the very end leaves no marker.
            bool skipped = false;
            for (int i = 0; i < blocks.Count; i++)
            {
                if (!keep[i]) { skipped = true; continue; }
                if (skipped && changesOnly) sb.AppendLine("<p class=\"gap\">· · ·</p>");
                skipped = false;
                AppendBlock(sb, blocks[i], Html);
            }
        }

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>Paragraph groups: the runs of tokens from one paragraph end to the next.</summary>
    private static List<Block> BuildBlocks(IReadOnlyList<TextToken> original, IReadOnlyList<TextToken> revised, DiffResult diff)
    {
        var blocks = new List<Block>();
        var current = new Block();

        // A block takes its page from its first token that has one. The block is closed and a
        // fresh one started only when endsParagraph is true.
        void Add(TextToken token, DiffKind kind, bool endsParagraph)
        {
            current.Words.Add((token.Text, kind));
            if (kind != DiffKind.Equal) current.Changed = true;
            current.Page ??= token.Page;
            if (endsParagraph) { blocks.Add(current); current = new Block(); }
        }

        for (int s = 0; s < diff.Segments.Count; s++)
        {
            var segment = diff.Segments[s];
            switch (segment.Kind)
            {
                case DiffKind.Equal:
                    // Equal words are read from the revised list, so the page numbers and
                    // paragraph ends of unchanged text follow the revised document.
                    for (int k = 0; k < segment.NewCount; k++)
                    {
                        var t = revised[segment.NewStart + k];
                        Add(t, DiffKind.Equal, t.ParagraphEnd);
                    }
                    break;

                case DiffKind.Delete:
                    // A deletion followed directly by an insertion does not close its paragraph,
                    // so the replacement words share a block with the words they replace. For
                    // example, an old "end." with a paragraph end, replaced by "close.", renders
                    // as one paragraph, and the inserted last token closes it.
                    bool pairedWithInsert = s + 1 < diff.Segments.Count && diff.Segments[s + 1].Kind == DiffKind.Insert;
                    for (int k = 0; k < segment.OldCount; k++)
                    {
                        var t = original[segment.OldStart + k];
                        Add(t, DiffKind.Delete, t.ParagraphEnd && !pairedWithInsert);
                    }
                    break;

                // Any other kind is treated as an insertion and read from the revised list.
                default:
                    for (int k = 0; k < segment.NewCount; k++)
                    {
                        var t = revised[segment.NewStart + k];
                        Add(t, DiffKind.Insert, t.ParagraphEnd);
                    }
                    break;
            }
        }

        // Words left after the last paragraph end still form a final block, so none are dropped.
        if (current.Words.Count > 0) blocks.Add(current);
        return blocks;
    }

    /// <summary>
    /// Renders one paragraph with its page head and the changed words marked.
    /// </summary>
    private static void AppendBlock(StringBuilder sb, Block block, Func<string, string> h)
    {
        sb.Append("<p class=\"para\">");
        if (block.Page is { } p)
            sb.Append($"<span class=\"pg\">p. {p}</span>");

        // A tag opens only when the kind changes, so neighbouring words of one kind share a single
        // del or ins. The space between runs sits outside the tags, e.g. "a <del>b c</del>
        // <ins>d</ins>".
        DiffKind? open = null;
        bool first = true;
        foreach (var (text, kind) in block.Words)
        {
            if (open != kind)
            {
                if (open == DiffKind.Delete) sb.Append("</del>");
                else if (open == DiffKind.Insert) sb.Append("</ins>");
                // No space goes before the first word, so the paragraph text starts right after
                // the page label.
                if (!first) sb.Append(' ');
                if (kind == DiffKind.Delete) sb.Append("<del>");
                else if (kind == DiffKind.Insert) sb.Append("<ins>");
                open = kind;
            }
            else
            {
                sb.Append(' ');
            }
            sb.Append(h(text));
            first = false;
        }

        // Closes the last run's tag, which the loop only closes when the kind changes.
        if (open == DiffKind.Delete) sb.Append("</del>");
        else if (open == DiffKind.Insert) sb.Append("</ins>");

        sb.AppendLine("</p>");
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so missing names or notes render as blank.
    /// </summary>
    internal static string Html(string s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>A paragraph's words, each marked deleted or inserted or plain.</summary>
    private sealed class Block
    {
        /// <summary>
        /// Words keep their diff kind in display order, with deleted words placed before the words
        /// that replace them.
        /// </summary>
        public List<(string Text, DiffKind Kind)> Words { get; } = new();
        public bool Changed { get; set; }
        public int? Page { get; set; }
    }
}
