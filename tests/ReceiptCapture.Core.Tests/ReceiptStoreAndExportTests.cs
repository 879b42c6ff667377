/*
 * Exercises the receipt store and both exporters with one two-receipt sample. The store is checked
 * saving and loading through a Vault and setting aside a file it can't open; the CSV and XLSX
 * exporters are checked for layout. The default category list and file hashing are covered too.
 * Each test works in its own TempFolder, so no file carries over between tests.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using ReceiptCapture.Core.Export;
using ReceiptCapture.Core.Parsing;
using ReceiptCapture.Core.Storage;

namespace ReceiptCapture.Core.Tests;

public class ReceiptStoreAndExportTests
{
    /// <summary>
    /// The first receipt's notes start with '=' for the formula check. The second has no tax, notes
    /// or category and is flagged for review, to show how empty fields are written.
    /// </summary>
    private static List<Receipt> Sample() => new()
    {
        new Receipt { Vendor = "Staples", Date = new DateTime(2026, 3, 14), Total = 12.99m, Tax = 0.99m, Category = "Office Supplies", Notes = "=HYPERLINK(\"x\")" },
        new Receipt { Vendor = "Shell", Date = new DateTime(2026, 2, 1), Total = 40m, NeedsReview = true },
    };

    [Fact]
    public void Receipts_saved_through_a_vault_load_back_in_order_and_a_plain_store_is_sealed()
    {
        using var temp = new TempFolder();
        var path = temp.File("data/receipts.json");
        // Saved with no vault, so the file starts out plain; the next store reads it with a vault
        // key.
        new JsonReceiptStore(path, null).Save(Sample());

        var store = new JsonReceiptStore(path, FixedKey.Vault());
        var loaded = store.Load();

        Assert.Equal(new[] { "Staples", "Shell" }, loaded.Select(r => r.Vendor));
        Assert.Equal(Sample()[0].Tax, loaded[0].Tax);
        Assert.Null(store.LoadProblem);
        // After a Load through the vault store, the vendor text no longer appears in the file
        // bytes, so loading a plain file writes it back sealed.
        Assert.DoesNotContain("Staples", Encoding.Latin1.GetString(File.ReadAllBytes(path)));
        // A second Load reads the now sealed file and still returns both receipts.
        Assert.Equal(2, store.Load().Count);
    }

    [Fact]
    public void A_store_that_cant_be_opened_is_reported_and_set_aside()
    {
        using var temp = new TempFolder();
        var path = temp.File("receipts.json");
        new JsonReceiptStore(path, FixedKey.Vault(1)).Save(Sample());

        // Sealed with key seed 1 and reopened with seed 2, so opening fails.
        var store = new JsonReceiptStore(path, FixedKey.Vault(2));

        Assert.Empty(store.Load());
        Assert.NotNull(store.LoadProblem);
        // The unreadable file is moved to a receipts.json.unreadable- name rather than deleted,
        // while Load returns an empty list and sets LoadProblem.
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(temp.Path, "receipts.json.unreadable-*"));
        // A file that doesn't exist also loads as an empty list, here with no vault at all.
        Assert.Empty(new JsonReceiptStore(temp.File("none.json"), null).Load());
    }

    [Fact]
    public void Csv_export_has_a_bom_quoted_cells_and_defused_formulas()
    {
        using var temp = new TempFolder();
        var path = temp.File("out.csv");

        CsvExporter.Export(Sample(), path);

        var bytes = File.ReadAllBytes(path);
        // The file begins with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var lines = File.ReadAllLines(path);
        Assert.Equal("\"Date\",\"Vendor\",\"Category\",\"Total\",\"Tax\",\"Notes\",\"Needs review\"", lines[0]);
        // Every cell is quoted and inner quotes are doubled. The leading '=' gets an apostrophe in
        // front, so a spreadsheet shows it as text.
        Assert.Equal("\"2026-03-14\",\"Staples\",\"Office Supplies\",\"12.99\",\"0.99\",\"'=HYPERLINK(\"\"x\"\")\",\"No\"", lines[1]);
        // A missing category is written as Uncategorized, 40m prints as 40.00, absent tax and
        // notes become empty cells, and NeedsReview maps to Yes.
        Assert.Equal("\"2026-02-01\",\"Shell\",\"Uncategorized\",\"40.00\",\"\",\"\",\"Yes\"", lines[2]);
    }

    [Fact]
    public void Xlsx_export_is_a_workbook_with_numeric_dates_and_amounts()
    {
        using var temp = new TempFolder();
        var path = temp.File("out.xlsx");

        XlsxExporter.Export(Sample(), path);

        using var zip = ZipFile.OpenRead(path);
        Assert.NotNull(zip.GetEntry("xl/workbook.xml"));
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var rows = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).Descendants(s + "row").ToList();
        Assert.Equal(3, rows.Count);
        var cells = rows[1].Elements(s + "c").ToList();
        // The date is stored as its OLE Automation serial number and carries style index 1.
        Assert.Equal(new DateTime(2026, 3, 14).ToOADate().ToString(), cells[0].Element(s + "v")!.Value);
        Assert.Equal("1", cells[0].Attribute("s")!.Value);
        Assert.Equal("12.99", cells[3].Element(s + "v")!.Value);
        Assert.Equal("Staples", cells[1].Value);
    }

    [Fact]
    public void Default_categories_are_the_parsers_plus_uncategorized_and_hashes_are_lowercase_hex()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("a.txt"), "abc");

        Assert.Contains("Fuel", Categories.Default);
        Assert.Equal("Uncategorized", Categories.Default[^1]);
        // The expected value is the standard SHA-256 of the three bytes abc, in lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", FileHasher.Sha256(temp.File("a.txt")));
    }
}
