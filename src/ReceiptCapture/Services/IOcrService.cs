using System.Threading.Tasks;

namespace ReceiptCapture.Services;

/// <summary>Abstraction over OCR.</summary>
public interface IOcrService
{
    /// <summary>Runs the system's built-in OCR over the given image file.</summary>
    Task<string> ExtractTextAsync(string path);
}
