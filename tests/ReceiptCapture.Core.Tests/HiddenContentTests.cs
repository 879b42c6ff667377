using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.HiddenContent;

namespace ReceiptCapture.Core.Tests;

public class HiddenContentTests
{
    [Fact]
    public void A_docx_shows_its_comment_and_author_and_a_clean_copy_drops_them()
    {
        using var temp = new TempFolder();
        var source = temp.File("letter.docx");
        TestDocs.Docx(source, new[] { "Dear client" }, comment: "Settle for less", author: "Jane Reviewer", chart: true);

        var before = HiddenContentInspector.Inspect(source);
        var copy = temp.File("clean/letter.docx");
        HiddenContentCleaner.CleanFile(source, copy, new CleanOptions());
        var after = HiddenContentInspector.Inspect(copy);

        Assert.Contains(before.Items, i => i.Category == HiddenCategory.Comments && i.What.Contains("J••"));
        Assert.Contains(before.Texts, t => t.Text == "Settle for less");
        Assert.True(after.WasChecked);
        Assert.DoesNotContain(after.Items, i => i.Category is HiddenCategory.Comments or HiddenCategory.DocumentProperties);

        // The chart's data workbook goes with the attachments, and so does the chart's link to it.
        using var cleaned = System.IO.Compression.ZipFile.OpenRead(copy);
        Assert.Null(cleaned.GetEntry("word/embeddings/Sheet1.xlsx"));
        using var chart = new StreamReader(cleaned.GetEntry("word/charts/chart1.xml")!.Open());
        Assert.DoesNotContain("externalData", chart.ReadToEnd());
    }

    [Fact]
    public void A_pdf_shows_properties_comments_scripts_in_object_streams_and_earlier_versions()
    {
        using var temp = new TempFolder();
        var path = temp.File("scan.pdf");
        File.WriteAllBytes(path, TestDocs.Pdf(withScript: true, incremental: true));

        var result = HiddenContentInspector.Inspect(path);

        Assert.True(result.WasChecked);
        Assert.Contains(result.Items, i => i.Category == HiddenCategory.DocumentProperties && i.What.StartsWith("Author: J"));
        Assert.Contains(result.Items, i => i.Category == HiddenCategory.Comments && i.What.StartsWith("1 comment by J"));
        Assert.Contains(result.Texts, t => t.Area == "Comments" && t.Text == "Client SSN is 219-09-9999");
        Assert.Contains(result.Items, i => i.Category == HiddenCategory.Scripts && i.Severity == FindingSeverity.High);
        Assert.Contains(result.Items, i => i.Category == HiddenCategory.SavedVersions && i.What.StartsWith("1 earlier"));
        Assert.DoesNotContain(result.Items, i => i.What.Contains("Jane"));
    }

    [Fact]
    public void A_plain_pdf_has_no_scripts_or_versions_and_encrypted_or_damaged_ones_are_not_checked()
    {
        using var temp = new TempFolder();
        var plain = temp.File("plain.pdf");
        File.WriteAllBytes(plain, TestDocs.Pdf(withScript: false, incremental: false));
        var encrypted = temp.File("locked.pdf");
        File.WriteAllText(encrypted, "%PDF-1.7\ntrailer << /Root 1 0 R /Encrypt 9 0 R >>\n%%EOF\n");
        var damaged = temp.File("damaged.pdf");
        File.WriteAllText(damaged, "this is not a pdf");

        var result = HiddenContentInspector.Inspect(plain);

        Assert.DoesNotContain(result.Items, i => i.Category is HiddenCategory.Scripts or HiddenCategory.SavedVersions);
        Assert.Contains("password", HiddenContentInspector.Inspect(encrypted).Note);
        Assert.False(HiddenContentInspector.Inspect(damaged).WasChecked);
        Assert.Contains("damaged", HiddenContentInspector.Inspect(damaged).Note);
    }
}
