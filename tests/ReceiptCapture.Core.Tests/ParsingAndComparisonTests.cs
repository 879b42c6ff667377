/*
 * Checks two parsing paths end to end. Receipt text is parsed into vendor, date, amounts and
 * category. Two generated Word files are read into paragraphs, turned into keys and diffed, so one
 * changed paragraph counts as one removal plus one addition.
 */
using ReceiptCapture.Core.Comparison;
using ReceiptCapture.Core.Parsing;

namespace ReceiptCapture.Core.Tests;

public class ParsingAndComparisonTests
{
    [Fact]
    public void Receipt_text_gives_vendor_date_total_tax_and_category()
    {
        var text = "STAPLES\n123 Main St\n03/14/2026\nPaper 12.00\nSubtotal 12.00\nTax 0.99\nTotal 12.99\nVisa 12.99\nBalance Due 0.00\n";

        // The date printed on the receipt, 03/14/2026, is expected back rather than the 2026-06-01
        // passed in, with the month read before the day.
        var parsed = ReceiptParser.Parse(text, new DateTime(2026, 6, 1));

        Assert.Equal("STAPLES", parsed.Vendor);
        Assert.Equal(new DateTime(2026, 3, 14), parsed.Date);
        // The total must be 12.99 from the Total line, not the Subtotal 12.00 or the Balance Due
        // 0.00.
        Assert.Equal(12.99m, parsed.Total);
        Assert.Equal(0.99m, parsed.Tax);
        Assert.Equal("Office Supplies", parsed.Category);
    }

    [Fact]
    public void Two_word_documents_are_compared_paragraph_by_paragraph()
    {
        using var temp = new TempFolder();
        TestDocs.Docx(temp.File("a.docx"), new[] { "The fee is ten dollars.", "Signed by both." });
        TestDocs.Docx(temp.File("b.docx"), new[] { "The fee is twelve dollars.", "Signed by both." });

        var original = DocumentText.FromParagraphs(DocxText.ReadParagraphs(temp.File("a.docx")));
        var revised = DocumentText.FromParagraphs(DocxText.ReadParagraphs(temp.File("b.docx")));
        // Each paragraph becomes a comparison key with false as the second argument. Only the
        // first paragraph differs, so the diff counts one key removed and one added.
        var diff = TextDiff.Compare(original.Select(t => DocumentText.Key(t.Text, false)).ToList(),
            revised.Select(t => DocumentText.Key(t.Text, false)).ToList());

        Assert.Equal(1, diff.Removed);
        Assert.Equal(1, diff.Added);
        Assert.False(diff.TooDifferent);
    }
}
