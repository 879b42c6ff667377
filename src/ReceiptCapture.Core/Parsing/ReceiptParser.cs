/*
 * Builds a draft expense record from raw receipt text by splitting it into trimmed, non-empty
 * lines and running independent finders over them for the total, tax, vendor and date, plus a
 * keyword scorer for the category. All state is in static read-only regexes, so every call is
 * independent. Amount parsing feeds the total, the tax and the vendor filter. Date parsing is
 * shared by the date finder and the vendor filter. The total is found before the tax because a tax
 * value not below the total is dropped.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ReceiptCapture.Core.Parsing;

/// <summary>
/// Best-effort extraction of an expense draft from scanned receipt text.
/// Pure functions and compiled regexes. Every field is optional: when we are not sure
/// we leave it blank rather than guessing.
/// </summary>
public static class ReceiptParser
{
    /// <summary>
    /// CultureInvariant keeps IgnoreCase folding the same whatever the current culture is.
    /// </summary>
    private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    // Whole units and cents come as separate named groups. Grouping separator is a comma,
    // decimal separator is a dot. Percentages are not amounts.
    private static readonly Regex AmountRx = new(
        @"(?<![\d.,])(?:[$€£]\s*)?(?<int>\d{1,3}(?:,\d{3})+|\d+)\.(?<frac>\d{2})(?!\d)(?!\.\d)(?!\s*%)",
        Opts);

    /// <summary>
    /// A strong phrase outranks a bare "total", and FindTotal checks this regex first, so a line
    /// matching it is never treated as a plain total line.
    /// </summary>
    private static readonly Regex StrongTotalRx = new(@"\b(balance\s+due|amount\s+due|total\s+due|grand\s+total|total\s+amount|amount\s+payable|total\s+payable)\b", Opts);
    private static readonly Regex TotalRx = new(@"\btotal\b", Opts);
    /// <summary>
    /// Excludes lines such as "SUBTOTAL", "Total Savings" or "Item Total" that contain the word
    /// total but carry some other figure.
    /// </summary>
    private static readonly Regex NotATotalRx = new(@"\b(sub\s*-?\s*total|total\s+(tax|savings|saved|discount|items?|qty|quantity|points)|(tax|item|items)\s+total)\b", Opts);
    // Paid or card lines: used as the total only when no total line is found.
    private static readonly Regex PaidRx = new(@"\b(amount\s+paid|total\s+paid|visa|mastercard|master\s+card|amex|discover|debit|credit\s+card)\b", Opts);
    /// <summary>
    /// NotATaxRx vetoes any matching line, so "Tax ID 12.34" never counts as tax.
    /// </summary>
    private static readonly Regex TaxRx = new(@"\b(sales\s+tax|tax|vat|gst|hst|pst)\b", Opts);
    private static readonly Regex NotATaxRx = new(@"\b(tax\s+(id|invoice|number|no|reg\w*|exempt)|pre-?\s?tax|before\s+tax|excl\w*\s+tax|total\s+tax\s+and)\b", Opts);

    // ISO first so it is never mistaken for month/day.
    private static readonly Regex IsoDateRx = new(@"\b(?<y>(?:19|20)\d{2})[-/.](?<m>\d{1,2})[-/.](?<d>\d{1,2})\b", Opts);
    /// <summary>
    /// Matches month-first, day-first and 2-digit-year forms alike, and DatesIn decides the order.
    /// </summary>
    private static readonly Regex NumericDateRx = new(@"\b(?<a>\d{1,2})[/\-.](?<b>\d{1,2})[/\-.](?<y>\d{4}|\d{2})\b", Opts);
    private static readonly Regex MonthFirstDateRx = new(@"\b(?<mon>" + MonthNames + @")\.?\s+(?<d>\d{1,2})(?:st|nd|rd|th)?,?\s+(?<y>\d{4})\b", Opts);
    private static readonly Regex DayFirstDateRx = new(@"\b(?<d>\d{1,2})(?:st|nd|rd|th)?\s+(?<mon>" + MonthNames + @")\.?,?\s+(?<y>\d{4})\b", Opts);

    // "DATE:" should win over "DUE DATE".
    private static readonly Regex DateWordRx = new(@"\bdate\b", Opts);
    /// <summary>
    /// Used only to demote dates on lines that also contain the word "due".
    /// </summary>
    private static readonly Regex DueRx = new(@"\bdue\b", Opts);

    /// <summary>
    /// "June?" accepts Jun and June, and "Sep(?:t(?:ember)?)?" accepts Sep, Sept and September;
    /// MonthNumber then maps any of them by its first three letters.
    /// </summary>
    private const string MonthNames = @"Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|June?|July?|Aug(?:ust)?|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?";

    // A labelled "Vendor: ACME" style line is the most reliable signal there is.
    private static readonly Regex VendorFromRx = new(@"^\s*(?:from|vendor|supplier|seller|billed\s+by|sold\s+by)\s*[:\-]\s*(?<v>.+)$", Opts);
    // Lines that can never be the merchant name.
    private static readonly Regex VendorSkipRx = new(@"\b(receipt|invoice|order|tel|telephone|phone|fax|www|http|welcome|thank|date|time|cashier|server|table|bill\s+to|ship\s+to|customer|duplicate|copy|statement|page)\b|@", Opts);
    /// <summary>
    /// Treats a line that opens with a number and a word, such as "123 Main St", as an address.
    /// </summary>
    private static readonly Regex StreetAddressRx = new(@"^\d+\s+\w+", Opts);

    /// <summary>
    /// Rules are scored in this order, and only a strictly higher score replaces the leader, so on
    /// a tie the earlier rule wins.
    /// </summary>
    internal static readonly (string Category, Regex Rx)[] CategoryRules =
    {
        ("Meals & Entertainment", new Regex(@"\b(restaurant|cafe|café|coffee|diner|pizza|pizzeria|grill|bistro|burger|bakery|tavern|pub|deli|catering|starbucks|mcdonald'?s|subway|cinema|theater|theatre)\b", Opts)),
        ("Fuel",                  new Regex(@"\b(gas\s+station|fuel|unleaded|diesel|gallons?|shell|exxon|chevron|sunoco|marathon|speedway|bp)\b", Opts)),
        ("Travel",                new Regex(@"\b(uber|lyft|taxi|cab|airline|airlines|airways|hotel|motel|inn|parking|flight|rental\s+car|airport|amtrak|train|toll)\b", Opts)),
        ("Office Supplies",       new Regex(@"\b(staples|office\s+depot|officemax|stationery|toner|printer|ink|paper|envelopes?|folders?)\b", Opts)),
        ("Software & Subscriptions", new Regex(@"\b(subscription|software|license|licence|saas|hosting|domain|cloud|renewal)\b", Opts)),
        ("Groceries",             new Regex(@"\b(grocery|groceries|supermarket|walmart|kroger|aldi|costco|safeway|publix|produce|whole\s+foods)\b", Opts)),
        ("Utilities",             new Regex(@"\b(electric|electricity|utility|utilities|water\s+bill|internet|broadband|telecom|wireless|natural\s+gas)\b", Opts)),
        ("Professional Services", new Regex(@"\b(consulting|consultant|legal|attorney|law\s+office|accounting|accountant|bookkeeping|services\s+rendered|retainer)\b", Opts)),
        ("Equipment",             new Regex(@"\b(equipment|laptop|monitor|keyboard|hardware|machinery|furniture)\b", Opts)),
    };

    public static ParsedReceipt Parse(string text, DateTime? today = null)
    {
        // Null, empty or whitespace-only text yields a receipt with every field blank rather than
        // an exception.
        if (string.IsNullOrWhiteSpace(text))
            return new ParsedReceipt(null, null, null, null, null);

        // Callers can pin the reference day; it bounds which dates count as valid and not in the
        // future.
        DateTime now = today ?? DateTime.Today;
        // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF, and the Where
        // drops lines that were only whitespace before trimming.
        string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToArray();

        decimal? total = FindTotal(lines);
        decimal? tax = FindTax(lines, total);
        string? vendor = FindVendor(lines, now);
        DateTime? date = FindDate(lines, now);
        // Category scoring uses the full raw text, not the lines, plus the vendor found above.
        string? category = GuessCategory(text, vendor);
        return new ParsedReceipt(vendor, date, total, tax, category);
    }

    /// <summary>
    /// Every match becomes decimal units and cents with commas removed, e.g. "$1,234.56" gives
    /// "1234" and "56", parsed as 1234.56. The regex rejects "8.25%", a value inside a longer
    /// number, and anything without exactly two decimals.
    /// </summary>
    public static List<decimal> AmountsIn(string line)
    {
        var amounts = new List<decimal>();
        foreach (Match m in AmountRx.Matches(line))
        {
            string number = m.Groups["int"].Value.Replace(",", "") + "." + m.Groups["frac"].Value;
            if (decimal.TryParse(number, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
                amounts.Add(value);
        }
        return amounts;
    }

    /// <summary>
    /// Total: prefer lines that actually say total, since a receipt also carries tax,
    /// change and per-line amounts and the biggest number on the page is usually the
    /// total but not always.
    /// </summary>
    private static decimal? FindTotal(string[] lines)
    {
        // Each tier keeps only its last hit. The tiers are then consulted in order strong, plain,
        // paid, and the largest amount anywhere is the last resort.
        decimal? strong = null, plain = null, paid = null;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (StrongTotalRx.IsMatch(line))
            {
                decimal? v = AmountOnOrAfter(lines, i);
                // BALANCE/AMOUNT DUE: the last one wins. A zero balance only says a paid
                // receipt owes nothing, so it is not the total.
                if (v is > 0) strong = v;
            }
            else if (TotalRx.IsMatch(line) && !NotATotalRx.IsMatch(line))
            {
                decimal? v = AmountOnOrAfter(lines, i);
                if (v != null) plain = v;
            }
            else if (PaidRx.IsMatch(line))
            {
                decimal? v = AmountOnOrAfter(lines, i);
                if (v != null) paid = v;                   // latest PAID wins
            }
        }
        // Example: "TOTAL 18.40" followed by "VISA 20.00" returns 18.40, because the paid tier is
        // used only when no total line yields an amount.
        if (strong != null) return strong;
        if (plain != null) return plain;
        if (paid != null) return paid;
        var all = lines.SelectMany(AmountsIn).ToList();
        return all.Count > 0 ? all.Max() : null;
    }

    /// <summary>
    /// The amount on a labelled line, or else on the next line when that line is
    /// little more than a number. Beyond that we would be guessing: a receipt
    /// item line carries a qty column and a line total too.
    /// </summary>
    private static decimal? AmountOnOrAfter(string[] lines, int i)
    {
        // On a labelled line the last amount wins, e.g. "TOTAL 3 @ 1.50 4.50" gives 4.50, since
        // earlier figures are usually prices or quantities.
        var same = AmountsIn(lines[i]);
        if (same.Count > 0) return same[^1];
        if (i + 1 < lines.Length)
        {
            string next = lines[i + 1];
            int letters = next.Count(char.IsLetter);
            var nextAmounts = AmountsIn(next);
            // The next line counts only if it has at most three letters, so "USD 12.50" qualifies
            // but an item line such as "Milk 2.99" does not.
            if (nextAmounts.Count > 0 && letters <= 3) return nextAmounts[^1];
        }
        return null;
    }

    private static decimal? FindTax(string[] lines, decimal? total)
    {
        // When several tax lines qualify, the last one wins.
        decimal? tax = null;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (!TaxRx.IsMatch(line) || NotATaxRx.IsMatch(line)) continue;
            decimal? value = AmountOnOrAfter(lines, i);
            if (value != null) tax = value;
        }
        // A "tax" figure not below the whole receipt total is a misread, not tax.
        return tax.HasValue && total.HasValue && tax.Value >= total.Value ? null : tax;
    }

    public static DateTime? FindDate(string[] lines, DateTime today)
    {
        // Each date keeps the date-word and due-word flags of its line, and dates stay in reading
        // order so the first qualifying one can win.
        var found = new List<(DateTime Date, bool OnDateLine, bool OnDueLine)>();
        foreach (string line in lines)
        {
            var dates = DatesIn(line, today);
            if (dates.Count == 0) continue;
            bool onDateLine = DateWordRx.IsMatch(line);
            bool onDueLine = DueRx.IsMatch(line);
            foreach (var d in dates) found.Add((d, onDateLine, onDueLine));
        }
        if (found.Count == 0) return null;
        // A dated line that is not a due date first, then any date not on a due line.
        foreach (var f in found) if (f.OnDateLine && !f.OnDueLine) return f.Date;
        foreach (var f in found) if (!f.OnDueLine) return f.Date;
        return found[0].Date;
    }

    private static List<DateTime> DatesIn(string line, DateTime today)
    {
        // Results carry their match index so that dates from the four patterns come out in reading
        // order.
        var results = new List<(int Index, DateTime Date)>();

        foreach (Match m in IsoDateRx.Matches(line))
            if (TryMake(int.Parse(m.Groups["y"].Value), int.Parse(m.Groups["m"].Value), int.Parse(m.Groups["d"].Value), today, out var d))
                results.Add((m.Index, d));

        foreach (Match m in NumericDateRx.Matches(line))
        {
            int a = int.Parse(m.Groups["a"].Value), b = int.Parse(m.Groups["b"].Value);
            int y = NormalizeYear(m.Groups["y"].Value);
            // Month-first is tried before day-first: "03/04/2024" gives March 4, while
            // "25/12/2023" fails as month 25 and falls back to December 25.
            if (TryMake(y, a, b, today, out var d) || TryMake(y, b, a, today, out d))
                results.Add((m.Index, d));
        }

        foreach (Match m in MonthFirstDateRx.Matches(line))
            if (TryMake(int.Parse(m.Groups["y"].Value), MonthNumber(m.Groups["mon"].Value), int.Parse(m.Groups["d"].Value), today, out var d))
                results.Add((m.Index, d));

        foreach (Match m in DayFirstDateRx.Matches(line))
            if (TryMake(int.Parse(m.Groups["y"].Value), MonthNumber(m.Groups["mon"].Value), int.Parse(m.Groups["d"].Value), today, out var d))
                results.Add((m.Index, d));

        // A line with no valid date yields an empty list.
        return results.OrderBy(r => r.Index).Select(r => r.Date).ToList();
    }

    /// <summary>
    /// Two-digit years always map into 2000-2099, e.g. "23" gives 2023.
    /// </summary>
    private static int NormalizeYear(string y) => y.Length == 2 ? 2000 + int.Parse(y) : int.Parse(y);

    private static int MonthNumber(string name)
    {
        string[] months = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };
        // A name that matches no month gives 0, and TryMake then rejects month 0.
        return Array.FindIndex(months, m => name.StartsWith(m, StringComparison.OrdinalIgnoreCase)) + 1;
    }

    private static bool TryMake(int year, int month, int day, DateTime today, out DateTime date)
    {
        date = default;
        // Years before 2000 or more than a year past the reference day are rejected, which also
        // filters number runs that only look like dates.
        if (year < 2000 || year > today.Year + 1) return false;
        if (month is < 1 or > 12) return false;
        // Checking the day against DaysInMonth first means the DateTime constructor never throws;
        // "02/30/2024" fails both orders and yields no date.
        if (day < 1 || day > DateTime.DaysInMonth(year, month)) return false;
        var d = new DateTime(year, month, day);
        // A date one day ahead is still allowed.
        if (d > today.AddDays(1)) return false;        // no future receipts
        date = d;
        return true;
    }

    /// <summary>
    /// Tried in priority order: a labelled vendor line, then a header line near the top.
    /// </summary>
    private static string? FindVendor(string[] lines, DateTime today)
    {
        // A labelled vendor line anywhere in the text beats every header heuristic, as long as its
        // cleaned value has at least two characters.
        foreach (string line in lines)
        {
            var m = VendorFromRx.Match(line);
            if (!m.Success) continue;
            string v = Clean(m.Groups["v"].Value);
            if (v.Length >= 2) return v;
        }

        // The first of the top lines with enough letters that is not mostly digits
        // and not an address, a date, an amount or boilerplate.
        foreach (string line in lines.Take(8))
        {
            int letters = line.Count(char.IsLetter);
            int digits = line.Count(char.IsDigit);
            if (letters < 3) continue;
            // Example: "Store #1234" has 4 digits out of 11 characters, about 0.36, so it is
            // skipped as mostly numeric.
            if (digits > 0 && (double)digits / line.Length > 0.3) continue;
            if (VendorSkipRx.IsMatch(line) || StreetAddressRx.IsMatch(line)) continue;
            // The reference day is pushed a year ahead here, so a date line is still recognised
            // and skipped even if it is slightly in the future.
            if (DatesIn(line, today.AddYears(1)).Count > 0) continue;     // a date, not a merchant
            if (AmountsIn(line).Count > 0) continue;

            string v = Clean(line);
            // Header lines need three cleaned characters, one more than a labelled value.
            if (v.Length >= 3) return v;
        }
        return null;
    }

    /// <summary>
    /// Only leading and trailing decoration is trimmed, e.g. "*** ACME ***" gives "ACME"; inner
    /// characters are kept.
    /// </summary>
    private static string Clean(string s) => s.Trim(' ', '*', '#', '-', '=', '_', '.', ':', '|', '~');

    private static string? GuessCategory(string text, string? vendor)
    {
        string? best = null;
        int bestScore = 0;
        foreach (var (category, rx) in CategoryRules)
        {
            // The score counts distinct keywords, case-folded, so "Coffee coffee cafe" scores 2,
            // not 3.
            int score = rx.Matches(text).Select(m => m.Value.ToLowerInvariant()).Distinct().Count();
            if (score == 0) continue;
            // A vendor hit adds 3, e.g. the two keywords above plus a vendor "Corner Cafe" score
            // 5. A category with no hit in the text is skipped before this bonus applies.
            if (vendor is not null && rx.IsMatch(vendor)) score += 3;
            if (score > bestScore) { best = category; bestScore = score; }
        }
        // When no rule matches, the result is null and the category is left blank.
        return best;
    }
}
