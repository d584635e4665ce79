/*
 * Keeps each item's on-hand quantity and its stock-movement journal in step, and reads both back
 * for reports. Corrections made here (Adjust, AdjustBatch, AdjustPieces) open their own context
 * and transaction, change Item.CurrentStockQty and any batch quantity, and write one
 * StockAdjustment movement through Movement. In cloud mode they also queue that movement through
 * _cloud before committing. Replayed corrections and counts run inside the caller's receipt
 * transaction instead: they validate, refuse reused identities and foreign firms, resolve item and
 * batch, then apply the same kind of movement. Summary, TotalStockValue, LowStockCount,
 * BatchesForAdjust and Ledger each read through a short-lived context and change nothing.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class StockService
{
    /// <summary>
    /// Public methods create and dispose their own context from this factory. The replay methods
    /// work on the context the caller passes in, so their writes join the caller's transaction.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly ICloudStockPosting _cloud;

    public StockService(IDbContextFactory<BillingDbContext> factory,
        ICloudStockPosting? cloud = null)
    {
        _factory = factory;
        // _cloud is never null after construction: with no posting given, a StandaloneStockPosting
        // takes its place, so CloudMode and the enqueue calls need no null checks.
        _cloud = cloud ?? new StandaloneStockPosting();
    }

    /// <summary>Default number of days over which sales velocity is averaged.</summary>
    public const int VelocityLookbackDays = 30;

    /// Applies a cloud stock correction inside the caller's receipt transaction. The
    /// books must hold a committed cutover for the command's cloud firm.
    internal CloudSettlementReplayOutcome ReplayAdjustmentInCurrentTransaction(
        BillingDbContext db, StockAdjustmentCommandV1 command)
        => ReplayAdjustmentCore(db, command, cloudUpload: true);

    /// The peer-origin counterpart to <see cref="ReplayAdjustmentInCurrentTransaction"/>.
    /// It keeps the carried correction identity and checks ownership against the
    /// active firm link instead of a committed cutover.
    internal CloudSettlementReplayOutcome ApplyReplicatedAdjustmentInCurrentTransaction(
        BillingDbContext db, StockAdjustmentCommandV1 command)
        => ReplayAdjustmentCore(db, command, cloudUpload: false);

    /// <summary>
    /// Shared core of both adjustment replays. The checks run in a fixed order: transaction,
    /// structure, identity reuse, ownership, item, service, batch. Each refusal returns before any
    /// tracked row is changed, so a refused command leaves the books untouched. cloudUpload only
    /// chooses which ownership table is consulted and which refusal code names a mismatch.
    /// </summary>
    private CloudSettlementReplayOutcome ReplayAdjustmentCore(
        BillingDbContext db, StockAdjustmentCommandV1 command, bool cloudUpload)
    {
        // The SaveChanges below commits nothing by itself. Requiring an open transaction lets the
        // caller roll the correction back together with the receipt it arrived in.
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException(
                "A replicated stock correction must be applied inside its receipt transaction.");
        }

        Result structure = CloudStockAdjustmentCommand.Validate(command);
        if (!structure.Success)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed, structure.Error);
        }

        // The command's AdjustmentSyncId becomes the movement's CloudDocumentSyncId. A second
        // delivery of the same command therefore finds its own earlier movement and is refused
        // instead of applying the delta twice.
        if (db.StockTransactions.AsNoTracking()
                .Any(x => x.CloudDocumentSyncId == command.AdjustmentSyncId))
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That permanent correction identity already belongs to another operation.");
        }

        // The upload path needs a committed cutover for the command's firm; the peer path needs an
        // active firm link. Either way a firm these books do not hold is refused.
        bool owned = cloudUpload
            ? db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active
                && x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked
                && x.CloudFirmId == command.CloudFirmId);
        if (!owned)
        {
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload
                    ? CloudPostingRefusal.CutoverNotActive
                    : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the command's cloud firm.");
        }

        Item? item = db.Items.FirstOrDefault(x => x.SyncId == command.ItemSyncId);
        if (item is null)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.MasterUnknown, "This item has not arrived here yet.");
        }

        if (item.IsService)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed, "Services have no stock.");
        }

        decimal delta = command.QuantityDelta.Value;
        ItemBatch? batch = null;
        if (item.TrackBatches)
        {
            if (command.BatchSyncId is not { } batchSyncId)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.Malformed, "A batch-tracked item is corrected batch by batch.");
            }

            batch = db.ItemBatches.FirstOrDefault(x => x.SyncId == batchSyncId);
            if (batch is null)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.BatchUnknown, "This batch has not arrived here yet.");
            }

            if (batch.ItemId != item.Id)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.Malformed, "That batch belongs to another item.");
            }

            // A tolerance of 0.0005 absorbs rounding residue. Example: a batch of 2.000 with delta
            // -2.0004 gives -0.0004 and is accepted, while -2.001 gives -0.001 and is refused as
            // insufficient.
            if (batch.Quantity + delta < -0.0005m)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.BatchInsufficient,
                    $"Batch {batch.BatchNumber} holds only {batch.Quantity:0.##} here.");
            }
        }
        else if (command.BatchSyncId is not null)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed, "This item does not track batches.");
        }

        // Item total, batch quantity and the new movement are written by one SaveChanges, so they
        // are stored together or not at all. A DbUpdateException becomes a NotStored refusal,
        // which tells the sender to offer the correction again.
        try
        {
            item.CurrentStockQty += delta;
            item.ModifiedAt = DateTime.Now;
            if (batch is not null) batch.Quantity += delta;

            // The movement is dated at midnight of the command's adjustment date and valued at the
            // command's rate, not at the item's purchase rate.
            var transaction = Movement(
                item.Id,
                command.AdjustmentDate.ToDateTime(TimeOnly.MinValue),
                Reference(command.Reason, batch?.BatchNumber),
                delta,
                command.Rate.Value,
                command.AdjustmentSyncId);
            db.StockTransactions.Add(transaction);
            db.SaveChanges();
            // transaction.Id is filled in by the SaveChanges above, so it names the stored
            // movement.
            return new CloudSettlementReplayOutcome(
                CloudPostingRefusal.None, null, transaction.Id);
        }
        catch (DbUpdateException)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.NotStored,
                "This correction could not be stored as sent; it will be offered again.");
        }
    }

    /// Applies a replicated opening-balance command inside the receipt transaction.
    internal CloudSettlementReplayOutcome ReplayOpeningStockInCurrentTransaction(
        BillingDbContext db, OpeningStockCommandV1 command)
        => ReplayOpeningStockCore(db, command, cloudUpload: true);

    /// Peer-origin counterpart to <see cref="ReplayOpeningStockInCurrentTransaction"/>.
    internal CloudSettlementReplayOutcome ApplyReplicatedOpeningStockInCurrentTransaction(
        BillingDbContext db, OpeningStockCommandV1 command)
        => ReplayOpeningStockCore(db, command, cloudUpload: false);

    /// <summary>
    /// Shared core of both opening stock replays, checked in the adjustment's order: transaction,
    /// structure, identity reuse, ownership, item, service, then batches. Opening stock is
    /// entered only once, on an item with no stock and no movement, as a cloud-linked shop enters
    /// it here; a second opening for the item is refused as already established. The item's
    /// opening quantity, value, date, stock and purchase rate are then set from the lines, and each
    /// line becomes one OpeningStock movement under its own identity.
    /// </summary>
    private CloudSettlementReplayOutcome ReplayOpeningStockCore(
        BillingDbContext db, OpeningStockCommandV1 command, bool cloudUpload)
    {
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException(
                "A replicated opening stock must be applied inside its receipt transaction.");
        }

        Result structure = CloudOpeningPositionCommand.ValidateStock(command);
        if (!structure.Success)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed, structure.Error);
        }

        var movementIds = command.Lines.Select(x => (Guid?)x.MovementSyncId).ToList();
        if (db.StockTransactions.AsNoTracking().Any(x => movementIds.Contains(x.CloudDocumentSyncId)))
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That permanent movement identity already belongs to another operation.");
        }

        bool owned = cloudUpload
            ? db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active
                && x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked
                && x.CloudFirmId == command.CloudFirmId);
        if (!owned)
        {
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload
                    ? CloudPostingRefusal.CutoverNotActive
                    : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the command's cloud firm.");
        }

        Item? item = db.Items.FirstOrDefault(x => x.SyncId == command.ItemSyncId);
        if (item is null)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.MasterUnknown, "This item has not arrived here yet.");
        }

        if (item.IsService)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed, "Services have no stock.");
        }

        if (SerialService.UnnumberedStockProblem(item) is { } serialProblem)
        {
            return CloudSettlementReplayOutcome.Refuse(CloudPostingRefusal.Malformed, serialProblem);
        }

        if (item.CurrentStockQty != 0
            || db.StockTransactions.Any(x => x.ItemId == item.Id)
            || db.ItemBatches.Any(x => x.ItemId == item.Id && x.Quantity != 0))
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.OpeningAlreadyEstablished,
                $"{item.ItemName} already has opening stock here.");
        }

        // Each line resolves its batch first, so a bad line refuses the whole opening with
        // nothing changed. A batch not yet here is made from the line under its carried identity;
        // two lines of one batch share it.
        DateTime now = DateTime.Now;
        var made = new Dictionary<Guid, ItemBatch>();
        var pending = new List<(OpeningStockLineV1 Line, ItemBatch? Batch)>();
        foreach (OpeningStockLineV1 line in command.Lines)
        {
            ItemBatch? batch = null;
            if (item.TrackBatches)
            {
                if (line.BatchSyncId is not { } batchSyncId || string.IsNullOrWhiteSpace(line.BatchNumber))
                {
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.Malformed, "A batch-tracked item opens batch by batch.");
                }

                batch = made.GetValueOrDefault(batchSyncId)
                        ?? db.ItemBatches.FirstOrDefault(x => x.SyncId == batchSyncId);
                if (batch is null)
                {
                    batch = new ItemBatch
                    {
                        SyncId = batchSyncId,
                        ItemId = item.Id,
                        BatchNumber = line.BatchNumber.Trim().ToUpperInvariant(),
                        ExpiryDate = line.BatchExpiry?.ToDateTime(TimeOnly.MinValue),
                        Mrp = line.BatchMrp?.Value ?? 0m,
                        CreatedAt = now
                    };
                    db.ItemBatches.Add(batch);
                }
                else if (batch.ItemId != item.Id)
                {
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.Malformed, "That batch belongs to another item.");
                }

                made[batchSyncId] = batch;
            }
            else if (line.BatchSyncId is not null)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.Malformed, "This item does not track batches.");
            }

            pending.Add((line, batch));
        }

        try
        {
            // Every line is valued at its own rate; a line sent with a value and no rate takes the
            // rate from the value, and one sent with a rate and no value takes the value from the
            // rate.
            DateTime date = command.AsOfDate.ToDateTime(TimeOnly.MinValue);
            var movements = new List<StockTransaction>();
            decimal totalQty = 0m, totalValue = 0m;
            foreach (var (line, batch) in pending)
            {
                decimal qty = line.Quantity.Value;
                decimal rate = line.Rate?.Value
                               ?? (line.Value is { } sent ? PackUnitService.RoundRate(sent.Value / qty) : 0m);
                decimal value = line.Value?.Value ?? Rounding.Money(qty * rate);
                if (batch is not null) batch.Quantity += qty;
                totalQty += qty;
                totalValue += value;
                var movement = new StockTransaction
                {
                    ItemId = item.Id,
                    TransactionDate = date,
                    TransactionType = VoucherType.OpeningStock,
                    ReferenceNumber = batch is null ? "OPENING" : $"OPENING · batch {batch.BatchNumber}",
                    QtyIn = qty,
                    ValueIn = value,
                    Rate = rate,
                    CreatedAt = now,
                    CloudDocumentSyncId = line.MovementSyncId
                };
                db.StockTransactions.Add(movement);
                movements.Add(movement);
            }

            item.OpeningStockQty = totalQty;
            item.OpeningStockValue = Rounding.Money(totalValue);
            item.OpeningStockDate = date;
            item.CurrentStockQty = totalQty;
            item.PurchaseRate = totalQty > 0 ? PackUnitService.RoundRate(item.OpeningStockValue / totalQty) : 0m;
            item.ModifiedAt = now;
            db.SaveChanges();
            return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, movements[0].Id);
        }
        catch (DbUpdateException)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.NotStored,
                "This opening stock could not be stored as sent; it will be offered again.");
        }
    }

    /// Applies a replicated set of physical count rectifications inside the receipt
    /// transaction. Each line carries its own quantity delta and movement identity.
    internal CloudSettlementReplayOutcome ReplayStockCountInCurrentTransaction(
        BillingDbContext db, StockCountCreateCommandV1 command)
        => ReplayStockCountCore(db, command, cloudUpload: true);

    /// Peer-origin counterpart to <see cref="ReplayStockCountInCurrentTransaction"/>.
    /// It checks ownership against the active firm link instead of a committed cutover.
    internal CloudSettlementReplayOutcome ApplyReplicatedStockCountInCurrentTransaction(
        BillingDbContext db, StockCountCreateCommandV1 command)
        => ReplayStockCountCore(db, command, cloudUpload: false);

    /// <summary>
    /// Applies a count all-or-nothing. Every line is first resolved and checked into pending.
    /// Per-item totals are then checked. Only after both passes does anything change, so one bad
    /// line refuses the whole count with nothing applied.
    /// </summary>
    private CloudSettlementReplayOutcome ReplayStockCountCore(
        BillingDbContext db, StockCountCreateCommandV1 command, bool cloudUpload)
    {
        if (db.Database.CurrentTransaction is null)
        {
            throw new InvalidOperationException(
                "A replicated stock count must be applied inside its receipt transaction.");
        }

        Result structure = CloudStockCountCommand.Validate(command);
        if (!structure.Success)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.Malformed, structure.Error);
        }

        // The cast to Guid? lets Contains compare against the nullable CloudDocumentSyncId column.
        // If any single line's identity is already in the journal, the whole count is refused.
        var movementIds = command.Lines.Select(x => (Guid?)x.MovementSyncId).ToList();
        if (db.StockTransactions.AsNoTracking().Any(x => movementIds.Contains(x.CloudDocumentSyncId)))
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.DocumentIdentityAlreadyUsed,
                "That permanent movement identity already belongs to another operation.");
        }

        bool owned = cloudUpload
            ? db.CloudCutovers.AsNoTracking().Any(x => x.State == CloudCutoverState.Active
                && x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked
                && x.CloudFirmId == command.CloudFirmId);
        if (!owned)
        {
            return CloudSettlementReplayOutcome.Refuse(
                cloudUpload
                    ? CloudPostingRefusal.CutoverNotActive
                    : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for the command's cloud firm.");
        }

        // Holds each line with its resolved item and batch. The same item appearing on several
        // lines resolves to one tracked Item instance from the context.
        var pending = new List<(Item Item, ItemBatch? Batch, StockCountLineV1 Line)>();
        foreach (StockCountLineV1 line in command.Lines)
        {
            Item? item = db.Items.FirstOrDefault(x => x.SyncId == line.ItemSyncId);
            if (item is null)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.MasterUnknown, "This item has not arrived here yet.");
            }

            if (item.IsService)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.Malformed, "Services have no stock.");
            }

            decimal delta = line.QuantityDelta.Value;
            ItemBatch? batch = null;
            if (item.TrackBatches)
            {
                if (line.BatchSyncId is not { } batchSyncId)
                {
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.Malformed, "A batch-tracked item is corrected batch by batch.");
                }

                batch = db.ItemBatches.FirstOrDefault(x => x.SyncId == batchSyncId);
                if (batch is null)
                {
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.BatchUnknown, "This batch has not arrived here yet.");
                }

                if (batch.ItemId != item.Id)
                {
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.Malformed, "That batch belongs to another item.");
                }

                // Each line's batch check uses the same 0.0005 tolerance as a single adjustment.
                if (batch.Quantity + delta < -0.0005m)
                {
                    return CloudSettlementReplayOutcome.Refuse(
                        CloudPostingRefusal.BatchInsufficient,
                        $"Batch {batch.BatchNumber} holds only {batch.Quantity:0.##} here.");
                }
            }
            else if (line.BatchSyncId is not null)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.Malformed, "This item does not track batches.");
            }

            pending.Add((item, batch, line));
        }

        // The item total is checked against the sum of all its lines, not line by line. Example:
        // an item holding 5 with lines of -3 and -4 sums to -7. 5 - 7 = -2, so the count is
        // refused even though each line alone would fit.
        foreach (var group in pending.GroupBy(x => x.Item.Id))
        {
            Item item = group.First().Item;
            decimal intended = group.Sum(x => x.Line.QuantityDelta.Value);
            if (item.CurrentStockQty + intended < -0.0005m)
            {
                return CloudSettlementReplayOutcome.Refuse(
                    CloudPostingRefusal.BatchInsufficient,
                    $"Item {item.ItemName} stock cannot become negative.");
            }
        }

        try
        {
            // All lines share one movement date, midnight of the count date, and one modification
            // time.
            DateTime date = command.CountDate.ToDateTime(TimeOnly.MinValue);
            DateTime now = DateTime.Now;
            int firstId = 0;
            foreach (var item in pending)
            {
                Item row = item.Item;
                ItemBatch? batch = item.Batch;
                StockCountLineV1 line = item.Line;
                decimal delta = line.QuantityDelta.Value;

                // Because lines for one item share a tracked row, their deltas accumulate on it.
                // Lines of +2 and -1 move the item by +1 in total.
                row.CurrentStockQty += delta;
                row.ModifiedAt = now;
                if (batch is not null) batch.Quantity += delta;

                // A blank reason with batch B12 gives "Physical count · physical count · batch
                // B12"; a reason of " Shelf 3 " on an unbatched item gives "Shelf 3 · physical
                // count".
                string reference = (string.IsNullOrWhiteSpace(command.Reason)
                                       ? "Physical count" : command.Reason.Trim())
                                   + " · physical count" + (batch is null ? "" : " · batch " + batch.BatchNumber);
                // Each line keeps its own MovementSyncId as the movement's identity, which the
                // reuse check above looks for on any later delivery.
                var movement = Movement(
                    row.Id, date, reference, delta, line.Rate.Value, line.MovementSyncId);
                db.StockTransactions.Add(movement);
            }

            db.SaveChanges();
            return new CloudSettlementReplayOutcome(CloudPostingRefusal.None, null, firstId);
        }
        catch (DbUpdateException)
        {
            return CloudSettlementReplayOutcome.Refuse(
                CloudPostingRefusal.NotStored,
                "This stock count could not be stored as sent; it will be offered again.");
        }
    }

    /// <summary>Stock position of every active goods item, with its sales velocity
    /// over the look-back and, for batched stock, the nearest expiry and the quantity
    /// already expired.</summary>
    public List<StockSummaryRow> Summary(int lookbackDays = VelocityLookbackDays)
    {
        // The window covers today and the lookbackDays - 1 days before it. With 30, it runs from
        // 29 days ago through today, 30 calendar days in all.
        using var db = _factory.CreateDbContext();
        DateTime today = DateTime.Today;
        DateTime since = today.AddDays(-(lookbackDays - 1));

        // Only final invoices count. Rows are fetched and then grouped in memory into one total
        // per item.
        var sold = db.SalesInvoiceItems
            .Where(l => l.SalesInvoice.Status == InvoiceStatus.Active
                        && l.SalesInvoice.InvoiceDate >= since
                        && l.SalesInvoice.InvoiceDate <= today)
            .Select(l => new { l.ItemId, l.Quantity })
            .ToList()
            .GroupBy(l => l.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // Returns on final credit notes in the same window are netted off the sales totals below.
        var returned = db.CreditNoteItems
            .Where(l => l.CreditNote.Status == InvoiceStatus.Active
                        && l.CreditNote.NoteDate >= since
                        && l.CreditNote.NoteDate <= today)
            .Select(l => new { l.ItemId, l.Quantity })
            .ToList()
            .GroupBy(l => l.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // Only batches with stock and a known expiry contribute. Example: 4 units expiring
        // yesterday and 6 next month give nearest expiry yesterday and expired quantity 4.
        var batchFacts = db.ItemBatches
            .Where(b => b.Quantity > 0 && b.ExpiryDate != null)
            .Select(b => new { b.ItemId, b.Quantity, b.ExpiryDate })
            .ToList()
            .GroupBy(b => b.ItemId)
            .ToDictionary(g => g.Key, g => (
                NearestExpiry: (DateTime?)g.Min(x => x.ExpiryDate!.Value),
                ExpiredQty: g.Where(x => x.ExpiryDate!.Value.Date < today.Date).Sum(x => x.Quantity)));

        // Retired items and services are left out. Sorting by name happens in the database; rows
        // are then built in memory, where the three dictionaries can be consulted.
        return db.Items.Where(i => !i.IsService && i.IsActive)
            .Include(i => i.PrimaryUnit)
            .OrderBy(i => i.ItemName)
            .AsEnumerable()
            .Select(i =>
            {
                // An item with no stocked, dated batches gets a null nearest expiry and zero
                // expired quantity, even if it tracks batches.
                bool hasBatches = batchFacts.TryGetValue(i.Id, out var facts);
                // Stock value is quantity times purchase rate, rounded per item. Velocity is net
                // sales per day, clamped at zero: sold 45 and returned 5 over 30 days gives 40 /
                // 30 ≈ 1.333. Returns above sales give 0. lookbackDays must be positive, because
                // zero divides by zero.
                return new StockSummaryRow(
                    i.ItemCode,
                    i.ItemName,
                    i.RackLocation ?? "",
                    i.PrimaryUnit?.Symbol ?? "",
                    i.CurrentStockQty,
                    Rounding.Money(i.CurrentStockQty * i.PurchaseRate),
                    i.ReorderLevel,
                    i.PackName,
                    i.UnitsPerPack,
                    i.Id,
                    Math.Max(0m, sold.GetValueOrDefault(i.Id) - returned.GetValueOrDefault(i.Id))
                        / lookbackDays,
                    i.TrackBatches,
                    hasBatches ? facts.NearestExpiry : null,
                    hasBatches ? facts.ExpiredQty : 0m);
            })
            .ToList();
    }

    /// <summary>Drops items from day-to-day lists without deleting their history.</summary>
    public Result<int> RetireItems(IReadOnlyList<int> itemIds)
    {
        // An empty selection is refused before any database work.
        if (itemIds.Count == 0)
        {
            return Result<int>.Fail("Select at least one item.\nकम से कम एक माल चुनें।");
        }

        using var db = _factory.CreateDbContext();
        // Unknown ids and items already retired are skipped silently. Example: ids 1, 2 and 3,
        // where 2 is already retired, returns 2.
        var items = db.Items
            .Where(i => itemIds.Contains(i.Id) && i.IsActive)
            .ToList();
        if (items.Count == 0)
        {
            return Result<int>.Fail("Those items are already retired.\nये माल पहले ही हटाए जा चुके हैं।");
        }

        foreach (var item in items)
        {
            // Only IsActive changes. Quantity and movements stay, so the item's ledger and stock
            // value still read as before.
            item.IsActive = false;
            item.ModifiedAt = DateTime.Now;
        }

        db.SaveChanges();
        return Result<int>.Ok(items.Count);
    }

    /// <summary>
    /// Every goods item is included, retired ones too, unlike Summary. Each item's value is rounded
    /// before summing, so the total equals the sum of the rounded per-item values.
    /// </summary>
    public decimal TotalStockValue()
    {
        using var db = _factory.CreateDbContext();
        // project before summing: decimals sum in the decimal provider
        return db.Items.Where(i => !i.IsService)
            .Select(i => new { i.CurrentStockQty, i.PurchaseRate })
            .AsEnumerable()
            .Sum(i => Rounding.Money(i.CurrentStockQty * i.PurchaseRate));
    }

    /// <summary>
    /// An item counts as low when its stock is zero or below, or when it has a positive reorder
    /// level and stock at or below it. Reorder level 0 with stock 3 is not counted; reorder level 5
    /// with stock 5 is.
    /// </summary>
    public int LowStockCount()
    {
        using var db = _factory.CreateDbContext();
        return db.Items.Where(i => !i.IsService && i.IsActive)
            .Select(i => new { i.CurrentStockQty, i.ReorderLevel })
            .AsEnumerable()
            .Count(i => i.CurrentStockQty <= 0
                       || (i.ReorderLevel > 0 && i.CurrentStockQty <= i.ReorderLevel));
    }

    /// <summary>
    /// Corrects an unbatched, unserialled item by a signed delta. All input and item checks fail
    /// before the transaction opens.
    /// </summary>
    public Result<int> Adjust(int itemId, decimal qtyChange, string reason,
        StockAdjustmentReason reversalReason = StockAdjustmentReason.Other,
        bool treatedAsScheduleISupply = false)
    {
        if (qtyChange == 0)
        {
            return Result<int>.Fail("Enter a quantity.");
        }

        // At most three decimal places: 1.234 passes and 1.2345 is refused.
        if (NumericRules.HasMoreThan(qtyChange, 3))
        {
            return Result<int>.Fail(
                "Quantity can have at most 3 decimal places.");
        }

        using var db = _factory.CreateDbContext();
        // A failed CloudMode blocks the write entirely, so a half-linked shop cannot record a
        // correction the cloud would not receive.
        Result<bool> cloudMode = CloudMode(db);
        if (!cloudMode.Success)
        {
            return Result<int>.Fail(cloudMode.Error);
        }

        var item = db.Items.Find(itemId);
        if (item is null)
        {
            return Result<int>.Fail("Item not found.");
        }

        if (item.IsService)
        {
            return Result<int>.Fail("Services have no stock.");
        }

        // A non-null message from SerialService refuses the blind delta for this item and is shown
        // as given.
        var serialProblem = SerialService.UnnumberedStockProblem(item);
        if (serialProblem is not null)
        {
            return Result<int>.Fail(serialProblem);
        }

        // A batch-tracked item carries per-batch stock; a blind delta here would
        // move the item total and leave the batch register stale.
        if (item.TrackBatches)
        {
            return Result<int>.Fail("This item is batch-tracked — adjust it with a "
                + "purchase or return so the batch stays true.\nबैच वाली दवाई — खरीद या "
                + "वापसी से ठीक करें।");
        }

        // The transaction spans the movement save and the cloud enqueue. The first SaveChanges is
        // needed before enqueueing so the queued entry can see the stored movement and its Id.
        using var tx = db.Database.BeginTransaction();
        item.CurrentStockQty += qtyChange;
        item.ModifiedAt = DateTime.Now;
        // Valued at the item's current purchase rate. Only cloud mode stamps a fresh identity on
        // the movement; local movements carry none.
        var transaction = Movement(itemId, DateTime.Today,
            Reference(reason), qtyChange, item.PurchaseRate,
            cloudMode.Value ? Guid.NewGuid() : null);
        db.StockTransactions.Add(transaction);
        db.SaveChanges();
        if (cloudMode.Value)
        {
            Result queued = _cloud.EnqueueAdjustment(db, transaction, item.SyncId,
                null, Reason(reason), reversalReason, treatedAsScheduleISupply);
            if (!queued.Success)
            {
                // Rolling back removes the already-saved movement and stock change, so a failed
                // enqueue leaves neither behind.
                tx.Rollback();
                return Result<int>.Fail(queued.Error);
            }
            db.SaveChanges();
        }
        tx.Commit();
        return Result<int>.Ok(transaction.Id);
    }

    /// <summary>
    /// Corrects a serial-tracked item by the pieces themselves. Found pieces are put
    /// on the books by their serial numbers; counted-out pieces are the chosen
    /// available pieces, taken off the shelf as destroyed.
    /// </summary>
    public Result<int> AdjustPieces(int itemId, bool found,
        IReadOnlyList<SerialPieceInput> pieces, string? reason)
    {
        // Only local books may adjust serialled pieces; cloud mode is refused before the item is
        // even looked up.
        if (pieces.Count == 0)
        {
            return Result<int>.Fail(found ? "Scan the pieces found." : "Pick the pieces to remove.");
        }

        using var db = _factory.CreateDbContext();
        Result<bool> cloudMode = CloudMode(db);
        if (!cloudMode.Success)
        {
            return Result<int>.Fail(cloudMode.Error);
        }

        if (cloudMode.Value)
        {
            return Result<int>.Fail("Serial numbers are not available yet for a shop "
                + "linked to Meltedex Cloud.");
        }

        var item = db.Items.Find(itemId);
        if (item is null)
        {
            return Result<int>.Fail("Item not found.");
        }

        if (item.SerialTracking == SerialTracking.None)
        {
            return Result<int>.Fail(item.ItemName + " is not counted by serial number.");
        }

        using var tx = db.Database.BeginTransaction();
        // The serial records are written through the db passed in, so they fall inside this
        // method's transaction.
        var serials = new SerialService(_factory, new SystemBusinessClock());
        if (found)
        {
            // Found pieces go through RecordPiecesFound, which saves but does not commit; the
            // commit here makes them permanent.
            var receipt = RecordPiecesFound(db, item, pieces, reason, serials, DateTime.Today);
            if (!receipt.Success) return Result<int>.Fail(receipt.Error);
            tx.Commit();
            return Result<int>.Ok(receipt.Value);
        }

        // A counted-out adjustment names no price; the stock valued is the cost the item
        // already carries, so the on-hand value falls by exactly this movement.
        var claimed = SerialService.PrepareOutward(db, item, pieces, pieces.Count,
            new HashSet<int>());
        // PrepareOutward is given the full piece count and an empty exclusion set. A failure here
        // returns before any stock or serial row changes.
        if (!claimed.Success) return Result<int>.Fail(claimed.Error);

        // Stock falls by one per piece: three pieces chosen move the item by -3.
        item.CurrentStockQty -= pieces.Count;
        item.ModifiedAt = DateTime.Now;
        var transaction = Movement(itemId, DateTime.Today,
            Reference(reason), -pieces.Count, item.PurchaseRate, null);
        db.StockTransactions.Add(transaction);
        // Saving first gives the movement its Id, which ties each serial history entry to this
        // movement.
        db.SaveChanges();
        // Counted-out pieces leave the shelf marked Removed under an AdjustmentOut movement.
        serials.RecordOutward(db, claimed.Value, SerialMovementKind.AdjustmentOut,
            SerialStatus.Removed, DateTime.Today,
            transaction.Id, transaction.Id, StoryNote(reason), null);
        db.SaveChanges();

        tx.Commit();
        return Result<int>.Ok(transaction.Id);
    }

    /// <summary>Put found pieces on the books — the found-pieces core of
    /// <see cref="AdjustPieces"/>. The pieces arrive under one inward adjustment
    /// movement. Caller-owned transaction.</summary>
    internal static Result<int> RecordPiecesFound(BillingDbContext db, Item item,
        IReadOnlyList<SerialPieceInput> pieces, string? reason, SerialService serials, DateTime today)
    {
        // Saves twice and commits nothing. The caller must hold the transaction and commit or roll
        // back.
        if (pieces.Count == 0)
        {
            return Result<int>.Fail("Scan the pieces found.");
        }

        // The empty string set is passed in as the set of serials to keep apart from the incoming
        // ones.
        var received = SerialService.PrepareInward(db, item, pieces, pieces.Count,
            new HashSet<string>());
        if (!received.Success) return Result<int>.Fail(received.Error);

        // Stock rises by one per piece, and the movement is valued at the item's purchase rate.
        item.CurrentStockQty += pieces.Count;
        item.ModifiedAt = DateTime.Now;
        var transaction = Movement(item.Id, today, Reference(reason), pieces.Count,
            item.PurchaseRate, null);
        db.StockTransactions.Add(transaction);
        db.SaveChanges();
        serials.RecordInward(db, received.Value, SerialMovementKind.RecoveredFromShop, today,
            transaction.Id, transaction.Id, StoryNote(reason), null);
        db.SaveChanges();
        return Result<int>.Ok(transaction.Id);
    }

    /// <summary>A reason cut to the serial history's 50-character note. The full
    /// reason still rides the stock movement itself.</summary>
    private static string? StoryNote(string? reason)
    {
        // Reason turns a blank reason into "Adjustment" and trims it. A 72-character reason keeps
        // its first 50 characters here, while the stock movement keeps all 72.
        string? trimmed = Reason(reason);
        return trimmed is null || trimmed.Length <= 50
            ? Reason(reason) : trimmed[..50];
    }

    /// <summary>
    /// Corrects stock of a batch-tracked item. Reductions and recounts pick an existing
    /// batch (its quantity changes, the item moves with it); extra found stock may start
    /// a new batch. Returns the transaction id.
    /// </summary>
    public Result<int> AdjustBatch(int itemId, int? batchId, decimal qtyChange,
        string reason, string? newBatchNumber = null, DateTime? newBatchExpiry = null,
        decimal newBatchMrp = 0m, decimal newBatchCost = 0m,
        StockAdjustmentReason reversalReason = StockAdjustmentReason.Other,
        bool treatedAsScheduleISupply = false)
    {
        if (qtyChange == 0)
        {
            return Result<int>.Fail("Enter the counted quantity or a change.");
        }

        if (NumericRules.HasMoreThan(qtyChange, 3))
        {
            return Result<int>.Fail(
                "Quantity can have at most 3 decimal places.");
        }

        // Zero MRP or cost means "not given": a new batch then takes the item's MRP, and the
        // movement is valued at the item's purchase rate.
        if (newBatchMrp < 0 || newBatchCost < 0
            || NumericRules.HasMoreThan(newBatchMrp, 4)
            || NumericRules.HasMoreThan(newBatchCost, 4))
        {
            return Result<int>.Fail(
                "Cost and MRP cannot be negative and may have at most "
                + "4 decimal places.");
        }

        using var db = _factory.CreateDbContext();
        Result<bool> cloudMode = CloudMode(db);
        if (!cloudMode.Success)
        {
            return Result<int>.Fail(cloudMode.Error);
        }

        // Every early return inside the try leaves the transaction uncommitted, and disposing it
        // then discards any change.
        using var tx = db.Database.BeginTransaction();
        try
        {
            var item = db.Items.Find(itemId);
            if (item is null)
            {
                return Result<int>.Fail("Item not found.");
            }

            if (item.IsService)
            {
                return Result<int>.Fail("Services have no stock.");
            }

            if (!item.TrackBatches)
            {
                return Result<int>.Fail("This item is not batch-tracked — use the "
                    + "normal adjustment.");
            }

            ItemBatch batch;
            if (batchId is int selectedId)
            {
                // The batch must belong to this item; an id from another item is treated as not
                // found.
                var selected = db.ItemBatches.FirstOrDefault(
                    b => b.Id == selectedId && b.ItemId == itemId);
                if (selected is null)
                {
                    return Result<int>.Fail("Chosen batch not found — reload and try again.");
                }

                // Same 0.0005 tolerance as the replays. A batch of 3 cannot take -5; the message
                // shows 3 and 5.
                if (selected.Quantity + qtyChange < -0.0005m)
                {
                    return Result<int>.Fail(
                        $"Batch {selected.BatchNumber} holds only "
                        + $"{selected.Quantity:0.##} — cannot reduce by {-qtyChange:0.##}.\n"
                        + "बैच में इतना माल नहीं है।");
                }

                selected.Quantity += qtyChange;
                batch = selected;
            }
            else
            {
                // Without a chosen batch the change must add stock; a reduction always needs an
                // existing batch.
                if (qtyChange <= 0)
                {
                    return Result<int>.Fail(
                        "A new batch is for extra stock found — enter a positive "
                        + "quantity.");
                }

                if (string.IsNullOrWhiteSpace(newBatchNumber))
                {
                    return Result<int>.Fail("Enter the new batch number.");
                }

                // Numbers are trimmed and upper-cased, so " b12a " is stored and matched as
                // "B12A". Expiry is cut to its date part for the same reason.
                string number = newBatchNumber.Trim().ToUpperInvariant();
                // Batch numbers are unique only per expiry; match the full key so a
                // recount adds to the batch that physically holds these units.
                DateTime? expiry = newBatchExpiry?.Date;
                var existing = db.ItemBatches.FirstOrDefault(
                    b => b.ItemId == itemId && b.BatchNumber == number
                         && b.ExpiryDate == expiry);
                // A match on number and expiry adds to that batch instead of creating a duplicate.
                // The same number with another expiry starts a separate batch.
                if (existing is not null)
                {
                    existing.Quantity += qtyChange;
                    batch = existing;
                }
                else
                {
                    batch = new ItemBatch
                    {
                        ItemId = itemId,
                        BatchNumber = number,
                        ExpiryDate = expiry,
                        Mrp = newBatchMrp > 0 ? newBatchMrp : item.Mrp,
                        Quantity = qtyChange,
                        CreatedAt = DateTime.Now
                    };
                    db.ItemBatches.Add(batch);
                }
            }

            // The item total moves by the same delta as the batch, keeping the item equal to the
            // sum of its batches.
            item.CurrentStockQty += qtyChange;
            item.ModifiedAt = DateTime.Now;

            // Only the no-chosen-batch path with a positive cost uses that cost, including when it
            // lands on an existing batch. Example: 10 units at cost 12.5 gives ValueIn 125.
            decimal rate = batchId is null && newBatchCost > 0
                ? newBatchCost : item.PurchaseRate;
            var transaction = Movement(itemId, DateTime.Today,
                Reference(reason, batch.BatchNumber), qtyChange, rate,
                cloudMode.Value ? Guid.NewGuid() : null);
            db.StockTransactions.Add(transaction);
            db.SaveChanges();
            if (cloudMode.Value)
            {
                // The batch's SyncId travels with the movement, so the receiving side can correct
                // the same batch.
                Result queued = _cloud.EnqueueAdjustment(db, transaction, item.SyncId,
                    batch.SyncId, Reason(reason), reversalReason, treatedAsScheduleISupply);
                if (!queued.Success)
                {
                    tx.Rollback();
                    return Result<int>.Fail(queued.Error);
                }
                db.SaveChanges();
            }
            tx.Commit();
            return Result<int>.Ok(transaction.Id);
        }
        catch (Exception ex)
        {
            // Any exception, including one from SaveChanges, rolls back and reports its message.
            tx.Rollback();
            return Result<int>.Fail("Could not adjust batch: " + ex.Message);
        }
    }

    /// <summary>
    /// Three outcomes. Books that are not an operational cloud firm write locally (false). An
    /// active posting writes and queues (true). Anything else fails with the unsupported-write
    /// error for stock adjustments.
    /// </summary>
    private Result<bool> CloudMode(BillingDbContext db)
    {
        if (!CloudWriteSafety.IsOperationalCloudFirm(db)) return Result<bool>.Ok(false);
        if (_cloud.IsActive(db)) return Result<bool>.Ok(true);
        return Result<bool>.Fail(
            CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.StockAdjustment).Error);
    }

    private static string Reason(string? reason)
        => string.IsNullOrWhiteSpace(reason) ? "Adjustment" : reason.Trim();

    /// <summary>
    /// A blank reason with batch B7 gives "Adjustment · batch B7"; " Damaged " without a batch
    /// gives "Damaged".
    /// </summary>
    private static string Reference(string? reason, string? batchNumber = null)
        => batchNumber is null ? Reason(reason) : Reason(reason) + " · batch " + batchNumber;

    /// <summary>
    /// The sign chooses the side. -2.5 at rate 40 gives QtyOut 2.5 and ValueOut 100, with both
    /// in-fields zero. Each side's value is rounded to money separately.
    /// </summary>
    private static StockTransaction Movement(int itemId, DateTime date, string reference,
        decimal qtyChange, decimal rate, Guid? cloudDocumentSyncId) => new()
    {
        ItemId = itemId,
        TransactionDate = date,
        TransactionType = VoucherType.StockAdjustment,
        ReferenceNumber = reference,
        QtyIn = qtyChange > 0 ? qtyChange : 0m,
        QtyOut = qtyChange < 0 ? -qtyChange : 0m,
        Rate = rate,
        ValueIn = qtyChange > 0 ? Rounding.Money(qtyChange * rate) : 0m,
        ValueOut = qtyChange < 0 ? Rounding.Money(-qtyChange * rate) : 0m,
        CreatedAt = DateTime.Now,
        CloudDocumentSyncId = cloudDocumentSyncId
    };

    /// <summary>Batches still on hand for an item (short expiry first) — for the
    /// batch picker in Stock Adjustment.</summary>
    public List<ItemBatch> BatchesForAdjust(int itemId)
    {
        // Empty and negative batches are left out. Batches with equal expiry keep their creation
        // order by Id.
        using var db = _factory.CreateDbContext();
        // Sorted in memory so the shortest known expiry comes first and a batch
        // with no known expiry goes last.
        return db.ItemBatches.Where(b => b.ItemId == itemId && b.Quantity > 0)
            .AsEnumerable()
            .OrderBy(b => !b.ExpiryDate.HasValue)
            .ThenBy(b => b.ExpiryDate)
            .ThenBy(b => b.Id)
            .ToList();
    }

    /// <summary>
    /// Opening quantity a stock ledger must still add on top of its movements. The
    /// opening balance normally carries a journal movement; an item without one keeps
    /// its balance on the item only, so the movements alone would open below what the
    /// books store. <paramref name="hasOpeningMovement"/> says whether any
    /// <c>OpeningStock</c> row exists for the item.
    /// </summary>
    public static decimal UnrecordedOpening(decimal openingStockQty, bool hasOpeningMovement)
        => hasOpeningMovement ? 0m : openingStockQty;

    /// <summary>
    /// Builds a running balance over the item's movements, prepending an opening row when the
    /// opening has no movement of its own. Example: an unrecorded opening of 10, then +5 and -3,
    /// gives balances 10, 15 and 12.
    /// </summary>
    public List<StockLedgerRow> Ledger(int itemId)
    {
        using var db = _factory.CreateDbContext();
        // Same-day movements are ordered by Id, so the balance follows the order in which they
        // were stored.
        var movements = db.StockTransactions.Where(t => t.ItemId == itemId)
            .OrderBy(t => t.TransactionDate).ThenBy(t => t.Id).ToList();
        // An unknown item yields an opening of 0, so only its movements, if any, appear.
        var item = db.Items.AsNoTracking().Where(i => i.Id == itemId)
            .Select(i => new { i.OpeningStockQty, i.OpeningStockDate }).FirstOrDefault();

        var rows = new List<StockLedgerRow>();
        decimal balance = 0;
        // An import migration carries the opening as a quantity on the item with no
        // journal movement behind it, so the ledger would open at zero and disagree
        // with the item's current stock by exactly that much.
        decimal unrecordedOpening = UnrecordedOpening(
            item?.OpeningStockQty ?? 0,
            movements.Any(t => t.TransactionType == VoucherType.OpeningStock));
        // A negative unrecorded opening shows as an out quantity; the balance still starts at its
        // signed value.
        if (unrecordedOpening != 0)
        {
            balance = unrecordedOpening;
            // The opening row is dated at the item's opening date, else the first movement's date,
            // else today.
            rows.Add(new StockLedgerRow(
                item?.OpeningStockDate ?? movements.FirstOrDefault()?.TransactionDate
                    ?? DateTime.Today,
                VoucherType.OpeningStock.ToString(), "OPENING",
                Math.Max(unrecordedOpening, 0),
                Math.Max(-unrecordedOpening, 0), balance));
        }

        foreach (var t in movements)
        {
            balance += t.QtyIn - t.QtyOut;
            rows.Add(new StockLedgerRow(t.TransactionDate, t.TransactionType.ToString(),
                t.ReferenceNumber ?? "", t.QtyIn, t.QtyOut, balance));
        }

        return rows;
    }
}
