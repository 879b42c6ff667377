/*
 * Decodes a JPEG from bytes, converts it to 8-bit grey or 24-bit BGR colour, and scales it to the
 * size ImageShrink.ScaledSize chooses for settings.MaxSide. It then encodes the result again at
 * settings.JpegQuality. Everything happens in memory, and failures of the listed kinds return null
 * so the caller keeps the original bytes.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ReceiptCapture.Core.Documents;

namespace ReceiptCapture.Services;

/// Re-encodes a JPEG with WIC - the same decoder Windows uses everywhere else.
///
/// Grayscale or not is the caller's call; this does the pixel work.
public static class JpegShrinker
{
    /// <summary>
    /// Width and Height describe the re-encoded image, after any scaling.
    /// </summary>
    public sealed record Result(byte[] Bytes, int Width, int Height);

    /// Null if it can't be decoded.
    public static Result? Reencode(byte[] jpeg, bool grayscale,
                                   ShrinkSettings settings)
    {
        try
        {
            using var sourceStream = new MemoryStream(jpeg);
            // OnLoad decodes all pixels immediately; embedded colour profiles are ignored.
            var decoder = new JpegBitmapDecoder(sourceStream,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);

            // Only the first frame is used.
            BitmapSource frame = decoder.Frames[0];

            PixelFormat target = grayscale ? PixelFormats.Gray8 : PixelFormats.Bgr24;
            // The conversion runs only when the formats differ; for example, a colour JPEG with
            // grayscale set becomes Gray8.
            if (frame.Format != target)
                frame = new FormatConvertedBitmap(frame, target, null, 0);

            (int width, int height) = ImageShrink.ScaledSize(
                frame.PixelWidth, frame.PixelHeight, settings.MaxSide);

            // Each axis gets its own scale factor, so the exact target size is met; for example,
            // 4000x3000 scaled to 2000x1500 gives 0.5 on both axes.
            if (width != frame.PixelWidth || height != frame.PixelHeight)
            {
                frame = new TransformedBitmap(frame, new ScaleTransform(
                    (double)width / frame.PixelWidth,
                    (double)height / frame.PixelHeight));
            }

            var encoder = new JpegBitmapEncoder { QualityLevel = settings.JpegQuality };
            encoder.Frames.Add(BitmapFrame.Create(frame));

            using var outStream = new MemoryStream();
            encoder.Save(outStream);
            // At this point frame's size is the scaled size, not the source size.
            return new Result(outStream.ToArray(), frame.PixelWidth, frame.PixelHeight);
        }
        catch (Exception ex) when (
            ex is NotSupportedException or IOException or InvalidOperationException
               or ArgumentException or System.Runtime.InteropServices.COMException
               or System.IO.FileFormatException)
        {
            // Corrupt or exotic JPEG: leave the original untouched.
            return null;
        }
    }
}
