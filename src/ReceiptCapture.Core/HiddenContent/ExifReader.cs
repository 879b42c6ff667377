/*
 * Walks a TIFF/Exif byte block and fills an ExifInfo. ParseBytes checks the byte-order mark and
 * header, reads IFD0 for the descriptive ASCII tags and the Exif and GPS sub-IFD pointers, then
 * visits those and the IFD that IFD0 links to next. All reads go through the local helpers U16 and
 * U32, which use the detected byte order and return 0 for positions outside the block, and
 * VisitIfd treats an offset of 0 as no IFD.
 */
using System.Buffers.Binary;

namespace ReceiptCapture.Core.HiddenContent;

/// <summary>
/// Reads the parts of a TIFF/Exif block an attachments scan reports on: where it was taken, the device,
/// the camera owner and anything typed in the user-comment tag. Follows the sub-IFD pointers; the thumbnail
/// IFD is followed too because a thumbnail is a second embedded picture.
/// </summary>
internal static class ExifReader
{
    /// <summary>
    /// Applies to every ASCII tag read by Str; a longer value is treated as absent.
    /// </summary>
    private const int MaxAsciiLength = 2000; // longest ASCII tag value that is read

    /// <summary>Parses a TIFF/Exif block, or returns null when it is not one.</summary>
    public static ExifInfo? Parse(ReadOnlySpan<byte> block) => ParseBytes(block.ToArray()); // copied so the local helpers can capture it

    private static ExifInfo? ParseBytes(byte[] tiff)
    {
        // Eight bytes cover the header read below: byte-order mark at 0, the value 42 at 2 and the
        // first IFD offset at 4.
        if (tiff.Length < 8) return null;
        bool little;
        if (tiff[0] == 'I' && tiff[1] == 'I') little = true;
        else if (tiff[0] == 'M' && tiff[1] == 'M') little = false;
        else return null;
        if (U16(2) != 42) return null;

        var info = new ExifInfo();
        uint exifIfd = 0, gpsIfd = 0;

        // IFD0 is read first; its return value is the offset of the next IFD, used below for the
        // thumbnail check.
        uint next = VisitIfd(U32(4), (tag, type, count, at) =>
        {
            switch (tag)
            {
                case 0x010E: info.Description = Str(type, count, at); break;
                case 0x010F: info.Make = Str(type, count, at); break;
                case 0x0110: info.Model = Str(type, count, at); break;
                case 0x0131: info.Software = Str(type, count, at); break;
                // ??= keeps the first value seen here; a capture date found later in the Exif IFD
                // replaces it.
                case 0x0132: info.DateTaken ??= Str(type, count, at); break;
                case 0x013B: info.Artist = Str(type, count, at); break;
                case 0x8298: info.Copyright = Str(type, count, at); break;
                case 0x8769: exifIfd = U32(at); break;
                case 0x8825: gpsIfd = U32(at); break;
            }
        });

        // The Exif IFD: original capture date, camera owner, serial numbers and a user comment.
        if (exifIfd != 0)
        {
            VisitIfd(exifIfd, (tag, type, count, at) =>
            {
                switch (tag)
                {
                    case 0x9003:
                        // The Exif IFD date wins over IFD0's; when Str returns null the IFD0 date
                        // stays.
                        info.DateTaken = Str(type, count, at) ?? info.DateTaken; break;
                    case 0xA430: info.OwnerName = Str(type, count, at); break; // camera owner
                    case 0xA431:
                    case 0xA435: // lens serial — fingerprints the capture device
                        // Only the presence of a serial is recorded, never its value.
                        if (Str(type, count, at) != null) info.HasSerialNumber = true; break;
                    case 0x9286: // user comment: an 8-byte character-code prefix, then text
                        var start = (int)(count <= 4 ? (uint)at : U32(at));
                        if (count > 8 && count < 4000 && start >= 0 && start + count <= tiff.Length)
                        {
                            // The text after the prefix is decoded as UTF-8 whatever the prefix
                            // says, with NULs and spaces trimmed.
                            var comment = System.Text.Encoding.UTF8.GetString(tiff.AsSpan(start + 8, (int)count - 8)).Trim('\0', ' ');
                            if (comment.Length > 0) info.UserComment = comment;
                        }
                        break;
                }
            });
        }
        // Only the presence of tag 2 or 4 is recorded; no values are read from the GPS IFD.
        if (gpsIfd != 0) VisitIfd(gpsIfd, (tag, _, _, _) => { if (tag is 0x0002 or 0x0004) info.HasGps = true; });

        // Thumbnail IFD: a second embedded picture.
        if (next != 0) VisitIfd(next, (tag, _, _, _) => { if (tag == 0x0201) info.HasThumbnail = true; });

        return info;

        // ---- local helpers (read the byte order and the IFDs) ----
        ushort U16(int o) => o < 0 || o + 2 > tiff.Length ? (ushort)0 : little ? BinaryPrimitives.ReadUInt16LittleEndian(tiff.AsSpan(o)) : BinaryPrimitives.ReadUInt16BigEndian(tiff.AsSpan(o));
        uint U32(int o) => o < 0 || o + 4 > tiff.Length ? 0 : little ? BinaryPrimitives.ReadUInt32LittleEndian(tiff.AsSpan(o)) : BinaryPrimitives.ReadUInt32BigEndian(tiff.AsSpan(o));

        // Visits up to 500 twelve-byte entries starting two bytes past offset; for an IFD at
        // offset 8, entry 1 starts at 22 and its value field at 30. Returns the next-IFD offset
        // that follows the entries, or 0 when an entry runs past the end.
        uint VisitIfd(uint offset, Action<ushort, ushort, uint, int> entry)
        {
            if (offset == 0 || offset + 2 > tiff.Length) return 0;
            var count = Math.Min((int)U16((int)offset), 500);
            for (var i = 0; i < count; i++)
            {
                var at = (int)offset + 2 + i * 12;
                if (at + 12 > tiff.Length) return 0;
                entry(U16(at), U16(at + 2), U32(at + 4), at + 8);
            }
            var nextAt = (int)offset + 2 + count * 12;
            return U32(nextAt);
        }

        string? Str(ushort type, uint count, int valueAt) // ASCII tags (2)
        {
            if (type != 2 || count == 0 || count > MaxAsciiLength) return null;
            // Example: a five-letter Make plus its NUL has count 6, more than four, so the string
            // is read at the offset held in the value field.
            var start = (int)(count <= 4 ? (uint)valueAt : U32(valueAt));
            if (start < 0 || start + count > tiff.Length) return null;
            var s = System.Text.Encoding.ASCII.GetString(tiff.AsSpan(start, (int)count)).Trim('\0', ' ');
            return s.Length == 0 ? null : s;
        }
    }
}
