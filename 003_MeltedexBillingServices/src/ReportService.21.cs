/*
 * Declares the private record shapes that the report service uses: bill and refund rows for the
 * counter listings, stock movement rows for the stock engine, and lookups that give each document
 * its name and total and each item its name and unit. EntryFacts bundles the two lookups.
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
    /// One stock movement as the stock engine consumes it.
    /// </summary>
    private sealed partial record StockRow
    {
        /// <summary>Units coming in, zero on an out-movement.</summary>
        public decimal In { get; init; }

        /// <summary>Units going out, zero on an in-movement.</summary>
        public decimal Out { get; init; }

        public decimal Rate { get; init; }

        public decimal ValueIn { get; init; }

        public decimal ValueOut { get; init; }

        public DateTime CreatedAt { get; init; }

        /// <summary>
        /// Positional deconstruction yields the eleven values in this fixed order. Several
        /// neighbours share a type, such as In and Out or ValueIn and ValueOut. Reordering these
        /// parameters would silently swap values in any `var (...) = row` pattern rather than fail
        /// to compile.
        /// </summary>
        public void Deconstruct(out int Id, out int ItemId, out VoucherType Type, out string? Reference,
            out DateTime Date, out decimal In, out decimal Out, out decimal Rate, out decimal ValueIn,
            out decimal ValueOut, out DateTime CreatedAt)
        {
            // Each out parameter has the same name as a property, so `this.` is needed to read the
            // property rather than the unassigned parameter.
            Id = this.Id;
            ItemId = this.ItemId;
            Type = this.Type;
            Reference = this.Reference;
            Date = this.Date;
            In = this.In;
            Out = this.Out;
            Rate = this.Rate;
            ValueIn = this.ValueIn;
            ValueOut = this.ValueOut;
            CreatedAt = this.CreatedAt;
        }
    }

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
