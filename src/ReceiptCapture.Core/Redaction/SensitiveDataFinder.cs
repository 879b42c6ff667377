/*
 * Defines a character range of page text to black out, and the switches that choose which kinds of
 * data are searched for. RedactionMapper passes the options to the finders and turns the ranges
 * into rectangles.
 *
 * Scans text with many recognisers, most of them one or more regular expressions per kind of
 * sensitive data. Each kind is switched on by a flag in FindOptions, and every hit is collected as
 * a SensitiveMatch holding a start and a length. Find is the single entry point: it runs the
 * enabled recognisers in a fixed order, many keeping only the labelled value group "n" or passing
 * digits through a checksum or range test, then adds the reviewer's custom terms and any
 * caller-supplied matches. All the built-in patterns are static and built once; only custom-term
 * patterns are built per call. A final pass drops spans that lie wholly inside one already kept,
 * preferring kinds that come first in SensitiveKind, and returns the rest sorted by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// A span of page text that should be blacked out.
/// </summary>
public sealed record SensitiveMatch(SensitiveKind Kind, int Start, int Length)
{
    /// <summary>
    /// End is exclusive: Start 4 and Length 11 give End 15, which matches the half-open overlap
    /// test in RedactionMapper.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>
/// The properties are init-only, so an options object cannot change after it is built.
/// </summary>
public sealed class FindOptions
{
    public bool Ssn { get; init; } = true;
    public bool Mrn { get; init; } = false;
    public bool Phone { get; init; } = true;
    public bool Email { get; init; } = true;
    public bool CreditCard { get; init; } = true;
    public bool DateOfBirth { get; init; } = true;
    public bool Ein { get; init; } = true;
    public bool BankAccount { get; init; } = true;
    public bool RoutingNumber { get; init; } = true;
    public bool DriversLicense { get; init; } = true;
    public bool Passport { get; init; } = true;
    public bool Address { get; init; } = true;
    /// <summary>
    /// From here down there are no initialisers, so these kinds stay off unless a caller sets them.
    /// </summary>
    public bool HealthPlanId { get; init; }
    public bool RxNumber { get; init; }
    public bool ZipCode { get; init; }
    public bool IpAddress { get; init; }
    public bool Url { get; init; }
    public bool Fax { get; init; }
    public bool AgeOver89 { get; init; }
    public bool AllDates { get; init; }
    public bool CardCvv { get; init; }
    public bool CardExpiry { get; init; }
    public bool CardTrackData { get; init; }

    /// <summary>Extra strings to always redact.</summary>
    public IReadOnlyList<string> CustomTerms { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Finds the spans of sensitive text that an automatic text redaction is allowed to black out.
///
/// A redaction cannot be undone, so many recognisers below require a checksum, an issuer rule or a
/// surrounding label (e.g. "SSN" near the nine digits) before they match. Names are not recognisable
/// from shape alone, so they are matched only as custom terms the reviewer has entered.
/// </summary>
public static class SensitiveDataFinder
{
    /// <summary>
    /// Shared options for the case-insensitive recognisers; patterns that must see capital letters,
    /// such as street addresses, MBIs, ZIPs after a state code and track data, are built with their
    /// own options that leave out IgnoreCase.
    /// </summary>
    const RegexOptions Opts =
        RegexOptions.IgnoreCase
        | RegexOptions.Compiled
        | RegexOptions.CultureInvariant;

    // --- SSN ---

    const string SsnDigit = @"[\dOIlSB|]"; // digits, and the look-alikes OCR substitutes for them
    const string SsnDash = @"[-–—−‐‑]";      // hyphen, en/em dash, minus, hyphen, non-breaking hyphen

    // Month names, abbreviated or written out, as used in labelled dates of birth.
    const string Month = @"(?:Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[a-z]*\.?";

    /// <summary>
    /// Turns captured SSN text into plain digits by dropping spaces and mapping OCR look-alikes, so
    /// "S3O" becomes "530"; any other character passes through unchanged, which lets the caller's
    /// all-digits test reject it.
    /// </summary>
    static string SsnDigitsOf(string raw)
    {
        var digits = new System.Text.StringBuilder(9);
        foreach (char c in raw)
            if (c != ' ')
                digits.Append(
                    c switch
                    {
                        'O' or 'o' => '0', 'I' or 'L' or '1' or 'i' or 'l' or '|' => '1',
                        'S' or 's' => '5', 'B' or 'b' => '8', _ => c,
                    }
                );
        return digits.ToString();
    }

    /// <summary>
    /// Keeps words from being read as SSNs through the look-alike letters: at most two letters and
    /// at least six real digits, so "93I76S393" (two letters, seven digits) passes while
    /// "SOIBSOIBS" does not.
    /// </summary>
    static bool MostlyDigits(string raw) =>
        raw.Count(char.IsLetter) <= 2 && raw.Count(char.IsDigit) >= 6;

    /// <summary>
    /// Expects exactly nine digits. With no SSN label on the page it rejects zero groups and the
    /// 666 area, and takes a 9xx area only from the dashed pattern with a group in the listed
    /// ranges, so "931-76-5393" passes (76 lies in 70-88) while the same digits spaced out do not.
    /// </summary>
    static bool PlausibleSsn(string digits, bool dashed, bool pageMentionsSsn)
    {
        if (pageMentionsSsn) // the label already vouches for it
            return true;
        var a = digits[..3];
        var g = digits[3..5];
        var s = digits[5..];
        if (a == "000" || a == "666" || g == "00" || s == "0000")
            return false;
        if (a[0] == '9') // 9xx-prefixed numbers are ITINs: only dashed, and only in the ITIN group ranges
        {
            // g holds two digits here, so the parsed group is 0-99.
            var group = int.Parse(g);
            var inItinRange = group is (>= 50 and <= 65) or (>= 70 and <= 88) or (>= 90 and <= 92) or (>= 94 and <= 99);
            return dashed && inItinRange;
        }
        return true;
    }

    /// <summary>
    /// Each group allows single spaces between its characters and the look-alike characters; the
    /// lookarounds stop a match from starting or ending inside a longer digit run or a further
    /// dash-digit group.
    /// </summary>
    static readonly Regex SsnDashedRx = new(
        // hyphen OR dash, SPACES TOO: OCR routinely prints "931–76 - 53 93", and treating the spaces
        // as part of the separator merges the whole thing into one 13-digit run, so the SSN is either
        // redacted too wide or missed outright. A spaced-out number is still a number.
        $@"(?<!\d)(?<!\d{SsnDash})(?<a>{SsnDigit}(?: ?{SsnDigit}){{2}})[ ]{{0,2}}{SsnDash}[ ]{{0,2}}(?<g>{SsnDigit} ?{SsnDigit})[ ]{{0,2}}{SsnDash}[ ]{{0,2}}(?<s>{SsnDigit}(?: ?{SsnDigit}){{3}})(?!\d)(?![-–—−‐‑]\d)",
        Opts
    );
    static readonly Regex SsnSpacedRx = new(
        // OCR spells it with single spaces; require spaces between all three groups so a card number
        // with spaces (4-digit groups) and a phone number (3-3-4) never match.
        @"(?<![\d-])(?<a>\d{3})[ ]+(?<g>\d{2})[ ]+(?<s>\d{4})(?![\d-])",
        Opts
    );
    /// <summary>
    /// Plain digits only, with no look-alikes; AddSsn keeps a hit only when an SSN label ends
    /// within 80 characters before it.
    /// </summary>
    static readonly Regex SsnBareRx = new(
        // Bare 9-digit / 3-2-4 with dashes: SSN-shaped at all, so only legitimate if SSN is told about.
        @"(?<![\d-])\d{3}[ -]?\d{2}[ -]?\d{4}(?![\d-])",
        Opts
    );
    /// <summary>
    /// Its hits serve twice: any hit at all lets PlausibleSsn skip its range checks for the whole
    /// page, and their positions decide which bare runs sit close enough behind a label.
    /// </summary>
    static readonly Regex SsnContextRx = new(
        @"social[ ]+security|\bSSN\b|\bSS[ ]?#|\bITIN\b|taxpayer[ ]+identification",
        Opts
    );

    /// <summary>
    /// Runs the three SSN patterns in turn; the same number can be added by more than one of them,
    /// and the overlap pass in Find keeps a single span.
    /// </summary>
    static void AddSsn(List<SensitiveMatch> all, string text)
    {
        var contextHits = SsnContextRx.Matches(text);
        var pageMentionsSsn = contextHits.Count > 0;

        // For "931–76 - 53 93" the groups join to "9317653 93": no letters and nine digits pass
        // MostlyDigits, the digits become "931765393", and the 76 group makes it plausible even
        // with no label.
        foreach (Match m in SsnDashedRx.Matches(text))
        {
            var whole = m.Groups["a"].Value + m.Groups["g"].Value + m.Groups["s"].Value;
            if (!MostlyDigits(whole.Replace(" ", "")))
                continue;
            var digits = SsnDigitsOf(whole);
            // Confirms the mapped value is nine digits before PlausibleSsn slices it into three
            // groups.
            if (digits.Length != 9 || !digits.All(char.IsDigit))
                continue;
            if (!PlausibleSsn(digits, true, pageMentionsSsn))
                continue;
            all.Add(new SensitiveMatch(SensitiveKind.Ssn, m.Index, m.Length));
        }

        foreach (Match m in SsnSpacedRx.Matches(text))
        {
            // Plain digits need no mapping; passing dashed=false means a 9xx number is kept here
            // only when the page names an SSN or ITIN.
            if (!PlausibleSsn(m.Groups["a"].Value + m.Groups["g"].Value + m.Groups["s"].Value, false, pageMentionsSsn))
                continue;
            all.Add(new SensitiveMatch(SensitiveKind.Ssn, m.Index, m.Length));
        }

        // Every bare hit is tested against all label hits, so a label that comes after the number,
        // or ends more than 80 characters before it, does not unlock it.
        foreach (Match m in SsnBareRx.Matches(text))
        {
            // Redact a bare 3-2-4 only when a label ends at most 80 characters before it.
            if (!contextHits.Cast<Match>().Any(c => c.Index + c.Length <= m.Index && m.Index - (c.Index + c.Length) <= 80))
                continue;
            all.Add(new SensitiveMatch(SensitiveKind.Ssn, m.Index, m.Length));
        }
    }

    // For a field declared to hold an SSN: the whole value must be the dashed digit shape with
    // mostly real digits, or else a plain 3-2-4 digit run.
    internal static bool LooksLikeSsn(string value)
    {
        value = value.Trim();
        var m = SsnDashedRx.Match(value);
        // The match must span the whole trimmed value, not just occur in it; neither path here
        // applies PlausibleSsn, so zero groups or a 9xx area still count.
        if (m.Success && m.Index == 0 && m.Length == value.Length)
            return MostlyDigits((m.Groups["a"].Value + m.Groups["g"].Value + m.Groups["s"].Value).Replace(" ", ""));
        // This fallback is built on each call, has no IgnoreCase and accepts no look-alikes, so
        // "O12-34-5678" passes only through the dashed branch above.
        return Regex.IsMatch(value, @"^\d{3}[ -]?\d{2}[ -]?\d{4}$");
    }

    /// <summary>
    /// Records only the span of the group named "n", so the label that led to a hit stays readable;
    /// a regex with no such group, or a hit the optional accept filter rejects, adds nothing.
    /// </summary>
    static void AddGroup(List<SensitiveMatch> into, Regex rx, string text, SensitiveKind kind, Func<Group, bool> accept = null)
    {
        foreach (Match m in rx.Matches(text))
        {
            var n = m.Groups["n"];
            if (n.Success && (accept == null || accept(n)))
                into.Add(new SensitiveMatch(kind, n.Index, n.Length));
        }
    }

    /// <summary>
    /// Records the entire match, for patterns with no label to keep visible.
    /// </summary>
    static void AddWhole(List<SensitiveMatch> into, Regex rx, string text, SensitiveKind kind)
    {
        foreach (Match m in rx.Matches(text))
            into.Add(new SensitiveMatch(kind, m.Index, m.Length));
    }

    // --- Phone numbers (NANP, with or without separators / country code) ---
    static readonly Regex PhoneRx = new(
        @"(?<!\d)(?:\+?1[ .-]?)?(?:\(\d{3}\)|\d{3})[ .-]?\d{3}[ .-]?\d{4}(?!\d)",
        Opts
    );

    // --- Email addresses ---
    static readonly Regex EmailRx = new(
        @"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}",
        Opts
    );

    // --- Payment card numbers (13-19 digits, Luhn-checked) ---
    static readonly Regex CardRx = new(
        @"(?<!\d)(?:\d[ -]?){12,18}\d(?!\d)",
        Opts
    );

    // --- Date of birth (labelled) ---
    static readonly Regex DobRx = new(
        @"(?:\bDOB|\bD\.O\.B\.?|\bdate[ ]*of[ ]*birth|\bbirth[ ]?date|\bborn)"
            + @"(?:[ \t]+on)?(?:[ \t]*\((?:mm|dd|yyyy|yy|m|d)(?:[/\-. ](?:mm|dd|yyyy|yy|m|d)){1,2}\))?"
            // the value follows the label after optional punctuation and spaces, on the same line
            // or on the next one.
            + @"[ \t]*[:\-]?[ \t]*(?:\r?\n[ \t]*)?"
            + @"(?<d>\d{1,2}[/\-. ]\d{1,2}[/\-. ]\d{2,4}|"
            + $@"{Month}[ ]+\d{{1,2}}(?:st|nd|rd|th)?,?[ ]+\d{{4}}|"
            + $@"\d{{1,2}}(?:st|nd|rd|th)?[ ]+{Month},?[ ]+\d{{4}})",
        Opts
    );

    /// <summary>
    /// Two-digit strings compared with the first two characters of an unlabelled NN-NNNNNNN hit; a
    /// hit whose prefix is not listed is dropped, while labelled hits skip this check.
    /// </summary>
    static readonly HashSet<string> EinPrefixes = new(
        ("01 02 03 04 05 06 10 11 12 13 14 15 16 20 21 22 23 24 25 26 27 30 31 32 33 "
            + "34 35 36 37 38 39 40 41 42 43 44 45 46 47 48 50 51 52 53 54 55 56 57 58 "
            + "59 60 61 62 63 64 65 66 67 68 71 72 73 74 75 76 77 80 81 82 83 84 85 86 "
            + "87 88 90 91 92 93 94 95 98 99").Split(' ')
    );

    // EIN: NN-NNNNNNN with a real IRS campus prefix. We also accept the number, dashed or not,
    // when an "EIN"/"TIN" label precedes it.
    static readonly Regex EinRx = new(
        @"(?<![\d-])(?<n>\d{2}-\d{7})(?![\d-])",
        Opts
    );
    /// <summary>
    /// The dash is optional here because the label vouches for the number, so a labelled nine-digit
    /// run is taken as an EIN too.
    /// </summary>
    static readonly Regex EinLabelledRx = new(
        @"(?:\bEIN\b|\bTIN\b|employer[ ]+identification(?:[ ]+(?:number|no\.?|num\.?))?"
            + @"|federal[ ]+(?:tax[ ]+)?(?:id|identification)|tax[ ]+id(?:entification)?(?:[ ]+(?:number|no\.?))?)"
            + @"[ \t]*(?:number|no\.?|#)?[ \t]*[:#\-]?[ \t]*(?<n>\d{2}-?\d{7})(?!\d)",
        Opts
    );

    // Routing / ABA: a 9-digit transit number behind a label.
    // Bare, a nine-digit run is too generic to redact blindly, so the label is required.
    static readonly Regex RoutingRx = new(
        @"(?:\brouting(?:[ ]+(?:number|no\.?|num\.?|transit))?|\bABA(?:[ ]+(?:number|no\.?|routing))?|\bRTN\b"
            + @"|\btransit[ ]+number)[ \t]*(?:number|no\.?|#)?[ \t]*[:#\-]?[ \t]*(?<n>\d{9})(?!\d)",
        Opts
    );

    // Bank account number: a labelled run of 6-17 digits (optionally space/hyphen separated).
    static readonly Regex AccountRx = new(
        @"\b(?:acct|account|a/c)\b\.?[ \t]*(?:number|no\.?|num\.?|#)?[ \t]*[:#\-]?[ \t]*(?<n>\d(?:[ -]?\d){5,16})(?!\d)",
        Opts
    );

    // Driver's licence / state ID: a labelled code - optionally preceded by the issuing state's two-letter
    // code - of 6-15 digits with up to two leading letters. State formats vary widely, so the label is
    // required ("CA AB123456" is allowed; free text is not swallowed). The bare token "ID" only counts
    // next to a number cue ("ID #", "ID no.", "ID number").
    static readonly Regex LicenseRx = new(
        @"(?:driver[ ]*[/\\][ ]*ID|driver[’']?s?[ ]+(?:ID|licen[sc]e)|\bDLN?\b|\blicen[sc]e|\bstate[ ]+ID|\bID(?=[ ]*(?:number|no\b|num\b|#)))"
            + @"[ \t]*(?:number|no\.?|num\.?|#)?[ \t]*[:#\-]?[ \t]*(?:[A-Z]{2}[ \t]+)?(?<n>[A-Z]{0,2}\d(?:[ -]?\d){5,14})(?!\d)",
        Opts
    );

    // Passport number: labelled, 6-9 alphanumerics.
    static readonly Regex PassportRx = new(
        @"\bpassport\b[ \t]*(?:number|no\.?|num\.?|#)?[ \t]*[:#\-]?[ \t]*(?<n>(?=[A-Z0-9]{6,9}(?![A-Z0-9]))[A-Z0-9]*\d[A-Z0-9]*)",
        Opts
    );

    // Street address: a house number, an optional direction, one to four capitalised words or ordinals,
    // a street type word, optionally a trailing direction, an apartment/suite and a "City, ST 12345" tail.
    // Matched case-sensitively so ordinary lower-case words are not taken for street names.
    // PO boxes are matched separately.
    const string StreetSuffixes =
        "Street|Avenue|Road|Boulevard|Drive|Lane|Court|Circle|Place|Way|Parkway|Terrace|Trail|Highway|Square|Alley|Pike|Route|St|Ave|Rd|Blvd|Dr|Ln|Ct|Cir|Pl|Pkwy|Ter|Trl|Hwy|Sq|Rte";
    /// <summary>
    /// Capitalised spellings are listed because the street pattern is case-sensitive.
    /// </summary>
    const string Directional = "(?:NE|NW|SE|SW|N|S|E|W|North|South|East|West|NORTH|SOUTH|EAST|WEST)";
    /// <summary>
    /// Each suffix appears as written and in capitals, so "St" and "ST" both match under the
    /// case-sensitive street pattern; Distinct drops repeats for any suffix already written in
    /// capitals.
    /// </summary>
    static readonly string StreetSuffixAlternation = string.Join(
        "|",
        StreetSuffixes
            .Split('|')
            .SelectMany(x => new[] { x, x.ToUpperInvariant() })
            .Distinct()
    );
    /// <summary>
    /// The word group is lazy, so the fewest capitalised words before a suffix are taken; the
    /// apartment part and the "City, ST 12345" tail are optional, and the city may start on the
    /// next line.
    /// </summary>
    static readonly Regex StreetAddressRx = new(
        @"(?<![\w#])\d{1,6}[A-Z]?"
            + @"[ ]+"
            + $@"(?:{Directional}\.?"
            + @"[ ]+)?"
            + $@"(?:(?:[A-Z][A-Za-z0-9.'’-]*|\d{{1,3}}(?:st|nd|rd|th|ST|ND|RD|TH))[ ]+){{1,4}}?"
            + $@"(?:{StreetSuffixAlternation})\b\.?"
            + $@"(?:[ ]+{Directional}\b\.?)?"
            + @"(?:,?[ ]+(?:Apt|APT|Apartment|APARTMENT|Suite|SUITE|Ste|STE|Unit|UNIT|Room|Rm|#)\.?[ ]*[A-Za-z0-9-]+)?"
            + @"(?:,?[ ]*\n?[ ]*[A-Z][A-Za-z.'’-]*(?:[ ]+[A-Z][A-Za-z.'’-]*){0,3},?[ ]+[A-Z]{2}[ ]+\d{5}(?:-\d{4})?)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Uses Opts, so the box label matches in any case.
    /// </summary>
    static readonly Regex PoBoxRx = new(
        @"\bP\.?[ ]?O\.?[ ]+Box[ ]+\d{1,6}\b",
        Opts
    );

    // Medical record / patient number: a labelled alphanumeric ID.
    static readonly Regex MrnRx = new(
        @"(?:\bMRN\b|\bMR[ ]?#|medical[ ]+records?(?:[ ]+(?:number|no\.?|num\.?|#))?"
            + @"|chart[ ]+(?:number|no\.?|num\.?|#)|patient[ ]+(?:id|number|no\.?|num\.?|#))"
            + @"[ \t]*(?:number|no\.?|num\.?|#)?[ \t]*[:#\-]?[ \t]*(?<n>(?=[A-Z0-9-]*\d)[A-Z0-9][A-Z0-9-]{3,14})(?![A-Z0-9])",
        Opts
    );

    // Prescription number: a labelled alphanumeric.
    static readonly Regex RxRx = new(
        @"\b(?:prescription|Rx)[ ]*(?:number|no\b\.?|num\b\.?|#)"
            + @"[ \t]*[:#\-]?[ \t]*(?<n>(?=[A-Z0-9-]*\d)[A-Z0-9][A-Z0-9-]{3,14})(?![A-Z0-9])",
        Opts
    );

    // Health-plan beneficiary identifier: a labelled member/beneficiary/policy ID. A bare label is too generic
    // ("Insurance: BlueCross"), so the label must be followed by an id word or a number token.
    static readonly Regex PlanIdRx = new(
        @"\b(?:member|subscriber|insurance|insured|beneficiary|policy|medicaid|medicare|health[ ]+plan)"
            + @"[ ]+(?:id|identification|number|no\.?|num\.?|#)"
            + @"(?:[ ]+(?:number|no\.?|num\.?|#))?[ \t]*[:#\-]?[ \t]*(?<n>(?=[A-Z0-9-]*\d)[A-Z0-9][A-Z0-9-]{4,18})(?![A-Z0-9])",
        Opts
    );

    // Medicare Beneficiary Identifier: 11 characters such as 1EG4-TE5-MK72, dashes optional;
    // the excluded letters are S, L, O, I, B, Z.
    static readonly Regex MbiRx = new(
        @"(?<![A-Z0-9])(?<n>[1-9][AC-HJKMNP-RT-Y][AC-HJKMNP-RT-Y0-9][0-9]-?"
            + @"[AC-HJKMNP-RT-Y][AC-HJKMNP-RT-Y0-9][0-9]-?[AC-HJKMNP-RT-Y]{2}[0-9]{2})(?![A-Z0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    // Card verification code: a 3-4 digit CVV/CVC/CSC, only when explicitly labelled.
    static readonly Regex CvvRx = new(
        @"(?:\bCVV2?\b|\bCVC2?\b|\bCSC\b|\bCID\b|\bCAV2?\b|card[ ]+(?:verification|security)[ ]+(?:code|value|number)|security[ ]+code)"
            + @"[ \t]*(?:code|value|number|no\.?|#)?[ \t]*[:#\-]?[ \t]*(?<n>\d{3,4})(?!\d)",
        Opts
    );

    // Card expiry: MM/YY or MM/YYYY. A bare month/year pair is far too common on records ("Jan 25"), so the
    // value is only accepted when labelled, or when it comes straight after a detected card number.
    const string ExpiryValue = @"(?<n>(?:0?[1-9]|1[0-2])[ ]?[/\-][ ]?(?:\d{4}|\d{2}))(?!\d)";
    /// <summary>
    /// Only the value group is redacted; the month must be 1-12 with or without a leading zero, so
    /// "Exp 13/25" is not taken.
    /// </summary>
    static readonly Regex ExpiryLabelledRx = new(
        @"(?:\bexp(?:iry|iration|ires)?\b\.?(?:[ ]+date)?|valid[ ]+(?:thru|through|until)|good[ ]+(?:thru|through))"
            + @"[ \t]*[:#\-]?[ \t]*" + ExpiryValue,
        Opts
    );
    /// <summary>
    /// \G pins the match to the position Find passes in, right after a card number, so at most
    /// twelve non-digit characters on the same line may come between; unlike the labelled form, the
    /// month needs two digits.
    /// </summary>
    static readonly Regex ExpiryAfterCardRx = new(
        @"\G[^\d\n]{0,12}?(?<n>(?:0[1-9]|1[0-2])[ ]?[/\-][ ]?(?:\d{4}|\d{2}))(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    // Full magnetic-stripe track data (Track 1: %B PAN ^ NAME ^ EXPY ..., Track 2: ;PAN=EXPY ...).
    static readonly Regex Track1Rx = new(
        @"%B\d{13,19}\^[^\^\n]{2,26}\^\d{4}[^\n?]{0,70}\??",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );
    /// <summary>
    /// The lookbehind keeps a semicolon that ends a word from being read as the start of track
    /// data.
    /// </summary>
    static readonly Regex Track2Rx = new(
        @"(?<!\w);\d{13,19}=\d{4}[0-9=]{0,40}\??",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    // Fax number: a labelled telephone number.
    static readonly Regex FaxRx = new(
        @"(?:\bfax(?:[ ]+(?:number|no\.?|num\.?|#))?|\bfacsimile|\bF(?=[ ]?:))"
            + @"[ \t]*[:#\-]?[ \t]*(?<n>(?:\+?1[ .-]?)?(?:\(\d{3}\)|\d{3})[ .-]?\d{3}[ .-]?\d{4})(?!\d)",
        Opts
    );

    // Web URLs, and IP addresses.
    static readonly Regex UrlRx = new(
        @"(?<![\w@.])(?:(?:https?|ftp)://|www\.)[^\s<>""']*[^\s<>""'.,;:!?)\]}]",
        Opts
    );
    /// <summary>
    /// Matches 0-255 without leading zeros, so "256" or "01" cannot form an octet.
    /// </summary>
    const string Octet = @"(?:25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)";
    /// <summary>
    /// The lookarounds refuse a dotted run that goes on, so a five-part string such as "1.2.3.4.5"
    /// yields no address.
    /// </summary>
    static readonly Regex Ipv4Rx = new(
        @"(?<![\d.])" + Octet + @"(?:\." + Octet + @"){3}(?!\d)(?!\.\d)",
        Opts
    );
    /// <summary>
    /// Only the full eight-group form is recognised; an address written with "::" does not match.
    /// </summary>
    static readonly Regex Ipv6Rx = new(
        @"(?<![0-9A-F:])(?:[0-9A-F]{1,4}:){7}[0-9A-F]{1,4}(?![0-9A-F:])",
        Opts
    );

    // Ages 90+ (HIPAA age-90 rule): 90-149 with a unit, or a labelled age. Digit runs adjacent to
    // currency, percentage, or another decimal digit are excluded so amounts are never read as ages.
    static readonly Regex AgeUnitRx = new(
        @"(?<![\d.$,/-])(?<n>9\d|1[0-4]\d)(?![\d,%]|\.\d)"
            + @"(?=[ ]?-?[ ]?(?:years?|yrs?)[ -]?old\b|[ ]?y/?o\b)",
        Opts
    );
    /// <summary>
    /// Takes "age" or "aged" with an optional colon or dash, so "Age: 93" yields "93"; a following
    /// percent sign, digit or decimal part rules it out.
    /// </summary>
    static readonly Regex AgeLabelledRx = new(
        @"\bage[d]?[ \t]*[:\-]?[ \t]*(?<n>9\d|1[0-4]\d)(?![\d%]|\.\d)",
        Opts
    );

    // ZIP code: a 5-digit US ZIP (optionally ZIP+4), accepted when it directly follows a
    // two-letter state code, or when it follows a "ZIP"/"postal code" label.
    const string States =
        "AL|AK|AZ|AR|CA|CO|CT|DE|DC|FL|GA|HI|ID|IL|IN|IA|KS|KY|LA|ME|MD|MA|MI|MN|MS|MO|MT|NE|NV|NH|NJ|NM|NY|NC|ND|OH|OK|OR|PA|RI|SC|SD|TN|TX|UT|VT|VA|WA|WV|WI|WY|PR|VI|GU|AS|MP";
    /// <summary>
    /// Case-sensitive, so only capitalised state codes count and the word "in" before five digits
    /// is not read as IN; only the ZIP itself is redacted.
    /// </summary>
    static readonly Regex ZipAfterStateRx = new(
        $@"(?<![A-Za-z])(?:{States})"
            + @"\.?,?[ ]+(?<n>\d{5}(?:-\d{4})?)(?![\d-])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );
    /// <summary>
    /// Uses Opts, so "ZIP" and "zip" both work; only the code is redacted.
    /// </summary>
    static readonly Regex ZipLabelledRx = new(
        @"\b(?:zip(?:[ ]*code)?|postal[ ]+code)\b[ \t]*[:#\-]?[ \t]*(?<n>\d{5}(?:-\d{4})?)(?![\d-])",
        Opts
    );

    // Spelled-out dates ("Jan 15, 1980") and all-digit dates ("1/15/1980", "1980-01-15") with all-dates on.
    const string MonthName =
        "(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|June?|July?|Aug(?:ust)?|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?)";
    /// <summary>
    /// Accepts any one- or two-digit pair; Find decides whether the pair can be a month and a day.
    /// The guards stop it starting or ending inside a decimal or a longer slash or dash chain.
    /// </summary>
    static readonly Regex NumericDateRx = new(
        @"(?<![\d/.\-])(?<a>\d{1,2})[/.\-](?<b>\d{1,2})[/.\-](?<y>\d{4}|\d{2})(?![\d/\-]|\.\d)",
        Opts
    );
    /// <summary>
    /// Month and day ranges are checked in the pattern itself, and years are limited to 1900-2099.
    /// </summary>
    static readonly Regex IsoDateRx = new(
        @"(?<![\d/.\-])(?<y>(?:19|20)\d{2})-(?<m>0[1-9]|1[0-2])-(?<d>0[1-9]|[12]\d|3[01])(?![\d\-])",
        Opts
    );
    /// <summary>
    /// Three shapes: month then day with an optional year, day then month with an optional year,
    /// and month then year; month names must be capitalised, and overlaps between shapes, such as
    /// the second and third on "15 Jan 1980", are settled in the overlap pass.
    /// </summary>
    static readonly Regex[] WordDateRx =
    [
        new(@"(?<![A-Za-z])" + MonthName + @"\.?[ ]+\d{1,2}(?:st|nd|rd|th)?(?:,?[ ]+(?:19|20)\d{2})?(?!\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new(@"(?<![\dA-Za-z])\d{1,2}(?:st|nd|rd|th)?[ ]+" + MonthName + @"\b\.?(?:,?[ ]+(?:19|20)\d{2})?(?!\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new(@"(?<![A-Za-z])" + MonthName + @"\.?,?[ ]+(?:19|20)\d{2}(?!\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant),
    ];

    /// <summary>
    /// Returns the sensitive spans in the text for every kind enabled in the options, plus the
    /// custom terms and any extra matches supplied, with overlapping spans resolved and the
    /// result ordered by position.
    /// </summary>
    public static List<SensitiveMatch> Find(string text, FindOptions options, IEnumerable<SensitiveMatch> extraMatches = null)
    {
        // A fresh list per call; only the static patterns are shared between calls.
        var all = new List<SensitiveMatch>();
        // Returns before options or extraMatches are read, so extra matches are dropped for null
        // or empty text too.
        if (string.IsNullOrEmpty(text))
            return all;

        if (options.Ssn)
            AddSsn(all, text);

        if (options.CreditCard)
        {
            // The kept span includes any spaces or dashes between digits, while the Luhn test sees
            // only the digits.
            foreach (Match m in CardRx.Matches(text))
            {
                var digits = new string(m.Value.Where(char.IsDigit).ToArray());
                var count = digits.Length;
                if (count >= 13 && count <= 19 && PassesLuhn(digits))
                    all.Add(new SensitiveMatch(SensitiveKind.CreditCard, m.Index, m.Length));
            }
        }

        if (options.Email)
            foreach (Match m in EmailRx.Matches(text))
                all.Add(new SensitiveMatch(SensitiveKind.Email, m.Index, m.Length));

        if (options.Phone)
            foreach (Match m in PhoneRx.Matches(text))
                all.Add(new SensitiveMatch(SensitiveKind.Phone, m.Index, m.Length));

        if (options.DateOfBirth)
            foreach (Match m in DobRx.Matches(text))
            {
                // Only the date group is redacted, so the label stays readable.
                var d = m.Groups["d"];
                all.Add(new SensitiveMatch(SensitiveKind.DateOfBirth, d.Index, d.Length));
            }

        if (options.Ein)
        {
            // Unlabelled NN-NNNNNNN hits are kept only with a listed prefix; labelled hits are
            // then added without it, and duplicates collapse in the overlap pass.
            AddGroup(
                all,
                EinRx,
                text,
                SensitiveKind.Ein,
                g => g.Value.Length >= 2 && EinPrefixes.Contains(g.Value[..2])
            );
            AddGroup(all, EinLabelledRx, text, SensitiveKind.Ein);
        }

        if (options.RoutingNumber)
            AddGroup(all, RoutingRx, text, SensitiveKind.RoutingNumber);

        if (options.BankAccount)
            AddGroup(all, AccountRx, text, SensitiveKind.BankAccount);

        if (options.DriversLicense)
            AddGroup(all, LicenseRx, text, SensitiveKind.DriversLicense);

        if (options.Passport)
            AddGroup(all, PassportRx, text, SensitiveKind.Passport);

        if (options.Address)
        {
            AddWhole(all, StreetAddressRx, text, SensitiveKind.Address);
            AddWhole(all, PoBoxRx, text, SensitiveKind.Address);
        }

        if (options.CardTrackData)
        {
            AddWhole(all, Track1Rx, text, SensitiveKind.CardTrackData);
            AddWhole(all, Track2Rx, text, SensitiveKind.CardTrackData);
        }

        if (options.CardCvv)
            AddGroup(all, CvvRx, text, SensitiveKind.CardCvv);

        if (options.CardExpiry)
        {
            AddGroup(all, ExpiryLabelledRx, text, SensitiveKind.CardExpiry);
            // Card numbers are found again here rather than reused, so an expiry right after a
            // card is found even when card-number redaction is off.
            foreach (Match m in CardRx.Matches(text))
            {
                var digits = new string(m.Value.Where(char.IsDigit).ToArray());
                var count = digits.Length;
                if (count < 13 || count > 19 || !PassesLuhn(digits))
                    continue;
                // Searching from the card's end, where \G anchors, means only an expiry that
                // follows the card directly is taken.
                var after = ExpiryAfterCardRx.Match(text, m.Index + m.Length);
                if (after.Success)
                {
                    var n = after.Groups["n"];
                    all.Add(new SensitiveMatch(SensitiveKind.CardExpiry, n.Index, n.Length));
                }
            }
        }

        if (options.Mrn)
            AddGroup(all, MrnRx, text, SensitiveKind.Mrn);
        if (options.RxNumber)
            AddGroup(all, RxRx, text, SensitiveKind.RxNumber);
        if (options.HealthPlanId)
        {
            AddGroup(all, PlanIdRx, text, SensitiveKind.HealthPlanId);
            // The MBI pattern needs no label; its letter classes and case-sensitivity keep it
            // narrow.
            AddGroup(all, MbiRx, text, SensitiveKind.HealthPlanId);
        }
        if (options.Fax)
            AddGroup(all, FaxRx, text, SensitiveKind.Fax);

        if (options.Url)
            AddWhole(all, UrlRx, text, SensitiveKind.Url);

        if (options.IpAddress)
        {
            AddWhole(all, Ipv4Rx, text, SensitiveKind.IpAddress);
            AddWhole(all, Ipv6Rx, text, SensitiveKind.IpAddress);
        }

        if (options.AgeOver89)
        {
            // For "patient is 92 y/o" the unit pattern yields just "92"; an amount such as "$95"
            // is blocked by the dollar sign in its lookbehind.
            AddGroup(all, AgeUnitRx, text, SensitiveKind.AgeOver89);
            AddGroup(all, AgeLabelledRx, text, SensitiveKind.AgeOver89);
        }

        if (options.AllDates)
        {
            // For "13/05/2020", 13 cannot be a month but can be a day, so the day-first reading
            // keeps it; "13/13/2020" fits neither reading and is skipped.
            foreach (Match m in NumericDateRx.Matches(text))
            {
                var v1 = int.Parse(m.Groups["a"].Value);
                var v2 = int.Parse(m.Groups["b"].Value);
                var validMonthFirst = v1 >= 1 && v1 <= 12 && v2 >= 1 && v2 <= 31;
                var validDayFirst = v1 >= 1 && v1 <= 31 && v2 >= 1 && v2 <= 12;
                if (validMonthFirst || validDayFirst)
                    all.Add(new SensitiveMatch(SensitiveKind.Date, m.Index, m.Length));
            }
            AddWhole(all, IsoDateRx, text, SensitiveKind.Date);
            foreach (var rx in WordDateRx)
                AddWhole(all, rx, text, SensitiveKind.Date);
        }

        if (options.ZipCode)
        {
            AddGroup(all, ZipAfterStateRx, text, SensitiveKind.ZipCode);
            AddGroup(all, ZipLabelledRx, text, SensitiveKind.ZipCode);
        }

        // --- Custom terms ---
        foreach (var term in options.CustomTerms)
        {
            var trimmed = term.Trim();
            // Blank or whitespace-only terms are skipped, since they would produce a pattern
            // matching nothing useful.
            if (trimmed.Length == 0)
                continue;
            // Splitting on whitespace and joining with \s+ lets a term match across any run of
            // spaces or line breaks, so "blue heron" also finds "Blue\nHeron"; Regex.Escape makes
            // characters such as "." literal.
            var escaped = string.Join(@"\s+", trimmed.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape));
            // The \w lookarounds match whole words only and IgnoreCase makes the match case-blind;
            // this pattern is built per term on every call and is not compiled.
            var rx = new Regex(@"(?<!\w)" + escaped + @"(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            foreach (Match m in rx.Matches(text))
                all.Add(new SensitiveMatch(SensitiveKind.CustomTerm, m.Index, m.Length));
        }

        // Extra matches go through the same overlap pass, so they compete with built-in hits by
        // their Kind.
        if (extraMatches != null)
            all.AddRange(extraMatches);

        // Resolve overlaps: taking matches by kind, then by position, drop any that lies wholly
        // inside a match already kept.
        var resolved = new List<SensitiveMatch>();
        // Sorting by Kind follows the enum's numeric order, so equal spans go to the earlier kind;
        // within a kind the earlier start wins, and for equal starts the stable sort keeps
        // insertion order. A match that only partly overlaps a kept one is kept as well, so a
        // short custom term cannot drop the rest of a longer address around it.
        foreach (var m in all.OrderBy(x => x.Kind).ThenBy(x => x.Start))
            if (!resolved.Any(a => a.Start <= m.Start && m.End <= a.End))
                resolved.Add(m);
        // Resolution ran in kind order, so a final sort by Start gives the caller positional
        // order.
        return resolved.OrderBy(m => m.Start).ToList();
    }

    /// <summary>
    /// Luhn check over ASCII digits; for "79927398713" the digits taken from the right, with every
    /// second one doubled, sum to 70, and 70 % 10 == 0, so it passes.
    /// </summary>
    static bool PassesLuhn(string digits)
    {
        var sum = 0;
        // Starts false so the rightmost digit stays as it is; subtracting 9 from a doubled value
        // above 9 equals adding its two digits, so 8 doubled to 16 becomes 7.
        var doubleIt = false;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var d = digits[i] - '0';
            if (doubleIt)
            {
                d *= 2;
                if (d > 9)
                    d -= 9;
            }
            sum += d;
            doubleIt = !doubleIt;
        }
        return sum % 10 == 0;
    }
}
