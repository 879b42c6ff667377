/*
 * Defines the four built-in screening profiles. Each profile is built from an id, a title, a
 * description, a list of checks and a list of plain-text notes on what it does not cover. Each
 * check pairs a sensitive kind with a severity and a description. The scanner gets its finder
 * options and each finding's severity from the chosen profile, so the same kind can rank
 * differently depending on the profile picked. All is declared after the four profiles because
 * static readonly fields are initialised in textual order; declaring it above them would fill it
 * with nulls. ById finds a profile in All by its id.
 */
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Core.Compliance;

/// <summary>
/// Built-in screening rule sets.
/// </summary>
public static class ComplianceProfiles
{
    /// <summary>
    /// Short aliases for the severity values, so each ProfileCheck stays compact. They can be const
    /// because enum members are compile-time constants. Severity is set per profile, not per kind.
    /// A routing number is High under Glba but Medium under GeneralPii, while an Ein is Medium in
    /// both and a card number is High in all four. ComplianceScanner sorts findings by severity
    /// first, so changing a severity here also changes where that profile's findings appear in a
    /// report.
    /// </summary>
    private const FindingSeverity High = FindingSeverity.High;
    /// <summary>
    /// In these lists Medium covers contact details, ZIP codes, dates of birth, ages over 89,
    /// prescription numbers and card expiry dates. Custom terms also get Medium, but that is set
    /// directly by ComplianceScanner rather than through any profile.
    /// </summary>
    private const FindingSeverity Medium = FindingSeverity.Medium;
    /// <summary>
    /// Only Hipaa uses Low, for general dates and web addresses; the other three profiles list no
    /// Low check.
    /// </summary>
    private const FindingSeverity Low = FindingSeverity.Low;

    /// <summary>HIPAA's de-identification profile: the 18 Safe Harbor identifiers.</summary>
    public static readonly ComplianceProfile Hipaa = new(
        "hipaa",
        "HIPAA Safe Harbor identifiers",
        "Looks for the kinds of identifier that HIPAA's Safe Harbor method says to remove before health information counts as de-identified.",
        new[]
        {
            new ProfileCheck(SensitiveKind.Ssn, High,
                "Social Security numbers"),
            new ProfileCheck(SensitiveKind.Mrn, High,
                "Medical record numbers, found by a label such as MRN or Patient ID"),
            new ProfileCheck(SensitiveKind.HealthPlanId, High,
                "Health plan and member numbers, found by a label such as Member ID, plus Medicare (MBI) numbers"),
            new ProfileCheck(SensitiveKind.RxNumber, Medium,
                "Prescription numbers, found by a label such as Prescription number or Rx #"),
            new ProfileCheck(SensitiveKind.CreditCard, High,
                "Card numbers (account numbers)"),
            new ProfileCheck(SensitiveKind.BankAccount, High,
                "Bank account numbers, found by a label such as Account No."),
            new ProfileCheck(SensitiveKind.DriversLicense, High,
                "Driver's license and other license numbers, found by a label"),
            new ProfileCheck(SensitiveKind.Passport, High,
                "Passport numbers, found by a label"),
            new ProfileCheck(SensitiveKind.DateOfBirth, Medium,
                "Dates of birth, found by a label such as DOB"),
            new ProfileCheck(SensitiveKind.AgeOver89, Medium,
                "Ages over 89"),

            // Contact and network identifiers
            new ProfileCheck(SensitiveKind.Address, Medium,
                "Street addresses and P.O. boxes, with the city, state and ZIP that follow"),
            new ProfileCheck(SensitiveKind.ZipCode, Medium,
                "ZIP codes after a state or labelled ZIP"),
            new ProfileCheck(SensitiveKind.Phone, Medium,
                "Telephone numbers"),
            new ProfileCheck(SensitiveKind.Fax, Medium,
                "Fax numbers, found by a label such as Fax:"),
            new ProfileCheck(SensitiveKind.Email, Medium,
                "Email addresses"),
            new ProfileCheck(SensitiveKind.IpAddress, Medium,
                "IP addresses"),
            new ProfileCheck(SensitiveKind.Date, Low,
                "Any other date (HIPAA counts every part of a date except the year)"),
            new ProfileCheck(SensitiveKind.Url, Low,
                "Web addresses"),
        },
        new[]
        {
            "Names. Add the names you want checked in the box below; the scan can't recognise a name on its own.",
            "Photographs and comparable images, and biometric identifiers such as fingerprints and voiceprints.",
            "Barcodes and QR codes. An ID card's barcode repeats the details printed on it.",
            "Vehicle identifiers and license plates, and device identifiers and serial numbers.",
            "Cities, counties and other places smaller than a state, when written without a street address or ZIP code.",
            "Any other unique number, code or characteristic that could identify a person.",
            "Health details written out in ordinary sentences. Safe Harbor also requires that you have no actual knowledge the remaining information could identify someone.",
        });

    /// <summary>PCI DSS cardholder data: card numbers, security codes, expiry, magnetic stripe.</summary>
    public static readonly ComplianceProfile Pci = new(
        "pci",
        "PCI DSS cardholder data",
        "Looks for payment card data of the kind PCI DSS protects: card numbers, security codes, expiry dates and magnetic-stripe data.",
        new[]
        {
            new ProfileCheck(SensitiveKind.CardTrackData, High,
                "Magnetic-stripe (track) data. PCI DSS says this must not be kept after a payment is authorized"),
            new ProfileCheck(SensitiveKind.CardCvv, High,
                "Card security codes (CVV, CVC, CID). PCI DSS says these must not be kept after a payment is authorized"),
            new ProfileCheck(SensitiveKind.CreditCard, High,
                "Card numbers that pass the card checksum; the card brand is shown in the report"),
            new ProfileCheck(SensitiveKind.CardExpiry, Medium,
                "Expiry dates, found by a label (Exp, Valid thru) or right after a card number"),
        },
        new[]
        {
            "PINs and PIN blocks, cardholder names and service codes.",
            "Card images and photographs.",
            "Card numbers split across lines or misread by the text reader.",
            "Your systems. This looks at documents only; it does not assess whether you meet PCI DSS.",
        });

    /// <summary>GLBA-style personal financial information, plus account identifiers.</summary>
    public static readonly ComplianceProfile Glba = new(
        "glba",
        "Financial (GLBA-style) personal information",
        "Looks for the personal and account details financial firms typically have to protect. GLBA doesn't publish an identifier list, so this is a practical set.",
        new[]
        {
            new ProfileCheck(SensitiveKind.Ssn, High,
                "Social Security numbers"),
            new ProfileCheck(SensitiveKind.CreditCard, High,
                "Card numbers"),
            new ProfileCheck(SensitiveKind.BankAccount, High,
                "Bank account numbers, found by a label such as Account No."),
            new ProfileCheck(SensitiveKind.RoutingNumber, High,
                "Routing numbers, found by a label such as Routing or ABA"),
            new ProfileCheck(SensitiveKind.DriversLicense, High,
                "Driver's license numbers, found by a label"),
            new ProfileCheck(SensitiveKind.Passport, High,
                "Passport numbers, found by a label"),
            new ProfileCheck(SensitiveKind.Ein, Medium,
                "Employer and tax ID numbers (EIN)"),
            new ProfileCheck(SensitiveKind.DateOfBirth, Medium,
                "Dates of birth, found by a label such as DOB"),
            new ProfileCheck(SensitiveKind.Address, Medium,
                "Street addresses and P.O. boxes"),
            new ProfileCheck(SensitiveKind.Phone, Medium,
                "Telephone numbers"),
            new ProfileCheck(SensitiveKind.Email, Medium,
                "Email addresses"),
        },
        new[]
        {
            "Names. Add the names you want checked in the box below.",
            "Income, balances, credit history and other financial details written in ordinary text.",
            "Loan, application and policy numbers that have no label the scan recognises.",
            "Signatures, photographs and scanned ID cards. An ID card's barcode repeats the details printed on it.",
        });

    /// <summary>A broad "personal information" check, without health or card-specific rules.</summary>
    public static readonly ComplianceProfile GeneralPii = new(
        "pii",
        "General personal information",
        "A broad everyday check for personal details: government IDs, contact details, dates of birth and financial account numbers.",
        new[]
        {
            new ProfileCheck(SensitiveKind.Ssn, High,
                "Social Security numbers"),
            new ProfileCheck(SensitiveKind.Passport, High,
                "Passport numbers, found by a label"),
            new ProfileCheck(SensitiveKind.DriversLicense, High,
                "Driver's license numbers, found by a label"),
            new ProfileCheck(SensitiveKind.CreditCard, High,
                "Card numbers"),
            new ProfileCheck(SensitiveKind.BankAccount, High,
                "Bank account numbers, found by a label such as Account No."),
            new ProfileCheck(SensitiveKind.RoutingNumber, Medium,
                "Routing numbers, found by a label such as Routing or ABA"),
            new ProfileCheck(SensitiveKind.Ein, Medium,
                "Employer and tax ID numbers (EIN)"),
            new ProfileCheck(SensitiveKind.DateOfBirth, Medium,
                "Dates of birth, found by a label such as DOB"),
            new ProfileCheck(SensitiveKind.Address, Medium,
                "Street addresses and P.O. boxes"),
            new ProfileCheck(SensitiveKind.Phone, Medium,
                "Telephone numbers"),
            new ProfileCheck(SensitiveKind.Email, Medium,
                "Email addresses"),
        },
        new[]
        {
            "Names. Add the names you want checked in the box below.",
            "Photographs, signatures and scanned ID cards. An ID card's barcode repeats the details printed on it.",
            "Personal details written out in ordinary sentences.",
        });

    /// <summary>Every built-in profile, in the order they appear in the UI.</summary>
    public static readonly IReadOnlyList<ComplianceProfile> All = new[]
    {
        Hipaa, Pci, Glba, GeneralPii,
    };

    /// <summary>
    /// Compares ids with a case-insensitive ordinal comparison, so "PCI", "Pci" and "pci" all
    /// return Pci. The four ids are distinct, so at most one profile can match. An unknown or null
    /// id matches nothing and FirstOrDefault returns null. Callers therefore need to check the
    /// result before calling BuildOptions or SeverityOf on it.
    /// </summary>
    public static ComplianceProfile ById(string id) =>
        All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
}
