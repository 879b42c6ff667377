/*
 * Sorts picked paths into PDF, Word, image or unsupported by extension alone, and supplies
 * matching file-dialog filter and message text. It also detects .docx files that are really
 * encrypted compound files. Only IsEncryptedDocx opens a file.
 */

namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// Classification of a picked capture source by its file extension, with the matching file-type filter and
/// description text.
/// </summary>
public static class InputFile
{
    /// <summary>
    /// These arrays drive Classify, while DialogFilter spells out the same extensions by hand, so a
    /// change must be made in both places.
    /// </summary>
    public static readonly string[] WordExtensions = { ".docx", ".doc", ".rtf" };
    public static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

    /// <summary>
    /// Alternating description|pattern pairs in the file-dialog Filter format; the first pair
    /// matches every supported extension.
    /// </summary>
    public const string DialogFilter =
        "All supported files|*.pdf;*.docx;*.doc;*.rtf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" +
        "|PDF files|*.pdf|Word documents|*.docx;*.doc;*.rtf|Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";

    public const string SupportedText = "a PDF, a Word document (.docx, .doc, .rtf) or an image (.png, .jpg, .tif, …)";

    public static InputKind Classify(string path)
    {
        // Matching ignores case, so .PDF and .Jpg are accepted; a path with no extension gets an
        // empty string and ends as Unsupported.
        var ext = Path.GetExtension(path);
        if (ext.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return InputKind.Pdf;
        if (WordExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) return InputKind.Word;
        if (ImageExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)) return InputKind.Image;
        return InputKind.Unsupported;
    }

    /// <summary>
    /// A .docx file that starts with the OLE compound-file signature 0xD0CF11E0 instead of a ZIP package:
    /// Office saves password-protected Word documents this way. Unreadable files report false.
    /// </summary>
    public static bool IsEncryptedDocx(string path)
    {
        // Only .docx is checked, since that format is expected to be a ZIP package.
        if (!Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // FileShare.ReadWrite lets the check open a file that another program still holds open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var magic = new byte[4];
            // A file shorter than four bytes reports false.
            return fs.Read(magic, 0, 4) == 4 && magic[0] == 0xD0 && magic[1] == 0xCF && magic[2] == 0x11 && magic[3] == 0xE0;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
