/*
 * Masks a finding's value by its kind before it becomes a report excerpt, and masks file names for
 * display. Card and labelled identifier numbers keep their last four characters, and emails keep
 * their domain. URLs keep only the scheme and host, without any user name or password, and IPv4
 * addresses keep their first two octets. Some kinds become fixed text, and all other kinds have
 * every letter and digit turned into a dot while punctuation and spaces stay.
 */
using ReceiptCapture.Core.Redaction;

namespace ReceiptCapture.Core.Compliance;

/// <summary>
/// Shortens a sensitive value before it is stored, shown or exported, so that the
/// report does not itself become a copy of the data.
///
/// The rule is "enough to recognise, too little to copy":
/// <list type="bullet">
///   <item><description>Payment cards and anything that identifies an account — keep the last four.</description></item>
///   <item><description>Emails — keep the domain.</description></item>
///   <item><description>Everything else — hide every character.</description></item>
/// </list>
/// </summary>
public static class MatchMasker
{
    private const char Dot = '•';

    public static string Mask(SensitiveKind kind, string value)
    {
        // Newlines become spaces first, so a match that spans lines still gives a one-line
        // excerpt. A CVV always shows at least three dots, so a 2-digit match gives three dots and
        // a 4-digit code gives four.
        value = value.Replace('\n', ' ');
        return kind switch
        {
            SensitiveKind.CardTrackData => "[track data hidden]",
            SensitiveKind.Address => "[address hidden]",
            SensitiveKind.CustomTerm => "[your term]",
            SensitiveKind.CardCvv => new string(Dot, Math.Max(3, value.Count(char.IsDigit))),
            SensitiveKind.Email => MaskEmail(value),
            SensitiveKind.Url => MaskUrl(value),
            SensitiveKind.IpAddress => MaskIp(value),
            SensitiveKind.CreditCard or
            SensitiveKind.Ssn or
            SensitiveKind.Ein or
            SensitiveKind.RoutingNumber or
            SensitiveKind.BankAccount or
            SensitiveKind.Passport or
            SensitiveKind.DriversLicense or
            SensitiveKind.Mrn or
            SensitiveKind.HealthPlanId or
            SensitiveKind.RxNumber or
            SensitiveKind.Fax or
            SensitiveKind.Phone => KeepLastFour(value),
            _ => HideAll(value),
        };
    }

    /// <summary>
    /// Shortens a file name before it is shown: the name is masked and the
    /// extension kept.
    /// </summary>
    public static string MaskFileName(string name)
    {
        var extension = Path.GetExtension(name);
        var stem = Path.GetFileNameWithoutExtension(name);
        return MaskName(stem) + extension;
    }

    /// <summary>Shortens each word to its first letter followed by dots.</summary>
    public static string MaskName(string value)
    {
        var words = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var masked = string.Join(" ", words.Select(w =>
            w.Length > 1 ? $"{w[0]}{new string(Dot, Math.Min(w.Length - 1, 6))}" : w));
        // Each word keeps its first character followed by at most six dots, so "Document" becomes
        // "D••••••"; one-character words are kept whole. The joined result is cut to 60 characters
        // plus an ellipsis.
        return masked.Length > 60 ? masked[..60] + "…" : masked;
    }

    private static string KeepLastFour(string value)
    {
        // Only letters and digits are counted. A value with six or fewer is hidden entirely, so
        // "12-345" becomes "••-•••".
        var total = value.Count(char.IsLetterOrDigit);
        if (total <= 6)
            return HideAll(value);

        var hide = total - 4;
        var replaced = 0;
        var builder = new System.Text.StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (!char.IsLetterOrDigit(c))
            {
                builder.Append(c);
                continue;
            }

            // Hides the first total minus four letters and digits and copies separators unchanged.
            // A 16-digit "4111 1111 1111 1234" hides 12 digits and gives "•••• •••• •••• 1234".
            builder.Append(replaced++ < hide ? Dot : c);
        }

        return builder.ToString();
    }

    private static string HideAll(string value)
    {
        return new string(value.Select(c => char.IsLetterOrDigit(c) ? Dot : c).ToArray());
    }

    private static string MaskEmail(string value)
    {
        var at = value.IndexOf('@');
        return at > 0 ? $"{value[0]}•••{value[at..]}" : HideAll(value);
    }

    /// <summary>
    /// Keeps only the scheme and the host; any user name, password, path, query or fragment is cut off.
    /// </summary>
    private static string MaskUrl(string value)
    {
        var protocol = "";
        var rest = value;
        var scheme = rest.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0)
        {
            protocol = rest[..(scheme + 3)];
            rest = rest[(scheme + 3)..];
        }

        var pathStart = rest.IndexOfAny(['/', '?', '#']);
        var host = pathStart < 0 ? rest : rest[..pathStart];
        // A user name and password written before the host ("user:secret@host") are not part of
        // the host and are dropped with the path.
        host = host[(host.LastIndexOf('@') + 1)..];
        return pathStart >= 0 ? $"{protocol}{host}/…" : $"{protocol}{host}";
    }

    /// <summary>Keeps the first two octets, which point at the network but not the host.</summary>
    private static string MaskIp(string value)
    {
        var parts = value.Split('.');
        return parts.Length == 4
            ? $"{parts[0]}.{parts[1]}.{Dot}{Dot}{Dot}.{Dot}{Dot}{Dot}"
            : "[IPv6 address hidden]";
    }
}
