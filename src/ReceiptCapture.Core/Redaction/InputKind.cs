namespace ReceiptCapture.Core.Redaction;

/// <summary>The recognized kinds of document input for redaction.</summary>
public enum InputKind
{
    /// <summary>An unrecognized file type.</summary>
    Unsupported,
    /// <summary>A PDF document.</summary>
    Pdf,
    /// <summary>A Word document.</summary>
    Word,
    /// <summary>An image file.</summary>
    Image,
}
