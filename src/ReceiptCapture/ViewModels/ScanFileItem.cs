/*
 * Holds one file chosen for scanning together with its scan result. It keeps the shown status text
 * in step with that result and shows a folder-relative name when one was given.
 */
using System.IO;
using ReceiptCapture.Core;
using ReceiptCapture.Core.Compliance;

namespace ReceiptCapture.ViewModels;

/// <summary>
/// One document shown in the Scan tool's list: the file and what scanning it found.
/// </summary>
public sealed class ScanFileItem : ObservableObject
{
    private string _status = "Not scanned yet";
    private DocumentScanResult? _result;
    /// <summary>
    /// Null or empty when the file was chosen on its own; DisplayName then falls back to the file
    /// name.
    /// </summary>
    private readonly string? _relativePath;

    public ScanFileItem(string filePath, string? relativePath = null)
    {
        FilePath = filePath;
        _relativePath = relativePath;
    }

    public string FilePath { get; }
    public string Name => Path.GetFileName(FilePath);

    /// <summary>The folder-relative path (inside a folder selection) or the file name alone (when single files were chosen).</summary>
    public string DisplayName => !string.IsNullOrEmpty(_relativePath) ? _relativePath : Name;

    /// <summary>What scanning this document found, null until it has been scanned.</summary>
    public DocumentScanResult? Result
    {
        get => _result;
        // Status follows the result only when SetProperty reports a change. Setting null puts back
        // "Not scanned yet", and Status can still be set directly for text shown before a result
        // arrives.
        set { if (SetProperty(ref _result, value)) Status = value?.StatusText ?? "Not scanned yet"; }
    }

    public string Status { get => _status; set => SetProperty(ref _status, value); }
}
