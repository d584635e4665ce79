/*
 * Holds the fixed set of command type names that both server and desktop can run, each ending in a
 * version suffix.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// The executable server/desktop command catalogue.
/// </summary>
public static class CloudReplicatedCommandTypes
{
    /// <summary>
    /// Lookups use ordinal comparison, so a name matches only if it is exactly the same, case
    /// included. A newer version such as sales-invoice.replace.v2 is a separate entry and sits
    /// beside v1 rather than replacing it.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        "master.unit.delta.v1", "master.financial-year.delta.v1", "master.party.delta.v1", "master.ledger.delta.v1",
        "master.item-category.delta.v1", "master.item.delta.v1", "master.item-batch.delta.v1",
        "sales-invoice.create.v1", "sales-invoice.cancel.v1", "sales-invoice.replace.v1", "sales-invoice.replace.v2",
        "purchase-invoice.create.v1", "purchase-invoice.cancel.v1", "purchase-invoice.replace.v1",
        "receipt-voucher.create.v1", "payment-voucher.create.v1", "receipt-voucher.cancel.v1", "payment-voucher.cancel.v1", "journal-voucher.create.v1", "journal-voucher.cancel.v1",
        "sales-return.create.v1", "sales-return.cancel.v1", "purchase-return.create.v1", "purchase-return.cancel.v1",
        "sales-order.snapshot.v1", "purchase-order.snapshot.v1",
        "stock-adjustment.create.v1",
        "itc-reversal.snapshot.v1", "itc-reversal.confirm.v1", "itc-reversal.reject.v1", "itc-reversal.correct.v1",
        "stock-count.create.v1",
        "opening-stock.create.v1", "opening-balance.set.v1", "opening-document.create.v1",
        "expense.create.v1", "expense.cancel.v1", "expense.payment.v1", "expense.payment-cancel.v1",
        "document-attachment.create.v1",
        "firm-profile.set.v1",
        "year-end.close.v1"
    };
}
