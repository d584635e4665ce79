/*
 * Turns stock transactions into rows that the base dataset sums and groups: qtyIn and qtyOut are
 * summed, net is derived from them, and item, type and document are dimensions. Rows first streams
 * the transactions in the window, then gathers the items that already have an opening transaction,
 * then adds opening rows taken from item records. The second pass fills withOpening and the third
 * reads it, so their order must stay.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Stock in/out per item over time, read from the stock transactions.
///
/// <para>
/// The document dimension is built from (type, referenceId), so the lines of one document group
/// together. <c>itemId</c> is kept as a separate dimension so a question about one item filters
/// instead of double counting.
/// </para>
///
/// <para>
/// An opening balance kept only on the item is added here as a type 0 row, dated at the item's
/// opening date. This is skipped when the item already has an opening transaction. A negative
/// opening counts as stock out.
/// </para>
/// </summary>
public sealed class StockMovementsDataset : AskDataset<MovementRow>
{
    public override string Name => "stockMovements";
    public override IReadOnlyList<string> DefaultMeasures => ["qtyIn", "qtyOut", "net"];
    public override string Headline => "net";
    public override string Grain => "document";
    public override bool Chronological => true;
    public override IReadOnlyList<string> DefaultGroupBy => ["document"];

    public StockMovementsDataset()
    {
        Sum("qtyIn", r => r.In);
        Sum("qtyOut", r => r.Out);
        Derived("net", v =>
        {
            var i = v("qtyIn"); var o = v("qtyOut");
            // Net is null when either side is null rather than taking the missing side as zero;
            // qtyIn 10 and qtyOut 4 give 6.
            return i is null || o is null ? null : i - o;
        });

        Dimension("item", r => Id(r.ItemId), AskEntityKind.Item);
        Dimension("type", r => TypeName(r.Type));
        // The numeric type is joined with the reference, so the same reference under two types
        // stays two documents; an unreferenced opening groups per item as 0:item plus the id, and
        // any other unreferenced row stands alone under m: plus its id.
        Dimension("document", r =>
            r.ReferenceId is { } document ? $"{(int)r.Type}:{document}" : r.Type == VoucherType.OpeningStock ? $"0:item{r.ItemId}" : $"m:{r.Id}");
    }

    // Each transaction row is its own grain.
    protected override DateTime DateOf(MovementRow row) => row.Date;
    /// <summary>
    /// Synthetic opening rows carry the negated item id, so their grain never equals that of a
    /// transaction with a positive id.
    /// </summary>
    protected override string GrainOf(MovementRow row) => "m:" + row.Id;

    protected override Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        // Adding a day to the date part makes to inclusive of its whole day: to of 31 March 15:00
        // gives an end of 1 April 00:00, compared with less-than.
        var end = to.Date.AddDays(1);
        return db.StockTransactions.LongCountAsync(t => t.TransactionDate >= from && t.TransactionDate < end, ct);
    }

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
        => dimension switch
        {
            "item" => AskLabels.Items(db, keys),
            "document" => AskLabels.StockReferences(db, keys),
            "type" => keys.ToDictionary(k => k, k => (k switch
            {
                "purchase" => "Purchase",
                "sale" => "Sale",
                "salesReturn" => "Sales return",
                "purchaseReturn" => "Purchase return",
                "adjustment" => "Stock correction",
                "opening" => "Opening stock",
                "production" => "Production",
                _ => "Other"
            }, AskLabels.None)),
            _ => AskLabels.AsIs(keys)
        };

    /// <summary>
    /// An unlisted enum value maps to other, which EntityLabels shows as Other.
    /// </summary>
    public static string TypeName(VoucherType type) => type switch
    {
        VoucherType.OpeningStock => "opening",
        VoucherType.Purchase => "purchase",
        VoucherType.SalesInvoice => "sale",
        VoucherType.CreditNote => "salesReturn",
        VoucherType.DebitNote => "purchaseReturn",
        VoucherType.StockAdjustment => "adjustment",
        VoucherType.Production => "production",
        _ => "other"
    };

    protected override async IAsyncEnumerable<MovementRow> Rows(
        BillingDbContext db, DateTime from, DateTime to, AskScan scan,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var end = to.Date.AddDays(1);
        // The item selection is applied inside the query, not after it.
        var items = scan.IdsOf("item");
        // The second query has no date filter, so an item whose opening transaction lies outside
        // the window still gets no synthetic row.
        var withOpening = new HashSet<int>();

        await foreach (var r in db.StockTransactions.AsNoTracking()
            .Where(t => t.TransactionDate >= from && t.TransactionDate < end
                        && (items == null || items.Contains(t.ItemId)))
            .Select(t => new { t.Id, t.ItemId, t.TransactionDate, t.TransactionType, t.ReferenceId, t.QtyIn, t.QtyOut })
            .AsAsyncEnumerable().WithCancellation(ct))
        {
            // Only the day part is kept, and DateOf returns it unchanged.
            yield return new MovementRow
            {
                Id = r.Id, ItemId = r.ItemId, Date = r.TransactionDate.Date,
                Type = r.TransactionType, ReferenceId = r.ReferenceId, In = r.QtyIn, Out = r.QtyOut
            };
        }

        // Items whose opening is already written as a type 0 transaction get no second opening row.
        await foreach (var itemId in Supporting(db.StockTransactions.AsNoTracking()
            .Where(t => t.TransactionType == VoucherType.OpeningStock
                        && (items == null || items.Contains(t.ItemId)))
            .Select(t => t.ItemId), scan, ct))
        {
            withOpening.Add(itemId);
        }

        // Opening stock, one synthetic row per item that has any, included only when its date
        // falls inside the window.
        await foreach (var o in Supporting(db.Items.AsNoTracking()
            .Where(i => i.OpeningStockQty != 0 && (items == null || items.Contains(i.Id)))
            .Select(i => new { i.Id, i.OpeningStockQty, i.OpeningStockDate }), scan, ct))
        {
            // An item with no opening date falls back to DateTime.MinValue, so its row is kept
            // only when from is DateTime.MinValue.
            var date = (o.OpeningStockDate ?? DateTime.MinValue).Date;
            if (withOpening.Contains(o.Id) || date < from || date >= end) continue;
            // A negative opening becomes stock out: -5 gives In 0 and Out 5, and 8 gives In 8 and
            // Out 0.
            yield return new MovementRow
            {
                Id = -o.Id, ItemId = o.Id, Date = date, Type = VoucherType.OpeningStock,
                In = Math.Max(o.OpeningStockQty, 0), Out = Math.Max(-o.OpeningStockQty, 0)
            };
        }
    }
}
