/*
 * Finds and removes privacy-sensitive metadata in JPEG and PNG bytes. Both formats share one
 * pattern: a walker (WalkJpeg or WalkPng) steps over the file's segments or chunks and hands each
 * one's marker or type, start offset and length to a callback. Inspect uses callbacks that collect
 * findings and extracted text, while Strip uses callbacks that record byte ranges to drop and then
 * copies everything else in order. EXIF payloads from either format go through ExifReader.Parse
 * and then AddExifItems, so both formats report camera, location and text fields the same way. The
 * extension alone picks the format, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ReceiptCapture.Core.Compliance;

namespace ReceiptCapture.Core.HiddenContent
{
    /// <summary>
    /// Works out what a picture is hiding inside its own metadata, for JPEGs and PNGs.
    /// <para>
    /// A phone photograph can carry in its metadata the GPS coordinates of where it was
    /// taken, the make and model of the phone, its serial number, the editing software,
    /// owner and author text, and sometimes a small preview of the picture as it was
    /// before being edited.</para>
    /// </summary>
    public static class ImageMetadata
    {
        /// <summary>
        /// Only these three extensions are accepted, compared ignoring case and with the leading
        /// dot required; a null extension throws because Equals is called on it.
        /// </summary>
        public static bool IsSupported(string extension)
        {
            return extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
                || extension.Equals(".png", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Location label attached to every finding and every extracted text this class produces.
        /// </summary>
        private const string Where = "Picture metadata";
        /// <summary>
        /// Prefixes matched against the start of a segment's content to tell EXIF, XMP and
        /// Photoshop APP segments apart; EXIF parsing starts just after the EXIF prefix.
        /// </summary>
        private static readonly byte[] ExifHeader = Encoding.ASCII.GetBytes("Exif\0\0");
        private static readonly byte[] XmpHeader = Encoding.ASCII.GetBytes("http://ns.adobe.com/xap/1.0/\0");
        private static readonly byte[] PhotoshopHeader = Encoding.ASCII.GetBytes("Photoshop 3.0\0");
        /// <summary>
        /// Compared byte for byte with the first eight bytes of a file before any PNG chunk is
        /// read.
        /// </summary>
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Chunk types StripPng drops whole; InspectPng checks these same types one by one instead
        /// of using this list.
        /// </summary>
        private static readonly string[] PngMetadataChunks = { "tEXt", "zTXt", "iTXt", "eXIf", "tIME" };

        /// <summary>
        /// Any extension other than .png, including ones IsSupported rejects, goes to the JPEG
        /// path, so bytes without a JPEG start marker come back as not checked rather than failing.
        /// </summary>
        public static HiddenInspection Inspect(byte[] data, string extension)
        {
            return extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                ? InspectPng(data) : InspectJpeg(data);
        }

        /// <summary>
        /// NEVER rewrites a picture's pixels: the bytes are copied across unchanged except
        /// for whole metadata segments, so the picture itself does not change at all.
        /// </summary>
        public static (byte[] Data, IReadOnlyList<string> Removed) Strip(byte[] data, string extension)
        {
            // The removal list names each kind of metadata dropped, once per kind; when nothing is
            // dropped the same input array is returned.
            return extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                ? StripPng(data) : StripJpeg(data);
        }

        // ------------------------------------------------------------------------------
        // JPEG.
        // ------------------------------------------------------------------------------

        private static bool WalkJpeg(byte[] d, Action<byte, int, int> segment)
        {
            // Returns false only when the start-of-image marker is missing; every later problem
            // just ends the walk with true, so segments before the problem are still visited.
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
            {
                return false;
            }
            int position = 2;
            // Four bytes are needed to read a marker and its two-byte length; fewer left ends the
            // walk.
            while (position + 4 <= d.Length)
            {
                // A byte other than 0xFF where a marker should be means the structure is lost, so
                // walking stops without error.
                if (d[position] != 0xFF)
                {
                    return true;
                }
                byte marker = d[position + 1];
                // Repeated 0xFF bytes are fill before a marker; stepping one byte lets the next
                // pass read the real marker.
                if (marker == 0xFF)
                {
                    position += 1;
                    continue;
                }
                // Start of scan and end of image stop the walk, so segments placed after the
                // compressed image data are never visited.
                if (marker == 0xDA || marker == 0xD9)
                {
                    return true;
                }
                // Restart markers and TEM stand alone with no length field, so only their two
                // marker bytes are skipped.
                if ((marker >= 0xD0 && marker <= 0xD7) || marker == 0x01)
                {
                    position += 2;
                    continue;
                }
                // The big-endian length counts its own two bytes plus the content but not the
                // marker: for bytes 00 10 the length is 16, the content is 14 bytes starting at
                // position + 4, and the next marker is at position + 18.
                int length = (d[position + 2] << 8) | d[position + 3];
                // A length below 2 or one running past the end of the data ends the walk, which
                // keeps every span the callbacks take inside the array.
                if (length < 2 || position + 2 + length > d.Length)
                {
                    return true;
                }
                segment(marker, position, length);
                position += 2 + length;
            }
            return true;
        }

        private static HiddenInspection InspectJpeg(byte[] d)
        {
            var items = new List<HiddenItem>();
            var texts = new List<HiddenText>();
            ExifInfo exif = null;
            bool xmp = false;
            bool iptc = false;
            // Results are gathered in captured locals because the callback cannot return them;
            // they only become findings after the walk ends.
            bool readable = WalkJpeg(d, (marker, at, length) =>
            {
                Span<byte> content = d.AsSpan(at + 4, length - 2);
                if (marker == 0xE1 && content.StartsWith(ExifHeader))
                {
                    // Only the first EXIF segment is parsed; later ones are skipped.
                    if (exif == null)
                    {
                        exif = ExifReader.Parse(content.Slice(ExifHeader.Length));
                    }
                    return;
                }
                if (marker == 0xE1 && content.StartsWith(XmpHeader))
                {
                    xmp = true;
                    // Each XMP segment adds its own extracted text, but all of them together give
                    // a single finding; text beyond 32000 characters is cut before markup is
                    // removed.
                    string xml = Encoding.UTF8.GetString(content.Slice(XmpHeader.Length));
                    texts.Add(new HiddenText(Where,
                        MarkupText.Strip(xml.Length > 32000 ? xml.Substring(0, 32000) : xml)));
                    return;
                }
                // Photoshop IPTC data is only detected, not parsed, so it gives a finding but no
                // extracted text.
                if (marker == 0xED && content.StartsWith(PhotoshopHeader))
                {
                    iptc = true;
                    return;
                }
                if (marker == 0xFE)
                {
                    // Only NUL, spaces and line breaks are trimmed; a comment made of nothing else
                    // gives no finding.
                    string comment = Encoding.UTF8.GetString(content).Trim('\0', ' ', '\r', '\n');
                    if (comment.Length > 0)
                    {
                        items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Medium,
                            "A text comment is stored in the picture", Where));
                        texts.Add(new HiddenText(Where, comment));
                    }
                }
            });
            if (!readable)
            {
                return HiddenInspection.NotChecked(
                    "this does not look like a JPEG, so its hidden content was not checked");
            }
            // EXIF findings come first, then XMP and IPTC, so the order of findings does not
            // follow the order of segments in the file.
            AddExifItems(exif, items, texts);
            if (xmp)
            {
                items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Low,
                    "XMP metadata (editing history, tags, captions) is stored in the picture", Where));
            }
            if (iptc)
            {
                items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Medium,
                    "IPTC caption and keyword data is stored in the picture", Where));
            }
            return new HiddenInspection(items, texts, null, true);
        }

        private static (byte[], IReadOnlyList<string>) StripJpeg(byte[] d)
        {
            var drop = new List<(int At, int Length)>();
            var removed = new List<string>();
            bool exif = false, xmp = false, iptc = false, comment = false, other = false;
            WalkJpeg(d, (marker, at, length) =>
            {
                // Math.Min keeps the span inside a short segment; a segment shorter than a header
                // yields a shorter span, which cannot equal the header.
                bool isExif = marker == 0xE1 && d.AsSpan(at + 4, Math.Min(length - 2, ExifHeader.Length)).SequenceEqual(ExifHeader);
                bool isXmp = marker == 0xE1 && d.AsSpan(at + 4, Math.Min(length - 2, XmpHeader.Length)).SequenceEqual(XmpHeader);
                // APP0, APP2 and APP14 segments and every non-APP marker except the comment are
                // kept; the remaining APP segments and comments are dropped.
                if (marker == 0xE0 || marker == 0xE2 || marker == 0xEE
                    || marker < 0xE0 || (marker > 0xEF && marker != 0xFE))
                {
                    return;
                }
                // The dropped range covers the two marker bytes plus the length, so the whole
                // segment disappears; an APP13 segment is dropped and reported as IPTC even
                // without the Photoshop prefix.
                drop.Add((at, 2 + length));
                if (isExif) exif = true;
                else if (isXmp) xmp = true;
                else if (marker == 0xED) iptc = true;
                else if (marker == 0xFE) comment = true;
                else other = true;
            });
            // Messages follow this fixed order whatever order the segments had, and each appears
            // once however many segments of that kind were dropped.
            if (exif) removed.Add("Removed camera, date and location data (EXIF)");
            if (xmp) removed.Add("Removed XMP metadata");
            if (iptc) removed.Add("Removed IPTC captions and keywords");
            if (comment) removed.Add("Removed the text comment");
            if (other) removed.Add("Removed other embedded metadata");
            if (drop.Count == 0)
            {
                return (d, removed);
            }
            using var stream = new System.IO.MemoryStream(d.Length);
            int copied = 0;
            // Ranges are sorted and copied around: dropping (20, 18) from 100 bytes writes bytes 0
            // to 19 and 38 to 99, giving 82 bytes. The walker yields non-overlapping ranges in
            // file order, so copied never moves backwards.
            foreach (var piece in drop.OrderBy(x => x.At))
            {
                stream.Write(d, copied, piece.At - copied);
                copied = piece.At + piece.Length;
            }
            // Copies the tail after the last dropped range, which includes the compressed image
            // data the walk never entered.
            stream.Write(d, copied, d.Length - copied);
            return (stream.ToArray(), removed);
        }

        // ------------------------------------------------------------------------------
        // PNG. Each chunk is four bytes of length, four bytes of type, the data, and a
        // four byte checksum; the chunk types that carry metadata are tEXt, zTXt, iTXt,
        // eXIf and tIME.
        // ------------------------------------------------------------------------------

        private static bool WalkPng(byte[] d, Action<string, int, int> chunk)
        {
            // False only when the signature does not match; a truncated or oversized chunk ends
            // the walk with true.
            if (d.Length < 8 || !d.AsSpan(0, 8).SequenceEqual(PngSignature))
            {
                return false;
            }
            int position = 8;
            while (position + 12 <= d.Length)
            {
                // The length is read big-endian into a uint so a set top bit shows up as a huge
                // value instead of a negative one.
                uint length = (uint)(d[position] << 24 | d[position + 1] << 16 | d[position + 2] << 8 | d[position + 3]);
                // Adding an int to a uint is done in long arithmetic, so the bounds test cannot
                // overflow, and the int.MaxValue - 12 cap makes the later casts and position step
                // fit in an int.
                if (length > int.MaxValue - 12 || position + 12 + length > d.Length)
                {
                    return true;
                }
                // The type is the four bytes after the length; the callback gets the chunk's start
                // offset, so its data begins at at + 8, and a chunk of length 13 occupies 25
                // bytes.
                chunk(Encoding.ASCII.GetString(d, position + 4, 4), position, (int)length);
                position += 12 + (int)length;
            }
            return true;
        }

        private static HiddenInspection InspectPng(byte[] d)
        {
            var items = new List<HiddenItem>();
            var texts = new List<HiddenText>();
            ExifInfo exif = null;
            bool time = false;
            var keywords = new List<string>();
            bool readable = WalkPng(d, (type, at, length) =>
            {
                if (type == "eXIf")
                {
                    // As with JPEG, only the first eXIf chunk is parsed.
                    if (exif == null)
                    {
                        exif = ExifReader.Parse(d.AsSpan(at + 8, length));
                    }
                    return;
                }
                if (type == "tIME")
                {
                    // Only the presence of tIME is noted; its value is not read.
                    time = true;
                    return;
                }
                if (type == "tEXt")
                {
                    Span<byte> text = d.AsSpan(at + 8, length);
                    // The keyword runs up to the first NUL; a gap of 0 (empty keyword) or no NUL
                    // at all means the chunk adds neither keyword nor text.
                    int gap = text.IndexOf((byte)0);
                    if (gap > 0)
                    {
                        keywords.Add(Encoding.Latin1.GetString(text.Slice(0, gap)));
                        // Both parts are read as Latin-1, and a value that is empty after trimming
                        // adds only the keyword.
                        string value = Encoding.Latin1.GetString(text.Slice(gap + 1)).Trim();
                        if (value.Length > 0)
                        {
                            texts.Add(new HiddenText(Where, value));
                        }
                    }
                    return;
                }
                // zTXt contributes only its keyword, since its text is compressed and not inflated
                // here.
                if (type == "zTXt" || type == "iTXt")
                {
                    Span<byte> text = d.AsSpan(at + 8, length);
                    int gap = text.IndexOf((byte)0);
                    if (gap > 0)
                    {
                        keywords.Add(Encoding.Latin1.GetString(text.Slice(0, gap)));
                    }
                    // An iTXt chunk under 64000 bytes is decoded as UTF-8 whole, keyword and flag
                    // bytes included, before markup is stripped.
                    if (type == "iTXt" && length < 64000)
                    {
                        texts.Add(new HiddenText(Where, MarkupText.Strip(Encoding.UTF8.GetString(text))));
                    }
                }
            });
            if (!readable)
            {
                return HiddenInspection.NotChecked(
                    "this does not look like a PNG, so its hidden content was not checked");
            }
            AddExifItems(exif, items, texts);
            // One finding covers every keyword and names at most five distinct ones; keywords
            // Title, Author, Title give (Title, Author).
            if (keywords.Count > 0)
            {
                items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Medium,
                    "Text notes are stored in the picture (" + string.Join(", ", keywords.Distinct().Take(5)) + ")", Where));
            }
            if (time)
            {
                items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Low,
                    "The time the picture was last changed is stored", Where));
            }
            return new HiddenInspection(items, texts, null, true);
        }

        private static (byte[], IReadOnlyList<string>) StripPng(byte[] d)
        {
            var drop = new List<(int At, int Length)>();
            var got = new HashSet<string>();
            // For a bad signature the walk visits nothing, so a non-PNG file comes back unchanged
            // with an empty list.
            WalkPng(d, (type, at, length) =>
            {
                if (Array.IndexOf(PngMetadataChunks, type) < 0)
                {
                    return;
                }
                // Twelve plus the length removes length, type, data and checksum together, so the
                // remaining chunks stay intact and in order.
                drop.Add((at, 12 + length));
                got.Add(type);
            });
            var removed = new List<string>();
            if (got.Contains("eXIf")) removed.Add("Removed camera, date and location data (EXIF)");
            // Any of the three text chunk types gives this one message.
            if (got.Overlaps(new[] { "tEXt", "zTXt", "iTXt" })) removed.Add("Removed text notes and XMP metadata");
            if (got.Contains("tIME")) removed.Add("Removed the last-changed time");
            if (drop.Count == 0)
            {
                return (d, removed);
            }
            using var stream = new System.IO.MemoryStream(d.Length);
            int copied = 0;
            // Same gap copy as the JPEG path; the ranges arrive in file order and never overlap.
            foreach (var piece in drop.OrderBy(x => x.At))
            {
                stream.Write(d, copied, piece.At - copied);
                copied = piece.At + piece.Length;
            }
            stream.Write(d, copied, d.Length - copied);
            return (stream.ToArray(), removed);
        }

        private static void AddExifItems(ExifInfo exif, List<HiddenItem> items, List<HiddenText> texts)
        {
            // A missing or unparsed EXIF block gives no findings at all.
            if (exif == null)
            {
                return;
            }
            // GPS is the only High severity finding; serial numbers and personal text are Medium,
            // other camera details Low.
            if (exif.HasGps)
            {
                items.Add(new HiddenItem(HiddenCategory.Location, FindingSeverity.High,
                    "GPS coordinates (where the picture was taken) are stored in the picture", Where));
            }
            if (exif.Make != null || exif.Model != null)
            {
                items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Low,
                    "The make and model of the camera or phone are stored", Where));
            }
            if (exif.HasSerialNumber)
            {
                items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Medium,
                    "A camera or lens serial number is stored", Where));
            }
            if (exif.DateTaken != null)
            {
                items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Low,
                    "The date and time the picture was taken are stored", Where));
            }
            if (exif.Software != null)
            {
                items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Low,
                    "The name of the editing software is stored", Where));
            }
            // Each non-blank text field gives a Medium finding whose message shows the value only
            // through MatchMasker.MaskName, while the unmasked value goes into the extracted
            // texts.
            foreach (var (label, value) in new[] {
                ("Owner", exif.OwnerName), ("Author", exif.Artist), ("Copyright notice", exif.Copyright),
                ("Description", exif.Description), ("User comment", exif.UserComment) })
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }
                items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Medium,
                    label + " text is stored: " + MatchMasker.MaskName(value), Where));
                texts.Add(new HiddenText(Where, value));
            }
            // The preview is reported under its own category rather than Other.
            if (exif.HasThumbnail)
            {
                items.Add(new HiddenItem(HiddenCategory.PreviewImage, FindingSeverity.Medium,
                    "A small preview copy of the picture is stored inside its metadata (it can show the picture as it was before editing)",
                    Where));
            }
        }
    }
}
