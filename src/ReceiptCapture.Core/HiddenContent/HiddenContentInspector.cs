/*
 * Decides, by lowercased extension, how to look a file over for hidden content and wraps the
 * answer in a HiddenInspection. Word files go to DocxInspector as a stream, PDFs go to
 * PdfInspector by path, and JPEG and PNG go to ImageMetadata as bytes. Every other type, including
 * .doc and .rtf, gets a NotChecked answer with a reason. Parse and read failures are caught here
 * and also become NotChecked rather than an empty list of findings, so callers must look at
 * WasChecked before trusting an empty Items.
 */
using System.IO.Compression;
using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Core.HiddenContent;

/// <summary>A finding that says what it is and where it is.</summary>
public sealed record HiddenItem(HiddenCategory Category, FindingSeverity Severity, string What, string Where)
{
    /// <summary>
    /// CategoryName is worked out on each read from the category, so it always matches
    /// HiddenCategoryInfo.
    /// </summary>
    public string CategoryName => HiddenCategoryInfo.DisplayName(Category);
}

/// <summary>The prose of a file (the document and its comments), in reading order.</summary>
public sealed record HiddenText(string Area, string Text);

/// <summary>
/// Looks a file over and lists what of its content it carries without showing.
/// </summary>
/// <remarks>
/// "Never checked" and "checked, nothing found" are different answers, and the
/// difference is kept: a file whose structure could not be read is not reported as
/// clean; one that is encrypted, or an older Word format there is no reader for,
/// says so plainly instead of appearing to pass.
/// </remarks>
public static class HiddenContentInspector
{
    public static HiddenInspection Inspect(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            switch (extension)
            {
                case ".docx":
                    // The password check runs before the file is opened for parsing, so an
                    // encrypted file gets its own message rather than ending up in the
                    // damaged-file catch.
                    if (Redaction.InputFile.IsEncryptedDocx(path))
                    {
                        return HiddenInspection.NotChecked(
                            "the Word file is password-protected, so its hidden content can't be read (remove the password and scan again)");
                    }
                    using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        return DocxInspector.Inspect(input);
                    }
                case ".pdf":
                    return PdfInspector.Inspect(path);
                case ".jpg":
                case ".jpeg":
                case ".png":
                    // The whole picture is read into memory; the extension passed on is already
                    // lowercase.
                    return ImageMetadata.Inspect(File.ReadAllBytes(path), extension);
                case ".doc":
                case ".rtf":
                    return HiddenInspection.NotChecked(
                        "older Word formats (.doc, .rtf) can't be checked for hidden content: save the file as .docx first");
                default:
                    return HiddenInspection.NotChecked("hidden content isn't checked for this type of file");
            }
        }
        catch (InvalidDataException)
        {
            // A file whose structure the parsers rejected is a serious problem (damaged, or not
            // what its name says); it must not pass as "checked, clean".
            return HiddenInspection.NotChecked("the file is damaged or isn't what its name says, so its hidden content was not checked");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only read and permission failures are caught here; any other exception type goes up
            // to the caller.
            return HiddenInspection.NotChecked("the file could not be read for the hidden-content check");
        }
    }
}

/// <summary>Names for what the finding categories mean, in sentence case.</summary>
public static class HiddenCategoryInfo
{
    /// <summary>
    /// Any category without its own arm shows as "Other".
    /// </summary>
    public static string DisplayName(HiddenCategory category) => category switch
    {
        HiddenCategory.DocumentProperties => "Document properties",
        HiddenCategory.Comments => "Comments",
        HiddenCategory.TrackedChanges => "Tracked changes",
        HiddenCategory.HiddenText => "Hidden text",
        HiddenCategory.Attachments => "Attachments",
        HiddenCategory.Scripts => "Scripts",
        HiddenCategory.Location => "Location data",
        HiddenCategory.PreviewImage => "Preview image",
        HiddenCategory.SavedVersions => "Earlier versions",
        _ => "Other",
    };
}

/// <summary>The outcome of looking a file over: either it was checked, or it wasn't, and why.</summary>
public sealed class HiddenInspection
{
    public HiddenInspection(IReadOnlyList<HiddenItem> items, IReadOnlyList<HiddenText> texts, string? note = null, bool wasChecked = true)
    {
        Items = items;
        Texts = texts;
        Note = note;
        WasChecked = wasChecked;
    }

    /// <summary>
    /// NotChecked always has empty item and text lists and WasChecked false; the note carries the
    /// reason.
    /// </summary>
    public static HiddenInspection NotChecked(string note) => new(Array.Empty<HiddenItem>(), Array.Empty<HiddenText>(), note, wasChecked: false);

    /// <summary>False when the file couldn't be looked inside at all.</summary>
    public bool WasChecked { get; }
    public IReadOnlyList<HiddenItem> Items { get; }
    public IReadOnlyList<HiddenText> Texts { get; }
    public string? Note { get; }
}
