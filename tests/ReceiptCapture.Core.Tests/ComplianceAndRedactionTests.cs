using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Core.Tests;

public class ComplianceAndRedactionTests
{
    /// <summary>One line of words as OCR returns them, left to right.</summary>
    private static List<WordBox> Line(int line, params string[] words)
    {
        var x = 10.0;
        return words.Select(w => { var box = new WordBox(w, x, 20 * line, w.Length * 6, 12, line); x += w.Length * 6 + 5; return box; }).ToList();
    }

    [Fact]
    public void A_scan_finds_and_masks_an_ssn_and_a_card_with_its_brand()
    {
        var words = Line(0, "Patient", "SSN:", "219-09-9999").Concat(Line(1, "Card", "4111", "1111", "1111", "1111")).ToList();
        var page = new ScannedPage(Array.Empty<byte>(), 100, 100, 612, 792, words);

        var result = ComplianceScanner.ScanPages("a.pdf", "abc", new[] { page }, ComplianceProfiles.GeneralPii);

        var ssn = Assert.Single(result.Findings!, f => f.Kind == SensitiveKind.Ssn);
        Assert.DoesNotContain("219-09", ssn.MaskedValue);
        Assert.EndsWith("9999", ssn.MaskedValue);
        var card = Assert.Single(result.Findings!, f => f.Kind == SensitiveKind.CreditCard);
        Assert.Contains("(Visa)", card.Description);
        Assert.Equal("Page 1, line 2", card.Location);

        // A user name and password before a link's host are no part of the excerpt.
        var link = ComplianceScanner.ScanPageTexts("a.txt", null, new[] { "See https://jane:hunter2@files.example.com/q1" }, ComplianceProfiles.Hipaa);
        Assert.Equal("https://files.example.com/…", Assert.Single(link.Findings!, f => f.Kind == SensitiveKind.Url).MaskedValue);
    }

    [Theory]
    [InlineData("5500 0000 0000 0004", "Mastercard")]
    [InlineData("2221-0000-0000-0009", "Mastercard")]
    [InlineData("3782 822463 10005", "American Express")]
    [InlineData("6011 1111 1111 1117", "Discover")]
    [InlineData("6500 0000 0000 0002", "Discover")]
    [InlineData("3530 1113 3330 0000", null)]
    public void Card_brands_come_from_the_leading_digits(string number, string? brand)
        => Assert.Equal(brand, CardBrand.Detect(number));

    [Fact]
    public void Hidden_text_findings_carry_their_area_and_list_high_first()
    {
        var hidden = new HiddenContent.HiddenInspection(
            new[] { new HiddenContent.HiddenItem(HiddenContent.HiddenCategory.Comments, FindingSeverity.Low, "x", "Comments"),
                    new HiddenContent.HiddenItem(HiddenContent.HiddenCategory.Scripts, FindingSeverity.High, "y", "Scripts") },
            new[] { new HiddenContent.HiddenText("Comments", "call me at jane@example.com") });

        var result = ComplianceScanner.ScanPageTexts("a.docx", null, new[] { "" }, ComplianceProfiles.GeneralPii, null, hidden);

        var email = Assert.Single(result.Findings!, f => f.Kind == SensitiveKind.Email);
        Assert.Equal("Comments", email.Location);
        Assert.Equal(FindingSeverity.High, result.HiddenItems![0].Severity);
    }

    [Fact]
    public void Ocr_word_boxes_map_to_a_region_over_the_ssn_only()
    {
        var words = Line(3, "SSN:", "219-09-9999", "thanks");

        var regions = RedactionMapper.FindRegions(1, words, new FindOptions(), 3);

        var region = Assert.Single(regions);
        Assert.Equal(SensitiveKind.Ssn, region.Kind);
        var ssnBox = words[1];
        Assert.True(region.X <= ssnBox.X && region.X + region.Width >= ssnBox.X + ssnBox.Width);
        Assert.True(region.X + region.Width < words[2].X);
    }

    [Fact]
    public void A_custom_term_keeps_a_longer_address_around_it_and_takes_an_equal_span_from_another_kind()
    {
        var text = "Ship to 123 Main Street, Springfield, IL 62704 or mail jane@example.com";

        var matches = SensitiveDataFinder.Find(text, new FindOptions { CustomTerms = new[] { "Springfield", "jane@example.com" } });

        var address = Assert.Single(matches, m => m.Kind == SensitiveKind.Address);
        Assert.Equal("123 Main Street, Springfield, IL 62704", text.Substring(address.Start, address.Length));
        Assert.Equal(2, matches.Count(m => m.Kind == SensitiveKind.CustomTerm));
        Assert.DoesNotContain(matches, m => m.Kind == SensitiveKind.Email);
    }
}
