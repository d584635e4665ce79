/*
 * Moves the payments of a cancelled bill onto its replacement. For merges the original payment
 * parts into one part per mode and compares their sum with what is still outstanding on the new
 * total. An excess is refunded by pulling money out of those parts. A shortfall takes a capped
 * top-up, which is added to the part for the chosen mode. Plan returns the kept parts, the refund
 * parts and both amounts, and Describe renders parts as text.
 */
namespace Meltedex.Billing.Services;

using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

/// <summary>
/// What a bill handed over when it was issued, carried onto its replacement. An excess over what is
/// still outstanding is refunded; a shortfall may be collected now in the chosen payment mode.
/// </summary>
public static class CorrectionPayment
{
    /// <summary>
    /// Pure decision: <paramref name="receivedLater"/> is what the work received outside this bill,
    /// <paramref name="newTotal"/> what it now costs, and <paramref name="collectExtra"/> the top-up
    /// amount collected now.
    /// </summary>
    public static Plan For(IEnumerable<PaymentPartInput> original, decimal receivedLater, decimal newTotal, decimal collectExtra, PaymentMode moveMode)
    {
        // Only Cash, UPI and Card can receive a top-up or be refunded first; any other mode falls
        // back to Cash.
        if (moveMode is not (PaymentMode.Cash or PaymentMode.Upi or PaymentMode.Card))
        {
            moveMode = PaymentMode.Cash;
        }

        // Collapsed to one line per mode.
        var parts = original.Where(p => p.Amount > 0.005m)
                .GroupBy(p => p.PaymentMode)
                .Select(g => new PaymentPartInput { PaymentMode = g.Key, Amount = Rounding.Money(g.Sum(p => p.Amount)) })
                .ToList();
        var handedOver = Rounding.Money(parts.Sum(p => p.Amount));
        // For example, a new total of 1,200 with 300 received later leaves 900 outstanding; if
        // more was received later than the new total, outstanding is 0 and everything handed over
        // is refunded.
        var outstanding = Math.Max(0m, Rounding.Money(newTotal - receivedLater));

        var newParts = new List<PaymentPartInput>();
        decimal refund = 0, collected = 0;
        // Within the half-paisa tolerance, the bill counts as exactly covered and goes to the else
        // branch, where the cap leaves nothing to collect.
        if (handedOver > outstanding + 0.005m)
        {
            // Pay back the excess, starting with the mode being moved to, then the largest parts.
            decimal left = refund = Rounding.Money(handedOver - outstanding);
            // Example: Cash 500, UPI 400 and Card 100 with UPI as the move mode and a refund of
            // 600. UPI gives 400 and Cash gives 200, leaving Cash 300 and Card 100 kept.
            foreach (var part in parts.OrderBy(p => p.PaymentMode == moveMode ? 0 : 1).ThenByDescending(p => p.Amount))
            {
                if (left <= 0.005m) break;
                var pulled = Math.Min(part.Amount, left);
                // These parts are new objects built by the Select above, so reducing them in place
                // leaves the caller's inputs unchanged.
                part.Amount = Rounding.Money(part.Amount - pulled);
                left = Rounding.Money(left - pulled);
                newParts.Add(new PaymentPartInput { PaymentMode = part.PaymentMode, Amount = pulled });
            }
        }
        else
        {
            collected = Rounding.Money(collectExtra);
            // A negative request becomes 0 and a request above the shortfall is capped; with 900
            // outstanding, 700 handed over and 500 requested, 200 is collected.
            collected = Math.Clamp(collected, 0m, Rounding.Money(outstanding - handedOver));
            if (collected > 0.005m)
            {
                // The top-up is merged into an existing part of the move mode, so one line per
                // mode still holds.
                var sink = parts.FirstOrDefault(p => p.PaymentMode == moveMode);
                if (sink is null)
                {
                    parts.Add(new PaymentPartInput { PaymentMode = moveMode, Amount = collected });
                }
                else
                {
                    sink.Amount = Rounding.Money(sink.Amount + collected);
                }
            }
        }
        // Drops parts that the refund emptied, so the replacement lists only parts that carry
        // money.
        parts.RemoveAll(p => p.Amount <= 0.005m);
        return new(parts, newParts, refund, collected);
    }

    /// <summary>The payment parts kept on the replacement, the parts refunded, and the amounts refunded and collected.</summary>
    public sealed record Plan(IReadOnlyList<PaymentPartInput> Parts, IReadOnlyList<PaymentPartInput> Refunds, decimal Refund, decimal Collected)
    {
        /// <summary>The total of the parts kept on the replacement.</summary>
        public decimal PaidNow => Rounding.Money(Parts.Sum(p => p.Amount));
    }

    /// <summary>A readable line listing the payment parts by mode and amount.</summary>
    public static string Describe(IEnumerable<PaymentPartInput> parts) =>
        string.Join(" + ", parts.Where(p => p.Amount > 0.005m)
            .Select(p => $"{(p.PaymentMode == PaymentMode.Upi ? "UPI" : p.PaymentMode == PaymentMode.Card ? "Card" : p.PaymentMode.ToString())} ₹{p.Amount:N2}"));
}
