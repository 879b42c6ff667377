/*
 * Builds Bates labels: a prefix, the running number padded with zeros, and a suffix.
 */
using System.Globalization;

namespace ReceiptCapture.Core.Documents;

/// <summary>Formats Bates numbers such as "ABC000123".</summary>
public sealed class BatesFormatter
{
    private readonly string _prefix;
    private readonly string _suffix;
    private readonly string _format;

    /// <summary>
    /// Never throws: the view model builds it from whatever is typed, so digits outside 1 to 18 are
    /// brought into that range instead.
    /// </summary>
    public BatesFormatter(string prefix, string suffix, int digits)
    {
        _prefix = prefix ?? "";
        _suffix = suffix ?? "";
        _format = new string('0', Math.Clamp(digits, 1, 18));
    }

    /// <summary>The label for one page number, the same on every machine.</summary>
    public string Label(long number) => _prefix + number.ToString(_format, CultureInfo.InvariantCulture) + _suffix;
}
