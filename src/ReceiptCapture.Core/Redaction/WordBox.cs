using System.Collections.Generic;

namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// One recognised word. Coordinates are in points, with the origin at the
/// TOP-LEFT of the page.
/// </summary>
public sealed record WordBox(string Text, double X, double Y, double Width, double Height, int Line);

/// <param name="WidthPoints">Page width in PDF points (72 per inch). Word and
/// PDF-content coordinates are both measured in these.</param>
/// <param name="HeightPoints">Page height in PDF points.</param>
public sealed record ScannedPage(
    byte[] Png,
    int PixelWidth,
    int PixelHeight,
    double WidthPoints,
    double HeightPoints,
    IReadOnlyList<WordBox> Words);
