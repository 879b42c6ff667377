/*
 * Reads the words of a Word file by opening it as a zip and walking the XML of the main body, then
 * footnotes, then endnotes, in that order. Tracked changes are taken as accepted: deletions and
 * moved-away text are skipped, while insertions and moved-to text are kept. ReadParagraphs loads
 * each part, ParagraphsOf picks out every w:p, Append gathers that paragraph's text depth-first,
 * and Collapse squeezes its whitespace. ParagraphsFromXml runs the same walk on an XML string. A
 * read failure on a file that is not a zip is rethrown with a message the user can act on.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace ReceiptCapture.Core.Comparison;

/// <summary>Reads the body text of a .docx file (word/document.xml) into paragraphs.</summary>
public static class DocxText
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace Mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";

    public static List<string> ReadParagraphs(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var paragraphs = new List<string>();

            // The file opened as a zip here, so the catch filter below is false for it and this
            // message reaches the caller unchanged.
            var entry = zip.GetEntry("word/document.xml")
                ?? throw new InvalidDataException("This doesn't look like a Word document (it has no document.xml).");
            // The body is added before the notes, so footnote and endnote words always come after
            // all of the body's words.
            paragraphs.AddRange(ParagraphsOf(Load(entry)));

            // Footnotes and endnotes can hold consequential text too.
            foreach (var name in new[] { "word/footnotes.xml", "word/endnotes.xml" })
            {
                var part = zip.GetEntry(name);
                if (part is not null)
                    paragraphs.AddRange(ParagraphsOf(Load(part), skipSeparators: true));
            }

            return paragraphs;
        }
        catch (InvalidDataException) when (IsNotZip(path))
        {
            // This is reached only when the file does not begin with the two-byte zip signature
            // "PK", or cannot be reopened. An InvalidDataException from a real zip propagates as
            // it was thrown.
            throw new InvalidDataException(
                Path.GetFileName(path) + " couldn't be read as a Word document. It may be damaged, password-protected, " +
                "or an older .doc file. Open it in Word and save a copy as .docx or PDF.");
        }
    }

    /// <summary>Paragraph text of a Word XML part, leaving out deleted and tracked-moved text.</summary>
    public static List<string> ParagraphsFromXml(string xml, bool skipSeparators = false) =>
        ParagraphsOf(XDocument.Parse(xml), skipSeparators);

    private static XDocument Load(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>
    /// Returns true when the file is shorter than two bytes, starts with anything but "PK", or
    /// throws IOException on opening. FileShare.ReadWrite lets it open a file that another program
    /// holds open for writing.
    /// </summary>
    private static bool IsNotZip(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = new byte[2];
            return stream.Read(header, 0, 2) != 2 || header[0] != (byte)'P' || header[1] != (byte)'K';
        }
        catch (IOException) { return true; }
    }

    /// <summary>
    /// Descendants yields paragraphs in document order, so a paragraph inside a text box comes
    /// right after the paragraph that holds it. Its text is not counted twice, because Append skips
    /// nested w:p.
    /// </summary>
    private static List<string> ParagraphsOf(XDocument doc, bool skipSeparators = false)
    {
        var paragraphs = new List<string>();
        if (doc.Root is null) return paragraphs;

        // Only w:p, never table rows; nested paragraphs (shapes, text boxes) come out on their own.
        foreach (var p in doc.Root.Descendants(W + "p"))
        {
            // Separator-type notes hold only the rule line drawn above the notes, not real text,
            // so only their paragraphs are dropped.
            if (skipSeparators &&
                p.Ancestors(W + "footnote").Concat(p.Ancestors(W + "endnote")).Any(n =>
                {
                    var type = (string?)n.Attribute(W + "type");
                    return type == "separator" || type == "continuationSeparator" || type == "continuationNotice";
                }))
                continue;

            // Word can write paragraph content twice, in a Choice and again
            // inside its Fallback; the Choice copy carries the text.
            if (p.Ancestors(Mc + "Fallback").Any())
                continue;

            var sb = new StringBuilder();
            Append(p, sb);
            // Paragraphs that are empty or only whitespace once collapsed are left out, so they
            // never become blocks.
            string text = Collapse(sb.ToString());
            if (text.Length > 0) paragraphs.Add(text);
        }

        return paragraphs;
    }

    /// <summary>
    /// Recurses into every child except the skipped kinds, so text deep inside runs or hyperlinks
    /// is appended in reading order.
    /// </summary>
    private static void Append(XElement element, StringBuilder text)
    {
        foreach (var child in element.Elements())
        {
            var name = child.Name;

            if (name == W + "del")        // deleted text: goes when accepted
                continue;
            if (name == W + "moveFrom")   // .Value would hand over the moved copy's delText
                continue;
            if (name == Mc + "Fallback")  // the Choice already made this paragraph's text
                continue;
            if (name == W + "p")          // nested paragraph (shape, text box): its own block
                continue;

            // Tabs and line breaks become a space so the words on either side stay separate
            // tokens.
            if (name == W + "t")
                text.Append(child.Value);
            else if (name == W + "tab" || name == W + "br" || name == W + "cr")
                text.Append(' ');
            else if (name == W + "noBreakHyphen")
                text.Append('-');
            else
                Append(child, text); // runs, hyperlinks, SDT bodies, inserted and moved text
        }
    }

    private static string Collapse(string s)
    {
        var sb = new StringBuilder(s.Length);
        bool pendingSpace = false;
        foreach (char c in s)
        {
            if (char.IsWhiteSpace(c) || c == '\u00A0')
            {
                pendingSpace = sb.Length > 0;
            }
            else
            {
                if (pendingSpace) { sb.Append(' '); pendingSpace = false; }
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}
