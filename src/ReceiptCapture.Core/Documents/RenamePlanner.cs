/*
 * Turns a naming pattern into a file name for each source file and computes names only, never
 * touching the disk. Apply expands the name, number and date tokens in one regex pass, cleans the
 * result and adds the source's own extension back. Plan calls Apply once per path with a rising
 * number and resolves clashes among the proposed names. Its list pairs each source path with its
 * target in input order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ReceiptCapture.Core.Documents;

/// <summary>
/// Builds new file names from a user pattern.
///
/// Tokens:
///
///   {name}          the file's original name, without the extension
///   {n}, {n:0000}   a running number — the .NET format string decides the padding
///   {date}, {date:yyyyMMdd}
///                   the date the plan is made
///
/// Text outside the tokens is kept, including stray { and }. Characters Windows
/// will not accept in a file name, folder separators among them, become "_".
/// </summary>
public static class RenamePlanner
{
    /// <summary>
    /// Applies only to the cleaned base name, so the extension is added on top of at most 150
    /// characters.
    /// </summary>
    private const int MaxBaseLength = 150; // leaves room on Windows' ~260 char path limit

    /// <summary>
    /// The format stops at the first closing brace, so a format cannot contain one. Tokens match
    /// regardless of case, so {NAME} works, and text such as {foo} or a lone { stays literal.
    /// </summary>
    private static readonly Regex TokenRx = new(
        @"\{(?<tok>name|n|date)(?::(?<fmt>[^}]*))?\}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Listed alongside Path.GetInvalidFileNameChars, whose set depends on the platform the code
    /// runs on, so Windows' forbidden characters are replaced wherever the code runs.
    /// </summary>
    private static readonly char[] WindowsInvalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    /// <summary>
    /// Returns the new name <em>including its extension</em>. The extension is taken
    /// from the source and is never allowed to appear from the pattern, so a pattern
    /// cannot change what a file <em>is</em> — only what it is called.
    /// </summary>
    public static string Apply(string pattern, string fileName, long number, DateTime today)
    {
        var originalBase = Path.GetFileNameWithoutExtension(fileName);
        // Only the last dot starts the extension, so "report.final.pdf" gives base "report.final"
        // and ".pdf". A name with no dot gets an empty extension.
        var extension = Path.GetExtension(fileName);

        var rendered = TokenRx.Replace(pattern, m =>
        {
            // "{n}" leaves fmt unmatched and gives null, while "{n:}" gives an empty format; both
            // formatters treat the two alike.
            var format = m.Groups["fmt"].Success ? m.Groups["fmt"].Value : null;
            return m.Groups["tok"].Value.ToLowerInvariant() switch
            {
                // The original name is inserted literally — a file called
                // "{n}.docx" must not be able to turn into a token, which it could,
                // if the substituted text were rendered again.
                "name" => originalBase,
                "n" => Format(number, format),
                _ => Format(today, string.IsNullOrEmpty(format) ? "yyyy-MM-dd" : format),
            };
        });

        // Cleaning runs after substitution, so a slash from the original name or from a date
        // format like "MM/dd" becomes "_". The extension is appended afterwards and is not
        // cleaned.
        return Sanitize(rendered) + extension;
    }

    /// <summary>
    /// Plans renames for the given source paths, giving each a unique target.
    /// Pure — nothing is renamed until the caller says so.
    /// </summary>
    public static List<RenameItem> Plan(IReadOnlyList<string> sourcePaths, string pattern, long start, DateTime today)
    {
        var items = new List<RenameItem>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < sourcePaths.Count; i++)
        {
            var source = sourcePaths[i];
            // Numbers follow input order regardless of collisions, so start 1 with three paths
            // gives 1, 2 and 3.
            var proposed = Apply(pattern, Path.GetFileName(source), start + i, today);

            // Renaming two files to the same name means one silently overwrites the
            // other. A numeric token makes that unlikely; a constant pattern makes it
            // certain, so collisions must be resolved here rather than surprise the
            // user afterwards.
            var candidate = proposed;
            var suffix = 2;
            // Add returns false for a name already taken, ignoring case. The suffix is built from
            // proposed, not candidate, so three files proposing "Invoice.pdf" become
            // "Invoice.pdf", "Invoice (2).pdf" and "Invoice (3).pdf". Only names in this batch are
            // compared.
            while (!taken.Add(candidate))
            {
                candidate = Path.GetFileNameWithoutExtension(proposed) + $" ({suffix})" + Path.GetExtension(proposed);
                suffix++;
            }

            items.Add(new RenameItem(source, candidate));
        }

        return items;
    }

    private static string Format(long number, string? format)
    {
        try
        {
            // Invariant culture keeps digits and separators the same on every machine. The format
            // "0000" turns 7 into "0007".
            return number.ToString(string.IsNullOrEmpty(format) ? "0" : format, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            // A format .NET rejects falls back to the plain number rather than failing the whole
            // plan.
            return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private static string Format(DateTime date, string format)
    {
        try
        {
            return date.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            // A rejected date format falls back to the default yyyy-MM-dd shape.
            return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private static bool IsInvalid(char c)
        => c < ' ' || WindowsInvalid.Contains(c) || Path.GetInvalidFileNameChars().Contains(c);

    private static string Sanitize(string name)
    {
        // Replaced with "_" rather than removed, so "CONTRACT/EXHIBIT A" does not run its
        // words together.
        var cleaned = new string(name.Select(c => IsInvalid(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        if (cleaned.Length > MaxBaseLength)
        {
            // Cutting the name can leave a trailing dot or space, which Windows drops silently, so
            // the trim runs again.
            cleaned = cleaned[..MaxBaseLength].TrimEnd('.', ' ');
        }
        // A name that cleans to nothing, such as "...", becomes "file", so the result is never
        // just an extension.
        return cleaned.Length == 0 ? "file" : cleaned;
    }
}
