/*
 * Holds one file's path, a size string computed once at construction, and page and lock state
 * filled in later; PagesText is derived, so changing either input also raises a change notice for
 * it.
 */
using System;
using System.Globalization;
using System.IO;
using ReceiptCapture.Core;

namespace ReceiptCapture.ViewModels;

/// <summary>One row in the export file list (PDF or image).</summary>
public sealed class DocItem : ObservableObject
{
    private int? _pages;
    private bool _isLocked;

    public DocItem(string filePath)
    {
        FilePath = filePath;
        try
        {
            // A missing file throws FileNotFoundException, an IOException, so the row is still
            // built and shows "?" as its size.
            SizeText = FormatSize(new FileInfo(filePath).Length);
        }
        catch (IOException)
        {
            SizeText = "?";
        }
    }

    public string FilePath { get; }

    public string Name => Path.GetFileName(FilePath);

    public bool IsPdf => FilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    public string SizeText { get; }

    /// <summary>Page count for PDFs.</summary>
    public int? Pages
    {
        get => _pages;
        // PagesText has no setter, so its notice must be raised here.
        set { if (SetProperty(ref _pages, value)) OnPropertyChanged(nameof(PagesText)); }
    }

    public bool IsLocked
    {
        get => _isLocked;
        set { if (SetProperty(ref _isLocked, value)) OnPropertyChanged(nameof(PagesText)); }
    }

    /// <summary>
    /// Non-PDF wins over locked, and locked over any page count.
    /// </summary>
    public string PagesText => !IsPdf ? "n/a" : (IsLocked ? "locked" : (Pages?.ToString(CultureInfo.CurrentCulture) ?? "?"));

    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        // 1600 bytes gives 1.5625, which formats as "2 KB"; 1048576 bytes reaches the MB branch as
        // "1.0 MB".
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0} KB";
        return $"{bytes / 1024.0 / 1024.0:0.0} MB";
    }
}
