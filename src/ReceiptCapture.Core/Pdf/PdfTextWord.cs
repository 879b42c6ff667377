namespace ReceiptCapture.Core.Pdf;

/// <summary>One word of a source PDF's text layer: the text it draws and its axis-aligned
/// box in page points (top-left origin, on the same page as <see cref="PdfPageImage"/>).</summary>
public sealed record PdfTextWord(string Text, double Left, double Top, double Width, double Height);
