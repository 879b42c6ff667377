/*
 * Writes receipts as an Excel workbook: the SpreadsheetML parts zipped by hand, as the Core writes
 * Word parts. Dates are stored as serial numbers under a date style and amounts as numbers, so the
 * sheet can be sorted and summed; text goes in as inline strings.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using ReceiptCapture.Core.Storage;

namespace ReceiptCapture.Core.Export;

/// <summary>Receipts to a one-sheet .xlsx workbook.</summary>
public static class XlsxExporter
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>Writes the rows in the order given, under a header row; an existing file is replaced.</summary>
    public static void Export(IEnumerable<Receipt> rows, string path)
    {
        var sheetRows = new List<XElement> { Row(1, ReceiptRows.Header.Select(Text).ToArray()) };
        var number = 2;
        foreach (var r in rows)
        {
            sheetRows.Add(Row(number++,
                Number(r.Date.ToOADate().ToString(CultureInfo.InvariantCulture), style: 1),
                Text(r.Vendor),
                Text(r.Category),
                Number(r.Total.ToString(CultureInfo.InvariantCulture), style: 2),
                r.Tax is { } tax ? Number(tax.ToString(CultureInfo.InvariantCulture), style: 2) : Text(""),
                Text(r.Notes),
                Text(ReceiptRows.NeedsReview(r))));
        }

        using var file = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(file, ZipArchiveMode.Create);
        OpenXmlParts.AddContentTypes(zip,
            ("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
            ("/xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"),
            ("/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"));
        OpenXmlParts.AddRelationships(zip, "_rels/.rels", ("rId1", OpenXmlParts.OfficeDocument, "xl/workbook.xml"));
        OpenXmlParts.AddRelationships(zip, "xl/_rels/workbook.xml.rels",
            ("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet1.xml"),
            ("rId2", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml"));
        OpenXmlParts.Add(zip, "xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(S + "sheets", new XElement(S + "sheet", new XAttribute("name", "Receipts"), new XAttribute("sheetId", 1), new XAttribute(R + "id", "rId1")))));
        // Style 1 shows a date, style 2 an amount with two decimals (built-in formats 14 and 4).
        OpenXmlParts.Add(zip, "xl/styles.xml", new XElement(S + "styleSheet",
            new XElement(S + "fonts", new XAttribute("count", 1), new XElement(S + "font")),
            new XElement(S + "fills", new XAttribute("count", 1), new XElement(S + "fill")),
            new XElement(S + "borders", new XAttribute("count", 1), new XElement(S + "border")),
            new XElement(S + "cellXfs", new XAttribute("count", 3),
                new XElement(S + "xf", new XAttribute("numFmtId", 0)),
                new XElement(S + "xf", new XAttribute("numFmtId", 14), new XAttribute("applyNumberFormat", 1)),
                new XElement(S + "xf", new XAttribute("numFmtId", 4), new XAttribute("applyNumberFormat", 1)))));
        OpenXmlParts.Add(zip, "xl/worksheets/sheet1.xml", new XElement(S + "worksheet", new XElement(S + "sheetData", sheetRows)));
    }

    private static XElement Row(int number, params XElement[] cells)
    {
        for (var i = 0; i < cells.Length; i++)
            cells[i].SetAttributeValue("r", $"{(char)('A' + i)}{number}");
        return new XElement(S + "row", new XAttribute("r", number), cells);
    }

    private static XElement Text(string value) => new(S + "c", new XAttribute("t", "inlineStr"),
        new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value)));

    private static XElement Number(string value, int style) => new(S + "c", new XAttribute("s", style), new XElement(S + "v", value));
}
