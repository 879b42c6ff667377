/*
 * One record per automatically processed file, raised through WorkflowEngine.FileDone; the engine
 * stores Sha256 as handled only when Remember is true.
 */
using System.IO;

namespace ReceiptCapture.Workflows;

/// <summary>What one workflow run did.</summary>
public sealed record WorkflowOutcome(
    string Workflow,           // which workflow ran
    string File,               // the original, full path
    string Result,
    int ItemsToReview,
    int HiddenItems,
    string CleanCopy,
    string CleanCopySha,
    string StillHidden,
    string? Report,
    string Sha256,             // of the original - the key for files already handled
    bool Remember)
{
    /// <summary>
    /// True for any positive ItemsToReview; zero or negative counts need no review.
    /// </summary>
    public bool NeedsReview => ItemsToReview > 0;
}
