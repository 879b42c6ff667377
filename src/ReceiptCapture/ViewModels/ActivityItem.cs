/*
 * Holds one activity entry; Time formats When as twelve-hour clock time.
 */
namespace ReceiptCapture.ViewModels;

public sealed record ActivityItem(
    DateTime When,
    string Workflow,
    string File,
    string Result,
    bool NeedsReview)
{
    public string Time => When.ToString("h:mm:ss tt");
}
