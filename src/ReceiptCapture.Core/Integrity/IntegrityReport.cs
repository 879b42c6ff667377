/*
 * Turns an integrity manifest, and the result of checking a folder against it, into HTML pages and
 * comma-separated text, each built by appending to a StringBuilder. Each HTML report opens through
 * Begin, which writes the head and styles. It then adds its own sections, ends with AppendLog's
 * custody table and closes the body and html tags itself. Every value placed in HTML passes
 * through an HTML-encoding helper, and every CSV field goes through Csv. No state is shared
 * between calls, so the methods can be called in any order.
 */
namespace ReceiptCapture.Core.Integrity;

using System.Globalization;
using System.Net;
using System.Text;

/// <summary>
/// Builds the records-integrity reports.
/// </summary>
/// <remarks>
/// These reports record how a folder looked, and whether it still looks that way.
/// A file that has been edited, removed, or had a new file added since the list was made shows
/// as such, and the list's own fingerprint shows whether the list was edited after the fact.
/// </remarks>
public static class IntegrityReport
{
    /// <summary>
    /// Shown in the manifest page's notice box after HTML encoding, so the text needs no markup of
    /// its own.
    /// </summary>
    public const string HowItWorks =
        "Each file below has a SHA-256 fingerprint: a long code worked out from the file's contents. If even one character of a file " +
        "changes, its fingerprint changes completely. Checking a folder against this list later shows whether anything was altered, removed or added.";

    public const string Limits =
        "This list shows what the files looked like when it was made. It does not on its own prove when that was, because anyone can make a new list. " +
        "To pin down the date, send the list fingerprint to someone independent (an email to yourself or the other side, a docket entry) at the time you make it.";

    // Manifest report.
    public static string ManifestHtml(IntegrityManifest manifest)
    {
        var sb = new StringBuilder();
        Begin(sb, "Aegis Docs integrity manifest");
        sb.AppendLine("<h1>Integrity manifest</h1>");
        sb.AppendLine($"<p class=\"meta\">Folder: <strong>{EncodeForManifest(manifest.FolderName)}</strong><br>" +
                      $"Made on {EncodeForManifest(Stamp(manifest.CreatedAt))} by {EncodeForManifest(manifest.CreatedBy)} with {EncodeForManifest(manifest.Tool)}</p>");
        // The facts table appears only if at least one of the three fields has non-blank text.
        // Each row is then added on its own check, so blank fields leave no empty rows.
        if (!string.IsNullOrWhiteSpace(manifest.Matter) || !string.IsNullOrWhiteSpace(manifest.PreparedBy) || !string.IsNullOrWhiteSpace(manifest.Notes))
        {
            sb.AppendLine("<table class=\"facts\">");
            if (!string.IsNullOrWhiteSpace(manifest.Matter)) sb.AppendLine($"<tr><th>Matter / reference</th><td>{EncodeForManifest(manifest.Matter)}</td></tr>");
            if (!string.IsNullOrWhiteSpace(manifest.PreparedBy)) sb.AppendLine($"<tr><th>Prepared by</th><td>{EncodeForManifest(manifest.PreparedBy)}</td></tr>");
            if (!string.IsNullOrWhiteSpace(manifest.Notes)) sb.AppendLine($"<tr><th>Notes</th><td>{EncodeForManifest(manifest.Notes)}</td></tr>");
            sb.AppendLine("</table>");
        }
        // The fingerprint is worked out afresh here from the manifest rather than read from a
        // stored value.
        sb.AppendLine($"<div class=\"notice\"><strong>List fingerprint</strong><br><code class=\"big\">{EncodeForManifest(manifest.ComputeFingerprint())}</code><br>" +
                      $"<span class=\"small\">{manifest.FileCount:N0} file(s), {EncodeForManifest(ByteSize.Format(manifest.TotalBytes))}. This one code stands for the whole list below.</span></div>");
        sb.AppendLine($"<div class=\"notice\"><strong>How this works.</strong> {EncodeForManifest(HowItWorks)}<br><span class=\"small\">{EncodeForManifest(Limits)}</span></div>");

        // Entries with an error are listed in their own section and left out of the main table
        // below, so every file appears in exactly one of the two places.
        var unreadable = manifest.Entries.Where(e => e.Error != null).ToList();
        if (unreadable.Count > 0)
        {
            sb.AppendLine("<h2>Files that could not be read</h2><ul>");
            foreach (var entry in unreadable) sb.AppendLine($"<li>{EncodeForManifest(entry.Path)}: {EncodeForManifest(entry.Error)}</li>");
            sb.AppendLine("</ul>");
        }

        sb.AppendLine("<h2>Files</h2>");
        sb.AppendLine("<table><tr><th>File</th><th class=\"num\">Size</th><th>SHA-256</th></tr>");
        foreach (var entry in manifest.Entries.Where(e => e.Error == null).OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
            sb.AppendLine($"<tr><td>{EncodeForManifest(entry.Path)}</td><td class=\"num\">{EncodeForManifest(ByteSize.Format(entry.Size))}</td><td><code>{EncodeForManifest(entry.Sha256)}</code></td></tr>");
        sb.AppendLine("</table>");

        AppendLog(sb, manifest, EncodeForManifest);
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Unlike the HTML page, every entry goes into the CSV, readable or not, with any read error in
    /// the Note column.
    /// </summary>
    public static string ManifestCsv(IntegrityManifest manifest)
    {
        var sb = new StringBuilder();
        sb.AppendLine("File,Size (bytes),SHA-256,Last modified (UTC),Note");
        // Size is written with the invariant culture, so the number never carries thousands
        // separators that would split the field.
        foreach (var entry in manifest.Entries.OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase))
            sb.AppendLine(string.Join(",", Csv(entry.Path), entry.Size.ToString(CultureInfo.InvariantCulture), Csv(entry.Sha256),
                entry.Modified == DateTimeOffset.MinValue ? "" : entry.Modified.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Csv(entry.Error ?? "")));
        return sb.ToString();
    }

    // Verify report.

    public static string VerifyHtml(IntegrityManifest manifest, VerifyResult result, string folder, DateTimeOffset checkedAt, string checkedBy, string tool)
    {
        var sb = new StringBuilder();
        Begin(sb, "Aegis Docs integrity check");
        sb.AppendLine("<h1>Integrity check</h1>");
        sb.AppendLine($"<p class=\"meta\">Folder checked: <strong>{EncodeForCheck(folder)}</strong><br>" +
                      $"Checked on {EncodeForCheck(Stamp(checkedAt))} by {EncodeForCheck(checkedBy)} with {EncodeForCheck(tool)}</p>");

        // This banner and the edited-list banner below are decided separately, so a report can
        // show both red banners or a green one next to a red one.
        if (result.AllGood)
            sb.AppendLine($"<div class=\"banner ok\"><strong>Everything matches.</strong> All {result.Matching:N0} recorded file(s) are unchanged and nothing has been added.</div>");
        else
            sb.AppendLine("<div class=\"banner bad\"><strong>Differences found.</strong> The folder is not the same as when the list was made. See the table below.</div>");

        if (!manifest.FingerprintIsIntact)
            sb.AppendLine("<div class=\"banner bad\"><strong>The list itself was edited.</strong> Its saved fingerprint no longer matches the file list inside it, so the list can't be relied on.</div>");

        sb.AppendLine("<table class=\"facts\">");
        sb.AppendLine($"<tr><th>List made</th><td>{EncodeForCheck(Stamp(manifest.CreatedAt))} by {EncodeForCheck(manifest.CreatedBy)}</td></tr>");
        sb.AppendLine($"<tr><th>List fingerprint</th><td><code>{EncodeForCheck(manifest.ComputeFingerprint())}</code></td></tr>");
        if (!string.IsNullOrWhiteSpace(manifest.Matter)) sb.AppendLine($"<tr><th>Matter / reference</th><td>{EncodeForCheck(manifest.Matter)}</td></tr>");
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>Summary</h2>");
        sb.AppendLine("<table><tr><th>Result</th><th class=\"num\">Files</th></tr>");
        // Summary rows follow this fixed order and wording, which differ from StatusLabel in one
        // place: Added reads "New (not in the list)".
        foreach (var (status, label) in new[]
        {
            (VerifyStatus.Matches, "Unchanged"), (VerifyStatus.Changed, "Changed"), (VerifyStatus.Missing, "Missing"),
            (VerifyStatus.Added, "New (not in the list)"), (VerifyStatus.Unreadable, "Couldn't be read"), (VerifyStatus.NotRecorded, "Never fingerprinted")
        })
        {
            var n = result.Count(status);
            // The Unchanged row always appears, even at zero, while other rows appear only when
            // their count is positive. For example, 3 unchanged files and 1 missing file give two
            // rows.
            if (n > 0 || status == VerifyStatus.Matches) sb.AppendLine($"<tr><td>{EncodeForCheck(label)}</td><td class=\"num\">{n:N0}</td></tr>");
        }
        sb.AppendLine("</table>");

        var differences = result.Items.Where(i => i.Status != VerifyStatus.Matches).ToList();
        if (differences.Count > 0)
        {
            sb.AppendLine("<h2>What differs</h2>");
            sb.AppendLine("<table><tr><th>File</th><th>Result</th><th>Details</th></tr>");
            // OrderBy on the status sorts by the enum's underlying numeric value, so rows are
            // grouped by status and then sorted by path, ignoring case.
            foreach (var item in differences.OrderBy(i => i.Status).ThenBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
            {
                // The status name itself becomes the CSS class, matching the .s-Changed and
                // similar rules in Begin. The old and new hashes are added only for Changed items
                // that have an actual hash.
                sb.AppendLine($"<tr><td>{EncodeForCheck(item.Path)}</td><td class=\"s-{item.Status}\">{EncodeForCheck(StatusLabel(item.Status))}</td><td>{EncodeForCheck(item.Detail)}" +
                    (item.Status == VerifyStatus.Changed && item.ActualSha256 != null ? $"<br><span class=\"small\">was <code>{EncodeForCheck(item.ExpectedSha256)}</code><br>now <code>{EncodeForCheck(item.ActualSha256)}</code></span>" : "") +
                    "</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        sb.AppendLine("<h2>Unchanged files</h2>");
        var matching = result.Items.Where(i => i.Status == VerifyStatus.Matches).ToList();
        if (matching.Count == 0) sb.AppendLine("<p>None.</p>");
        else
        {
            sb.AppendLine("<table><tr><th>File</th><th>SHA-256</th></tr>");
            foreach (var item in matching.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
                sb.AppendLine($"<tr><td>{EncodeForCheck(item.Path)}</td><td><code>{EncodeForCheck(item.ActualSha256)}</code></td></tr>");
            sb.AppendLine("</table>");
        }

        AppendLog(sb, manifest, EncodeForCheck);
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    public static string VerifyCsv(VerifyResult result)
    {
        var sb = new StringBuilder();
        sb.AppendLine("File,Result,Details,Expected SHA-256,Actual SHA-256");
        // Sorting on a bool puts false before true, so every non-matching item comes first and
        // unchanged files go last, each group sorted by path.
        foreach (var item in result.Items.OrderBy(i => i.Status == VerifyStatus.Matches).ThenBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
            sb.AppendLine(string.Join(",", Csv(item.Path), Csv(StatusLabel(item.Status)), Csv(item.Detail), Csv(item.ExpectedSha256 ?? ""), Csv(item.ActualSha256 ?? "")));
        return sb.ToString();
    }

    /// <summary>
    /// Any status not named here, including NotRecorded, falls through to "Never fingerprinted".
    /// </summary>
    public static string StatusLabel(VerifyStatus status) => status switch
    {
        VerifyStatus.Matches => "Unchanged",
        VerifyStatus.Changed => "Changed",
        VerifyStatus.Missing => "Missing",
        VerifyStatus.Added => "New",
        VerifyStatus.Unreadable => "Couldn't be read",
        _ => "Never fingerprinted",
    };

    /// <summary>
    /// The encoder is passed in so each report escapes its log with its own helper. Events appear
    /// in the order the manifest stores them, with no sorting.
    /// </summary>
    private static void AppendLog(StringBuilder sb, IntegrityManifest manifest, Func<string, string> h)
    {
        sb.AppendLine("<h2>Custody log</h2>");
        // With no events the method writes a placeholder and returns early, so no empty table is
        // written.
        if (manifest.Events.Count == 0) { sb.AppendLine("<p>No entries.</p>"); return; }
        sb.AppendLine("<table><tr><th>When</th><th>Who</th><th>What</th><th>Details</th></tr>");
        foreach (var evt in manifest.Events)
            sb.AppendLine($"<tr><td>{h(Stamp(evt.At))}</td><td>{h(evt.By)}</td><td>{h(evt.Action)}</td><td>{h(evt.Detail)}</td></tr>");
        sb.AppendLine("</table>");
    }

    /// <summary>
    /// Writes only the opening half of the page, ending at the body tag. Callers must append their
    /// content and close the body and html tags themselves.
    /// </summary>
    private static void Begin(StringBuilder sb, string title)
    {
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.AppendLine($"<title>{WebUtility.HtmlEncode(title)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;color:#1b1f2a;margin:32px auto;max-width:960px;padding:0 20px;line-height:1.45}");
        sb.AppendLine("h1{font-size:24px;margin:0 0 4px}h2{font-size:18px;margin:28px 0 8px}");
        sb.AppendLine(".meta{color:#586074;margin:0 0 16px}.notice{background:#f1f3fb;border:1px solid #d5daee;border-radius:8px;padding:12px 16px;margin:16px 0}");
        sb.AppendLine(".banner{border-radius:8px;padding:12px 16px;margin:16px 0}.banner.ok{background:#e3f4e8;border:1px solid #b7dfc3}.banner.bad{background:#fde7e7;border:1px solid #f0bcbc}");
        sb.AppendLine("table{border-collapse:collapse;width:100%;margin:8px 0}th,td{border-bottom:1px solid #dfe3ee;padding:6px 10px;text-align:left;vertical-align:top;font-size:13.5px}");
        sb.AppendLine("th{background:#f6f7fb;font-weight:600}td.num,th.num{text-align:right;white-space:nowrap}table.facts th{width:170px}");
        sb.AppendLine("code{font-family:Consolas,monospace;font-size:12px;word-break:break-all}code.big{font-size:14px}.small{color:#586074;font-size:12.5px}");
        sb.AppendLine(".s-Changed,.s-Missing,.s-Unreadable{color:#b42318;font-weight:600}.s-Added{color:#b54708;font-weight:600}.s-NotRecorded{color:#586074}");
        sb.AppendLine("ul{margin:6px 0 6px 20px;padding:0}li{margin:3px 0}");
        // In print, the page uses the full width, and rules try to keep notices, banners and table
        // rows from splitting across pages and to keep headings with what follows.
        sb.AppendLine("@media print{body{margin:0;max-width:none}.notice,.banner{break-inside:avoid}tr{break-inside:avoid}h2{break-after:avoid}}");
        sb.AppendLine("</style></head><body>");
    }

    /// <summary>
    /// The invariant culture keeps English month names and AM/PM whatever the machine's settings.
    /// The zzz part adds the offset, such as +02:00, so the time can be read without knowing the
    /// zone.
    /// </summary>
    private static string Stamp(DateTimeOffset at) => at.ToString("MMMM d, yyyy 'at' h:mm tt zzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Quotes a field only when needed. For example, a,"b" becomes "a,""b""" because the comma
    /// forces quoting and each inner quote is doubled.
    /// </summary>
    private static string Csv(string value)
    {
        // A leading =, +, -, @, tab or carriage return gets an apostrophe in front, which
        // spreadsheet programs show as text instead of running it as a formula. For example, -5,3
        // becomes '-5,3 and is then quoted because of its comma.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r') value = "'" + value;
        // The carriage-return test still matters after the prefix, since a value can contain one
        // further along.
        if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    // Folder names and file names are attacker-controllable, so everything is encoded.
    internal static string EncodeForManifest(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Both helpers do the same thing: null becomes an empty string, then the text is HTML-encoded,
    /// so null fields show as blank cells.
    /// </summary>
    internal static string EncodeForCheck(string? s) => WebUtility.HtmlEncode(s ?? "");
}
