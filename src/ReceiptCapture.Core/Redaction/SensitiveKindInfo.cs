/*
 * Maps each kind of sensitive finding to the short name shown to the user in place of the enum
 * name, with a generic fallback for any kind that has no entry.
 */
namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// DisplayName is a pure lookup. Any SensitiveKind value without its own arm, including an integer
/// cast to the enum that matches no member, returns "Item" rather than throwing.
/// </summary>
public static class SensitiveKindInfo
{
    /// <summary>User-facing name for a finding's type ("Card number", "Passport", …).</summary>
    public static string DisplayName(SensitiveKind kind) => kind switch
    {
        SensitiveKind.CustomTerm => "Your term",
        SensitiveKind.CardTrackData => "Card track data",
        SensitiveKind.CreditCard => "Card number",
        SensitiveKind.Ssn => "SSN",
        SensitiveKind.Ein => "EIN",
        SensitiveKind.RoutingNumber => "Routing number",
        SensitiveKind.BankAccount => "Bank account",
        SensitiveKind.Passport => "Passport",
        SensitiveKind.DriversLicense => "Driver's license",
        SensitiveKind.Mrn => "Medical record number",
        SensitiveKind.HealthPlanId => "Health plan ID",
        SensitiveKind.RxNumber => "Prescription number",
        SensitiveKind.DateOfBirth => "Date of birth",
        SensitiveKind.CardCvv => "Card security code",
        SensitiveKind.CardExpiry => "Card expiry date",
        SensitiveKind.Email => "Email",
        SensitiveKind.Url => "Web address",
        SensitiveKind.IpAddress => "IP address",
        SensitiveKind.Fax => "Fax number",
        SensitiveKind.Phone => "Phone",
        SensitiveKind.AgeOver89 => "Age over 89",
        SensitiveKind.Date => "Date",
        SensitiveKind.Address => "Address",
        SensitiveKind.ZipCode => "ZIP code",
        _ => "Item",
    };
}
