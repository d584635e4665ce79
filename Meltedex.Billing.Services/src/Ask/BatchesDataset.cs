/*
 * Builds the `batches` read model: the constructor registers a summed quantity, an expiry
 * attribute and item, batch and expiry-derived dimensions over BatchRow. Rows then streams lots
 * from ItemBatches, narrowed to any item or batch ids the scan carries, and skips lots without
 * positive stock. Every streamed row carries the scan's as-of day as Today, so the expiry
 * dimensions are judged against that one day.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

// THE READ MODEL: `batches` — a CURRENT-STOCK ledger of item_batches rows
// that still have a positive quantity on hand. One row per lot.
//
// It is a SNAPSHOT and CURRENT-ONLY — every row is "as of right now" with no
// history. quantity is summed; expiry is an attribute rendered as YYYY-MM-DD.
// "expiryBefore" is the count-only dimension.
public sealed class BatchesDataset : AskDataset<BatchRow>
{
    public BatchesDataset()
    {
        Sum("quantity", r => r.Quantity);
        Attribute("expiry", r => r.Expiry is { } d ? Day(d) : null);

        Dimension("item", r => Id(r.ItemId), AskEntityKind.Item);
        Dimension("batch", r => Id(r.BatchId), AskEntityKind.Batch);
        // Lots with no expiry share the empty month key rather than being dropped.
        Dimension("expiryMonth", r => r.Expiry is { } d ? d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) : "");
        // Comparing dates means a lot expiring on Today itself is not expired, and an undated lot
        // is always "false".
        Dimension("expired", r => r.Expiry is { } d && d.Date < r.Today ? "true" : "false");
        // Counts whole days from Today for lots not yet expired, so expiry on Today gives 0 and
        // four days later gives 4; expired or undated lots get null.
        Dimension("expiringWithinDays", r =>
            r.Expiry is { } d && d.Date >= r.Today ? Id((d.Date - r.Today).Days) : null);
        Dimension("expiryBefore", r => r.Expiry is { } d ? Day(d) : null, isDate: true);
    }

    public override string Name => "batches";
    public override IReadOnlyList<string> DefaultMeasures => new[] { "quantity", "expiry" };
    public override string? Headline => "quantity";
    public override string Grain => "batch";
    public override bool IsSnapshot => true;
    public override bool CurrentOnly => true;
    public override bool Chronological => true;

    /// <summary>
    /// Undated lots get the latest possible date, so they order after every dated lot.
    /// </summary>
    protected override DateTime DateOf(BatchRow row)
        => row.Expiry ?? DateTime.MaxValue.Date;

    protected override string GrainOf(BatchRow row) => Id(row.BatchId);

    // The snapshot is "as of now" by definition — no window filter.
    protected override Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
        => db.ItemBatches.LongCountAsync(ct);

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
        => dimension switch
        {
            "item" => AskLabels.Items(db, keys),
            "batch" => AskLabels.Batches(db, keys),
            _ => AskLabels.AsIs(keys)
        };

    protected override async IAsyncEnumerable<BatchRow> Rows(
        BillingDbContext db, DateTime from, DateTime to, AskScan scan,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var items = scan.IdsOf("item");
        var batches = scan.IdsOf("batch");
        // Taken once per scan, so every row is measured against the same day even if the stream
        // runs past midnight.
        var today = scan.AsOf.Date;
        // A null id list leaves that filter off; the projection reads only the four columns a row
        // needs.
        var q = db.ItemBatches.AsNoTracking()
            .Where(b => (items == null || items.Contains(b.ItemId))
                     && (batches == null || batches.Contains(b.Id)))
            .Select(b => new { b.Id, b.ItemId, b.ExpiryDate, b.Quantity });
        await foreach (var b in q.AsAsyncEnumerable().WithCancellation(ct))
        {
            // Only lots with stock on hand.
            if (b.Quantity <= 0) continue;
            // Expiry is truncated to its date so day arithmetic and the YYYY-MM-DD rendering
            // ignore any stored time.
            yield return new BatchRow
            {
                BatchId = b.Id,
                ItemId = b.ItemId,
                Expiry = b.ExpiryDate?.Date, // SQLite returns a time suffix
                Quantity = b.Quantity,
                Today = today
            };
        }
    }
}

// One on-hand batch — the columns the dataset reads plus the item it belongs to.
public sealed class BatchRow
{
    public int BatchId { get; init; }
    public int ItemId { get; init; }
    public DateTime? Expiry { get; init; }
    public decimal Quantity { get; init; }
    /// <summary>
    /// Set from the scan's as-of day and read only by the expired and expiringWithinDays
    /// dimensions.
    /// </summary>
    public DateTime Today { get; init; }
}
