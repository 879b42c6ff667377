namespace ReceiptCapture.Core.Pdf;

/// <param name="Components">1 = grayscale, 3 = RGB.</param>
/// <param name="Text">Words in page points (top-left origin), as OcrTextLayer converts them from
/// the scan's pixels, written as an invisible text layer so the flattened file stays searchable.
/// Null when there are none.</param>
public sealed record PdfPageImage(
    byte[] Jpeg,
    int PixelWidth,
    int PixelHeight,
    double WidthPoints,
    double HeightPoints,
    int Components = 3,
    IReadOnlyList<PdfTextWord>? Text = null);
