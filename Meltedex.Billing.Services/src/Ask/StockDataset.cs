/*
 * Builds a point-in-time stock snapshot for owner questions. The constructor registers summed
 * measures, one derived measure and the grouping dimensions. Rows loads each item's on-hand
 * balance through the as-of date. Only when the scan's needs, filters or group-by call for them
 * does it also load net sales for the 30-day window and for the question's period. It then streams
 * one row per non-service catalogue item that passes the item and category filters, and
 * EntityLabels turns grouped keys back into display names.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Stock as it stood on one date (the report's "as on date" / "stock on date"). Unlike every
/// other dataset this is a point-in-time snapshot rather than a range of movements, so it is
/// flagged <see cref="IsSnapshot"/> and the window means "through", not "during": quantity is
/// computed from the ledger up to the as-of date, and the value columns come from the item's
/// own rate.
///
/// The money is on the item rate, not on what each batch cost: everything is priced off the
/// one rate on the item.
/// </summary>
public sealed class StockDataset : AskDataset<StockItemRow>
{
    public override string Name => "stock";

    public override IReadOnlyList<string> DefaultMeasures => new[] { "itemCount", "quantity", "value", "reorderLevel" };

    public override string Headline => "quantity";
    public override IReadOnlyList<string> TieBreak => new[] { "value" };
    public override string Grain => "item";
    public override bool IsSnapshot => true;

    protected override DateTime DateOf(StockItemRow row) => row.AsOf;
    protected override string GrainOf(StockItemRow row) => Id(row.ItemId);

    /// <summary>
    /// Counts every ledger transaction dated on or before `to` and ignores `from`, matching a
    /// balance built through the as-of day.
    /// </summary>
    protected override Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        // Start of the following day, so any time on the last day counts: a `to` of 10 Mar 15:00
        // gives an end of 11 Mar 00:00.
        var end = to.Date.AddDays(1);
        return db.StockTransactions.LongCountAsync(t => t.TransactionDate < end, ct);
    }

    public StockDataset()
    {
        // Quantity, value and reorder level SUM like movements do, so "what is everything
        // worth" is answerable as a number. `value` reads the item but sums like any measure.
        Sum("quantity", r => r.Quantity);
        // Each row is rounded before summing, so a total is the sum of rounded row values rather
        // than a rounded grand product.
        Sum("value", r => Rounding.Money(r.Quantity * r.PurchaseRate));
        Sum("reorderLevel", r => r.ReorderLevel);
        // The count of items, so a plural like "everything" has a measure behind it.
        Sum("itemCount", _ => 1m);
        // Sales over the last 30 days ride along as a column, and days of cover takes that
        // sum as an input rather than being summed or averaged on its own.
        Sum("soldLast30Days", r => r.SoldLast30Days);
        // Quantity divided by the average daily sale over 30 days: 45 on hand with 90 sold is
        // 90/30 = 3 a day, giving 15.0 days. It is null when nothing (or a net negative) sold,
        // which avoids dividing by zero.
        Derived("daysOfCover", v => v("soldLast30Days") is > 0 and var sold && v("quantity") is { } quantity
            ? Math.Round(quantity / (sold / 30m), 1)
            : null);
        ComputedOnlyFor(new[] { "daysOfCover", "soldLast30Days" }, new[] { "daysOfCover", "soldLast30Days" });

        Dimension("item",        r => Id(r.ItemId), AskEntityKind.Item);
        // Uncategorised items group under the empty key.
        Dimension("category",    r => r.CategoryId is { } id ? Id(id) : "", AskEntityKind.Category);
        Dimension("rack",        r => r.Rack?.Trim() ?? "");
        // True whenever quantity is zero or negative, whatever the reorder level. Otherwise it
        // needs a positive reorder level with quantity at or under it: 5 on hand with level 5 is
        // true, while 5 with level 0 is false.
        Dimension("belowReorder", r => r is { Quantity: <= 0 } || r is { ReorderLevel: > 0 } && r.Quantity <= r.ReorderLevel ? "true" : "false");
        Dimension("tracksBatches", r => r.TrackBatches ? "true" : "false");
        Dimension("soldInPeriod", r => r.SoldInPeriod ? "true" : "false");
    }

    protected override async IAsyncEnumerable<StockItemRow> Rows(BillingDbContext db, DateTime from, DateTime to,
        AskScan scan, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The as-of date: quantity is a balance, measured through this day, inclusive.
        var asOf = scan.AsOf.Date;

        var items = scan.IdsOf("item");
        var categories = scan.IdsOf("category");

        var onHand = await StockQuantities.AsOf(db, scan, items, ct);
        Dictionary<int, decimal>? sold30 = null;
        // Last 30 days' sales, so a row can say whether it is moving. Only computed when the
        // question asks for it, because it is a second pass over the same ledger.
        if (scan.Needs.Contains("daysOfCover") || scan.Needs.Contains("soldLast30Days"))
            sold30 = await StockQuantities.NetSold(db, scan, asOf.AddDays(-29), asOf, items, ct);

        // Sales over the period, only when the question filters or groups on whether an item
        // sold.
        Dictionary<int, decimal>? soldMonth = null;
        if (scan.Filters.Any(f => f.Field == "soldInPeriod") || scan.GroupBy.Contains("soldInPeriod"))
            soldMonth = await StockQuantities.NetSold(db, scan, scan.PeriodFrom, asOf, items, ct);

        // A null id list means no filter on that field. When a category filter is present, items
        // without a category are dropped.
        var catalogue = db.Items.AsNoTracking()
                .Where(i => !i.IsService
                    && (items == null || items.Contains(i.Id))
                    && (categories == null || (i.CategoryId != null && categories.Contains(i.CategoryId.Value))))
                .Select(i => new
                {
                    i.Id, i.CategoryId, i.RackLocation, i.TrackBatches, i.PurchaseRate, i.ReorderLevel,
                    i.IsActive,
                });

        await foreach (var i in Supporting(catalogue, scan, ct))
        {
            // Items with no ledger balance count as 0, so inactive ones among them are skipped
            // just below.
            var quantity = onHand.GetValueOrDefault(i.Id);
            // Inactive items with nothing on hand are out of the snapshot.
            if (!i.IsActive && quantity == 0) continue;

            yield return new StockItemRow
            {
                ItemId = i.Id,
                CategoryId = i.CategoryId,
                Rack = i.RackLocation,
                TrackBatches = i.TrackBatches,
                Quantity = quantity,
                PurchaseRate = i.PurchaseRate,
                ReorderLevel = i.ReorderLevel,
                AsOf = asOf,
                SoldLast30Days = Math.Max(0, sold30?.GetValueOrDefault(i.Id) ?? 0),
                SoldInPeriod = soldMonth?.GetValueOrDefault(i.Id) is > 0,
            };
        }
    }

    /// <summary>
    /// Rack keys are shown as stored; dimensions without an entity kind fall through to Choices.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)>
        EntityLabels(BillingDbContext db, string dimension, IReadOnlyCollection<string> keys) => dimension switch
    {
        "item"     => AskLabels.Items(db, keys),
        "category" => AskLabels.Categories(db, keys),
        "rack"       => AskLabels.AsIs(keys),
        _            => AskLabels.Choices(keys),
    };
}
