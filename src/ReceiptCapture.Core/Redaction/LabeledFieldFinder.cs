/*
 * Reads the page's words in order, finds label phrases for each enabled kind of sensitive value,
 * and locates the value in the rows just beneath the label, inside the label's column. Find slides
 * a window of up to six same-line words over the page and keeps the longest phrase that a label
 * pattern accepts. It passes that word range to ValueBelow and turns the accepted word indices
 * into character ranges of the page text. FindUnreadSsnBoxes runs a similar search for SSN labels
 * only and reports the area under each label where the text layer holds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// Finds the values that a source document attributes to a label: SSNs, EINs, routing numbers,
/// account numbers, driver's licence and passport numbers, medical record, chart, prescription
/// and member IDs, and dates.
/// <para>
/// Here the label heads a column and the value is on the row beneath it, within the column the
/// label heads.
/// </para>
/// </summary>
public static class LabeledFieldFinder
{
    /// <summary>
    /// What <see cref="FindUnreadSsnBoxes"/> found.
    /// </summary>
    public sealed record UnreadBox(SensitiveKind Kind, double X, double Y, double Width, double Height);

    private const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>
    /// These label patterns are matched against Normalize output, so "NO." arrives as NO, and a '#'
    /// stays attached to any letters it touches.
    /// </summary>
    private const string NumberWord = @"(?:NUMBER|NO|NUM|NBR|#)";
    /// <summary>
    /// Used only by WordDate, which matches case-insensitively. It accepts short and full month
    /// names and also "Sept".
    /// </summary>
    private const string MonthName =
        @"(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|June?|July?|Aug(?:ust)?|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?)";

    /// <summary>
    /// Find tries these specs in this order for each window of words, and the first spec whose
    /// label matches claims it. A label that two patterns accept, such as BIRTH DATE (also matched
    /// by the generic DATE pattern), therefore goes to the earlier spec. Each value test receives
    /// the value words trimmed of edge marks and joined with single spaces.
    /// </summary>
    private static readonly Spec[] Specs =
    {
        new(SensitiveKind.DateOfBirth,
            new Regex(@"^(?:DOB|DATE ?OF ?BIRTH|BIRTH ?DATE|BIRTH|BORN)$", Opts),
            IsDate, o => o.DateOfBirth),

        // Driver's licence is essential personally identifiable information, and not a Safe Harbor
        // identifier.
        new(SensitiveKind.DriversLicense,
            new Regex(
                $@"^(?:DRIVERS? (?:ID|LICEN[SC]E|LIC)(?: {NumberWord})?" +
                $@"|DRIVERS? {NumberWord}|DLN?(?: {NumberWord})?" +
                $@"|STATE ID(?: {NumberWord})?|ID {NumberWord}|LICEN[SC]E {NumberWord}" +
                $@"|LIC {NumberWord}|OPERATORS? LICEN[SC]E(?: {NumberWord})?)$",
                Opts),
            v => IdLike(v, 6, 20, 5), o => o.DriversLicense),

        new(SensitiveKind.Passport,
            new Regex($@"^PASSPORT(?: {NumberWord})?$", Opts),
            v => IdLike(v, 6, 12, 4), o => o.Passport),

        new(SensitiveKind.Ssn,
            new Regex($@"^(?:SSN|SS #?|SOCIAL SECURITY(?: {NumberWord})?)$", Opts),
            SensitiveDataFinder.LooksLikeSsn, o => o.Ssn),

        new(SensitiveKind.Ein,
            new Regex(
                $@"^(?:EIN|TIN|EMPLOYER IDENTIFICATION(?: {NumberWord})?" +
                $@"|FEDERAL (?:TAX )?(?:ID|IDENTIFICATION)|TAX ID(?:ENTIFICATION)?(?: {NumberWord})?)$",
                Opts),
            v => Regex.IsMatch(NoSpaces(v), @"^\d{2}-?\d{7}$"), o => o.Ein),

        new(SensitiveKind.RoutingNumber,
            new Regex($@"^(?:ROUTING(?: {NumberWord}| TRANSIT)?|ABA(?: {NumberWord}| ROUTING)?|RTN|TRANSIT {NumberWord})$", Opts),
            v => Regex.IsMatch(NoSpaces(v), @"^\d{9}$"), o => o.RoutingNumber),

        new(SensitiveKind.BankAccount,
            new Regex($@"^(?:ACCOUNT|ACCT|A C)(?: {NumberWord})?$", Opts),
            v => Regex.IsMatch(v, @"^\d(?:[ -]?\d){5,16}$"), o => o.BankAccount),

        new(SensitiveKind.Mrn,
            new Regex(
                $@"^(?:MRN|MEDICAL RECORDS?(?: {NumberWord})?|CHART {NumberWord}|PATIENT (?:ID|{NumberWord}))$",
                Opts),
            v => IdLike(v, 4, 15, 1), o => o.Mrn),

        new(SensitiveKind.RxNumber,
            new Regex($@"^(?:PRESCRIPTION|RX) {NumberWord}$", Opts),
            v => IdLike(v, 5, 15, 4), o => o.RxNumber),

        // Health plan member, subscriber and policy IDs.
        new(SensitiveKind.HealthPlanId,
            new Regex(
                $@"^(?:MEMBER|SUBSCRIBER|INSURANCE|INSURED|BENEFICIARY|POLICY|MEDICAID|MEDICARE|HEALTH PLAN) (?:ID|IDENTIFICATION|{NumberWord})(?: {NumberWord})?$",
                Opts),
            v => IdLike(v, 5, 19, 1), o => o.HealthPlanId),

        // A date of some other kind, such as the DATE OF SERVICE in the report. The generic DATE
        // is left until the others have been tried, so it does not claim their label.
        new(SensitiveKind.Date,
            new Regex(
                $@"^(?:[A-Z]+ )*DATE(?: OF [A-Z]+)?$|^DATE OF [A-Z]+(?: [A-Z]+)?$",
                Opts),
            IsDate, o => o.AllDates),
    };

    /// <summary>
    /// Finds each label of an enabled kind on the page and reports the value printed beneath it.
    /// A value whose words are not contiguous on the page is reported as one match per run.
    /// </summary>
    public static IReadOnlyList<SensitiveMatch> Find(PageTextBuilder.Built page, FindOptions options)
    {
        // Only kinds switched on in the options take part, and the spec order is kept.
        var specs = Specs.Where(s => s.Enabled(options)).ToArray();
        var words = page.Words;
        var matches = new List<SensitiveMatch>();
        // A label and its value need at least two words, so fewer words cannot produce a match.
        if (specs.Length == 0 || words.Count < 2) return matches;

        // Indices of words already consumed as a label. For example, after DRIVERS LICENSE NUMBER
        // is read, LICENSE NUMBER starting at the second word would also match and would give a
        // duplicate match without this set.
        var used = new HashSet<int>();
        for (var first = 0; first < words.Count; first++)
        {
            if (used.Contains(first)) continue;

            (Spec Spec, int Last)? label = null;
            var text = new StringBuilder();
            // A label spans at most six words, starting at the current word.
            for (var last = first; last < words.Count && last < first + 6; last++)
            {
                // The label ends at a line change or at a gap wider than 1.5 times the taller of
                // the two words. With heights 10 and 12, a gap over 18 stops it.
                if (last > first &&
                    (words[last].Line != words[last - 1].Line ||
                     Gap(words[last - 1], words[last]) > 1.5 * Math.Max(words[last].Height, words[last - 1].Height)))
                    break;
                text.Append(' ').Append(words[last].Text);
                var normalized = Normalize(text.ToString());
                // The break below leaves only this loop, so longer windows are still tried. The
                // longest matching phrase wins, and within one window the earliest spec wins.
                foreach (var spec in specs)
                {
                    if (spec.Label.IsMatch(normalized))
                    {
                        label = (spec, last);
                        break;
                    }
                }
            }
            if (label is not { } found) continue;

            // The label's words are marked even if no value is found, so they never start another
            // label.
            for (var k = first; k <= found.Last; k++) used.Add(k);

            // Returns sorted word indices of the accepted value, or null when nothing beneath
            // passes the spec's test.
            var indices = ValueBelow(words, first, found.Last, found.Spec);
            if (indices is null) continue;

            // Splits the sorted indices into runs of consecutive numbers. Indices 4, 5 and 7 give
            // one match covering words 4 to 5 and another covering word 7. When k reaches Count,
            // the last run is closed.
            var start = 0;
            for (var k = 1; k <= indices.Count; k++)
            {
                if (k < indices.Count && indices[k] == indices[k - 1] + 1) continue;
                var from = indices[start];
                var to = indices[k - 1];
                // Each match starts at the first word's span start and runs to the last word's
                // span end, so any spacing between the words is included.
                matches.Add(new SensitiveMatch(found.Spec.Kind, page.Spans[from].Item1,
                    page.Spans[to].Item2 - page.Spans[from].Item1));
                start = k;
            }
        }

        return matches;
    }

    /// <summary>
    /// Finds SSN labels whose value box appears empty: nothing in the text layer sits in the
    /// region below the label, and no digits follow it on its own line. Such a box may still hold
    /// a value drawn as an image, so it is reported for the caller to handle.
    /// <para>
    /// <b>SSN only, and only when SSN detection is on.</b>
    /// </para>
    /// </summary>
    public static IReadOnlyList<UnreadBox> FindUnreadSsnBoxes(PageTextBuilder.Built page, FindOptions options)
    {
        var boxes = new List<UnreadBox>();
        var words = page.Words;
        // With SSN detection off, or no words, there is nothing to report.
        if (!options.Ssn || words.Count == 0) return boxes;

        for (var first = 0; first < words.Count; first++)
        {
            var text = new StringBuilder();
            var anchorLast = -1;
            for (var last = first; last < words.Count && last < first + 6; last++)
            {
                // Unlike Find, words are grouped here by vertical centre. A word joins when its
                // centre is within 0.6 of its own height of the previous word's centre, and the
                // gap limit is again 1.5 times the taller word.
                if (last > first &&
                    (Math.Abs(words[last].Y + words[last].Height / 2 -
                              (words[last - 1].Y + words[last - 1].Height / 2)) > 0.6 * words[last].Height ||
                     Gap(words[last - 1], words[last]) > 1.5 * Math.Max(words[last].Height, words[last - 1].Height)))
                    break;
                text.Append(' ').Append(words[last].Text);
                // The last window that matches is kept, so the longest SSN label from this start
                // is used.
                if (SsnLabel.IsMatch(Normalize(text.ToString()))) anchorLast = last;
            }
            if (anchorLast < 0) continue;

            var group = Enumerable.Range(first, anchorLast - first + 1).Select(k => words[k]).ToList();
            var left = group.Min(w => w.X);
            var right = group.Max(w => w.X + w.Width);
            var height = group.Average(w => w.Height);
            var cy = group.Average(w => w.Y + w.Height / 2);

            // Widens the label's right edge over following same-row words that contain letters or
            // parentheses, such as a trailing "(SSN)". It stops at a word with neither, a word
            // that lies left of the edge, or a gap over 1.5 label heights.
            var labelEnd = anchorLast;
            for (var k = anchorLast + 1; k < words.Count; k++)
            {
                if (Math.Abs(words[k].Y + words[k].Height / 2 - cy) > 0.6 * height) break;
                if (words[k].X < right - 1) break;
                if (Gap(words[k - 1], words[k]) > 1.5 * height) break;
                if (!words[k].Text.Any(ch => char.IsLetter(ch) || ch is '(' or ')')) break;   // only more label widens it
                right = Math.Max(right, words[k].X + words[k].Width);
                labelEnd = k;
            }
            // The label's words, and those the edge widened over, start no label of their own, so
            // a trailing "(SSN)" gives no second box over the same field.
            first = labelEnd;

            // The box spans the label's left edge to 0.6 of the label width past its right edge,
            // and from 0.6 to 2.5 label heights below the label centre. For a label from x 100 to
            // 200 with height 10 and centre 50, the box is x 100 to 260 and y 56 to 75.
            var boxLeft = left;
            var boxRight = right + 0.6 * (right - left);
            var boxTop = cy + 0.6 * height;
            var boxBottom = cy + 2.5 * height;
            // A word counts against emptiness if its centre is inside the box, or if it contains a
            // digit and its centre sits on the label's row within 0.8 label widths to the right.
            // For the same label, that row region is x 200 to 280 and y 44 to 56.
            var empty = !words.Any(w =>
            {
                var inside = w.X + w.Width / 2 >= boxLeft && w.X + w.Width / 2 <= boxRight &&
                             w.Y + w.Height / 2 >= boxTop && w.Y + w.Height / 2 <= boxBottom;
                var alongside = w.Y + w.Height / 2 >= cy - 0.6 * height && w.Y + w.Height / 2 <= cy + 0.6 * height &&
                                w.X + w.Width / 2 > right && w.X + w.Width / 2 <= right + 0.8 * (right - left) &&
                                w.Text.Any(char.IsDigit);
                return inside || alongside;
            });
            if (empty)
                boxes.Add(new UnreadBox(SensitiveKind.Ssn, boxLeft, boxTop, boxRight - boxLeft, boxBottom - boxTop));
        }

        return boxes;
    }

    /// <summary>
    /// A value printed in cells of its own, say <c>2 7 0 - 0 9 - 9 8 3 1</c>, is still one number.
    /// This reads the contiguous span of words beneath the label, in the column the label heads,
    /// and keeps the band of rows that belongs to that column rather than an adjacent one.
    /// </summary>
    private static List<int>? ValueBelow(IReadOnlyList<WordBox> words, int first, int last, Spec spec)
    {
        // The label's combined box: its outer left and right edges, and the mean height and mean
        // centre line of its words.
        var group = Enumerable.Range(first, last - first + 1).Select(k => words[k]).ToList();
        var left = group.Min(w => w.X);
        var right = group.Max(w => w.X + w.Width);
        var height = group.Average(w => w.Height);
        var centerY = group.Average(w => w.Y + w.Height / 2);

        // Sets the default column reach from the larger of label width and height, so a short
        // label still gets a usable column. By default the column runs 2 of these units left of
        // the label and 4 right.
        var tall = Math.Max(right - left, height);
        var sameLine = Enumerable.Range(0, words.Count)
            .Where(k => (k < first || k > last) && Math.Abs(words[k].Y + words[k].Height / 2 - centerY) <= 0.6 * height)
            .Select(k => words[k]).OrderBy(w => w.X).ToList();

        double columnLeft = left - 2 * tall, columnRight = right + 4 * tall;
        double? columnLeftFloor = null, columnRightFloor = null;
        // Words on the label's row are sorted by X, so the last word ending left of the label is
        // its nearest left neighbour and the first word starting right of it is its nearest right
        // neighbour. Words that overlap the label horizontally set neither edge.
        foreach (var v in sameLine)
        {
            if (v.X + v.Width <= left + 1) columnLeftFloor = v.X + v.Width;
            else if (v.X >= right - 1 && columnRightFloor is null) columnRightFloor = v.X;
        }
        // A neighbour narrows the column to the midpoint between it and the label. A label from
        // 100 to 160 with a left neighbour ending at 60 and a right neighbour starting at 240 gets
        // a column from 80 to 200.
        if (columnLeftFloor is { } lf) columnLeft = (lf + left) / 2;
        if (columnRightFloor is { } rf) columnRight = (right + rf) / 2;

        // Candidate value words have their centre between 0.7 and 3.5 label heights below the
        // label centre, overlap the column, and hold at least one letter or digit. This leaves out
        // bare punctuation.
        var found = Enumerable.Range(0, words.Count)
            .Where(k => k < first || k > last)
            .Select(k => (Index: k, Word: words[k], Dy: words[k].Y + words[k].Height / 2 - centerY))
            .Where(c => c.Dy > 0.7 * height && c.Dy < 3.5 * height &&
                        c.Word.X < columnRight && c.Word.X + c.Word.Width > columnLeft &&
                        c.Word.Text.Any(char.IsLetterOrDigit))
            .ToList();
        if (found.Count == 0) return null;

        // Only the nearest row beneath is read. A word joins that row when its centre is within
        // 0.6 of the taller height of it and the row's nearest word.
        var anchor = found.OrderBy(c => c.Dy).First();
        var row = found
            .Where(c => Math.Abs(c.Dy - anchor.Dy) <= 0.6 * Math.Max(anchor.Word.Height, c.Word.Height))
            .OrderBy(c => c.Word.X).ToList();

        // Splits the row, ordered by X, into clusters wherever a gap exceeds twice the taller
        // word's height. Separately printed cells such as 2 7 0 stay in one cluster.
        var clusters = new List<List<(int Index, WordBox Word, double Dy)>> { new() { row[0] } };
        for (var k = 1; k < row.Count; k++)
        {
            if (Gap(row[k - 1].Word, row[k].Word) >
                2 * Math.Max(row[k].Word.Height, row[k - 1].Word.Height))
                clusters.Add(new List<(int Index, WordBox Word, double Dy)>());
            clusters[^1].Add(row[k]);
        }
        // Picks the cluster that overlaps the label's own horizontal span the most. The sort is
        // stable, so on a tie (including zero overlap) the leftmost cluster is chosen.
        var cluster = clusters
            .OrderByDescending(g => Overlap(g.Min(c => c.Word.X), g.Max(c => c.Word.X + c.Word.Width), left, right))
            .First();
        // Besides the whole cluster, it also tries the cluster without its first word, without its
        // last word, and without both. This lets a stray word from a neighbouring cell fall away.
        // The first version that passes the value test is returned.
        var candidates = new List<List<(int Index, WordBox Word, double Dy)>> { cluster };
        if (cluster.Count > 2)
        {
            candidates.Add(cluster.Skip(1).ToList());
            candidates.Add(cluster.Take(cluster.Count - 1).ToList());
        }
        if (cluster.Count > 3) candidates.Add(cluster.Skip(1).Take(cluster.Count - 2).ToList());

        foreach (var candidate in candidates)
        {
            // TrimMarks turns a lone hyphen into an empty string. For an EIN label, the words 12,
            // -, 3456789 join as "12  3456789", which NoSpaces makes "123456789", and that passes
            // the EIN test.
            var value = string.Join(" ", candidate.Select(x => TrimMarks(x.Word.Text)));
            if (spec.ValueOk(value))
                return candidate.Select(x => x.Index).OrderBy(x => x).ToList();
        }

        return null;
    }

    /// <summary>
    /// The horizontal distance from a's right edge to b's left edge. It is negative when the two
    /// boxes overlap.
    /// </summary>
    private static double Gap(WordBox a, WordBox b) => b.X - (a.X + a.Width);

    /// <summary>
    /// The length of the shared part of two horizontal intervals, and zero when they do not meet.
    /// </summary>
    private static double Overlap(double aLeft, double aRight, double bLeft, double bRight)
        => Math.Max(0, Math.Min(aRight, bRight) - Math.Max(aLeft, bLeft));

    /// <summary>Upper-cases a label and reduces its punctuation to single spaces.</summary>
    internal static string Normalize(string s)
    {
        var b = new StringBuilder();
        // Besides letters and digits, only '#' is kept. Every other mark becomes a space, and each
        // run of spaces collapses to one. For example, "Driver's Lic. No.:" becomes "DRIVERS LIC
        // NO".
        var upper = s.ToUpperInvariant();
        for (var k = 0; k < upper.Length; k++)
        {
            var c = upper[k];
            if (char.IsLetterOrDigit(c) || c == '#') b.Append(c);
            else
            {
                // An apostrophe (straight or curly) or a period is dropped without a space, so
                // "DRIVER'S" reads as "DRIVERS", "NO." as "NO" and "S.S." as "SS".
                if (c is '\'' or '.' or '\u2019') continue;
                b.Append(' ');
            }
        }
        return Regex.Replace(b.ToString(), @"\s+", " ").Trim();
    }

    private static string NoSpaces(string s) => s.Replace(" ", "");

    /// <summary>
    /// A date written in words or in digits. In a numeric date the letters <c>O</c>, <c>o</c>,
    /// <c>l</c> and <c>I</c> are read as the digits they are mistaken for, and month and day may
    /// come in either order.
    /// </summary>
    internal static bool IsDate(string value)
    {
        value = value.Trim();
        if (WordDate.IsMatch(value)) return true;
        // Letter-to-digit repair happens only after the word form has been tried, because
        // replacing O would turn a month name like Oct into 0ct.
        value = value.Replace('O', '0').Replace('o', '0').Replace('l', '1').Replace('I', '1');
        // Patterns are tried in order: day and month with a 2- or 4-digit year, then a year
        // starting with 19 or 20 first, then 6 or 8 unbroken digits. The year is never
        // range-checked.
        foreach (var rx in new[] { NumericDate, YearFirstDate, CompactDate })
        {
            Match m = rx.Match(value);
            if (!m.Success) continue;
            var a = int.Parse(m.Groups["a"].Value);
            var b = int.Parse(m.Groups["b"].Value);
            // Either order of month and day is accepted. With a = 13 and b = 5, the first test
            // fails but the second passes, reading 13 as the day. With a = 13 and b = 13, both
            // tests fail.
            if ((a is >= 1 and <= 12 && b is >= 1 and <= 31) || (a is >= 1 and <= 31 && b is >= 1 and <= 12))
                return true;
        }
        return false;
    }

    private static readonly Regex NumericDate = new(@"^(?<a>\d{1,2})[ /.\-](?<b>\d{1,2})[ /.\-](?<y>\d{4}|\d{2})$", Opts);
    private static readonly Regex YearFirstDate = new(@"^(?<y>(?:19|20)\d{2})[ /.\-](?<a>\d{1,2})[ /.\-](?<b>\d{1,2})$", Opts);
    private static readonly Regex CompactDate = new(@"^(?<a>\d{2})(?<b>\d{2})(?<y>\d{4}|\d{2})$", Opts);
    private static readonly Regex WordDate = new(
        $@"^(?:{MonthName}\.? \d{{1,2}}(?:st|nd|rd|th)?,? \d{{2,4}}|\d{{1,2}}(?:st|nd|rd|th)? {MonthName}\.?,? \d{{2,4}})$",
        Opts | RegexOptions.IgnoreCase);

    private static string TrimMarks(string word)
    {
        // Strips non-alphanumeric characters from both ends only, leaving inner hyphens and
        // slashes. A word made only of marks comes back empty.
        var first = 0;
        var last = word.Length;
        while (first < last && !char.IsLetterOrDigit(word[first])) first++;
        while (last > first && !char.IsLetterOrDigit(word[last - 1])) last--;
        return word[first..last];
    }

    private static bool IdLike(string value, int minLength, int maxLength, int minDigits)
    {
        // Only letters, digits, spaces and hyphens are allowed. The length limits apply to letters
        // and digits alone. For example, X1234567 has 8 such characters and 7 digits, so it passes
        // the passport test (6 to 12 characters, at least 4 digits).
        if (!value.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-')) return false;
        var run = value.Where(char.IsLetterOrDigit).ToArray();
        return run.Length >= minLength && run.Length <= maxLength && run.Count(char.IsDigit) >= minDigits;
    }

    /// <summary>
    /// Used only by FindUnreadSsnBoxes. It accepts SSN, "SS " with an optional #, and SOCIAL
    /// SECURITY, here followed only by the full word NUMBER.
    /// </summary>
    private static readonly Regex SsnLabel = new(@"^(?:SSN|SS #?|SOCIAL SECURITY(?: NUMBER)?)$", Opts);

    /// <summary>
    /// A kind of labelled value: the pattern its label matches, the test its value must pass and
    /// the option that turns it on.
    /// </summary>
    private sealed record Spec(
        SensitiveKind Kind, Regex Label,
        System.Func<string, bool> ValueOk, System.Func<FindOptions, bool> Enabled);
}
