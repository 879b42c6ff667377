/*
 * The receipt categories the program offers before any receipt has added its own: the ones the
 * parser assigns, read from its rules so the two lists can't drift apart, and the fallback for a
 * receipt the parser couldn't place.
 */
namespace ReceiptCapture.Core.Parsing;

/// <summary>Category names for the editor's choices and the list's filter.</summary>
public static class Categories
{
    /// <summary>What a receipt gets when nothing on it points to a category.</summary>
    public const string Uncategorized = "Uncategorized";

    /// <summary>The parser's categories in its rule order, then <see cref="Uncategorized"/>.</summary>
    public static IReadOnlyList<string> Default { get; } =
        ReceiptParser.CategoryRules.Select(r => r.Category).Append(Uncategorized).ToList();
}
