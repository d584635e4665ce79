/*
 * Builds the item snapshot dataset. The constructor registers each measure against a CardRow
 * field, plus one item dimension. Rows then emits several partial CardRows per item, all dated at
 * the asked AsOf day: one attribute row, one stock row, optional purchase and sale fact rows, and
 * one row per stocked batch. Each kind of row fills only its own fields, and the reductions
 * registered in the constructor (Maximum, Sum, Latest) fold them per item. Invoice lines are
 * queried only when scan.Needs names lastPurchase or lastSale.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>The <c>item</c> dataset — a snapshot: stock on hand, the price list, GST, the last purchase and the last sale of every item, as they
/// stand at the asked date. Its stock is the single <see cref="StockQuantities"/> reduction. <c>lastPurchase</c> / <c>lastSale</c> are
/// provenance-citing <see cref="AskLatestFact"/>s (an item never moved cites null); <c>batches</c> counts the batches still holding stock.</summary>
public sealed class ItemCardDataset : AskDataset<CardRow>
{
    public ItemCardDataset()
    {
        // prices, GST and the unit are attributes carried by every item row
        Maximum("saleRate", r => r.SaleRate);
        // An item's price, GST and reorder values come only from its single attribute row, so the
        // maximum over its rows yields those values.
        Maximum("purchaseRate", r => r.PurchaseRate);
        Maximum("mrp", r => r.Mrp);
        Maximum("gstRate", r => r.GstRate);
        Maximum("reorderLevel", r => r.ReorderLevel);

        // StockQuantities returns one quantity per item, so this sum is that quantity. stockValue
        // multiplies it by purchaseRate, e.g. 12 × 45.50 = 546.00 after Rounding.Money, and is
        // null when either value is null.
        Sum("stock", r => r.Stock);
        // stockValue is stock × purchase price, rounded to money
        Derived("stockValue", v => { var stock = v("stock"); var rate = v("purchaseRate"); return stock is { } s && rate is { } p ? Rounding.Money(s * p) : null; });
        // Each batch with positive quantity emits Batches = 1, so batches of quantity 5, 0 and 2
        // sum to 2.
        Sum("batches", r => r.Batches);

        // Each active invoice line up to the end of the AsOf day supplies an AskLatestFact with
        // its invoice date, line id, rate, party and bill.
        Latest("lastPurchase", r => r.LastPurchase);
        Latest("lastSale", r => r.LastSale);
        Attribute("unit", r => r.Unit);
        ComputedOnlyFor(new[] { "lastPurchase" }, new[] { "lastPurchase" });
        ComputedOnlyFor(new[] { "lastSale" }, new[] { "lastSale" });

        // The key Id(r.Id) matches GrainOf, so all rows of one item meet under one dimension
        // value.
        Dimension("item", r => Id(r.Id), AskEntityKind.Item, false, false, false); // a snapshot has no history dimensions
    }

    public override string Name => "item";
    public override IReadOnlyList<string> DefaultMeasures => new[] { "saleRate", "stock", "gstRate", "mrp", "reorderLevel", "purchaseRate", "lastPurchase", "lastSale", "batches" };
    public override string Headline => "stock";
    public override string Grain => "item";
    public override bool IsSnapshot => true;

    protected override DateTime DateOf(CardRow row) => row.Date;
    protected override string GrainOf(CardRow row) => Id(row.Id);

    /// <summary>
    /// Counts every item and ignores from and to, since a snapshot has one grain per item.
    /// </summary>
    protected override Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct) =>
        db.Items.LongCountAsync(ct);

    /// <summary>
    /// The party and bill keys come from the provenance dictionaries of lastPurchase and lastSale;
    /// any other dimension is passed to AskLabels.AsIs.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(BillingDbContext db, string dimension, IReadOnlyCollection<string> keys) =>
        dimension switch { "item" => AskLabels.Items(db, keys), "party" => AskLabels.Parties(db, keys), "bill" => AskLabels.Bills(db, keys), _ => AskLabels.AsIs(keys) };

    /// <summary>Rows for the items in the asked set, dated at its AsOf: one per item with its price list, GST rate and unit; one per item
    /// with stock from one <see cref="StockQuantities"/> reduction over the asked set; (only when asked) one per posted purchase/sale line
    /// carrying its <see cref="AskLatestFact"/>; and one per batch with positive quantity.</summary>
    protected override async IAsyncEnumerable<CardRow> Rows(BillingDbContext db, DateTime from, DateTime to, AskScan scan, [EnumeratorCancellation] CancellationToken ct)
    {
        // The time of AsOf is dropped and end is the next midnight, so the `< end` invoice filters
        // take in the whole AsOf day but nothing after it.
        var date = scan.AsOf.Date;
        var end = date.AddDays(1);
        // When items is null, every query below skips its item filter and reads all items.
        var items = scan.IdsOf("item");
        // GST: the slab's IGST when it has one, else CGST+SGST
        await foreach (var r in db.Items.AsNoTracking()
                           .Where(i => items == null || items.Contains(i.Id))
                           .Select(i => new { i.Id, i.SaleRate, i.PurchaseRate, i.Mrp, i.ReorderLevel, Unit = i.PrimaryUnit.Symbol, i.TaxSlab.IgstRate, i.TaxSlab.CgstRate, i.TaxSlab.SgstRate })
                           .AsAsyncEnumerable().WithCancellation(ct))
            yield return new CardRow { Id = r.Id, Date = date, SaleRate = r.SaleRate, PurchaseRate = r.PurchaseRate, Mrp = r.Mrp, ReorderLevel = r.ReorderLevel, Unit = r.Unit, GstRate = r.IgstRate > 0 ? r.IgstRate : r.CgstRate + r.SgstRate };

        // A stock row is emitted only for an item the reduction returns, and it carries nothing
        // but Stock.
        var stock = await StockQuantities.AsOf(db, scan, items, ct);
        foreach (var (id, quantity) in stock) yield return new CardRow { Id = id, Date = date, Stock = quantity };

        // provenance facts are read only when a measure needs them
        if (scan.Needs.Contains("lastPurchase"))
            await foreach (var l in Supporting(db.PurchaseInvoiceItems.AsNoTracking()
                               .Where(l => l.PurchaseInvoice.Status == InvoiceStatus.Active && l.PurchaseInvoice.InvoiceDate < end && (items == null || items.Contains(l.ItemId)))
                               .Select(l => new { l.Id, l.ItemId, l.Rate, l.PurchaseInvoice.InvoiceDate, l.PurchaseInvoiceId, l.PurchaseInvoice.PartyId }), scan, ct))
                yield return new CardRow { Id = l.ItemId, Date = date, LastPurchase = new AskLatestFact(l.InvoiceDate.Date, l.Id, l.Rate,
                    new Dictionary<string, string> { ["party"] = Id(l.PartyId), ["bill"] = "pb:" + l.PurchaseInvoiceId }) };
        // Mirrors the purchase scan. The "sb:" and "pb:" prefixes keep a sales bill and a purchase
        // bill with the same id apart as bill keys.
        if (scan.Needs.Contains("lastSale"))
            await foreach (var l in Supporting(db.SalesInvoiceItems.AsNoTracking()
                               .Where(l => l.SalesInvoice.Status == InvoiceStatus.Active && l.SalesInvoice.InvoiceDate < end && (items == null || items.Contains(l.ItemId)))
                               .Select(l => new { l.Id, l.ItemId, l.Rate, l.SalesInvoice.InvoiceDate, l.SalesInvoiceId, l.SalesInvoice.PartyId }), scan, ct))
                yield return new CardRow { Id = l.ItemId, Date = date, LastSale = new AskLatestFact(l.InvoiceDate.Date, l.Id, l.Rate,
                    new Dictionary<string, string> { ["party"] = Id(l.PartyId), ["bill"] = "sb:" + l.SalesInvoiceId }) };

        // All batches of the asked items are read, and the positive-quantity test is applied to
        // each row as it arrives.
        await foreach (var b in Supporting(db.ItemBatches.AsNoTracking().Where(b => items == null || items.Contains(b.ItemId)).Select(b => new { b.ItemId, b.Quantity }), scan, ct))
            if (b.Quantity > 0) yield return new CardRow { Id = b.ItemId, Date = date, Batches = 1 };
    }
}
