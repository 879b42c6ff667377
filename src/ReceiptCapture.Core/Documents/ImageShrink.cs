/*
 * The rules behind shrinking the pictures inside PDFs: how large and how sharp a re-encoded picture
 * may be for each level, the size it is scaled to, whether the result is worth keeping, and the
 * sentence that reports the saving.
 */
namespace ReceiptCapture.Core.Documents;

/// <summary>How far a picture may be shrunk: its longest side in pixels and the JPEG quality (1-100).</summary>
public sealed record ShrinkSettings(int MaxSide, int JpegQuality);

/// <summary>Picture-shrinking rules shared by the PDF and JPEG code.</summary>
public static class ImageShrink
{
    /// <summary>
    /// Smaller keeps about 250 dpi on a letter page at a quality that still reads and prints well;
    /// Smallest keeps about 150 dpi at a lower quality, so pictures look noticeably softer.
    /// </summary>
    public static ShrinkSettings For(CompressLevel level) => level switch
    {
        CompressLevel.Smallest => new ShrinkSettings(1600, 60),
        _ => new ShrinkSettings(2600, 80),
    };

    /// <summary>The size that fits within <paramref name="maxSide"/>, same proportions, never larger, at least 1×1.</summary>
    public static (int Width, int Height) ScaledSize(int width, int height, int maxSide)
    {
        var longest = Math.Max(width, height);
        if (longest <= maxSide || maxSide < 1) return (Math.Max(1, width), Math.Max(1, height));
        var scale = (double)maxSide / longest;
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>True only when the result is at least a tenth smaller, so a copy isn't made for nothing.</summary>
    public static bool WorthKeeping(long beforeBytes, long afterBytes) => afterBytes <= beforeBytes - beforeBytes / 10 && afterBytes < beforeBytes;

    /// <summary>For example "12.4 MB → 3.1 MB, 75% smaller".</summary>
    public static string DescribeSaving(long before, long after)
    {
        var percent = before <= 0 ? 0 : (int)Math.Round((before - after) * 100.0 / before);
        return $"{ByteSize.Format(before)} → {ByteSize.Format(after)}, {percent}% smaller";
    }
}
