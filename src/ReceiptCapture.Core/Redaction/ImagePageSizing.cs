/*
 * Converts image pixel sizes into PDF page sizes in points and into pixel dimensions capped on the
 * long side.
 */
namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// An image becomes a PDF page. Point sizes are derived from the image's pixel size at its DPI (150 DPI when
/// the given value is outside 50–1200); a long side above 14 in is scaled down so the long side is 11 in.
/// </summary>
public static class ImagePageSizing
{
    private const double DefaultDpi = 150;
    private const double MaxLongSidePoints = 1008; // 14 in
    private const double FitLongSidePoints = 792;   // 11 in

    public static (double W, double H) PageSize(int widthPixels, int heightPixels, double dpi)
    {
        if (widthPixels < 1 || heightPixels < 1) throw new ArgumentOutOfRangeException(nameof(widthPixels));
        // A DPI of 0 or 2400, for instance, falls back to 150.
        var effective = dpi is >= 50 and <= 1200 ? dpi : DefaultDpi;
        // Points are inches times 72: 1275 × 1650 pixels at 150 DPI gives 612 × 792, a US Letter
        // page.
        var w = widthPixels / effective * 72;
        var h = heightPixels / effective * 72;
        var longSide = Math.Max(w, h);
        // Both sides share one factor so the aspect ratio holds: 3000 × 4000 at 100 DPI is 2160 ×
        // 2880 points, and k = 792 / 2880 = 0.275 gives 594 × 792.
        if (longSide > MaxLongSidePoints) { var k = FitLongSidePoints / longSide; w *= k; h *= k; }
        return (w, h);
    }

    /// <summary>
    /// Scales pixel dimensions so the long side does not exceed <paramref name="maxLongSide"/>; images are never
    /// enlarged and each side stays at least one pixel.
    /// </summary>
    public static (int W, int H) PixelSize(int widthPixels, int heightPixels, int maxLongSide)
    {
        // 4000 × 3000 with a cap of 2000 gives k = 0.5 and 2000 × 1500; a cap above the long side
        // leaves k at 1.
        var k = Math.Min(1.0, maxLongSide / (double)Math.Max(widthPixels, heightPixels));
        return (Math.Max(1, (int)Math.Round(widthPixels * k)), Math.Max(1, (int)Math.Round(heightPixels * k)));
    }
}
