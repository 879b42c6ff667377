/*
 * Writes receipts as a CSV file that Excel opens directly: UTF-8 with a byte-order mark, every cell
 * quoted, and cells that would start a formula defused as the scan reports do.
 */
using System.Globalization;
using System.Text;
using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.Storage;

namespace ReceiptCapture.Core.Export;

/// <summary>Receipts to CSV.</summary>
public static class CsvExporter
{
    /// <summary>Writes the rows in the order given, under a header row; an existing file is replaced.</summary>
    public static void Export(IEnumerable<Receipt> rows, string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", ReceiptRows.Header.Select(ScanReportWriter.Cell)));
        foreach (var r in rows)
        {
            sb.AppendLine(string.Join(",", new[]
            {
                r.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                r.Vendor,
                r.Category,
                r.Total.ToString("0.00", CultureInfo.InvariantCulture),
                r.Tax?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                r.Notes,
                ReceiptRows.NeedsReview(r),
            }.Select(ScanReportWriter.Cell)));
        }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }
}
