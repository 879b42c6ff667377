/*
 * Looks a PDF over for what it carries without showing: document properties (the Info dictionary
 * and XMP metadata), comments, attached files, scripts, page previews and earlier saved versions.
 * Like PdfEncryptionProbe it reads the raw bytes rather than laying out pages, and it inflates
 * every Flate-compressed stream so keys kept inside object streams are seen too. Names in findings
 * are masked as DocxInspector masks them, and comment and property text goes into the texts list
 * so the scanner checks it. An encrypted file can't be read this way and says so.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.Pdf;

namespace ReceiptCapture.Core.HiddenContent;

/// <summary>Finds hidden content in a PDF file.</summary>
public static class PdfInspector
{
    /// <summary>Annotation kinds a reader shows as comments or markup, not form fields or links.</summary>
    private static readonly HashSet<string> CommentSubtypes = new(StringComparer.Ordinal)
    {
        "Text", "FreeText", "Highlight", "Underline", "StrikeOut", "Squiggly", "Caret", "Ink",
        "Square", "Circle", "Line", "Polygon", "PolyLine", "Stamp", "Sound",
    };

    private static readonly Regex StreamStart = new(@"stream\r?\n", RegexOptions.Compiled);
    private static readonly Regex Subtype = new(@"/Subtype\s*/([A-Za-z]+)", RegexOptions.Compiled);

    /// <summary>
    /// Throws <see cref="InvalidDataException"/> for a file that isn't a PDF, which the caller
    /// turns into "not checked".
    /// </summary>
    public static HiddenInspection Inspect(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var head = Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
        if (!head.Contains("%PDF-", StringComparison.Ordinal))
            throw new InvalidDataException("The file doesn't start like a PDF.");
        if (PdfEncryptionProbe.IsEncrypted(new MemoryStream(bytes)))
            return HiddenInspection.NotChecked("the PDF is password-protected, so its hidden content can't be read (remove the password and scan again)");

        var raw = Encoding.Latin1.GetString(bytes);
        var text = raw + "\n" + InflatedStreams(bytes, raw);
        var items = new List<HiddenItem>();
        var texts = new List<HiddenText>();

        InspectProperties(text, items, texts);
        InspectComments(text, items, texts);

        var attachments = Regex.Matches(text, @"/Type\s*/EmbeddedFile\b|/Subtype\s*/FileAttachment\b").Count;
        if (attachments > 0 || text.Contains("/EmbeddedFiles", StringComparison.Ordinal))
            items.Add(new HiddenItem(HiddenCategory.Attachments, FindingSeverity.High,
                attachments <= 1 ? "A file is attached to the PDF" : $"{attachments} files are attached to the PDF", "Attachments"));

        if (Regex.IsMatch(text, @"/(JavaScript|JS)\b"))
            items.Add(new HiddenItem(HiddenCategory.Scripts, FindingSeverity.High, "JavaScript is stored in the file and can run when it is opened", "Scripts"));
        if (Regex.IsMatch(text, @"/S\s*/Launch\b"))
            items.Add(new HiddenItem(HiddenCategory.Scripts, FindingSeverity.High, "An action that starts another program or opens another file", "Scripts"));

        var thumbnails = Regex.Matches(text, @"/Thumb\b").Count;
        if (thumbnails > 0)
            items.Add(new HiddenItem(HiddenCategory.PreviewImage, FindingSeverity.Medium,
                $"{thumbnails} small picture{(thumbnails == 1 ? "" : "s")} of pages stored in the file", "Preview image"));

        // Each save that adds to a PDF instead of rewriting it ends with another %%EOF, and the
        // earlier content stays readable. A linearized ("fast web view") file has two from the start.
        var ends = Regex.Matches(raw, @"%%EOF").Count;
        var earlier = ends - 1 - (head.Contains("/Linearized", StringComparison.Ordinal) ? 1 : 0);
        if (earlier > 0)
            items.Add(new HiddenItem(HiddenCategory.SavedVersions, FindingSeverity.High,
                $"{earlier} earlier saved version{(earlier == 1 ? " is" : "s are")} kept in the file: text removed later may still be read", "Earlier versions"));

        return new HiddenInspection(items, texts, null, true);
    }

    private static void InspectProperties(string text, List<HiddenItem> items, List<HiddenText> texts)
    {
        foreach (var (key, label, isName) in new[]
                 {
                     ("Author", "Author", true), ("Title", "Title", false), ("Subject", "Subject", false),
                     ("Keywords", "Keywords", false), ("Creator", "Made with", false),
                 })
        {
            foreach (var value in Values(text, key).Distinct())
            {
                if (value.Length == 0) continue;
                items.Add(new HiddenItem(HiddenCategory.DocumentProperties, isName ? FindingSeverity.Medium : FindingSeverity.Low,
                    $"{label}: {MatchMasker.MaskName(value)}", "Document properties"));
                if (!isName) texts.Add(new HiddenText("Document properties", value));
            }
        }

        if (text.Contains("<x:xmpmeta", StringComparison.Ordinal) || Regex.IsMatch(text, @"/Type\s*/Metadata\b"))
        {
            var creators = Regex.Matches(text, @"<dc:creator>.*?</dc:creator>", RegexOptions.Singleline)
                .SelectMany(m => Regex.Matches(m.Value, @"<rdf:li[^>]*>([^<]*)</rdf:li>").Select(li => li.Groups[1].Value.Trim()))
                .Where(n => n.Length > 0).Distinct().ToList();
            items.Add(new HiddenItem(HiddenCategory.DocumentProperties, FindingSeverity.Low,
                "XMP metadata is stored in the file" + DocxInspector.ByAuthors(creators), "Document properties"));
        }
    }

    private static void InspectComments(string text, List<HiddenItem> items, List<HiddenText> texts)
    {
        var count = 0;
        var authors = new List<string>();
        foreach (Match match in Subtype.Matches(text))
        {
            if (!CommentSubtypes.Contains(match.Groups[1].Value)) continue;
            var dictionary = EnclosingDictionary(text, match.Index);
            if (!Regex.IsMatch(dictionary, @"/Type\s*/Annot\b") && !dictionary.Contains("/Rect", StringComparison.Ordinal)) continue;
            count++;
            foreach (var author in Values(dictionary, "T")) if (author.Length > 0 && !authors.Contains(author)) authors.Add(author);
            foreach (var contents in Values(dictionary, "Contents")) if (contents.Trim().Length > 0) texts.Add(new HiddenText("Comments", contents.Trim()));
        }
        if (count > 0)
            items.Add(new HiddenItem(HiddenCategory.Comments, FindingSeverity.Medium,
                $"{count} comment{(count == 1 ? "" : "s")}{DocxInspector.ByAuthors(authors)}", "Comments"));
    }

    /// <summary>The text of the innermost &lt;&lt; … &gt;&gt; around a position.</summary>
    private static string EnclosingDictionary(string text, int index)
    {
        var depth = 0;
        var start = index;
        for (; start > 0; start--)
        {
            if (text[start] == '>' && text[start - 1] == '>') { depth++; start--; }
            else if (text[start] == '<' && text[start - 1] == '<')
            {
                if (depth == 0) { start--; break; }
                depth--;
                start--;
            }
        }
        depth = 0;
        var end = index;
        for (; end < text.Length - 1; end++)
        {
            if (text[end] == '<' && text[end + 1] == '<') { depth++; end++; }
            else if (text[end] == '>' && text[end + 1] == '>')
            {
                if (depth == 0) { end += 2; break; }
                depth--;
                end++;
            }
        }
        return text[start..Math.Min(end, text.Length)];
    }

    /// <summary>Every string value written after /Key, as literal (…) or hex &lt;…&gt; strings.</summary>
    private static IEnumerable<string> Values(string text, string key)
    {
        foreach (Match match in Regex.Matches(text, "/" + key + @"\s*(?=[(<])"))
        {
            var at = match.Index + match.Length;
            if (text[at] == '<' && at + 1 < text.Length && text[at + 1] == '<') continue;
            yield return Decode(text[at] == '(' ? LiteralBytes(text, at) : HexBytes(text, at)).Trim();
        }
    }

    private static List<byte> LiteralBytes(string text, int at)
    {
        var bytes = new List<byte>();
        var depth = 0;
        for (var i = at + 1; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                var next = text[++i];
                if (next is >= '0' and <= '7')
                {
                    var octal = 0;
                    var digits = 0;
                    while (digits < 3 && i < text.Length && text[i] is >= '0' and <= '7') { octal = octal * 8 + (text[i] - '0'); i++; digits++; }
                    i--;
                    bytes.Add((byte)octal);
                }
                else if (next is '\r' or '\n') { if (next == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; }
                else bytes.Add((byte)(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => next }));
                continue;
            }
            if (c == '(') depth++;
            else if (c == ')' && depth-- == 0) break;
            bytes.Add((byte)c);
        }
        return bytes;
    }

    private static List<byte> HexBytes(string text, int at)
    {
        var close = text.IndexOf('>', at);
        var hex = new string(text[(at + 1)..(close < 0 ? text.Length : close)].Where(Uri.IsHexDigit).ToArray());
        if (hex.Length % 2 == 1) hex += "0";
        return Convert.FromHexString(hex).ToList();
    }

    /// <summary>PDF text strings are UTF-16 when they start with a byte-order mark, else close to Latin-1.</summary>
    private static string Decode(List<byte> bytes)
    {
        var array = bytes.ToArray();
        if (array.Length >= 2 && array[0] == 0xFE && array[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(array, 2, array.Length - 2);
        if (array.Length >= 3 && array[0] == 0xEF && array[1] == 0xBB && array[2] == 0xBF) return Encoding.UTF8.GetString(array, 3, array.Length - 3);
        return Encoding.Latin1.GetString(array);
    }

    /// <summary>The inflated content of every Flate stream; a stream that won't inflate is passed over.</summary>
    private static string InflatedStreams(byte[] bytes, string raw)
    {
        var output = new StringBuilder();
        foreach (Match match in StreamStart.Matches(raw))
        {
            var dictionaryStart = raw.LastIndexOf("<<", match.Index, StringComparison.Ordinal);
            if (dictionaryStart < 0 || !raw.AsSpan(dictionaryStart, match.Index - dictionaryStart).Contains("/FlateDecode", StringComparison.Ordinal)) continue;
            var start = match.Index + match.Length;
            var end = raw.IndexOf("endstream", start, StringComparison.Ordinal);
            if (end < 0) continue;
            try
            {
                using var zlib = new ZLibStream(new MemoryStream(bytes, start, end - start), CompressionMode.Decompress);
                using var plain = new MemoryStream();
                zlib.CopyTo(plain);
                output.Append(Encoding.Latin1.GetString(plain.ToArray())).Append('\n');
            }
            catch (InvalidDataException)
            {
                // Damaged or not really Flate; its keys simply can't be seen.
            }
        }
        return output.ToString();
    }
}
