using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Core.HiddenContent;

/// <summary>One line of the cleaning log.</summary>
public sealed record CleanupLogEntry(
    string Source,
    string Output,
    string SourceSha256,
    string OutputSha256,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> StillThere,
    string Outcome);
