/*
 * Declares the three outcomes an update check can report.
 */
namespace ReceiptCapture.Core.Updates;

/// <summary>The result of comparing the installed version with the update channel: UpToDate, Available, or Failed.</summary>
public enum UpdateCheckStatus
{
    UpToDate,
    Available,
    Failed,
}
