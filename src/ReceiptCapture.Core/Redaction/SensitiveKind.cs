namespace ReceiptCapture.Core.Redaction;

/// <summary>Every kind of value the redaction scanners can detect and the redaction pipeline can remove.</summary>
public enum SensitiveKind
{
    /// <summary>An exact, case-insensitive match against a user-supplied term.</summary>
    CustomTerm,
    /// <summary>Full magnetic stripe (track 1/2) data.</summary>
    CardTrackData,
    /// <summary>A primary account (credit/debit card) number.</summary>
    CreditCard,
    /// <summary>A U.S. Social Security number.</summary>
    Ssn,
    /// <summary>A U.S. employer identification number.</summary>
    Ein,
    /// <summary>An American Bankers Association routing number.</summary>
    RoutingNumber,
    /// <summary>A bank account number.</summary>
    BankAccount,
    /// <summary>A passport number.</summary>
    Passport,
    /// <summary>A driver's license number.</summary>
    DriversLicense,
    /// <summary>A medical record number.</summary>
    Mrn,
    /// <summary>A health plan beneficiary or member ID.</summary>
    HealthPlanId,
    /// <summary>A pharmacy prescription number.</summary>
    RxNumber,
    /// <summary>A date of birth.</summary>
    DateOfBirth,
    /// <summary>A card verification value (CVV/CVC), supplied as a custom term.</summary>
    CardCvv,
    /// <summary>A credit-card expiration date (month/year), supplied as a custom term.</summary>
    CardExpiry,
    /// <summary>An email address.</summary>
    Email,
    /// <summary>A URL (http/https/www).</summary>
    Url,
    /// <summary>An IPv4 address.</summary>
    IpAddress,
    /// <summary>A fax number.</summary>
    Fax,
    /// <summary>A telephone number.</summary>
    Phone,
    /// <summary>An age quasi-identifier for 90 or above (a re-identification risk).</summary>
    AgeOver89,
    /// <summary>A calendar date, used as a re-identification quasi-identifier in quasi-identifier profiles.</summary>
    Date,
    /// <summary>A postal street address, used as a re-identification quasi-identifier in quasi-identifier profiles.</summary>
    Address,
    /// <summary>A 5- or 9-digit U.S. ZIP code, used as a re-identification quasi-identifier in quasi-identifier profiles.</summary>
    ZipCode,
    /// <summary>A barcode on an ID card, which repeats the card's printed details.</summary>
    BarcodeIdCard,
    /// <summary>A barcode whose content carries personal details.</summary>
    BarcodeMeta,
}
