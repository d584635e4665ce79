/*
 * Builds the notice that ties a replacement bill to the cancelled one and prices the money change
 * between them. Between compares what was handed over against each bill, using CounterPaid, and
 * turns the difference into either a refund or an extra collection. Headline and Sentence render
 * the notice, and ReplacedByLine gives the matching mark for the cancelled bill.
 */
namespace Meltedex.Billing.Services;

using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

/// <summary>
/// The notice that links a replacement bill to the cancelled bill it replaces. It records the
/// original's number and date, and the money change between the two: an amount refunded to the
/// customer or an extra amount received.
/// </summary>
public sealed record CorrectionNotice(string ReplacesNumber, DateTime ReplacesDate, decimal Refunded, decimal CollectedExtra)
{
    /// <summary>
    /// For example, if the original had 1,000 handed over and the replacement 850, the delta is
    /// 150, giving Refunded 150 and CollectedExtra 0; with the figures swapped, CollectedExtra is
    /// 150 instead.
    /// </summary>
    public static CorrectionNotice Between(SalesInvoice original, SalesInvoice replacement)
    {
        // Reconciled against what was actually collected rather than against the two totals.
        var delta = Rounding.Money(CounterPaid(original) - CounterPaid(replacement));
        // A delta within half a paisa either way counts as zero, so at most one of Refunded and
        // CollectedExtra is non-zero; Sentence depends on this and checks Refunded first.
        return new(original.InvoiceNumber, original.InvoiceDate,
            delta > 0.005m ? delta : 0m, delta < -0.005m ? -delta : 0m);
    }

    /// <summary>The short heading shown on the replacement bill.</summary>
    public string Headline => $"Revised bill · replaces {ReplacesNumber}";

    /// <summary>The same fact as one plain sentence.</summary>
    public string Sentence => $"This bill replaces bill {ReplacesNumber} dated {ReplacesDate:dd-MM-yyyy}, which is cancelled."
        + (Refunded > 0 ? $" ₹{Refunded:N2} refunded to the customer." : CollectedExtra > 0 ? $" ₹{CollectedExtra:N2} extra received." : "");

    /// <summary>The mark printed on the cancelled bill, with the number of its replacement.</summary>
    public static string ReplacedByLine(string replacementNumber) => "CANCELLED — REPLACED BY " + replacementNumber;

    /// <summary>
    /// What was handed over against the bill: the sum of its payment parts, otherwise the amount paid
    /// now, otherwise the grand total unless the bill is on credit.
    /// </summary>
    public static decimal CounterPaid(SalesInvoice bill) =>
        bill.PaymentParts.Count > 0 ? Rounding.Money(bill.PaymentParts.Sum(p => p.Amount))
            : bill.PaidNowAmount > 0.005m ? bill.PaidNowAmount
            : bill.IsCredit ? 0m : bill.GrandTotal;
}
