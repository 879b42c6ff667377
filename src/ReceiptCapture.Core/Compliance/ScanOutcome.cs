/*
 * Declares the two outcomes possible when scanning one input.
 */
namespace ReceiptCapture.Core.Compliance;

/// <summary>Whether an input could be examined: Scanned, or Skipped (unreadable, or a type this does not handle).</summary>
public enum ScanOutcome
{
    Scanned,
    Skipped,
}
