/*
 * Resolves every PDFsharp font request to a regular or bold Arial file read from the Windows fonts
 * folder.
 */
using System;
using System.IO;
using PdfSharp.Fonts;

namespace ReceiptCapture.Services;

/// <summary>
/// Hands PDFsharp the Arial that Windows already has installed.
///
/// Every requested family resolves to Arial, regular or bold, so stamped
/// text and bates numbers look the same on every machine. Arial is a stock
/// Windows font, read straight from the Windows fonts folder.
///
/// Only regular and bold Arial are registered: a request for italic gets the
/// upright face of the same weight.
/// </summary>
public sealed class WindowsFontResolver : IFontResolver, IFontResolverMarker
{
    static readonly string FontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    /// <summary>
    /// Family name and italic flag are ignored; for example Verdana bold italic resolves to face
    /// "arialbd".
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(isBold ? "arialbd" : "arial");

    public byte[]? GetFont(string faceName)
    {
        // The face name from ResolveTypeface becomes the file name, so "arialbd" reads arialbd.ttf
        // from the fonts folder.
        var path = Path.Combine(FontsFolder, faceName + ".ttf");
        // Throws rather than returning null, so stamping stops with a message naming the file.
        if (!File.Exists(path))
            throw new FileNotFoundException(
                $"Couldn't find the font file {path}, which is needed to stamp text on PDFs.");
        return File.ReadAllBytes(path);
    }
}
