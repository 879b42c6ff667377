using System;
using System.Collections.Generic;

namespace ReceiptCapture.Core.Comparison;

/// <summary>
/// Everything the comparison report says about when and from what the two documents were examined.
/// </summary>
/// <param name="OriginalName">The original file's display name.</param>
/// <param name="OriginalSha256">SHA-256 of the original file, or null.</param>
/// <param name="OriginalBytes">The original file's size in bytes.</param>
/// <param name="RevisedName">The revised file's display name.</param>
/// <param name="RevisedSha256">SHA-256 of the revised file, or null.</param>
/// <param name="RevisedBytes">The revised file's size in bytes.</param>
/// <param name="GeneratedAt">When the comparison was run.</param>
/// <param name="AppVersion">The product version that produced it.</param>
/// <param name="Notes">Plain-language caveats gathered while comparing, possibly empty.</param>
public sealed record ComparisonInfo(
    string OriginalName,
    string? OriginalSha256,
    long OriginalBytes,
    string RevisedName,
    string? RevisedSha256,
    long RevisedBytes,
    DateTimeOffset GeneratedAt,
    string AppVersion,
    IReadOnlyList<string> Notes);

/// <summary>
/// How similar two documents are, measured by the wording they share.
/// </summary>
/// <param name="WordsUnchanged">Words the two documents have in common.</param>
/// <param name="WordsRemoved">Words only in the original.</param>
/// <param name="WordsAdded">Words only in the revised.</param>
/// <param name="ParagraphsChanged">Paragraphs whose text differs.</param>
/// <param name="SimilarityPercent">How similar the two are, as a percentage.</param>
/// <param name="TooDifferent">True when the two documents differ too much to compare usefully.</param>
public sealed record ComparisonSummary(
    int WordsUnchanged,
    int WordsRemoved,
    int WordsAdded,
    int ParagraphsChanged,
    double SimilarityPercent,
    bool TooDifferent)
{
    /// <summary>True when no words were removed or added.</summary>
    public bool Identical => WordsRemoved == 0 && WordsAdded == 0;
}
