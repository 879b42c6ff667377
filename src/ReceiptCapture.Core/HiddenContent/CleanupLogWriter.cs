/*
 * Builds the cleaning log as CSV text, one header row and then one row per CleanupLogEntry, and
 * returns it as a string instead of writing a file. Every cell goes through ScanReportWriter.Cell,
 * so the header and the rows share the same quoting.
 */
using System.Text;
using ReceiptCapture.Core.Compliance;

namespace ReceiptCapture.Core.HiddenContent;

/// <summary>Writes the cleaning log as a spreadsheet someone untrained can open.</summary>
public static class CleanupLogWriter
{
    public static string ToCsv(IReadOnlyList<CleanupLogEntry> entries, DateTimeOffset when, string appVersion)
    {
        var builder = new StringBuilder();
        builder.Append('\uFEFF'); // BOM, so spreadsheets open it as UTF-8
        builder.AppendLine(string.Join(",", new[] {
            "Original file", "Clean copy", "Result", "Removed", "Still in the copy", "Original SHA-256", "Copy SHA-256", "Run on", "Aegis Docs version",
        }.Select(Compliance.ScanReportWriter.Cell)));
        // The run time is formatted once with the invariant culture, so every row carries the same
        // text whatever the machine's locale.
        string run = when.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        foreach (CleanupLogEntry entry in entries)
        {
            // The Removed and StillThere lists are each joined into one cell with "; ". A null
            // Output or hash becomes an empty cell. An empty entries list gives only the BOM and
            // the header.
            builder.AppendLine(string.Join(",", new[] {
                entry.Source, entry.Output ?? "", entry.Outcome,
                string.Join("; ", entry.Removed), string.Join("; ", entry.StillThere),
                entry.SourceSha256 ?? "", entry.OutputSha256 ?? "", run, appVersion,
            }.Select(Compliance.ScanReportWriter.Cell)));
        }
        return builder.ToString();
    }
}
