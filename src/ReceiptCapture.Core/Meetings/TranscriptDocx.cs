/*
 * Writes a meeting's transcript as a Word document: the WordprocessingML parts zipped by hand, as
 * the Core's DocxCleaner reads and writes them. The title comes first as a heading, then the date
 * and length, the notes when asked for, and the transcript lines with their times and speakers.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace ReceiptCapture.Core.Meetings;

/// <summary>Transcript to .docx.</summary>
public static class TranscriptDocx
{
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>Writes the document; errors reach the caller, and an existing file is replaced.</summary>
    public static void Write(string path, Meeting meeting, Transcript transcript, bool includeNotes)
    {
        var body = new XElement(W + "body");
        body.Add(Paragraph(meeting.Title, bold: true, size: 32));
        body.Add(Paragraph($"{meeting.StartedAt.ToString("f", CultureInfo.CurrentCulture)} · {meeting.DurationText}"));
        if (includeNotes && !string.IsNullOrWhiteSpace(meeting.Notes))
        {
            body.Add(Paragraph("Notes", bold: true, size: 26));
            foreach (var line in meeting.Notes.Replace("\r\n", "\n").Split('\n'))
                body.Add(Paragraph(line));
        }
        body.Add(Paragraph("Transcript", bold: true, size: 26));
        foreach (var segment in transcript.Segments)
            body.Add(Paragraph(TranscriptFormatter.Line(segment)));

        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        OpenXmlParts.AddContentTypes(zip,
            ("/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"));
        OpenXmlParts.AddRelationships(zip, "_rels/.rels", ("rId1", OpenXmlParts.OfficeDocument, "word/document.xml"));
        OpenXmlParts.Add(zip, "word/document.xml", new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), body));
    }

    private static XElement Paragraph(string text, bool bold = false, int size = 0)
    {
        var properties = new XElement(W + "rPr");
        if (bold) properties.Add(new XElement(W + "b"));
        if (size > 0) properties.Add(new XElement(W + "sz", new XAttribute(W + "val", size)));
        return new XElement(W + "p", new XElement(W + "r", properties,
            new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));
    }
}
