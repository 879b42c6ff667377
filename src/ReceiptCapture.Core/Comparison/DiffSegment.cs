namespace ReceiptCapture.Core.Comparison;

/// <summary>A run of words that are the same, or were deleted, or were inserted.</summary>
public readonly record struct DiffSegment(DiffKind Kind, int OldStart, int OldCount, int NewStart, int NewCount);
