/*
 * Declares the private record shapes that the report service uses: bill and refund rows for the
 * counter listings, and lookups that give each document its name and total and each item its
 * name and unit. EntryFacts bundles the two lookups.
 * Documents are keyed by the pair of voucher type and id, so the same id under different voucher
 * types stays separate.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Microsoft.EntityFrameworkCore;


namespace Meltedex.Billing.Services;


public partial class ReportService
{
    /// <param name="Sale">True for the sale side, false for purchases.</param>
    /// <param name="Id">The row id.</param>
    /// <param name="Number">The document number.</param>
    /// <param name="Date">When it was issued.</param>
    /// <param name="Total">The total.</param>
    /// <param name="Paid">What is paid against it.</param>
    /// <param name="Modes">The payment modes used.</param>
    /// <param name="CancelledOn">When it was cancelled, if it was.</param>
    private sealed record CounterBill(bool Sale, int Id, string Number, DateTime Date, decimal Total,
        decimal Paid, string Modes, DateTime? CancelledOn);

    /// <summary>
    /// A refund row carries the same side flag, id, number and date as CounterBill, but only one
    /// Amount and no paid, mode or cancellation fields.
    /// </summary>
    private sealed record CounterRefund(bool Sale, int Id, string Number, DateTime Date, decimal Amount);

    /// <summary>
    /// A document's own facts: its name and total.
    /// </summary>
    private sealed record DocumentFact(string Name, decimal Total, int? OpenId = null, string? Note = null);

    /// <summary>
    /// An item's own facts: its name and unit.
    /// </summary>
    /// <param name="Name">The name.</param>
    /// <param name="Unit">The unit printed against its quantities.</param>
    private sealed record ItemFact(string Name, string Unit);

    /// <summary>
    /// Lookups of document facts, keyed by voucher type and id, and of item facts, keyed by item id.
    /// </summary>
    private sealed record EntryFacts(Dictionary<(VoucherType Type, int Id), DocumentFact> Documents,
        Dictionary<int, ItemFact> Items);
}
