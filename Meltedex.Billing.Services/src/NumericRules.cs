/*
 * Shared checks for invoice line quantities, rates and discounts and for single money amounts.
 * Each returns the first failure as a two-line English and Hindi message, or null when the input
 * passes, and every decimal-place limit goes through HasMoreThan.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Numeric validation rules shared by invoice-like documents, so a voucher
/// is accepted or refused identically wherever it comes from.
/// </summary>
public static class NumericRules
{
    /// <summary>True if <paramref name="value"/> has more decimal places than allowed.</summary>
    public static bool HasMoreThan(decimal value, int decimalPlaces)
    {
        // Rounding changes the value only when digits beyond the limit are non-zero. 1.2345 to 3
        // places gives 1.235, so the result is true; 1.2300 to 2 places gives 1.23, which equals
        // it, so the result is false.
        return decimal.Round(value, decimalPlaces, MidpointRounding.AwayFromZero) != value;
    }

    /// <summary>
    /// Validates a block of invoice lines, returning the first problem found as
    /// a bilingual message, or null when the lines are acceptable.
    /// </summary>
    public static string? ValidateInvoiceLines(
        System.Collections.Generic.IReadOnlyCollection<InvoiceLineInput> lines,
        bool wholeQuantity,
        string noun)
    {
        // Checks run in order and stop at the first failure, so a fractional medicine quantity
        // gets the whole-number message before the three-place rule is reached.
        if (lines.Count == 0)
        {
            return $"Add at least one {noun}.\nकम से कम एक माल जोड़ें।";
        }
        if (lines.Any(l => l.Quantity <= 0))
        {
            return "Quantity must be more than zero.\nमात्रा शून्य से अधिक होनी चाहिए।";
        }
        if (wholeQuantity && lines.Any(l => l.Quantity != decimal.Truncate(l.Quantity)))
        {
            return "Medicine quantity must be a whole number.\nदवाई की मात्रा पूरी संख्या में रखें।";
        }
        if (lines.Any(l => HasMoreThan(l.Quantity, 3)))
        {
            return "Quantity can have at most 3 decimal places.\nमात्रा में अधिकतम 3 दशमलव रखें।";
        }
        // A rate of zero passes; a rate of 12.34567 fails on its fifth decimal place.
        if (lines.Any(l => l.Rate < 0 || HasMoreThan(l.Rate, 4)))
        {
            return "Rate cannot be negative and can have at most 4 decimal places.\nभाव शून्य से कम नहीं हो सकता।";
        }
        // Both ends are allowed: 0 and 100 pass, while 100.5 and 12.345 fail.
        if (lines.Any(l => l.DiscountPercent is < 0 or > 100 || HasMoreThan(l.DiscountPercent, 2)))
        {
            return "Discount must be between 0 and 100, with at most 2 decimal places.\nछूट 0 से 100 के बीच रखें।";
        }
        return null;
    }

    /// <summary>
    /// Validates a money value such as a cash tendered, returning a bilingual
    /// message, or null when it is acceptable.
    /// </summary>
    public static string? ValidateMoney(decimal value, string label, bool allowZero = true)
    {
        // A negative value always fails, and zero fails only when allowZero is false. For example,
        // 0 gets the more-than-zero wording, and 10.005 passes this test but fails the two-place
        // rule.
        if (value < 0 || (!allowZero && value == 0))
        {
            return $"{label} must be {(allowZero ? "zero or more" : "more than zero")}.\nरकम सही भरें।";
        }
        return HasMoreThan(value, 2)
            ? $"{label} can have at most 2 decimal places.\nरकम में अधिकतम 2 दशमलव रखें।"
            : null;
    }
}
