/*
 * Builds a read-only buy list in one method. It sums final sales and final credit-note quantities
 * per item over a window ending today, turns the net amount into a daily pace, and keeps active
 * non-service items that meet any of three triggers. A second query, limited to the kept item ids,
 * finds each item's latest final purchase line to get its supplier, rate and supplier id. Each
 * kept item then becomes a PurchaseSuggestion with an order quantity and days of cover, and the
 * list is sorted by supplier and then by urgency. Each call opens and disposes its own context, so
 * calls share no state.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

// =====================================================================
// Purchase Planning
// -------------------------------------------------------------------
// One glance answers the buyer's real question: "what do I need to buy,
// and how much, right now?" An item is listed when its stock is at or
// below its reorder level, when it will run out within a week at its
// recent pace, or when its stock has gone negative. Each line also says
// how fast the item is selling, and who to buy it from and at what rate.
//
// Strictly read-only: nothing here touches stock, posts, or mutates. The
// suggested quantity is arithmetic the buyer is expected to override.
// =====================================================================

public class PurchasePlanningService
{
    /// <summary>
    /// Only a factory is held, so each call to Suggestions gets a fresh context and sees the stock
    /// as it stands at that moment.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;

    public PurchasePlanningService(IDbContextFactory<BillingDbContext> factory) => _factory = factory;

    /// <summary>
    /// Items to buy, one line per item.
    ///
    /// An item appears when it is at or below its reorder level (if one is
    /// set), will run out within a week at its recent pace, or has negative
    /// current stock.
    /// </summary>
    public List<PurchaseSuggestion> Suggestions(int lookbackDays = 30)
    {
        using var db = _factory.CreateDbContext();
        var today = DateTime.Today;
        // The window includes today: with the default of 30, since is today minus 29 days, which
        // gives 30 calendar days and matches the divisor used for pace.
        var since = today.AddDays(-(lookbackDays - 1));

        // Pace over the window: gross sold, minus what came back in
        // returns, per day in the window.
        var sold = db.SalesInvoiceItems
            .Where(l => l.SalesInvoice.Status == InvoiceStatus.Active
                        && l.SalesInvoice.InvoiceDate >= since
                        && l.SalesInvoice.InvoiceDate <= today)
            .Select(l => new { l.ItemId, l.Quantity })
            .ToList()
            .GroupBy(l => l.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // Returns are loaded and grouped separately, in memory after ToList, so the sold and
        // returned maps can be matched per item id in the loop below.
        var returned = db.CreditNoteItems
            .Where(l => l.CreditNote.Status == InvoiceStatus.Active
                        && l.CreditNote.NoteDate >= since
                        && l.CreditNote.NoteDate <= today)
            .Select(l => new { l.ItemId, l.Quantity })
            .ToList()
            .GroupBy(l => l.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // The whole units table is loaded once as an id-to-symbol map, so each line can look up
        // its unit without another query.
        var unitSymbol = db.Units.ToDictionary(u => u.Id, u => u.Symbol);

        // Pass over the active, stocked catalogue: keep only what needs buying.
        var watched = new List<(Item Item, decimal NetSold, decimal Pace)>();
        foreach (var inv in db.Items.Where(x => x.IsActive && !x.IsService).ToList())
        {
            // Items with no final sales in the window get 0 here instead of a missing-key error.
            var soldQty = sold.GetValueOrDefault(inv.Id);
            // Clamped at zero, so returns larger than sales in the window give no pace rather than
            // a negative one: sold 10 and returned 15 gives 0.
            var netSold = Math.Max(0m, soldQty - returned.GetValueOrDefault(inv.Id));
            // Example: 60 net sold over 30 days gives a pace of 2 per day.
            var pace = netSold / lookbackDays; // per day

            // A reorder level of 0 or below switches this trigger off.
            var belowReorder = inv.ReorderLevel > 0 && inv.CurrentStockQty <= inv.ReorderLevel;
            // Example: at a pace of 2, a stock of 13 is under 14 and is listed, while a stock of
            // 14 is not.
            var willRunOut = pace > 0 && inv.CurrentStockQty < pace * 7;
            // Negative stock is always listed, even with no reorder level and no sales in the
            // window.
            var isNew = inv.CurrentStockQty < 0;

            if (belowReorder || willRunOut || isNew)
                watched.Add((inv, netSold, pace));
        }

        // Buy from whoever billed this item most recently: one scan of the
        // watched items' purchase history, latest bill first.
        var watchedIds = watched.Select(t => t.Item.Id).ToList();
        // Only final purchase invoices of the watched items are read, and ties on the same date go
        // to the higher invoice id and then the higher line id, so the pick is deterministic.
        // Items never bought are absent from this map.
        var lastSupplier = db.PurchaseInvoiceItems
            .Where(l => l.PurchaseInvoice.Status == InvoiceStatus.Active
                        && watchedIds.Contains(l.ItemId))
            .Select(l => new { l.ItemId, l.PurchaseInvoice.InvoiceDate, l.PurchaseInvoiceId, LineId = l.Id,
                               SupplierId = l.PurchaseInvoice.PartyId,
                               Supplier = l.PurchaseInvoice.Party.Name, l.Rate })
            .ToList()
            .GroupBy(x => x.ItemId)
            .ToDictionary(g => g.Key,
                          g => g.OrderByDescending(x => x.InvoiceDate)
                                .ThenByDescending(x => x.PurchaseInvoiceId)
                                .ThenByDescending(x => x.LineId)
                                .First());

        var list = new List<PurchaseSuggestion>();
        // The net-sold value is carried in the tuple but not used when lines are built.
        foreach (var (inv, _, pace) in watched)
        {
            // Buy enough to reorder level twice, or two weeks of cover,
            // whichever is more — so a freshly-met item isn't rebought on
            // the next glance. Whole units: goods are bought in whole qty.
            var target = Math.Max(inv.ReorderLevel * 2, pace * 14);
            // Example: reorder level 10, pace 2 and stock 13 give target max(20, 28) = 28 and qty
            // ceiling(15) = 15. With stock -3, no reorder level and no pace, the target is 0 and
            // qty is 3. The result is never below 1.
            var qty = Math.Max(1m, Math.Ceiling(target - inv.CurrentStockQty));
            // Negative stock counts as zero days: at a pace of 2, a stock of 13 gives 6.5 and a
            // stock of -3 gives 0.
            var days = pace > 0 ? Math.Round(Math.Max(0m, inv.CurrentStockQty) / pace, 1) : 999m;
            // job is null for items with no final purchase line, which leads to the dash, the
            // item's own PurchaseRate, and SupplierId 0 below.
            var job = lastSupplier.GetValueOrDefault(inv.Id);

            // An item whose PrimaryUnitId is not in the units map gets an empty unit string.
            list.Add(new PurchaseSuggestion(
                inv.Id,
                inv.ItemName,
                unitSymbol.GetValueOrDefault(inv.PrimaryUnitId, ""),
                inv.CurrentStockQty,
                inv.ReorderLevel,
                pace,
                days,
                qty,
                // No bill history yet: still show the line — this is a
                // buying list, and "who supplies it" is worth typing in.
                job?.Supplier ?? "—",
                job?.Rate ?? inv.PurchaseRate,
                inv.PackName,
                inv.UnitsPerPack,
                job?.SupplierId ?? 0));
        }

        // Group the buy list by supplier name, then most urgent item first
        // within each.
        return list.OrderBy(r => r.Supplier).ThenBy(r => r.DaysLeft).ToList();
    }
}
