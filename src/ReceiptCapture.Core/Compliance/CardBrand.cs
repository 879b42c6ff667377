/*
 * Names a payment card's brand from its leading digits, so a compliance report can say which card
 * a masked number belongs to. Only the four brands common on US receipts are named.
 */
namespace ReceiptCapture.Core.Compliance;

/// <summary>The card brand for a number, by its issuer prefix.</summary>
public static class CardBrand
{
    /// <summary>
    /// Visa, Mastercard, American Express or Discover, reading the digits only (spaces and dashes
    /// are ignored); null when the prefix belongs to none of them.
    /// </summary>
    public static string? Detect(string cardValue)
    {
        var digits = new string(cardValue.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length < 4) return null;
        var two = int.Parse(digits[..2]);
        var three = int.Parse(digits[..3]);
        var four = int.Parse(digits[..4]);

        if (digits[0] == '4') return "Visa";
        if (two is >= 51 and <= 55 || four is >= 2221 and <= 2720) return "Mastercard";
        if (two is 34 or 37) return "American Express";
        if (four == 6011 || two == 65 || three is >= 644 and <= 649) return "Discover";
        return null;
    }
}
