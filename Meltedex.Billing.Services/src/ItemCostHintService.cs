/*
 * Three no-tracking queries on one context load the requested items, every posted purchase line
 * for them, and the in-stock batches of batch-tracked items. Each hint is then picked in memory.
 * Latest is decided by invoice date, then invoice id, then line id. A batch-tracked item with no
 * usable batch rate falls through to the single-rate path.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

/// <summary>
/// For builds IsLast hints from one rate, so Low equals High. Batch hints set IsLast false even
/// when every batch rate matches.
/// </summary>
public sealed record ItemCostHint(decimal Low, decimal High, bool IsLast)
{
    /// <summary>True when the rate is spread across more than one distinct value.</summary>
    public bool IsRange => High - Low > 0.005m;
}

/// <summary>
/// Estimates a pre-sale item cost hint from purchase history. For an item that tracks
/// batches, the hint is the low/high range of the rates from the most recent posted
/// purchase of each in-stock, unexpired batch. Otherwise it is the item's most recent
/// posted purchase rate, or its recorded purchase rate when it has none. Service items
/// and items without a positive rate have no hint.
/// </summary>
public sealed class ItemCostHintService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;

    public ItemCostHintService(IDbContextFactory<BillingDbContext> factory) => _factory = factory;

    /// <summary>Hints for the given items, keyed by item id. Items without a confident hint are omitted.</summary>
    public IReadOnlyDictionary<int, ItemCostHint> For(IReadOnlyCollection<int> itemIds, DateTime billDate)
    {
        var result = new Dictionary<int, ItemCostHint>();
        // Empty input returns an empty dictionary without opening a context.
        if (itemIds.Count == 0) return result;

        // Duplicate ids are collapsed before they reach the database filters.
        var ids = itemIds.Distinct().ToList();
        using var db = _factory.CreateDbContext();

        var items = db.Items.AsNoTracking()
            .Where(i => ids.Contains(i.Id))
            .Select(i => new { i.Id, i.TrackBatches, i.IsService, i.PurchaseRate })
            .ToList();

        // All posted lines are fetched, not just the latest ones. Lines on invoices in any other
        // status never feed a hint.
        var rateLines = db.PurchaseInvoiceItems.AsNoTracking()
            .Where(l => ids.Contains(l.ItemId) && l.PurchaseInvoice.Status == InvoiceStatus.Active)
            .Select(l => new { l.ItemId, l.BatchId, l.Rate, l.PurchaseInvoice.InvoiceDate, l.PurchaseInvoiceId, LineId = l.Id })
            .ToList();

        // Despite the name, this holds the item ids of batch-tracked items, which filter batches
        // by ItemId.
        var batchIds = items.Where(i => i.TrackBatches).Select(i => i.Id).ToList();
        // Batches with zero or negative quantity are dropped here, and expiry is checked later
        // against billDate.
        var batches = batchIds.Count == 0
            ? new List<(int Id, int ItemId, DateTime? ExpiryDate)>()
            : db.ItemBatches.AsNoTracking()
                .Where(b => batchIds.Contains(b.ItemId) && b.Quantity > 0)
                .Select(b => new { b.Id, b.ItemId, b.ExpiryDate })
                .ToList()
                .Select(b => (b.Id, b.ItemId, b.ExpiryDate))
                .ToList();

        foreach (var item in items)
        {
            if (item.IsService) continue;
            var own = rateLines.Where(l => l.ItemId == item.Id).ToList();

            if (item.TrackBatches)
            {
                // Latest purchase rate of each unexpired batch; the hint spans their min and max.
                var currentRates = batches
                    .Where(b => b.ItemId == item.Id && !BatchRules.IsExpired(b.ExpiryDate, billDate))
                    .Select(b => own.Where(l => l.BatchId == b.Id).OrderByDescending(l => l.InvoiceDate)
                                    .ThenByDescending(l => l.PurchaseInvoiceId).ThenByDescending(l => l.LineId)
                                    .Select(l => (decimal?)l.Rate).FirstOrDefault() ?? item.PurchaseRate)
                    .Where(c => c > 0m)
                    .ToList();
                if (currentRates.Count > 0)
                {
                    result[item.Id] = new ItemCostHint(currentRates.Min(), currentRates.Max(), IsLast: false);
                    continue;
                }
            }

            // When two lines share a date, the higher invoice id wins, then the higher line id.
            var last = own.OrderByDescending(l => l.InvoiceDate).ThenByDescending(l => l.PurchaseInvoiceId).ThenByDescending(l => l.LineId)
                          .Select(l => (decimal?)l.Rate).FirstOrDefault() ?? item.PurchaseRate;
            // A zero or negative rate leaves the item out of the result.
            if (last > 0m) result[item.Id] = new ItemCostHint(last, last, IsLast: true);
        }
        return result;
    }
}
