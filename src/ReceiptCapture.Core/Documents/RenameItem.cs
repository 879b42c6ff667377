/*
 * One planned rename: the file as it is, and the name RenamePlanner gave it.
 */
namespace ReceiptCapture.Core.Documents;

/// <summary>A file and its new name (a name only, not a path).</summary>
public sealed record RenameItem(string SourcePath, string NewName);
