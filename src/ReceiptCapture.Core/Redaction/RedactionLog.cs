/*
 * Summarises one redaction run and renders it as a standalone HTML page. Create turns the full
 * list of regions into counts by kind and by page, plus the file names, fingerprints and
 * after-save check results passed in. ToHtml then writes those figures into fixed sections: files,
 * summary, by page, and the check. Only region descriptions and counts are kept, never the covered
 * text.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// A record of what was done, written to an HTML file next to the finished copy.
///
/// It does not record the values that were redacted. A log that held them in full
/// would be a copy of what we're trying to keep out of the open, which is the one
/// thing it must not be.
/// </summary>
public sealed class RedactionLog
{
    /// <summary>
    /// File name only; Create strips the folder from the path it is given.
    /// </summary>
    public string SourceName { get; init; } = "";
    /// <summary>
    /// May be null; the HTML then shows "not recorded" in its place.
    /// </summary>
    public string? SourceSha256 { get; init; }
    public string OutputName { get; init; } = "";
    public string? OutputSha256 { get; init; }
    public string UserName { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public int PageCount { get; init; }

    /// <summary>Detected items by kind; hand-drawn boxes are counted separately.</summary>
    public IReadOnlyList<RedactionLogKindRow> Kinds { get; init; } = Array.Empty<RedactionLogKindRow>();

    public IReadOnlyList<RedactionLogPageRow> Pages { get; init; } = Array.Empty<RedactionLogPageRow>();
    /// <summary>
    /// Counts only approved hand-drawn boxes; unapproved ones appear in no count at all.
    /// </summary>
    public int HandDrawnBoxes { get; init; }

    public bool SearchableCopy { get; init; }
    public bool SourceWasProtected { get; init; }

    /// <summary>
    /// Kind rows never include hand-drawn boxes, so adding them here counts nothing twice. With 3
    /// approved detected items, 1 unapproved and 2 approved boxes, this gives 5 and
    /// TotalLeftVisible gives 1.
    /// </summary>
    public int TotalRedacted => Kinds.Sum(k => k.Redacted) + HandDrawnBoxes;
    public int TotalLeftVisible => Kinds.Sum(k => k.LeftVisible);

    /// <summary>
    /// What was checked for after the save, and what was still readable.
    ///
    /// ItemsChecked counts the redacted detected items that were looked for in the
    /// saved copy; ItemsStillReadable counts those of them that could still be read there.
    /// </summary>
    public int ItemsChecked { get; init; }
    public int ItemsStillReadable { get; init; }

    public static RedactionLog Create(
        string sourcePath, string sourceSha256,
        string outputPath, string outputSha256,
        DateTimeOffset createdAt, string appVersion, string userName,
        int pageCount, IEnumerable<RedactionRegion> allRegions, bool searchableCopy,
        bool sourceWasProtected, int itemsChecked, int itemsStillReadable)
    {
        // Listed once because the list is walked three times below.
        var regions = allRegions.ToList();
        // Detected regions are grouped by description; approved ones count as redacted and the
        // rest as left visible. Rows are sorted by most redacted first, with ties ordered by name.
        var kinds = regions
            .Where(r => !r.IsManual)
            .GroupBy(r => r.Description)
            .Select(g => new RedactionLogKindRow(
                Item: g.Key,
                Redacted: g.Count(r => r.Approved),
                LeftVisible: g.Count(r => !r.Approved)))
            .OrderByDescending(k => k.Redacted)
            .ThenBy(k => k.Item)
            .ToList();

        // Region pages are zero-based and shown one-based. A page holding only unapproved
        // hand-drawn boxes still gets a row, with every count at zero.
        var pages = regions
            .GroupBy(r => r.Page)
            .OrderBy(g => g.Key)
            .Select(g => new RedactionLogPageRow(
                Page: g.Key + 1,
                Redacted: g.Count(r => r.Approved && !r.IsManual),
                LeftVisible: g.Count(r => !r.Approved && !r.IsManual),
                HandDrawn: g.Count(r => r.Approved && r.IsManual)))
            .ToList();

        return new RedactionLog
        {
            SourceName = Path.GetFileName(sourcePath),
            SourceSha256 = sourceSha256,
            OutputName = Path.GetFileName(outputPath),
            OutputSha256 = outputSha256,
            UserName = userName,
            AppVersion = appVersion,
            CreatedAt = createdAt,
            PageCount = pageCount,
            Kinds = kinds,
            Pages = pages,
            HandDrawnBoxes = regions.Count(r => r.IsManual && r.Approved),
            SearchableCopy = searchableCopy,
            SourceWasProtected = sourceWasProtected,
            ItemsChecked = itemsChecked,
            ItemsStillReadable = itemsStillReadable,
        };
    }

    /// <summary>Where the log goes, beside the copy it describes.</summary>
    public static string LogPathFor(string outputPath)
        => Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? "",
            Path.GetFileNameWithoutExtension(outputPath) + " - redaction log.html");
}

/// <summary>
/// One summary row per description of detected item.
/// </summary>
public sealed record RedactionLogKindRow(string Item, int Redacted, int LeftVisible);
public sealed record RedactionLogPageRow(int Page, int Redacted, int LeftVisible, int HandDrawn);

public static class RedactionLogWriter
{
    /// <summary>
    /// Every string taken from the log goes through Encode. Numbers and fixed wording are written
    /// as they are.
    /// </summary>
    public static string ToHtml(RedactionLog log)
    {
        var sb = new StringBuilder();
        // The styles are inline so the file displays and prints on its own, with no other files
        // beside it.
        sb.AppendLine("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>Redaction log</title><style>");
        sb.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;color:#1b1f2a;margin:32px auto;max-width:900px;padding:0 20px;line-height:1.45}");
        sb.AppendLine("h1{font-size:24px;margin:0 0 4px}h2{font-size:18px;margin:26px 0 8px}.meta{color:#586074;margin:0 0 16px}");
        sb.AppendLine(".notice{background:#f1f3fb;border:1px solid #d5daee;border-radius:8px;padding:12px 16px;margin:16px 0}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;margin:8px 0}th,td{border-bottom:1px solid #dfe3ee;padding:6px 10px;text-align:left;vertical-align:top;font-size:13.5px}");
        sb.AppendLine("th{background:#f6f7fb;font-weight:600}td.num{text-align:right}code{font-family:Consolas,monospace;font-size:12.5px;word-break:break-all}.small{color:#586074;font-size:12.5px}");
        sb.AppendLine("@media print{body{margin:0;max-width:none}tr{break-inside:avoid}}</style></head><body>");

        sb.AppendLine("<h1>Redaction log</h1>");
        // The invariant culture keeps month names and the AM/PM marker in English whatever the
        // machine's settings. The "by" clause is left out when no user name was given.
        sb.AppendLine($"<p class=\"meta\">Saved {Encode(log.CreatedAt.ToString("MMMM d, yyyy 'at' h:mm tt zzz", CultureInfo.InvariantCulture))}" +
                      $"{(string.IsNullOrWhiteSpace(log.UserName) ? "" : " by " + Encode(log.UserName))} with Aegis Docs {Encode(log.AppVersion)}</p>");

        sb.AppendLine("<div class=\"notice\">This log records what was redacted, by kind and page. It does <strong>not</strong> contain the redacted text itself. " +
                      "It is a record of the steps taken, not a certificate: look over the redacted copy yourself before you share it.</div>");

        sb.AppendLine("<h2>Files</h2><table><tr><th></th><th>Name</th><th>SHA-256 fingerprint</th></tr>");
        // A missing fingerprint is shown as text rather than an empty cell.
        sb.AppendLine($"<tr><td>Original</td><td>{Encode(log.SourceName)}</td><td><code>{Encode(log.SourceSha256 ?? "not recorded")}</code></td></tr>");
        sb.AppendLine($"<tr><td>Redacted copy</td><td>{Encode(log.OutputName)}</td><td><code>{Encode(log.OutputSha256 ?? "not recorded")}</code></td></tr></table>");
        // The sentence is assembled from the two flags, so each combination reads as one
        // paragraph.
        sb.AppendLine($"<p class=\"small\">{log.PageCount} page(s). The copy was rebuilt from pictures of the pages, so the original text, fonts and file properties are not in it."
                      + (log.SearchableCopy
                              ? " It is searchable: the text that was not covered can be searched and copied."
                              : " It is not searchable.")
                      + (log.SourceWasProtected ? " The original was password-protected; the copy is not." : "")
                      + "</p>");

        sb.AppendLine("<h2>Summary</h2>");
        // The total already includes hand-drawn boxes; the clause only points them out, and only
        // when there are any.
        sb.AppendLine($"<p><strong>{log.TotalRedacted}</strong> item(s) redacted" +
                      $"{(log.HandDrawnBoxes > 0 ? $", including {log.HandDrawnBoxes} hand-drawn box(es)" : "")}." +
                      $" <strong>{log.TotalLeftVisible}</strong> detected item(s) were deliberately left visible.</p>");

        // An empty table would only show headers, so the section is skipped when there are no
        // rows.
        if (log.Kinds.Count > 0)
        {
            sb.AppendLine("<table><tr><th>Kind of item</th><th>Redacted</th><th>Found but left visible</th></tr>");
            foreach (var k in log.Kinds)
            {
                sb.AppendLine($"<tr><td>{Encode(k.Item)}</td><td class=\"num\">{k.Redacted}</td><td class=\"num\">{k.LeftVisible}</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        if (log.Pages.Count > 0)
        {
            // The column order here differs from the record's field order and must stay matched to
            // the cells written below.
            sb.AppendLine("<h2>By page</h2><table><tr><th>Page</th><th>Redacted</th><th>Hand-drawn boxes</th><th>Found but left visible</th></tr>");
            foreach (var p in log.Pages)
            {
                sb.AppendLine($"<tr><td class=\"num\">{p.Page}</td><td class=\"num\">{p.Redacted}</td><td class=\"num\">{p.HandDrawn}</td><td class=\"num\">{p.LeftVisible}</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        sb.AppendLine("<h2>Check of the saved copy</h2>");
        // Three outcomes are possible. Either nothing was redacted, or nothing redacted was found
        // again, or a count of items that were still readable is shown in bold.
        if (log.ItemsChecked == 0 && log.HandDrawnBoxes == 0)
        {
            sb.AppendLine("<p>No detected items were redacted, so there was nothing to check for.</p>");
        }
        else if (log.ItemsStillReadable == 0)
        {
            sb.AppendLine($"<p>After saving, the copy was read back and checked for the {log.ItemsChecked} detected item(s) that were redacted. None could be read in it.</p>");
        }
        else
        {
            sb.AppendLine($"<p><strong>After saving, {log.ItemsStillReadable} of the {log.ItemsChecked} redacted item(s) could still be read in the copy.</strong> "
                          + "The copy should not be shared until they are covered.</p>");
        }
        // Added whatever branch ran above, because the automatic check never looks at hand-drawn
        // boxes.
        if (log.HandDrawnBoxes > 0)
        {
            sb.AppendLine("<p class=\"small\">Hand-drawn boxes can't be checked automatically, so the pages they are on need a look by a person.</p>");
        }
        sb.AppendLine("<p class=\"small\">The check can only find what the text reader can read, so it can't prove nothing sensitive remains.</p>");

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Null becomes an empty string. Characters such as &lt;, &amp; and quotes are escaped so names
    /// and descriptions cannot alter the markup.
    /// </summary>
    internal static string Encode(string s) => WebUtility.HtmlEncode(s ?? "");
}
