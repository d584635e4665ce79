/*
 * Builds per-item quantity dictionaries by streaming Entity Framework queries through
 * AskReads.Supporting. AsOf sums stock movements up to the end of the scan date, then adds an
 * opening amount for items with a nonzero opening quantity and no opening entry among those
 * movements. NetSold adds invoice line quantities and subtracts credit note line quantities within
 * a window. A null item list means all items.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask
{
    /// <summary>
    /// Item quantities as of a point (StockTransaction + the still-unrecorded opening, via
    /// StockService.UnrecordedOpening) and net sold∕returned INSIDE a window.
    /// </summary>
    internal static class StockQuantities
    {
        public static async Task<Dictionary<int, decimal>> AsOf(BillingDbContext db, AskScan scan, List<int> items,
            CancellationToken ct)
        {
            // Exclusive bound at the next midnight, so the whole as-of day counts: an as-of of 5
            // March 14:00 gives an end of 6 March 00:00.
            var end = scan.AsOf.Date.AddDays(1);
            var pos = new Dictionary<int, decimal>();
            var recorded = new HashSet<int>();
            await foreach (var t in AskReads.Supporting(db.StockTransactions.AsNoTracking()
                .Where(t => t.TransactionDate < end && (items == null || items.Contains(t.ItemId)))
                .Select(t => new { t.ItemId, t.QtyIn, t.QtyOut, t.TransactionType }), scan, ct))
            {
                pos[t.ItemId] = pos.GetValueOrDefault(t.ItemId) + t.QtyIn - t.QtyOut;
                // This set is complete only after the whole pass, and the items loop relies on it
                // to skip items whose opening is already counted.
                if (t.TransactionType == VoucherType.OpeningStock) recorded.Add(t.ItemId);
            }
            await foreach (var it in AskReads.Supporting(db.Items.AsNoTracking()
                .Where(i => (items == null || items.Contains(i.Id)) &&
                            (i.OpeningStockDate == null || i.OpeningStockDate < end))
                .Select(i => new { i.Id, i.OpeningStockQty }), scan, ct))
            {
                if (recorded.Contains(it.Id) || it.OpeningStockQty == 0) continue;
                pos[it.Id] = pos.GetValueOrDefault(it.Id) + StockService.UnrecordedOpening(it.OpeningStockQty, false);
            }
            return pos;
        }

        public static async Task<Dictionary<int, decimal>> NetSold(BillingDbContext db, AskScan scan,
            DateTime from, DateTime to, List<int> items, CancellationToken ct)
        {
            // Only the upper end is widened to the next midnight; a time part on from excludes
            // that day's earlier lines.
            var end = to.Date.AddDays(1);
            var net = new Dictionary<int, decimal>();
            await foreach (var l in AskReads.Supporting(db.SalesInvoiceItems.AsNoTracking()
                .Where(l => l.SalesInvoice.Status == InvoiceStatus.Active && l.SalesInvoice.InvoiceDate >= from &&
                            l.SalesInvoice.InvoiceDate < end && (items == null || items.Contains(l.ItemId)))
                .Select(l => new { l.ItemId, l.Quantity }), scan, ct))
                net[l.ItemId] = net.GetValueOrDefault(l.ItemId) + l.Quantity;
            // Credit note quantities subtract, so an item with 0 sold and 3 returned ends at -3.
            await foreach (var l in AskReads.Supporting(db.CreditNoteItems.AsNoTracking()
                .Where(l => l.CreditNote.Status == InvoiceStatus.Active && l.CreditNote.NoteDate >= from &&
                            l.CreditNote.NoteDate < end && (items == null || items.Contains(l.ItemId)))
                .Select(l => new { l.ItemId, l.Quantity }), scan, ct))
                net[l.ItemId] = net.GetValueOrDefault(l.ItemId) - l.Quantity;  // returns back in
            return net;
        }
    }
}
