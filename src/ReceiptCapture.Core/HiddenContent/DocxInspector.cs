/*
 * Scans a DOCX package for content that is stored but not shown, turning each kind into
 * severity-rated HiddenItem findings and collecting the readable text behind them as HiddenText.
 * Inspect opens the zip once and passes the same two lists through the property, comment, body and
 * part checks in a fixed order. Each XML part is loaded through Load or LoadEntry, which turn
 * malformed XML into null, and every check returns quietly when its part is absent. Names shown in
 * findings go through MatchMasker first, while the texts list receives values as they were read.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using ReceiptCapture.Core.Compliance;

namespace ReceiptCapture.Core.HiddenContent;

/// <summary>
/// Looks at a DOCX (a zip of XML) for content that travels with the file without being displayed: tracked
/// changes, comments, hidden text, personal properties, embedded parts and custom XML. The “delicate
/// balance” problem: someone opens a terms document they received and can read text the sender deleted
/// or commented on but meant to keep private, or sees the author’s name on a contract.
/// </summary>
public static class DocxInspector
{
    /// <summary>
    /// WordprocessingML namespace; every element and attribute lookup in the body and comments
    /// parts is qualified with it, and InspectBody ignores elements outside it.
    /// </summary>
    internal static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    internal static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Namespaces of the core, extended and custom property parts read from docProps/core.xml,
    /// app.xml and custom.xml; Dc qualifies the Dublin Core elements inside core.xml.
    /// </summary>
    private static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Ext = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
    private static readonly XNamespace Cust = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";

    /// <summary>Parts that carry the document's text: the main body, footnotes, endnotes, headers and footers.</summary>
    private static readonly Regex BodyPartRx =
        new(@"^word/(document|footnotes|endnotes|header\d*|footer\d*)\.xml$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Local names of the WordprocessingML elements that wrap tracked insertions, deletions and
    /// moves.
    /// </summary>
    internal static readonly string[] TrackChangeMarkers = { "ins", "del", "moveFrom", "moveTo" };
    /// <summary>
    /// Local names of tracked property changes; InspectBody counts any element in the W namespace
    /// whose local name is in this list as one formatting change.
    /// </summary>
    internal static readonly string[] FormattingChanges = { "rPrChange", "pPrChange", "sectPrChange", "tblPrChange", "tblGridChange", "tcPrChange", "trPrChange", "tblPrExChange", "numberingChange" };

    /// <summary>
    /// Matches paths such as word/document.xml or word/header2.xml, ignoring case;
    /// word/comments.xml does not match, so comment text is read only by InspectComments.
    /// </summary>
    internal static bool IsBodyPart(string name) => BodyPartRx.IsMatch(name);

    /// <summary>The file is always considered supported: parts that cannot be parsed are skipped, not thrown.</summary>
    public static HiddenInspection Inspect(Stream docx)
    {
        // leaveOpen keeps the caller's stream usable after the archive is disposed, so the caller
        // still owns and closes it.
        using var zip = new ZipArchive(docx, ZipArchiveMode.Read, leaveOpen: true);
        var items = new List<HiddenItem>();
        var texts = new List<HiddenText>();

        // Each check appends to the same lists, so the order of these calls is the order in which
        // findings are reported.
        InspectCoreProperties(zip, items, texts);
        InspectExtendedProperties(zip, items);
        InspectCustomProperties(zip, items, texts);
        InspectComments(zip, items, texts);
        InspectBody(zip, items, texts);
        InspectParts(zip, items);

        return new HiddenInspection(items, texts, null, true);
    }

    // ---- properties -------------------------------------------------------------------------------

    private static void InspectCoreProperties(ZipArchive zip, List<HiddenItem> items, List<HiddenText> texts)
    {
        // A missing or unparseable core.xml yields null here and no property findings.
        var doc = Load(zip, "docProps/core.xml");
        if (doc?.Root == null) return;

        // Person names: only a finding with the masked name is added; the raw name is never put in
        // the texts list.
        void Names(XName name, string label)
        {
            var value = doc.Root.Element(name)?.Value.Trim();
            if (string.IsNullOrEmpty(value)) return;
            items.Add(new HiddenItem(HiddenCategory.DocumentProperties, FindingSeverity.Medium, $"{label}: {MatchMasker.MaskName(value)}", "Document properties"));
        }

        // Free-text fields: besides the finding, the unmasked value goes into texts so it can be
        // read in full; the description field is rated Medium, the others Low.
        void Descriptive(XName name, string label, FindingSeverity severity)
        {
            var value = doc.Root.Element(name)?.Value.Trim();
            if (string.IsNullOrEmpty(value)) return;
            items.Add(new HiddenItem(HiddenCategory.DocumentProperties, severity, $"{label}: {MatchMasker.MaskName(value)}", "Document properties"));
            texts.Add(new HiddenText("Document properties", value));
        }

        Names(Dc + "creator", "Author");
        Names(Cp + "lastModifiedBy", "Last saved by");
        Descriptive(Dc + "title", "Title", FindingSeverity.Low);
        Descriptive(Dc + "subject", "Subject", FindingSeverity.Low);
        Descriptive(Cp + "keywords", "Keywords", FindingSeverity.Low);
        Descriptive(Cp + "category", "Category", FindingSeverity.Low);
        Descriptive(Dc + "description", "Comments field", FindingSeverity.Medium);
    }

    private static void InspectExtendedProperties(ZipArchive zip, List<HiddenItem> items)
    {
        var doc = Load(zip, "docProps/app.xml");
        if (doc?.Root == null) return;
        // Only Company and Manager are read from app.xml; any other extended property is ignored.
        foreach (var (element, label) in new[] { ("Company", "Company"), ("Manager", "Manager") })
        {
            var value = doc.Root.Element(Ext + element)?.Value.Trim();
            if (string.IsNullOrEmpty(value)) continue;
            items.Add(new HiddenItem(HiddenCategory.DocumentProperties, FindingSeverity.Medium, $"{label}: {MatchMasker.MaskName(value)}", "Document properties"));
        }
    }

    private static void InspectCustomProperties(ZipArchive zip, List<HiddenItem> items, List<HiddenText> texts)
    {
        var doc = Load(zip, "docProps/custom.xml");
        // No part, no root or no property elements gives null or an empty list, and the pattern
        // check below returns.
        var properties = doc?.Root?.Elements(Cust + "property").ToList();
        if (properties is not { Count: > 0 }) return;

        // One summary finding covers all properties: a count of 1 gives "1 custom property", 3
        // gives "3 custom properties".
        items.Add(new HiddenItem(HiddenCategory.DocumentProperties, FindingSeverity.Medium, $"{properties.Count} custom propert{(properties.Count == 1 ? "y" : "ies")} stored in the file", "Document properties"));
        foreach (var property in properties)
        {
            // The value is the concatenated text of the property's leaf descendants, so the typed
            // value element inside it is read without checking its type.
            var value = string.Concat(property.Descendants().Where(e => !e.HasElements).Select(e => e.Value)).Trim();
            if (value.Length > 0) texts.Add(new HiddenText("Document properties", value));
        }
    }

    // ---- comments ---------------------------------------------------------------------------------

    /// <summary>The comment text and who wrote it (the author list is part of the finding).</summary>
    private static void InspectComments(ZipArchive zip, List<HiddenItem> items, List<HiddenText> texts)
    {
        var doc = Load(zip, "word/comments.xml");
        var comments = doc?.Root?.Elements(W + "comment").ToList();
        if (comments is not { Count: > 0 }) return;

        // Distinct, non-blank author names; they all go into the one summary finding through
        // ByAuthors.
        var authors = comments.Select(c => (string?)c.Attribute(W + "author")).Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToList();
        items.Add(new HiddenItem(HiddenCategory.Comments, FindingSeverity.Medium, $"{comments.Count} comment{(comments.Count == 1 ? "" : "s")}{ByAuthors(authors!)}", "Comments"));

        foreach (var comment in comments)
        {
            // Each comment's text, one line per non-empty paragraph.
            var text = ParagraphText(comment, W + "t");
            if (text.Length > 0) texts.Add(new HiddenText("Comments", text));
        }
    }

    // ---- body: tracked changes and hidden text ----------------------------------------------------

    private static void InspectBody(ZipArchive zip, List<HiddenItem> items, List<HiddenText> texts)
    {
        // Counters and the author set accumulate across every body part, so changes in a header
        // and in the main text add up to one total per kind.
        var insertions = 0;
        var deletions = 0;
        var formattingChanges = 0;
        var hiddenRuns = 0;
        var authors = new HashSet<string>();
        // Authors go into a set so each name appears once in the message.
        void AddAuthor(XElement e) { var a = (string?)e.Attribute(W + "author"); if (!string.IsNullOrWhiteSpace(a)) authors.Add(a); }
        var deletedParagraphs = new List<string>();
        var hiddenRunTexts = new List<string>();

        // A part whose XML fails to parse is skipped and the remaining parts are still counted.
        foreach (var part in zip.Entries.Where(e => IsBodyPart(e.FullName)))
        {
            var doc = LoadEntry(part);
            if (doc?.Root == null) continue;
            foreach (var element in doc.Descendants())
            {
                if (element.Name.Namespace != W) continue;
                var local = element.Name.LocalName;
                // A move counts twice: its moveTo end as an insertion and its moveFrom end as a
                // deletion.
                if (local is "ins" or "moveTo")
                {
                    insertions++;
                    AddAuthor(element);
                }
                else if (local is "del" or "moveFrom")
                {
                    deletions++;
                    AddAuthor(element);
                    // Deleted runs keep their text in w:delText; for moveFrom the ordinary w:t
                    // text is gathered too, but only text under w:del is kept for the deleted-text
                    // entry.
                    var text = string.Concat(element.Descendants().Where(d => d.Name == W + "delText" || (local == "moveFrom" && d.Name == W + "t")).Select(d => d.Value));
                    if (text.Trim().Length > 0 && local == "del") deletedParagraphs.Add(text.Trim());
                }
                else if (Array.IndexOf(FormattingChanges, local) >= 0)
                {
                    formattingChanges++;
                }
                else if (local == "r" && IsHiddenRun(element))
                {
                    // Counted per run, so a hidden run with no text still counts toward the
                    // finding.
                    hiddenRuns++;
                    // Only the run's direct t and delText children are read.
                    var text = string.Concat(element.Elements().Where(d => d.Name == W + "t" || d.Name == W + "delText").Select(d => d.Value));
                    if (text.Trim().Length > 0) hiddenRunTexts.Add(text.Trim());
                }
            }
        }

        // Recorded in the document itself, not in the app, so it is a finding on every DOCX that has it.
        string byAuthors = ByAuthors(authors.ToList());
        // Example: 2 deletions by two authors gives "2 tracked deletions: the deleted text can
        // still be read by" followed by both masked names.
        if (deletions > 0) items.Add(new HiddenItem(HiddenCategory.TrackedChanges, FindingSeverity.High, $"{deletions} tracked deletion{(deletions == 1 ? "" : "s")}: the deleted text can still be read{byAuthors}", "Tracked changes"));
        // The insertion finding carries the author list only when there is no deletion finding
        // already carrying it.
        if (insertions > 0) items.Add(new HiddenItem(HiddenCategory.TrackedChanges, FindingSeverity.Medium, $"{insertions} tracked insertion{(insertions == 1 ? "" : "s")}{(deletions == 0 ? byAuthors : "")}", "Tracked changes"));
        if (formattingChanges > 0) items.Add(new HiddenItem(HiddenCategory.TrackedChanges, FindingSeverity.Low, $"{formattingChanges} tracked formatting change{(formattingChanges == 1 ? "" : "s")}", "Tracked changes"));
        // Deleted text from all parts becomes a single entry, one line per deletion.
        if (deletedParagraphs.Count > 0)
            texts.Add(new HiddenText("Deleted text (tracked changes)", string.Join("\n", deletedParagraphs)));

        if (hiddenRuns > 0) items.Add(new HiddenItem(HiddenCategory.HiddenText, FindingSeverity.Medium, $"{hiddenRuns} piece{(hiddenRuns == 1 ? "" : "s")} of text formatted as hidden", "Hidden text"));
        if (hiddenRunTexts.Count > 0)
            texts.Add(new HiddenText("Hidden text", string.Join("\n", hiddenRunTexts)));
    }

    /// <summary>
    /// A run is hidden text only when its own run properties carry <c>w:vanish</c> and it is not
    /// explicitly switched off.
    /// </summary>
    internal static bool IsHiddenRun(XElement run)
    {
        var vanish = run.Element(W + "rPr")?.Element(W + "vanish");
        if (vanish == null) return false;
        // Example: w:vanish with no val is hidden; val "False" lower-cases to false and is not;
        // any other value, such as "1" or "on", counts as hidden.
        var val = ((string?)vanish.Attribute(W + "val"))?.ToLowerInvariant();
        return val is not ("0" or "false" or "off"); // present and not explicitly switched back off
    }

    // ---- parts that travel with the file ----------------------------------------------------------

    private static void InspectParts(ZipArchive zip, List<HiddenItem> items)
    {
        // Embedded files are the non-empty entries under word/embeddings/; directory and
        // zero-length entries are skipped, and only the file name without its folder is kept.
        var embedded = zip.Entries
            .Where(e => e.FullName.StartsWith("word/embeddings/", StringComparison.OrdinalIgnoreCase) && e.Length > 0 && !e.FullName.EndsWith("/"))
            .Select(e => e.Name).ToList();
        if (embedded.Count > 0)
        {
            // At most four masked names are listed: with six embeddings the list ends with " and 2
            // more".
            var names = string.Join(", ", embedded.Take(4).Select(MatchMasker.MaskFileName)) + (embedded.Count > 4 ? $" and {embedded.Count - 4} more" : "");
            items.Add(new HiddenItem(HiddenCategory.Attachments, FindingSeverity.High, $"{embedded.Count} embedded file{(embedded.Count == 1 ? "" : "s")} or object{(embedded.Count == 1 ? "" : "s")}: {names}", "Attachments"));
        }

        // Any docProps/thumbnail.* entry counts, whatever its extension.
        if (zip.Entries.Any(e => e.FullName.StartsWith("docProps/thumbnail.", StringComparison.OrdinalIgnoreCase)))
            items.Add(new HiddenItem(HiddenCategory.PreviewImage, FindingSeverity.Medium, "A small picture of the first page is stored in the file", "Preview image"));

        // Presence of the part alone is enough; its contents are not read.
        if (zip.Entries.Any(e => e.FullName.Equals("word/vbaProject.bin", StringComparison.OrdinalIgnoreCase)))
            items.Add(new HiddenItem(HiddenCategory.Scripts, FindingSeverity.High, "Macros (VBA code) are stored in the file", "Scripts"));

        // Custom XML is how matter-management systems and forms carry structured data — client name, matter
        // number, an account — inside the document itself.
        var dataParts = zip.Entries.Where(e => e.FullName.StartsWith("customXml/", StringComparison.OrdinalIgnoreCase)
            && e.Name.StartsWith("item", StringComparison.OrdinalIgnoreCase) && e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
        // Entries such as customXml/item1.xml qualify; the data is not parsed, only its presence
        // is reported.
        if (dataParts.Count > 0)
            items.Add(new HiddenItem(HiddenCategory.Other, FindingSeverity.Low, "Custom XML data is attached to the file (document-management systems and forms can keep client or matter details there)", "Custom XML"));
    }

    // ---- helpers ----------------------------------------------------------------------------------

    /// <summary>
    /// An unparseable part (a document with unpaired tags — some damaged and many hand-edited ones) is
    /// treated as missing rather than thrown.
    /// </summary>
    internal static XDocument? Load(ZipArchive zip, string name)
    {
        // Part names are compared ignoring case and the first match wins.
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals(name, StringComparison.OrdinalIgnoreCase));
        return entry == null ? null : LoadEntry(entry);
    }

    private static XDocument? LoadEntry(ZipArchiveEntry entry)
    {
        try
        {
            // Only XmlException is caught; any other failure while opening or reading the entry
            // reaches the caller.
            using var stream = entry.Open();
            return XDocument.Load(stream);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: a container with paragraphs "Check this", an empty one and "Later" yields those two
    /// texts joined by one newline.
    /// </summary>
    private static string ParagraphText(XElement container, XName textName) =>
        string.Join("\n", container.Descendants(W + "p")
            .Select(p => string.Concat(p.Descendants(textName).Select(t => t.Value)).Trim())
            .Where(t => t.Length > 0));

    /// <summary>
    /// Returns "" for no authors, otherwise " by " plus up to four masked names; seven authors give
    /// four names and " and 3 more". The leading space lets callers append the result directly.
    /// </summary>
    internal static string ByAuthors(IReadOnlyList<string> authors)
    {
        var names = authors.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => MatchMasker.MaskName(a)).Take(4).ToList();
        return names.Count == 0 ? "" : " by " + string.Join(", ", names) + (authors.Count > 4 ? $" and {authors.Count - 4} more" : "");
    }
}
