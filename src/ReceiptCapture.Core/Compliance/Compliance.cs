/*
 * Defines what a compliance scan produces and the profile that drives it. A ComplianceProfile
 * lists the kinds it checks and their severities, BuildOptions turns that list into on/off
 * switches for the finder, and SeverityOf grades each kind. Each file yields a DocumentScanResult
 * with its outcome, findings and hidden items. A ScanReport gathers those results with the
 * profile, the generation time and the flags that say how complete the scan was. Every type here
 * is fixed once built, and the report's totals are recomputed from its documents on each read.
 */
using ReceiptCapture.Core.HiddenContent;
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Core.Compliance;

/// <summary>
/// One thing found in one file. Deliberately free of the matched value itself — only
/// a masked preview — so a report or an exception trace cannot leak what it found.
/// </summary>
public sealed record Finding(
    int Page,
    int Line,
    SensitiveKind Kind,
    FindingSeverity Severity,
    string Description,
    string MaskedValue,
    string? Area = null)
{
    /// <summary>
    /// Where the finding is: the named area when one is given, otherwise the page
    /// and line.
    /// </summary>
    public string Location => Area ?? $"Page {Page}, line {Line}";
}

/// <summary>
/// The result for one file. A skipped file explains itself through Note, while a scanned one
/// carries findings and hidden items.
/// </summary>
public sealed class DocumentScanResult
{
    public DocumentScanResult(string filePath, ScanOutcome outcome, string? sha256 = null,
        int pageCount = 0, int pagesWithoutText = 0, IReadOnlyList<Finding>? findings = null,
        string? note = null, IReadOnlyList<HiddenItem>? hiddenItems = null,
	        string? displayName = null)
    {
        FilePath = filePath;
        Outcome = outcome;
        Sha256 = sha256;
        PageCount = pageCount;
        PagesWithoutText = pagesWithoutText;
        // Null lists become empty arrays, so Findings and HiddenItems are never null and counting
        // them needs no checks.
        Findings = findings ?? Array.Empty<Finding>();
        Note = note;
        HiddenItems = hiddenItems ?? Array.Empty<HiddenItem>();
		_displayName = displayName;
    }

    public string FilePath { get; }
    /// <summary>
    /// Taken from the stored path, so "C:\docs\a.pdf" shows as "a.pdf".
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
	/// <summary>
	/// The name to show for the file when one was given; otherwise the file name is
	/// shown.
	/// </summary>
	private readonly string? _displayName;

	/// <summary>
	/// An empty string falls back the same way null does, so the shown name is never blank while
	/// the path has a file name.
	/// </summary>
	public string DisplayName => string.IsNullOrEmpty(_displayName) ? FileName : _displayName;
    public ScanOutcome Outcome { get; }
    public string? Sha256 { get; }
    public int PageCount { get; }

    /// <summary>
    /// Pages with no text layer, such as scanned pages.
    /// </summary>
    public int PagesWithoutText { get; }
    public IReadOnlyList<Finding> Findings { get; }

    /// <summary>
    /// Content that is present in the document but never displayed.
    /// </summary>
    public IReadOnlyList<HiddenItem> HiddenItems { get; }
    /// <summary>Why a file was skipped — encrypted, unreadable, oversized, or out of scope.</summary>
    public string? Note { get; }

    public string StatusText
    {
        get
        {
            // Skipped is tested before any counts, so a skipped file can never read as "Nothing
            // found". A Note of "encrypted" gives "Not scanned: encrypted".
            if (Outcome == ScanOutcome.Skipped)
            {
                return "Not scanned" + (string.IsNullOrEmpty(Note) ? "" : ": " + Note);
            }

            var findingCount = Findings.Count;
            var hiddenCount = HiddenItems.Count;
            // Worded to cover only this scan, so a file with no findings does not read as proven
            // clean.
            if (findingCount == 0 && hiddenCount == 0)
            {
                return "Nothing found by this scan";
            }

            var parts = new List<string>();
            if (findingCount > 0)
            {
                parts.Add(findingCount == 1 ? "1 item to review" : $"{findingCount} items to review");
            }
            if (hiddenCount > 0)
            {
                parts.Add(hiddenCount == 1 ? "1 hidden-content item" : $"{hiddenCount} hidden-content items");
            }
            // Two findings and one hidden item read as "2 items to review · 1 hidden-content
            // item", and each part is left out when its count is zero.
            return string.Join(" · ", parts);
        }
    }
}

public sealed class ScanReport
{
    /// <summary>
    /// Both flags default to false, so a caller that omits them records a scan that ran to the end
    /// and did not check hidden content.
    /// </summary>
    public ScanReport(ComplianceProfile profile, IReadOnlyList<DocumentScanResult> documents,
        DateTimeOffset generatedAt, string appVersion, int customTermCount, bool stoppedEarly = false,
        bool checkedHiddenContent = false)
    {
        StoppedEarly = stoppedEarly;
        CheckedHiddenContent = checkedHiddenContent;
        Profile = profile;
        Documents = documents;
        GeneratedAt = generatedAt;
        AppVersion = appVersion;
        CustomTermCount = customTermCount;
    }

    public ComplianceProfile Profile { get; }
    public IReadOnlyList<DocumentScanResult> Documents { get; }
    public DateTimeOffset GeneratedAt { get; }
    public string AppVersion { get; }
    public int CustomTermCount { get; }

    /// <summary>
    /// The scan was stopped part-way through. The report still records every file it
    /// managed to look at, and says so — a stopped scan proves nothing about the files
    /// it never reached, so it must not read as "these files have been checked".
    /// </summary>
    public bool StoppedEarly { get; }

    /// <summary>
    /// Hidden content was itemised in this report. When false, the report says "not
    /// checked this time" rather than reporting zero as though the files were found
    /// clean.
    /// </summary>
    public bool CheckedHiddenContent { get; }

    /// <summary>
    /// Summed over every document on each read. A document built without lists adds zero through
    /// the empty-array defaults.
    /// </summary>
    public int TotalFindings => Documents.Sum(d => d.Findings.Count);
    public int TotalHiddenItems => Documents.Sum(d => d.HiddenItems.Count);
    /// <summary>
    /// Counted by outcome on each read. After an early stop these counts cover only the files that
    /// were reached.
    /// </summary>
    public int FilesScanned => Documents.Count(d => d.Outcome == ScanOutcome.Scanned);
    public int FilesSkipped => Documents.Count(d => d.Outcome == ScanOutcome.Skipped);
}

/// <summary>
/// One kind of sensitive information a profile looks for, how severe a finding of it
/// is, and why it matters.
/// </summary>
public sealed record ProfileCheck(SensitiveKind Kind, FindingSeverity Severity, string Explanation);

/// <summary>
/// A named set of checks that decides both which detectors run and how severe each kind of finding
/// is. NotChecked holds what the profile leaves out, so the report can state it.
/// </summary>
public sealed class ComplianceProfile
{
    public ComplianceProfile(string id, string name, string summary, IReadOnlyList<ProfileCheck> checks, IReadOnlyList<string> notChecked)
    {
        Id = id;
        Name = name;
        Summary = summary;
        Checks = checks;
        NotChecked = notChecked;
    }

    public string Id { get; }
    public string Name { get; }
    public string Summary { get; }
    public IReadOnlyList<ProfileCheck> Checks { get; }

    /// <summary>
    /// What the profile deliberately does not look for, and why — because a report that
    /// only lists what it found reads as a clean bill of health.
    /// </summary>
    public IReadOnlyList<string> NotChecked { get; }

    /// <summary>
    /// Uses the first check for a kind if several list it, and Medium for a kind the profile lists
    /// nowhere. With Ssn set to High and no Email check, Ssn gives High and Email gives
    /// Medium.
    /// </summary>
    public FindingSeverity SeverityOf(SensitiveKind kind)
        => Checks.FirstOrDefault(c => c.Kind == kind)?.Severity ?? FindingSeverity.Medium;

    /// <summary>
    /// A switch is on exactly when some check names that kind, so adding a ProfileCheck enables its
    /// detector and severity plays no part here. SensitiveKind.Date drives the AllDates switch.
    /// Custom terms pass through as given, and null becomes an empty list.
    /// </summary>
    public FindOptions BuildOptions(IReadOnlyList<string>? customTerms = null)
    {
        bool On(SensitiveKind k) => Checks.Any(c => c.Kind == k);

        return new FindOptions
        {
            Ssn = On(SensitiveKind.Ssn),
            Phone = On(SensitiveKind.Phone),
            Email = On(SensitiveKind.Email),
            CreditCard = On(SensitiveKind.CreditCard),
            DateOfBirth = On(SensitiveKind.DateOfBirth),
            Ein = On(SensitiveKind.Ein),
            BankAccount = On(SensitiveKind.BankAccount),
            RoutingNumber = On(SensitiveKind.RoutingNumber),
            DriversLicense = On(SensitiveKind.DriversLicense),
            Passport = On(SensitiveKind.Passport),
            Address = On(SensitiveKind.Address),
            Mrn = On(SensitiveKind.Mrn),
            HealthPlanId = On(SensitiveKind.HealthPlanId),
            RxNumber = On(SensitiveKind.RxNumber),
            ZipCode = On(SensitiveKind.ZipCode),
            IpAddress = On(SensitiveKind.IpAddress),
            Url = On(SensitiveKind.Url),
            Fax = On(SensitiveKind.Fax),
            AgeOver89 = On(SensitiveKind.AgeOver89),
            AllDates = On(SensitiveKind.Date),
            CardCvv = On(SensitiveKind.CardCvv),
            CardExpiry = On(SensitiveKind.CardExpiry),
            CardTrackData = On(SensitiveKind.CardTrackData),
            CustomTerms = customTerms ?? Array.Empty<string>()
        };
    }
}
