/*
 * Checks one invoice line's quantity, rate and discount against fixed ranges. Each check returns a
 * message to show, or null when the value is acceptable.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// Common-sense ceilings for what one line of an invoice, challan or credit
/// note may carry — a typing-and-scanning guard, deliberately nothing more.
/// </summary>
public static class LineEntryLimits
{
    public const decimal MaxQuantity = 10_000_000m;

    public const decimal MaxRate = 1_000_000_000m;

    /// <summary>
    /// Only an upper bound is checked, so zero and negative quantities pass here.
    /// </summary>
    public static string? QuantityProblem(decimal quantity)
        => quantity > MaxQuantity
            ? "Quantity is too large (most 1,00,00,000). Was a barcode scanned into this box?"
            : null;

    /// <summary>
    /// The upper bound is tested first. A rate exactly equal to MaxRate passes, and so does zero.
    /// </summary>
    public static string? RateProblem(decimal rate)
        => rate > MaxRate
            ? "Rate is too large (most ₹100 crore). Was a barcode scanned into this box?"
            : rate < 0
                ? "Rate cannot be negative."
                : null;

    /// <summary>
    /// Both ends are inclusive: 0 and 100 pass, but 100.01 does not.
    /// </summary>
    public static string? DiscountProblem(decimal percent)
        => percent is < 0 or > 100
            ? "Discount must be between 0 and 100%."
            : null;
}
