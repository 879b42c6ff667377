/*
 * Declares the redaction steps: scanning a possibly password-protected file into pages with
 * sensitive-term findings, reading raw page texts for searching, and burning chosen regions of one
 * scanned page into a JPEG.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Services;

public interface IRedactionService
{
    /// <summary>Scans each page of the source file for sensitive terms.</summary>
    Task<List<ScannedPage>> ScanAsync(string path, IProgress<string>? progress, int maxPages, string? password = null);

    /// <summary>
    /// Reads each page's extracted text cheaply for the reason search.
    /// </summary>
    Task<List<string>> ReadPageTextsAsync(string path, IProgress<string>? progress, string? password = null);

    /// <summary>Blacks out the regions on the page and returns JPEG bytes.</summary>
    byte[] BurnToJpeg(ScannedPage page, IEnumerable<RedactionRegion> regions);
}
