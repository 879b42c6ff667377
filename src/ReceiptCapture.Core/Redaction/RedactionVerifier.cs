/*
 * Checks redacted output for leftover text. The output text and each redacted string are both
 * reduced to lowercase letters and digits, and then a plain ordinal substring search is run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ReceiptCapture.Core.Redaction;

public static class RedactionVerifier
{
    /// <summary>
    /// Returns the redacted texts that are still present in the output text.
    /// Comparison ignores spacing and punctuation, because text extraction does not
    /// always put them back where they were printed — "123 | !45 - &amp; 6789" and
    /// "123-45-6789" must be the same number.
    /// </summary>
    public static List<string> FindLeaks(string outputPageText, IEnumerable<string> redactedTexts)
    {
        var haystack = Normalize(outputPageText);
        var leaks = new List<string>();

        // Distinct reports each repeated string only once.
        foreach (var original in redactedTexts.Distinct())
        {
            var needle = Normalize(original);
            // A needle that normalises to fewer than three characters, including one made only of
            // punctuation, is never reported.
            if (needle.Length >= 3 && haystack.Contains(needle, StringComparison.Ordinal))
                leaks.Add(original);
        }

        return leaks;
    }

    public static string Normalize(string text) =>
        new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}
