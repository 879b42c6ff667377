/*
 * Fields read from one receipt; any of them may be null.
 */
namespace ReceiptCapture.Core.Parsing;

public sealed record ParsedReceipt(
    string? Vendor,
    DateTime? Date,
    decimal? Total,
    decimal? Tax,
    string? Category);
