/*
 * Builds a report from a finished scan, either as one self-contained HTML page or as CSV text for
 * a spreadsheet. Both writers read the same ScanReport and walk its Documents in order, so files
 * appear in the same sequence in either output. For each file they show its findings and its
 * hidden-content items together. Every piece of report text goes through Html or Cell before it is
 * written, while counts and severity names are written as they are. The class keeps no state, so
 * either method can be called at any time and as often as needed.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using ReceiptCapture.Core.HiddenContent;

namespace ReceiptCapture.Core.Compliance;

/// <summary>Renders a <see cref="ScanReport"/> as a standalone HTML page or a spreadsheet-ready CSV.</summary>
public static class ScanReportWriter
{
    /// <summary>The legal disclaimer that leads every report.</summary>
    public const string Disclaimer =
        "This check helps you review documents for the items listed below. It is a "
        + "first pass, not a guarantee: it can miss things and it can flag things that "
        + "are harmless. It does not certify that a document, or your organization, meets "
        + "any law or standard. Have a person review the documents, and ask your "
        + "compliance officer or counsel where it matters.";

    /// <summary>
    /// Only the HTML page shows this note, under the disclaimer; the CSV output carries neither
    /// text.
    /// </summary>
    public const string ValuesHiddenNote =
        "Found values are partly hidden in this report on purpose, so the report does not become another copy of the sensitive information.";

    /// <summary>
    /// Writes the sections in a fixed order: header and notices, summary table, per-file details,
    /// what was checked, and what could not be found. All styling is inline, so the page needs no
    /// other files to display or print.
    /// </summary>
    public static string ToHtml(ScanReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.AppendLine("<title>Aegis Docs compliance check report</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;color:#1b1f2a;margin:32px auto;max-width:960px;padding:0 20px;line-height:1.45}");
        sb.AppendLine("h1{font-size:24px;margin:0 0 4px}h2{font-size:18px;margin:28px 0 8px}h3{font-size:15px;margin:22px 0 6px;word-break:break-all}");
        sb.AppendLine(".meta{color:#586074;margin:0 0 16px}.notice{background:#f1f3fb;border:1px solid #d5daee;border-radius:8px;padding:12px 16px;margin:16px 0}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;margin:8px 0}th,td{border-bottom:1px solid #dfe3ee;padding:6px 10px;text-align:left;vertical-align:top;font-size:13.5px}");
        sb.AppendLine("th{background:#f6f7fb;font-weight:600}td.num{text-align:right}code{font-family:Consolas,monospace;font-size:13px}");
        // These class names must match the FindingSeverity member names, because the detail rows
        // build "sev-" plus the enum name; renaming a member would leave its rows unstyled.
        sb.AppendLine(".sev-High{color:#b42318;font-weight:600}.sev-Medium{color:#b54708;font-weight:600}.sev-Low{color:#586074}");
        sb.AppendLine(".small{color:#586074;font-size:12.5px}ul{margin:6px 0 6px 20px;padding:0}li{margin:3px 0}");
        // When printed, notices and table rows are not split across pages, and a file heading
        // stays with the content below it.
        sb.AppendLine("@media print{body{margin:0;max-width:none}.notice{break-inside:avoid}h3{break-after:avoid}tr{break-inside:avoid}}");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine("<h1>Compliance check report</h1>");
        sb.AppendLine(
            $"<p class=\"meta\">Checked against: <strong>{Html(report.Profile.Name)}</strong><br>" +
            $"Run on {Html(report.GeneratedAt.ToString("MMMM d, yyyy 'at' h:mm tt zzz", CultureInfo.InvariantCulture))} " +
            $"with Aegis Docs {Html(report.AppVersion)}</p>");
        sb.AppendLine($"<div class=\"notice\"><strong>How to read this report.</strong> {Html(Disclaimer)}" +
                      $"<br><span class=\"small\">{Html(ValuesHiddenNote)}</span></div>");

        // ---- Summary table
        sb.AppendLine("<h2>Summary</h2>");
        if (report.StoppedEarly)
            sb.AppendLine("<div class=\"notice\"><strong>This scan was stopped before it finished.</strong> Files marked \"Not scanned\" below were not checked.</div>");
        // With 3 files scanned, none skipped, 5 findings and no hidden-content check, this gives
        // "3 file(s) scanned. 5 item(s) to review in total."
        sb.AppendLine($"<p>{report.FilesScanned} file(s) scanned" +
                      (report.FilesSkipped > 0 ? $", {report.FilesSkipped} not scanned" : "") +
                      $". {report.TotalFindings} item(s) to review in total" +
                      (report.CheckedHiddenContent ? $", and {report.TotalHiddenItems} hidden-content item(s)" : "") + ".</p>");
        sb.AppendLine("<table><tr><th>File</th><th>Pages</th><th>High</th><th>Medium</th><th>Low</th><th>Result</th></tr>");
        foreach (var d in report.Documents)
        {
            // The local function captures d, so each row counts only that file's items. Findings
            // and hidden items are added together, so 2 High findings plus 1 High hidden item show
            // 3 under High.
            int Count(FindingSeverity s) =>
                d.Findings.Count(f => f.Severity == s) + d.HiddenItems.Count(i => i.Severity == s);
            // Only files with outcome Scanned show a page count; every other outcome shows a dash.
            sb.AppendLine($"<tr><td>{Html(d.DisplayName)}</td><td class=\"num\">{(d.Outcome == ScanOutcome.Scanned ? d.PageCount.ToString(CultureInfo.InvariantCulture) : "–")}</td>" +
                          $"<td class=\"num\">{Count(FindingSeverity.High)}</td><td class=\"num\">{Count(FindingSeverity.Medium)}</td><td class=\"num\">{Count(FindingSeverity.Low)}</td>" +
                          $"<td>{Html(d.StatusText)}</td></tr>");
        }
        sb.AppendLine("</table>");

        // ---- Per-file detail
        sb.AppendLine("<h2>Details</h2>");
        foreach (var d in report.Documents)
        {
            sb.AppendLine($"<h3>{Html(d.DisplayName)}</h3>");
            // The hash line appears only for files that were scanned and have a hash.
            if (d.Outcome == ScanOutcome.Scanned && d.Sha256 is not null)
                sb.AppendLine($"<p class=\"small\">SHA-256 of the file as scanned: <code>{Html(d.Sha256)}</code></p>");

            // A skipped file gets only its status line, and continue skips its note and tables.
            if (d.Outcome == ScanOutcome.Skipped)
            {
                sb.AppendLine($"<p>{Html(d.StatusText)}. This file was <strong>not</strong> checked.</p>");
                continue;
            }

            // The empty check keeps Note[0] and Note[1..] in range. The first letter is raised and
            // a period is added, so "password removed" prints as "Password removed."
            if (!string.IsNullOrEmpty(d.Note))
                sb.AppendLine($"<p><strong>Note:</strong> {Html(char.ToUpperInvariant(d.Note[0]) + d.Note[1..])}.</p>");

            // A file with neither findings nor hidden items gets this line instead of empty
            // tables.
            if (d.Findings.Count == 0 && d.HiddenItems.Count == 0)
            {
                sb.AppendLine("<p>Nothing was found by this scan. That is not proof the document has no sensitive information.</p>");
                continue;
            }

            if (d.Findings.Count > 0)
            {
                sb.AppendLine("<table><tr><th>Severity</th><th>Where</th><th>Type</th><th>Value (partly hidden)</th></tr>");
                foreach (var f in d.Findings)
                    sb.AppendLine($"<tr><td class=\"sev-{f.Severity}\">{f.Severity}</td><td>{Html(f.Location)}</td>" +
                                  $"<td>{Html(f.Description)}</td><td><code>{Html(f.MaskedValue)}</code></td></tr>");
                sb.AppendLine("</table>");
            }

            if (d.HiddenItems.Count > 0)
            {
                sb.AppendLine("<p><strong>Hidden content</strong> <span class=\"small\">(stored in the file but not shown on its pages)</span></p>");
                sb.AppendLine("<table><tr><th>Severity</th><th>Kind</th><th>What was found</th></tr>");
                foreach (var item in d.HiddenItems)
                    sb.AppendLine($"<tr><td class=\"sev-{item.Severity}\">{item.Severity}</td><td>{Html(HiddenCategoryInfo.DisplayName(item.Category))}</td><td>{Html(item.What)}</td></tr>");
                sb.AppendLine("</table>");
            }
        }

        // ---- What was scanned / not scanned
        sb.AppendLine("<h2>What this check looks for</h2><ul>");
        // The listed checks come from the profile, followed by custom terms and the hidden-content
        // check when they apply.
        foreach (var c in report.Profile.Checks)
            sb.AppendLine($"<li>{Html(c.Explanation)} <span class=\"small\">({c.Severity})</span></li>");
        if (report.CustomTermCount > 0)
            sb.AppendLine($"<li>{report.CustomTermCount} word(s) or name(s) you added</li>");
        if (report.CheckedHiddenContent)
            sb.AppendLine("<li>Hidden content in Word (.docx), PDF, JPEG and PNG files: author and other properties, comments, tracked changes, " +
                          "hidden text, attached files, scripts, page previews, location data, and earlier saved versions</li>");
        sb.AppendLine("</ul>");

        sb.AppendLine("<h2>What this check cannot find</h2><ul>");
        // Limits set by the profile come first, then the fixed limits that hold for every scan.
        foreach (var n in report.Profile.NotChecked) sb.AppendLine($"<li>{Html(n)}</li>");
        sb.AppendLine("<li>Text the reader can't make out: poor scans, handwriting, very small print, or pages that are blank to it.</li>");
        if (report.CheckedHiddenContent)
            sb.AppendLine("<li>Hidden content in older Word files (.doc, .rtf), password-protected files, and other kinds of file such as TIFF and GIF pictures.</li>");
        sb.AppendLine("</ul>");
        sb.AppendLine($"<p class=\"small\">{Html(report.Profile.Summary)}</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one row for each finding and each hidden item, always in the same eight columns. Each
    /// row repeats the profile name and run time, so rows still make sense after sorting or
    /// filtering.
    /// </summary>
    public static string ToCsv(ScanReport report)
    {
        var sb = new StringBuilder();
        sb.Append('\uFEFF'); // BOM so spreadsheets detect UTF-8
        sb.AppendLine(string.Join(",", new[] { "File", "Result", "Severity", "Where", "Type", "Value (partly hidden)", "Checked against", "Run on" }.Select(Cell)));
        // One timestamp, to the minute and in invariant format, is shared by all rows; unlike the
        // HTML page, it carries no offset.
        var when = report.GeneratedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        foreach (var d in report.Documents)
        {
            // Skipped files and files with nothing found still get one row, with blank severity,
            // location, type and value cells.
            if (d.Outcome == ScanOutcome.Skipped || (d.Findings.Count == 0 && d.HiddenItems.Count == 0))
            {
                sb.AppendLine(string.Join(",", new[] { d.DisplayName, d.StatusText, "", "", "", "", report.Profile.Name, when }.Select(Cell)));
                continue;
            }

            foreach (var f in d.Findings)
                sb.AppendLine(string.Join(",", new[]
                {
                    d.DisplayName, "Item to review", f.Severity.ToString(), f.Location, f.Description, f.MaskedValue, report.Profile.Name, when,
                }.Select(Cell)));

            // Hidden items fill the Where column from item.Where and the Type column from the
            // category's display name, in the same columns as findings.
            foreach (var item in d.HiddenItems)
                sb.AppendLine(string.Join(",", new[]
                {
                    d.DisplayName, "Hidden content", item.Severity.ToString(), item.Where,
                    HiddenCategoryInfo.DisplayName(item.Category), item.What, report.Profile.Name, when,
                }.Select(Cell)));
        }
        return sb.ToString();
    }

    /// <summary>Quotes a CSV cell, and defeats spreadsheet formula injection.</summary>
    public static string Cell(string value)
    {
        // A cell starting with = + - @ (or tab/CR) can be executed as a formula by a spreadsheet. Prefix a quote.
        if (value.Length > 0 && (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r'))
            value = "'" + value;
        // Embedded quotes are doubled, so a"b becomes "a""b". For a formula-like value, =SUM(A1)
        // becomes "'=SUM(A1)". The value must not be null.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// A null string becomes empty rather than an exception, so a missing name or note prints as
    /// blank.
    /// </summary>
    internal static string Html(string s) => WebUtility.HtmlEncode(s ?? "");
}
