/*
 * Rounds money to paise and invoice totals to whole rupees, both with halves rounded away from
 * zero.
 */
namespace Meltedex.Billing.Core;

public static class Rounding
{
    public static decimal Money(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// Round a raw invoice total to a whole rupee. `roundOff` is signed so the
    /// `roundedTotal = rawTotal + roundOff` identity holds (round half AWAY from
    /// zero, matching Money).
    public static (decimal roundedTotal, decimal roundOff) RoundInvoiceTotal(decimal rawTotal)
    {
        var rounded = Math.Round(rawTotal, 0, MidpointRounding.AwayFromZero);
        // For example, 1234.50 gives 1235 and +0.50, and 1234.49 gives 1234 and −0.49.
        var roundOff = Money(rounded - rawTotal);
        return (rounded, roundOff);
    }
}
