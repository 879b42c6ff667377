/*
 * Test helpers: a temporary folder removed after each test, a fixed key for vaults, and small
 * Word and PDF files built in code so no binary fixture is committed.
 */
using System.IO.Compression;
using System.Text;
using ReceiptCapture.Core.Security;

namespace ReceiptCapture.Core.Tests;

/// <summary>A folder of its own for one test, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("rc-tests-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

/// <summary>A key held in memory, standing where the program's DPAPI provider would be.</summary>
public sealed class FixedKey(byte seed) : IKeyProvider
{
    public byte[] GetKey() => Enumerable.Repeat(seed, 32).ToArray();

    public static Vault Vault(byte seed = 7) => new(new FixedKey(seed));
}

public static class TestDocs
{
    private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// A .docx whose body holds the paragraphs, with an optional comment and author, and when asked
    /// a chart whose data workbook is an embedded part.
    /// </summary>
    public static void Docx(string path, IEnumerable<string> paragraphs, string? comment = null, string? author = null, bool chart = false)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, string xml)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(xml);
        }
        Add("[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/></Types>");
        var body = string.Concat(paragraphs.Select(p => $"<w:p><w:r><w:t>{p}</w:t></w:r></w:p>"));
        Add("word/document.xml", $"<?xml version=\"1.0\"?><w:document xmlns:w=\"{W}\"><w:body>{body}</w:body></w:document>");
        if (comment is not null)
            Add("word/comments.xml", $"<?xml version=\"1.0\"?><w:comments xmlns:w=\"{W}\"><w:comment w:id=\"0\" w:author=\"{author}\"><w:p><w:r><w:t>{comment}</w:t></w:r></w:p></w:comment></w:comments>");
        if (author is not null)
            Add("docProps/core.xml", "<?xml version=\"1.0\"?><cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" " +
                $"xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:creator>{author}</dc:creator></cp:coreProperties>");
        if (!chart) return;
        Add("word/charts/chart1.xml", "<?xml version=\"1.0\"?><c:chartSpace xmlns:c=\"http://schemas.openxmlformats.org/drawingml/2006/chart\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><c:externalData r:id=\"rId1\"/></c:chartSpace>");
        Add("word/charts/_rels/chart1.xml.rels", "<?xml version=\"1.0\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Id=\"rId1\" Type=\"package\" Target=\"../embeddings/Sheet1.xlsx\"/></Relationships>");
        Add("word/embeddings/Sheet1.xlsx", "figures");
    }

    /// <summary>
    /// A one-page PDF with an author, a comment and, when asked, a script inside a compressed
    /// object stream and a second (incremental) save.
    /// </summary>
    public static byte[] Pdf(bool withScript, bool incremental)
    {
        var sb = new StringBuilder("%PDF-1.7\n");
        sb.Append("1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
        sb.Append("2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n");
        sb.Append("3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [4 0 R] >> endobj\n");
        sb.Append("4 0 obj << /Type /Annot /Subtype /Text /Rect [10 10 30 30] /T (Jane Reviewer) /Contents (Client SSN is 219-09-9999) >> endobj\n");
        sb.Append("5 0 obj << /Author (Jane Reviewer) /Title (Draft) >> endobj\n");
        var bytes = new List<byte>(Encoding.Latin1.GetBytes(sb.ToString()));
        if (withScript)
        {
            var inner = Encoding.Latin1.GetBytes("6 0 << /S /JavaScript /JS (app.alert\\(1\\)) >>");
            using var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(inner);
            bytes.AddRange(Encoding.Latin1.GetBytes($"7 0 obj << /Type /ObjStm /N 1 /First 4 /Filter /FlateDecode /Length {packed.Length} >>\nstream\n"));
            bytes.AddRange(packed.ToArray());
            bytes.AddRange(Encoding.Latin1.GetBytes("\nendstream\nendobj\n"));
        }
        bytes.AddRange(Encoding.Latin1.GetBytes("trailer << /Root 1 0 R /Info 5 0 R >>\n%%EOF\n"));
        if (incremental)
            bytes.AddRange(Encoding.Latin1.GetBytes("5 0 obj << /Title (Final) >> endobj\ntrailer << /Root 1 0 R /Info 5 0 R >>\n%%EOF\n"));
        return bytes.ToArray();
    }
}
