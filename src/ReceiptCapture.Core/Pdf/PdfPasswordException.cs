/*
 * Reports a PDF that needs a password, or whose given password failed. The message names only the
 * file, while FilePath keeps the full path as passed in.
 */
namespace ReceiptCapture.Core.Pdf;

public sealed class PdfPasswordException : Exception
{
    public PdfPasswordException(string path, bool wrongPassword)
        : base(wrongPassword
            ? $"{Path.GetFileName(path)}: that password didn't work."
            : $"{Path.GetFileName(path)} is password-protected.")
    {
        FilePath = path;
        WrongPassword = wrongPassword;
    }

    public string FilePath { get; }

    /// <summary>True = a password was given and didn't work; false = the file needs one.</summary>
    public bool WrongPassword { get; }
}
