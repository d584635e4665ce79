/*
 * Turns an invoice's stored payment into display parts, labels and summary text. Explicit split
 * parts take priority; otherwise one part is built from the single payment mode and paid-now
 * amount.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Common;

/// <summary>How an invoice's money was taken, in one place.</summary>
public static class InvoicePaymentDisplay
{
    /// <summary>Payment part labels stay in English.</summary>
    public static string Label(PaymentMode mode) => mode switch
    {
        PaymentMode.Upi => "UPI",
        PaymentMode.Card => "Card",
        _ => "Cash",
    };

    public static IReadOnlyList<Part> Parts(SalesInvoice invoice)
    {
        // Parts are sorted by PaymentMode value so the order is stable; parts with the same mode
        // are not merged.
        if (invoice.PaymentParts.Count > 0)
            return invoice.PaymentParts
                .OrderBy(p => p.PaymentMode)
                .Select(p => new Part(p.PaymentMode, p.Amount)).ToList();

        // A legacy row has no parts yet - use the single mode taken.
        return PartsFromLegacy(invoice.PaymentMode, invoice.PaidNowAmount);
    }

    public static IReadOnlyList<Part> Parts(PurchaseInvoice invoice)
    {
        if (invoice.PaymentParts.Count > 0)
            return invoice.PaymentParts
                .OrderBy(p => p.PaymentMode)
                .Select(p => new Part(p.PaymentMode, p.Amount)).ToList();

        return PartsFromLegacy(invoice.PaymentMode, invoice.PaidNowAmount);
    }

    /// <summary>
    /// Parts joined with " + ", amounts to two decimals, e.g. Cash 500 and UPI 250.5 give "Cash
    /// ₹500.00" and "UPI ₹250.50"; no parts gives an empty string.
    /// </summary>
    public static string Summary(SalesInvoice invoice) =>
        string.Join(" + ", Parts(invoice).Select(p => $"{Label(p.Mode)} ₹{p.Amount:N2}"));

    /// <summary>
    /// Shown for a split, or a part payment: total 1000 with 400 paid in cash leaves 600 due, so
    /// true.
    /// </summary>
    public static bool ShowBreakdown(SalesInvoice invoice) =>
        Parts(invoice).Count > 1 || (invoice.PaidNowAmount > 0.005m && invoice.GrandTotal - invoice.PaidNowAmount > 0.005m);

    private static IReadOnlyList<Part> PartsFromLegacy(PaymentMode mode, decimal amount) =>
        amount > 0.005m && mode is PaymentMode.Cash or PaymentMode.Upi or PaymentMode.Card
            ? new[] { new Part(mode, amount) }
            : Array.Empty<Part>();

    public sealed record Part(PaymentMode Mode, decimal Amount);
}
