/*
 * Turns a document's pages into sorted findings under one profile. ScanPages builds text from each
 * page's words, runs the labelled-field finder on each page, and passes the text plus those extra
 * matches to ScanPageTexts. ScanPageTexts runs the general finder on every non-blank page and on
 * any hidden text. Each match becomes a Finding with a page, a line, a severity from the profile,
 * a description and an excerpt masked by MatchMasker. Blank pages and hidden content that was not
 * checked are reported as notes.
 */
using ReceiptCapture.Core.HiddenContent;
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Core.Compliance;

/// <summary>
/// Finds sensitive data in documents and turns it into report findings.
///
/// Runs read-only: findings are counted and reported, the document is never
/// copied or changed.
/// </summary>
public static class ComplianceScanner
{
    /// <summary>
    /// Scans one document from its pages' words and produces its findings.
    /// </summary>
    public static DocumentScanResult ScanPages(
        string filePath,
        string? sha256,
        IReadOnlyList<ScannedPage> pages,
        ComplianceProfile profile,
        IReadOnlyList<string>? customTerms = null,
        HiddenInspection? hidden = null,
        string? displayName = null)
    {
        // Only the text of each built page is passed on. The labelled-field finder takes the whole
        // built page, so it has to run here, before the rest of that information is dropped.
        var built = pages.Select(p => PageTextBuilder.Build(p.Words)).ToList();
        var options = profile.BuildOptions(customTerms);
        // One list of extra matches per page, in page order, so index i lines up with pageTexts[i]
        // in ScanPageTexts. ScanPageTexts rebuilds the options from the same profile and terms.
        var extras = built.Select(b => LabeledFieldFinder.Find(b, options)).ToList();

        return ScanPageTexts(
            filePath,
            sha256,
            built.Select(b => b.Text).ToList(),
            profile,
            customTerms,
            hidden,
            displayName,
            extras);
    }

    /// <summary>Variant that accepts plain page text, for callers that already have it.</summary>
    public static DocumentScanResult ScanPageTexts(
        string filePath,
        string? sha256,
        IReadOnlyList<string> pageTexts,
        ComplianceProfile profile,
        IReadOnlyList<string>? customTerms = null,
        HiddenContent.HiddenInspection? hidden = null,
        string? displayName = null,
        IReadOnlyList<IReadOnlyList<SensitiveMatch>>? extraMatches = null)
    {
        var options = profile.BuildOptions(customTerms);
        var findings = new List<Finding>();

        var pagesWithoutText = 0;

        for (var i = 0; i < pageTexts.Count; i++)
        {
            var pageText = pageTexts[i];
            // A blank page is counted but not scanned. The loop index still advances, so the pages
            // after it keep their correct numbers.
            if (string.IsNullOrWhiteSpace(pageText))
            {
                pagesWithoutText++;
                continue;
            }

            // Extra matches are used only when a list exists for this index. Callers that pass
            // plain text alone, or fewer lists than pages, get only the general finder's matches.
            foreach (var match in SensitiveDataFinder.Find(
                pageText, options,
                extraMatches is not null && i < extraMatches.Count ? extraMatches[i] : null))
            {
                var line = LineOf(pageText, match.Start);
                var value = pageText.Substring(match.Start, match.Length);

                // Page is 1-based here. Custom terms are always Medium whatever the profile; every
                // other kind takes its severity from the profile.
                findings.Add(new Finding(
                    Page: i + 1,
                    Line: line,
                    Kind: match.Kind,
                    Severity: match.Kind == SensitiveKind.CustomTerm ? FindingSeverity.Medium : profile.SeverityOf(match.Kind),
                    Description: Describe(match.Kind, value),
                    MaskedValue: MatchMasker.Mask(match.Kind, value),
                    Area: null));
            }
        }

        var hiddenItems = new List<HiddenItem>();
        if (hidden is not null)
        {
            // Sensitive data in hidden text is the same kind of finding as data on the page.
            foreach (var inner in hidden.Texts)
            {
                foreach (var match in SensitiveDataFinder.Find(inner.Text, options, null))
                {
                    var value = inner.Text.Substring(match.Start, match.Length);
                    // Hidden text has no page, so its findings use page 0 and carry the hidden
                    // area as Location. Because of page 0, they sort ahead of on-page findings of
                    // the same severity.
                    findings.Add(new Finding(
                        Page: 0,
                        Line: LineOf(inner.Text, match.Start),
                        Kind: match.Kind,
                        Severity: match.Kind == SensitiveKind.CustomTerm ? FindingSeverity.Medium : profile.SeverityOf(match.Kind),
                        Description: Describe(match.Kind, value),
                        MaskedValue: MatchMasker.Mask(match.Kind, value),
                        Area: inner.Area));
                }
            }

            // Hidden items are kept as their own list on the result, ordered by severity.
            hiddenItems.AddRange(hidden.Items.OrderBy(i => i.Severity));
        }

        var notes = new List<string>();
        // An empty document adds no note, and an all-blank one adds a single combined note.
        // Otherwise the wording is singular or plural; for example, 3 blank pages out of 5 gives
        // "3 pages had no readable text, so anything on them was not checked".
        if (pageTexts.Count > 0 && pagesWithoutText == pageTexts.Count)
            notes.Add("no readable text was found on any page");
        else if (pagesWithoutText > 0)
            notes.Add(pagesWithoutText == 1
                ? "1 page had no readable text, so anything on it was not checked"
                : $"{pagesWithoutText} pages had no readable text, so anything on them was not checked");
        // A note explaining why hidden content was not checked is added only when that check did
        // not run.
        if (hidden is not null && !hidden.WasChecked && hidden.Note is not null)
            notes.Add(hidden.Note);

        // Findings are ordered by severity, then page, then line. Notes are joined with "; ", and
        // the notes field is null when there are none.
        return new DocumentScanResult(
            filePath,
            ScanOutcome.Scanned,
            sha256,
            pageTexts.Count,
            pagesWithoutText,
            findings
                .OrderBy(f => f.Severity)
                .ThenBy(f => f.Page)
                .ThenBy(f => f.Line)
                .ToList(),
            notes.Count == 0 ? null : string.Join("; ", notes),
            hiddenItems,
            displayName);
    }

    /// <summary>A document that was never analysed, with the reason why.</summary>
    public static DocumentScanResult Skipped(string filePath, string reason, string? displayName = null) =>
        new(filePath, ScanOutcome.Skipped, null, 0, 0, null, reason, null, displayName);

    private static string Describe(SensitiveKind kind, string value)
    {
        var label = SensitiveKindInfo.DisplayName(kind);
        if (kind != SensitiveKind.CreditCard) return label;
        // Only card numbers get a brand in their description. When Detect returns null, the plain
        // label is used.
        var brand = CardBrand.Detect(value);
        return brand is null ? label : $"{label} ({brand})";
    }

    private static int LineOf(string text, int index)
    {
        var line = 1;
        for (var i = 0; i < index && i < text.Length; i++)
            if (text[i] == '\n') line++;
        return line;
    }
}
