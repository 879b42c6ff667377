/*
 * Fingerprints a file with SHA-256, for spotting a receipt added twice, naming stored copies and
 * recording what a report or a redaction was made from.
 */
using System.Security.Cryptography;

namespace ReceiptCapture.Core.Storage;

/// <summary>File hashes as lowercase hex.</summary>
public static class FileHasher
{
    /// <summary>
    /// The file's SHA-256. It is read with FileShare.ReadWrite, so a file another program still
    /// holds open (a scanner's output, a document open in Word) can be hashed.
    /// </summary>
    public static string Sha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
