/*
 * Decides whether a PDF is encrypted by scanning its raw bytes for an /Encrypt key followed by a
 * value, without parsing the file's structure. The path overload opens the file and hands the
 * stream to the stream overload. That overload reads in chunks and returns true at the first
 * match. Read and permission failures count as not encrypted.
 */
namespace ReceiptCapture.Core.Pdf;

public static class PdfEncryptionProbe
{
    // The whole file is scanned in 1 MiB chunks with the previous 64 bytes carried over,
    // so a token split across a boundary is still whole.
    public static bool IsEncrypted(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the check run while another process still has the file open
            // for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return IsEncrypted(stream);
        }
        catch (IOException)
        {
            // Can't even read the file to check it — let the normal open attempt handle it
            // (and report a real error) rather than mislabeling it as a password problem.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false; // permissions — let the normal open attempt report the error
        }
    }

    public static bool IsEncrypted(Stream stream)
    {
        const int chunk = 1 << 20;
        // Room for a full chunk after up to 64 carried bytes, so reading at offset carryLength
        // never overruns.
        var buffer = new byte[chunk + carry];
        var carryLength = 0;
        while (true)
        {
            // Reads from the stream's current position and never rewinds it; zero bytes read ends
            // the scan.
            var read = stream.Read(buffer, carryLength, chunk);
            if (read <= 0) break;
            var total = carryLength + read;
            if (ContainsEncryptEntry(buffer.AsSpan(0, total))) return true;
            // e.g. after a full 1 MiB read, the last 64 bytes move to the front; a short first
            // read of 30 bytes carries all 30.
            carryLength = Math.Min(carry, total);
            Buffer.BlockCopy(buffer, total - carryLength, buffer, 0, carryLength);
        }
        return false;
    }

    private static bool ContainsEncryptEntry(ReadOnlySpan<byte> data)
    {
        // The name must be followed by a value: a `<<` dictionary (whitespace optional) or,
        // after whitespace, a reference's object number (`/Encrypt 7 0 R`). Longer names
        // such as /EncryptMetadata, or the bare word in text, have no such value and don't count.
        var offset = 0;
        while (offset < data.Length)
        {
            var found = data[offset..].IndexOf(Token);
            if (found < 0) return false;
            var after = offset + found + Token.Length;
            var value = after;
            while (value < data.Length && IsWhite(data[value])) value++;
            // The first test rejects a digit glued to the name; the second demands a dictionary or
            // number start. So "/Encrypt<<" and "/Encrypt 7" match, while "/Encrypt7" and
            // "/EncryptMetadata" do not. A match whose value falls past the span's end is found
            // again in the next chunk, through the carried bytes.
            if (value < data.Length && (value > after || data[value] == (byte)'<')
                && (data[value] == (byte)'<' || IsDigit(data[value])))
                return true;
            offset = after;
        }
        return false;
    }

    private static bool IsWhite(byte b) => b is 0 or 9 or 10 or 12 or 13 or 32;

    private static bool IsDigit(byte b) => b is >= 48 and <= 57;

    private static readonly byte[] Token = "/Encrypt"u8.ToArray();

    // Bytes kept from the end of one chunk for the next; the buffer holds a chunk plus these.
    private const int carry = 64;
}
