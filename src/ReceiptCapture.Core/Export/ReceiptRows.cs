/*
 * The columns both receipt exports share, so the CSV and the workbook always agree.
 */
using ReceiptCapture.Core.Storage;

namespace ReceiptCapture.Core.Export;

internal static class ReceiptRows
{
    public static readonly string[] Header = { "Date", "Vendor", "Category", "Total", "Tax", "Notes", "Needs review" };

    public static string NeedsReview(Receipt receipt) => receipt.NeedsReview ? "Yes" : "No";
}
