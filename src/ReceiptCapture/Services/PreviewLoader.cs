/*
 * Loads the picture the Receipts page shows beside a receipt: the image itself, or the first page
 * of a PDF rendered by Windows as the OCR service renders it. A sealed copy is decrypted into the
 * temp folder first and that copy removed again. Decoding runs off the UI thread, the size is
 * capped, and the result is frozen so the UI thread may show it. Nothing here throws.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ReceiptCapture.Core.Security;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;

namespace ReceiptCapture.Services;

/// <summary>Preview pictures for receipts.</summary>
public static class PreviewLoader
{
    /// <summary>Wide enough for the preview pane, small enough to keep many receipts cheap.</summary>
    private const int MaxWidth = 1200;

    /// <summary>The preview, or null for an empty path, a missing file or anything unreadable.</summary>
    public static async Task<ImageSource?> LoadAsync(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        string? temp = null;
        try
        {
            if (Vault.IsSealedPath(path))
                path = temp = await Task.Run(() => AppVault.OpenToTemp(path));

            byte[] bytes = Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                ? await RenderFirstPageAsync(path)
                : await File.ReadAllBytesAsync(path);

            return await Task.Run(() =>
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = MaxWidth;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return (ImageSource)image;
            });
        }
        catch (Exception)
        {
            // A damaged or unsupported file simply has no preview.
            return null;
        }
        finally
        {
            if (temp is not null)
            {
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    private static async Task<byte[]> RenderFirstPageAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        var document = await PdfDocument.LoadFromFileAsync(file);
        using var page = document.GetPage(0);
        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
        {
            DestinationWidth = MaxWidth,
            BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 },
        });
        stream.Seek(0);
        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }
}
