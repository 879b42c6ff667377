/*
 * Reads the length of a WAV recording from its RIFF header, for meetings whose recording stopped
 * without the app saving its length. A recording cut off mid-write may still hold a zero or
 * too-large data size in its header, so the bytes actually on disk cap the size used.
 */
namespace ReceiptCapture.Core.Meetings;

/// <summary>The playing time of a PCM WAV file.</summary>
public static class WavInfo
{
    /// <summary>The data size over the byte rate; null when the file isn't a readable WAV.</summary>
    public static TimeSpan? GetDuration(string wavPath)
    {
        try
        {
            using var stream = new FileStream(wavPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(stream);
            if (stream.Length < 12) return null;
            if (new string(reader.ReadChars(4)) != "RIFF") return null;
            reader.ReadUInt32();
            if (new string(reader.ReadChars(4)) != "WAVE") return null;

            uint byteRate = 0;
            // Chunks are walked in order; "fmt " must come before "data" in a valid file.
            while (stream.Position + 8 <= stream.Length)
            {
                var id = new string(reader.ReadChars(4));
                var size = reader.ReadUInt32();
                var start = stream.Position;
                if (id == "fmt ")
                {
                    if (size < 16) return null;
                    reader.ReadUInt16();   // format tag
                    reader.ReadUInt16();   // channels
                    reader.ReadUInt32();   // sample rate
                    byteRate = reader.ReadUInt32();
                }
                else if (id == "data")
                {
                    if (byteRate == 0) return null;
                    var available = stream.Length - start;
                    var length = size == 0 || size > available ? available : size;
                    return TimeSpan.FromSeconds((double)length / byteRate);
                }
                // Chunks are padded to an even length.
                stream.Position = start + size + (size & 1);
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
