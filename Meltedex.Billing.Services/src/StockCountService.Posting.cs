/*
 * Builds a read-only catalog of active, non-service items for a counting screen, and posts two
 * kinds of stock entry: opening stock for items with no real movement, and physical-count deltas
 * against current quantities. Both posting methods resolve each row's item reference against
 * names, codes and barcodes, and collect every row error before anything is written. They then
 * write inside one serializable transaction. When the matching cloud posting service is active,
 * each new stock transaction gets a sync id and is queued after the first save but before commit,
 * so a failed enqueue rolls back everything. Quantities are held in base units, and the display
 * factor converts them to and from packs.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using static Meltedex.Billing.Core.Rounding;

namespace Meltedex.Billing.Services;

/// <summary>
/// Opening-stock and physical-count posting through ordinary stock transactions and batch rows.
/// <para>
/// SYNC: opening and count are queued through their own cloud posting services.
/// </para>
/// </summary>
public sealed class StockCountService(
    Microsoft.EntityFrameworkCore.IDbContextFactory<BillingDbContext> factory,
    IExecutionContext session, AuditService audit, IBusinessClock clock,
    ICloudOpeningPosting? cloudOpening = null,
    ICloudStockCountPosting? cloudStockCount = null)
{
    private readonly IDbContextFactory<BillingDbContext> _factory = factory;

    private readonly IExecutionContext _session = session;

    private readonly AuditService _audit = audit;

    private readonly IBusinessClock _clock = clock;

    /// <summary>
    /// With no poster injected, a StandaloneOpeningPosting is used; PostOpeningStock asks its
    /// IsActive whether to stamp sync ids and enqueue documents.
    /// </summary>
    private readonly ICloudOpeningPosting _cloudOpening = cloudOpening ?? new StandaloneOpeningPosting();

    /// <summary>
    /// Used only through CloudMode, which decides whether Reconcile may run and whether it queues
    /// its adjustments.
    /// </summary>
    private readonly ICloudStockCountPosting _cloudStockCount = cloudStockCount ?? new StandaloneStockCountPosting();

    /// <summary>
    /// Read-only snapshot ordered by item name, with stock, MRP and purchase rate scaled to display
    /// units by DisplayFactor. For example, 120 base units with a factor of 10 show as 12, and a
    /// purchase rate of 2.5 per base unit shows as 25 after RoundRate.
    /// </summary>
    public List<StockCountCatalogItem> Catalog()
    {
        using var db = _factory.CreateDbContext();
        var items = db.Items.AsNoTracking().Include(i => i.PrimaryUnit)
            .Where(i => i.IsActive && !i.IsService)
            .OrderBy(i => i.ItemName)
            .ToList();
        // Ids are collected once, so batches and transactions each come from one Contains query
        // instead of one query per item.
        var ids = items.Select(i => i.Id).ToList();
        // Batches are sorted in the query, materialized, then grouped in memory; items without
        // batches get an empty list through GetValueOrDefault.
        var batches = db.ItemBatches.AsNoTracking().Where(b => ids.Contains(b.ItemId))
            .OrderBy(b => b.BatchNumber).ToList()
            .GroupBy(b => b.ItemId).ToDictionary(g => g.Key, g => g.ToList());
        // Any stock transaction other than OpeningStock counts as real movement, so an item whose
        // only rows are opening rows can still be offered for opening entry.
        var itemsWithRealMovement = db.StockTransactions.AsNoTracking()
            .Where(t => ids.Contains(t.ItemId) && t.TransactionType != VoucherType.OpeningStock)
            .Select(t => t.ItemId).Distinct().ToHashSet();
        // CanEnterOpeningStock needs zero current stock, no real movement, and no positive batch
        // other than the placeholder OPENING batch without expiry; PostOpeningStock repeats this
        // batch test in its hadStock check.
        return items.Select(i => new StockCountCatalogItem(
            i.Id, i.ItemCode, i.ItemName, i.Barcode,
            PackUnitService.DisplayUnit(i), PackUnitService.DisplayUnit(i, looseMode: true),
            PackUnitService.DisplayFactor(i), i.CurrentStockQty / PackUnitService.DisplayFactor(i),
            i.TrackBatches, PackUnitService.RoundRate(i.Mrp * PackUnitService.DisplayFactor(i)),
            PackUnitService.RoundRate(i.PurchaseRate * PackUnitService.DisplayFactor(i)), i.RackLocation,
            batches.GetValueOrDefault(i.Id, [])
                .Select(b => new StockCountBatchChoice(
                    b.BatchNumber, b.ExpiryDate, b.Quantity / PackUnitService.DisplayFactor(i))).ToList(),
            CanEnterOpeningStock: i.CurrentStockQty == 0
                && !itemsWithRealMovement.Contains(i.Id)
                && !batches.GetValueOrDefault(i.Id, []).Any(b =>
                    b.Quantity > 0 && (b.BatchNumber != "OPENING" || b.ExpiryDate.HasValue)))).ToList();
    }


    /// <summary>Manual migration entry; no purchase voucher is pretended.</summary>
    public StockCountOutcome PostOpeningStock(
        IReadOnlyList<StockCountRowInput> rows, DateTime asOfDate,
        Action<BillingDbContext>? afterSaveInTransaction = null,
        bool enableBatchesFromFile = false)
    {
        // Row number 0 marks an error for the whole request rather than for one row.
        if (rows.Count == 0)
            return Error(0, nameof(StockCountRowInput.ItemReference), "Enter at least one opening-stock row. · कम से कम एक शुरुआती स्टॉक पंक्ति लिखें।");
        // Only the date part is compared with the clock's Today, so any time on today is accepted.
        if (asOfDate.Date > _clock.Today)
            return Error(0, "Date", "Opening-stock date cannot be in the future. · शुरुआती स्टॉक की तारीख भविष्य की नहीं हो सकती।");

        using var db = _factory.CreateDbContext();
        // Cloud activity is read once, before the transaction, and stays fixed for the whole post.
        var cloudOpeningActive = _cloudOpening.IsActive(db);
        // Serializable isolation keeps the item, batch and transaction rows read for validation
        // consistent with what is written before commit.
        using var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var errors = new List<StockCountRowError>();
            // Blank references are skipped only for the batch switch below; in the main loop they
            // match no key and get an error.
            var immediateOpeningItems = rows.Where(r =>
                !string.IsNullOrWhiteSpace(r.ItemReference)).ToList();
            // Items are tracked, because their opening fields, stock, rate, rack and TrackBatches
            // flag are changed and saved.
            var items = db.Items.Include(i => i.PrimaryUnit)
                .Where(i => i.IsActive && !i.IsService).ToList();
            // One key can map to several items, for example when one item's name equals another's
            // code; such a key then fails the single-match check.
            var references = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
            void AddReference(string? value, Item item)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                var key = value.Trim();
                if (!references.TryGetValue(key, out var list))
                    references[key] = list = [];
                // Skipping an item that is already listed stops an item whose name and code
                // coincide from looking ambiguous.
                if (list.All(i => i.Id != item.Id)) list.Add(item);
            }
            foreach (var item in items)
            {
                AddReference(item.ItemName, item);
                AddReference(item.ItemCode, item);
                AddReference(item.Barcode, item);
            }
            // Batch tracking is switched on for uniquely matched items with zero stock before
            // validation runs, so their rows then need batch numbers. The flag is stored only if
            // the post reaches SaveChanges.
            if (enableBatchesFromFile)
            {
                foreach (var row in immediateOpeningItems)
                {
                    var match = references.GetValueOrDefault(row.ItemReference.Trim()) ?? [];
                    if (match.Count == 1 && !match[0].TrackBatches
                        && match[0].CurrentStockQty == 0)
                        match[0].TrackBatches = true;
                }
            }
            var itemIds = items.Select(i => i.Id).ToList();
            // Loaded once for all active items; these lists drive the activity checks and the
            // removal of old opening rows.
            var existingBatchRows = db.ItemBatches.Where(b => itemIds.Contains(b.ItemId)).ToList();
            var existingTransactions = db.StockTransactions.Where(t => itemIds.Contains(t.ItemId)).ToList();

            // QtyInPaise holds the quantity in base units, and the two rates are per base unit.
            var parsed = new List<(StockCountRowInput Row, Item Item, decimal QtyInPaise,
                decimal MrpPerBasePaise, decimal CostPerBasePaise,
                string? Batch, DateTime? Expiry, string? Rack)>();
            // The duplicate key combines item id, normalized batch ("-" when none) and expiry
            // ticks (0 when none), compared without case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // Without a positive RowNumber, the row is numbered parsed.Count + 1.
                var rn = row.RowNumber > 0 ? row.RowNumber : parsed.Count + 1;
                var reference = row.ItemReference.Trim();
                var matches = references.GetValueOrDefault(reference) ?? [];
                if (matches.Count != 1)
                    errors.Add(new(rn, nameof(row.ItemReference), "Choose one existing stock item. · सूची से सही माल चुनें।")); 
                else
                {
                    var item = matches[0];
                    // A non-null message from SerialService.UnnumberedStockProblem rejects the row
                    // and skips every other check on it.
                    var serialProblem = SerialService.UnnumberedStockProblem(item);
                    if (serialProblem != null)
                        errors.Add(new(rn, nameof(row.ItemReference), serialProblem));
                    else
                    {
                        // The factor is floored at 1, so the divisions by the chosen factor below
                        // never use a value under 1.
                        var displayFactor = Math.Max(1m, PackUnitService.DisplayFactor(item));
                        // QuantityFactor adds its own error when the row's chosen unit no longer
                        // fits the item.
                        var qtyFactor = QuantityFactor(row, item, displayFactor, rn, errors);
                        if (row.CountedQuantity <= 0) errors.Add(new(rn, nameof(row.CountedQuantity), "Opening quantity must be more than zero. · शुरुआती मात्रा शून्य से अधिक रखें।"));
                        if (NumericRules.HasMoreThan(row.CountedQuantity, 3)) errors.Add(new(rn, nameof(row.CountedQuantity), "Quantity can have at most 3 decimal places. · अधिकतम 3 दशमलव लिखें।"));
                        // Pharmacy businesses need whole counts in the chosen unit; 2.5 is
                        // rejected, 3 is accepted.
                        if (_session.CurrentCompany?.BusinessType == BusinessType.Pharmacy && row.CountedQuantity != decimal.Truncate(row.CountedQuantity))
                            errors.Add(new(rn, nameof(row.CountedQuantity), "Write complete packs; use a separate loose row only where supported. · पूरे पैक लिखें।"));
                        if (row.MrpPerDisplayUnit < 0) errors.Add(new(rn, "Mrp", "MRP cannot be negative. · MRP शून्य से कम नहीं हो सकती।"));
                        if (NumericRules.HasMoreThan(row.MrpPerDisplayUnit, 4))
                            errors.Add(new(rn, "Mrp", "MRP can have at most 4 decimal places."));
                        // Opening quantity must be positive, so every opening row also needs a
                        // positive cost.
                        if (row.CostPerDisplayUnit <= 0)
                            errors.Add(new(rn, "Cost", "Purchase cost is required when opening quantity is more than zero; it keeps stock value and profit correct."));
                        if (NumericRules.HasMoreThan(row.CostPerDisplayUnit, 4))
                            errors.Add(new(rn, "Cost",
                                "Cost can have at most 4 decimal places."));

                        string? normalizedBatch = null;
                        DateTime? normalizedExpiry = null;
                        // Batch rules apply only to batch-tracked items, including any switched on
                        // above. Batch numbers are trimmed and upper-cased, and expiry is cut to
                        // its date.
                        if (item.TrackBatches)
                        {
                            normalizedBatch = row.BatchNumber?.Trim().ToUpperInvariant();
                            normalizedExpiry = row.BatchExpiry?.Date;
                            if (string.IsNullOrWhiteSpace(normalizedBatch))
                                errors.Add(new(rn, nameof(row.BatchNumber), "Batch number is required. · बैच नंबर जरूरी है।"));
                            else if (normalizedBatch.Equals("OPENING", StringComparison.OrdinalIgnoreCase))
                                errors.Add(new(rn, nameof(row.BatchNumber),
                                    "OPENING is reserved; write the batch printed on the pack. · पैक पर छपा असली बैच नंबर लिखें।"));
                            if (_session.CurrentCompany?.BusinessType == BusinessType.Pharmacy && normalizedExpiry is null)
                                errors.Add(new(rn, "Expiry", "Expiry is required for opening medicine stock. · दवाई की एक्सपायरी जरूरी है।"));
                            if (_session.CurrentCompany?.BusinessType == BusinessType.Pharmacy && row.MrpPerDisplayUnit <= 0)
                                errors.Add(new(rn, "Mrp", "Enter the printed MRP for this batch. · इस बैच की छपी MRP लिखें।"));
                        }
                        else if (!string.IsNullOrWhiteSpace(row.BatchNumber) || row.BatchExpiry != null)
                            errors.Add(new(rn, nameof(row.BatchNumber), "This item does not use batches. · इस माल में बैच नहीं है।"));

                        var rack = string.IsNullOrWhiteSpace(row.RackLocation) ? null : row.RackLocation.Trim();
                        // Item 7 with batch B12 and no expiry gives "7:B12:0"; an unbatched item
                        // gives "7:-:0", so any second row for it is a duplicate.
                        var key = $"{item.Id}:{normalizedBatch??"-"}:{normalizedExpiry?.Ticks??0}";
                        if (!seen.Add(key)) errors.Add(new(rn, nameof(row.ItemReference), "This item/batch appears twice. Combine its quantity. · यह माल/बैच दो बार है।"));
                        // A row is kept only if no error carries its row number. Example: 5 packs
                        // at factor 10 become 50 base units, and an MRP of 120 per pack becomes 12
                        // per base unit after RoundRate.
                        if (!errors.Any(e=>e.RowNumber==rn)) parsed.Add((row,item,row.CountedQuantity*qtyFactor,PackUnitService.RoundRate(row.MrpPerDisplayUnit/qtyFactor),PackUnitService.RoundRate(row.CostPerDisplayUnit/qtyFactor),normalizedBatch,normalizedExpiry,rack));
                    }
                }
            }
            // Second pass, per item, after all rows are parsed, so rules spanning several rows can
            // be checked.
            foreach (var group in parsed.GroupBy(p => p.Item.Id))
            {
                var item = group.First().Item;
                // Same real-stock test as Catalog, without the zero-stock condition, so an item
                // holding only earlier opening stock passes here.
                var hadStock = existingTransactions.Any(t => t.ItemId == item.Id && t.TransactionType != VoucherType.OpeningStock)
                               || existingBatchRows.Any(b => b.ItemId == item.Id && b.Quantity > 0 && (b.BatchNumber != "OPENING" || b.ExpiryDate != null));
                if (hadStock) errors.Add(new(group.First().Row.RowNumber, nameof(StockCountRowInput.ItemReference), $"{item.ItemName} already has stock activity. Use Physical Count or Correction. · इस माल में लेन-देन हो चुका है; गिनती या सुधार चुनें।"));
                else if (cloudOpeningActive)
                {
                    // With cloud posting active, existing opening stock is never replaced: any
                    // transaction, non-zero batch or stock blocks the item. Without cloud, older
                    // opening rows are replaced below.
                    if (item.CurrentStockQty != 0
                        || existingTransactions.Any(t => t.ItemId == item.Id)
                        || existingBatchRows.Any(b => b.ItemId == item.Id && b.Quantity != 0))
                        errors.Add(new(group.First().Row.RowNumber, nameof(StockCountRowInput.ItemReference), $"{item.ItemName} already has opening stock. Use Correction to change it. · इस माल का शुरुआती स्टॉक पहले से है; सुधार करें।"));
                }
                // Non-blank rack values for one item must agree, ignoring case.
                var rackValues = group.Select(p => p.Rack).Where(r => r != null)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (rackValues.Count > 1) errors.Add(new(group.First().Row.RowNumber, nameof(StockCountRowInput.RackLocation), "One item cannot have different rack locations in this screen. · एक माल के लिए एक ही रैक रखें।"));
            }
            // Nothing has been written yet; the rollback ends the transaction, and all collected
            // errors return together.
            if (errors.Count > 0) { transaction.Rollback(); return new() { Errors = errors }; }

            var posted = 0;
            var cloudBatches = new List<(Item Item, List<(StockTransaction Transaction, ItemBatch? Batch)> Documents)>();
            foreach (var group in parsed.GroupBy(p => p.Item.Id))
            {
                var item = group.First().Item;
                // Earlier opening transactions and the placeholder batch are removed, so the new
                // entry replaces them instead of adding to them.
                var oldRows = existingTransactions.Where(t => t.ItemId == item.Id && t.TransactionType == VoucherType.OpeningStock).ToList();
                db.StockTransactions.RemoveRange(oldRows);
                var oldOpeningBatches = existingBatchRows.Where(b => b.ItemId == item.Id && b.BatchNumber == "OPENING" && b.ExpiryDate == null).ToList();
                db.ItemBatches.RemoveRange(oldOpeningBatches);
                // Example: 50 units at cost 2 and 30 units at cost 3 give a quantity of 80, a
                // value of 190 after Money rounding, and a purchase rate of 2.375 after RoundRate.
                var totalQty = group.Sum(p => p.QtyInPaise);
                var totalValue = Money(group.Sum(p => p.QtyInPaise * p.CostPerBasePaise));
                item.OpeningStockQty = totalQty;
                item.OpeningStockValue = totalValue;
                item.OpeningStockDate = asOfDate.Date;
                // Stock is set, not added, which matches the earlier checks that allow only items
                // without real movement.
                item.CurrentStockQty = totalQty;
                item.PurchaseRate = totalQty > 0 ? PackUnitService.RoundRate(totalValue / totalQty) : 0;
                var rack = group.Select(p => p.Rack).FirstOrDefault(r => r != null);
                // The rack is overwritten only when some row supplied one.
                if (rack != null) item.RackLocation = rack;
                item.ModifiedAt = _clock.Now;
                var documents = new List<(StockTransaction Transaction, ItemBatch? Batch)>();
                foreach (var p in group)
                {
                    ItemBatch? batch = null;
                    // Batch-tracked items get a new batch row for each input row; unbatched items
                    // get only the stock transaction.
                    if (item.TrackBatches)
                    {
                        batch = new ItemBatch { ItemId = item.Id, BatchNumber = p.Batch!, ExpiryDate = p.Expiry, Mrp = p.MrpPerBasePaise, Quantity = p.QtyInPaise, CreatedAt = _clock.Now };
                        db.ItemBatches.Add(batch);
                    }
                    // One OpeningStock transaction per input row, valued at its cost; the sync id
                    // is set only in cloud mode.
                    var stockRow = new StockTransaction
                    {
                        ItemId = item.Id,
                        TransactionDate = asOfDate.Date,
                        TransactionType = VoucherType.OpeningStock,
                        ReferenceNumber = item.TrackBatches ? $"OPENING · batch {p.Batch}" : "OPENING",
                        QtyIn = p.QtyInPaise,
                        ValueIn = Money(p.QtyInPaise * p.CostPerBasePaise),
                        Rate = p.CostPerBasePaise,
                        CreatedAt = _clock.Now,
                        CloudDocumentSyncId = cloudOpeningActive ? Guid.NewGuid() : null
                    };
                    db.StockTransactions.Add(stockRow);
                    documents.Add((stockRow, batch));
                    posted++;
                }
                if (cloudOpeningActive) cloudBatches.Add((item, documents));
            }
            // The first save writes the rows inside the transaction, so the queued documents refer
            // to stored records.
            db.SaveChanges();
            foreach (var (item, documents) in cloudBatches)
            {
                var queued = _cloudOpening.EnqueueOpeningStock(db, item, asOfDate.Date, documents);
                // Any enqueue failure rolls back the whole post, including the first save.
                if (!queued.Success) { transaction.Rollback(); return Error(0, "CloudMode", queued.Error); }
            }
            if (cloudBatches.Count > 0) db.SaveChanges();
            // After saving, batch quantities re-read from the database must sum to the new stock
            // for batch-tracked items; for example, batches of 50 and 30 match a stock of 80.
            // Unbatched items are not checked.
            foreach (var item in parsed.Select(p => p.Item).DistinctBy(i => i.Id))
            {
                var fresh = db.ItemBatches.Where(b => b.ItemId == item.Id).ToList();
                var batchTotal = fresh.Sum(b => b.Quantity);
                if (item.TrackBatches && batchTotal != item.CurrentStockQty) { transaction.Rollback(); return Error(0, "Save", $"Batch total does not match stock for {item.ItemName}. Nothing was saved. · बैच और स्टॉक का जोड़ नहीं मिला।"); }
            }
            // The caller's hook runs in the same transaction; its changes are saved only when a
            // hook is given, and an exception from it reaches the catch and rolls back.
            afterSaveInTransaction?.Invoke(db);
            if (afterSaveInTransaction != null) db.SaveChanges();
            transaction.Commit();
            // The audit text lists at most 15 distinct item names and is written only after
            // commit.
            var names = string.Join(", ", parsed.Select(p => p.Item.ItemName).Distinct(StringComparer.OrdinalIgnoreCase).Take(15));
            _audit.Log("Create", "OpeningStock", $"{posted} rows", $"Opening stock entered without purchase bill: {names}");
            return new() { AdjustedCount = posted };
        }
        catch (Exception exception)
        {
            // Rollback sits in its own try because the transaction may already be rolled back or
            // unusable; only the message is returned.
            try { transaction.Rollback(); } catch { }
            return Error(0, "Save", "Could not save opening stock. · शुरुआती स्टॉक सेव नहीं हुआ। " + exception.Message);
        }
    }

    /// <summary>
    /// Three outcomes: Ok(false) for firms that are not operational in the cloud, so counts post
    /// locally without sync; Ok(true) when the stock-count poster is active; otherwise a failure
    /// carrying EnsureSupported's error, which stops Reconcile before any transaction opens.
    /// </summary>
    private Result<bool> CloudMode(BillingDbContext db)
    {
        if (!CloudWriteSafety.IsOperationalCloudFirm(db))
            return Result<bool>.Ok(false);
        if (_cloudStockCount.IsActive(db)) return Result<bool>.Ok(true);
        var gate = CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.StockCount);
        return Result<bool>.Fail(gate.Error);
    }

    /// <summary>Posts atomic quantity-delta adjustments against current snapshot state.</summary>
    public StockCountOutcome Reconcile(IReadOnlyList<StockCountRowInput> rows)
    {
        if (rows.Count == 0) return Error(0, nameof(StockCountRowInput.ItemReference), "Enter at least one counted item. · कम से कम एक माल की गिनती लिखें।");
        using var db = _factory.CreateDbContext();
        var cloud = CloudMode(db);
        if (!cloud.Success) return Error(0, "CloudMode", cloud.Error);
        using var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var errors = new List<StockCountRowError>();
            var items = db.Items.Include(i=>i.PrimaryUnit).Where(i=>i.IsActive && !i.IsService).ToList();
            var references = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
            void AddReference(string? value, Item item)
            {
                if (string.IsNullOrWhiteSpace(value)) return;
                var key = value.Trim();
                if (!references.TryGetValue(key, out var list))
                    references[key] = list = [];
                if (list.All(i => i.Id != item.Id)) list.Add(item);
            }
            foreach (var item in items)
            {
                AddReference(item.ItemName, item); AddReference(item.ItemCode, item); AddReference(item.Barcode, item);
            }
            // Batches for all active items are tracked, because matched batch quantities are
            // overwritten.
            var batches = db.ItemBatches.Where(b => items.Select(i => i.Id).Contains(b.ItemId)).ToList();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // New is the counted quantity in base units; Delta is New minus the stored quantity.
            var changed = new List<(StockCountRowInput Input,Item Item,ItemBatch? Batch,decimal New,decimal Delta)>();
            foreach (var row in rows)
            {
                var rn = row.RowNumber>0?row.RowNumber:changed.Count+1;
                var reference=row.ItemReference.Trim();
                var matches = references.GetValueOrDefault(reference)??[];
                // Unlike opening entry, each failure here uses continue, so checks that need the
                // item are skipped.
                if (matches.Count!=1) { errors.Add(new(rn, nameof(row.ItemReference), "Choose one existing stock item. · सही माल चुनें।")); continue; }
                var item=matches[0];
                var serialProblem = SerialService.UnnumberedStockProblem(item);
                if (serialProblem != null)
                {
                    errors.Add(new(rn, nameof(row.ItemReference), serialProblem));
                    continue;
                }
                var displayFactor=Math.Max(1m,PackUnitService.DisplayFactor(item));
                var factor=QuantityFactor(row,item,displayFactor,rn,errors);
                // Zero is allowed, because counting an item down to empty is a valid result.
                if (row.CountedQuantity<0) errors.Add(new(rn, nameof(row.CountedQuantity), "Physical count cannot be negative. · गिनती शून्य से कम नहीं हो सकती।"));
                if (NumericRules.HasMoreThan(row.CountedQuantity, 3))
                    errors.Add(new(rn, nameof(row.CountedQuantity), "Quantity can have at most 3 decimal places. · अधिकतम 3 दशमलव लिखें।"));
                if (_session.CurrentCompany?.BusinessType == BusinessType.Pharmacy && row.CountedQuantity != decimal.Truncate(row.CountedQuantity))
                    errors.Add(new(rn, nameof(row.CountedQuantity), "Write complete packs only. · केवल पूरे पैक लिखें।"));
                if (row.Reason is not (StockAdjustmentReason.PhysicalCount or StockAdjustmentReason.Correction))
                    errors.Add(new(rn, nameof(row.Reason), "Bulk count allows Physical count or Correction only. · गिनती या सुधार चुनें।"));
                ItemBatch? batch=null;
                if (item.TrackBatches)
                {
                    var no=row.BatchNumber?.Trim()??"";
                    // A batch matches by plain number or by the BatchDisplay text, which adds
                    // expiry month and year, so two batches sharing a number can be told apart.
                    var matchBatches=batches.Where(b=>b.ItemId==item.Id&&(b.BatchNumber.Equals(no,StringComparison.OrdinalIgnoreCase)||BatchDisplay(b).Equals(no,StringComparison.OrdinalIgnoreCase))).ToList();
                    // Only existing batches can be counted here.
                    if (matchBatches.Count!=1) errors.Add(new(rn, nameof(row.BatchNumber), "Choose one existing batch. New batches use Stock Adjustment. · सही बैच चुनें।")); else batch=matchBatches[0];
                }
                else if (!string.IsNullOrWhiteSpace(row.BatchNumber)) errors.Add(new(rn, nameof(row.BatchNumber), "This item does not use batches. · इस माल में बैच नहीं है।"));
                // The key uses item id and batch id, with 0 for unbatched items.
                var key=$"{item.Id}:{batch?.Id??0}"; if (!seen.Add(key)) errors.Add(new(rn, nameof(row.ItemReference), "This item/batch appears twice. · यह माल/बैच दो बार है।"));
                if (!errors.Any(e=>e.RowNumber==rn))
                {
                    // Example: a batch holds 40, and 3 packs are counted at factor 10, giving New
                    // 30 and Delta -10.
                    var newAbs=row.CountedQuantity*factor;
                    var oldAbs=batch?.Quantity ?? item.CurrentStockQty; changed.Add((row,item,batch,newAbs,newAbs-oldAbs));
                }
            }
            if (errors.Count>0) { transaction.Rollback(); return new() { Errors = errors }; }
            // Deltas within 0.0005 count as no change; if none remain, nothing is written.
            changed=changed.Where(p=>Math.Abs(p.Delta)>0.0005m).ToList();
            if (changed.Count==0) { transaction.Rollback(); return Error(0, nameof(StockCountRowInput.CountedQuantity), "No stock difference was found. · कोई अंतर नहीं मिला।"); }
            // One id shared by all rows of this count when it is queued.
            var countId = Guid.NewGuid();
            var posted = new List<(StockTransaction Transaction, Item Item, ItemBatch? Batch, decimal NewQty, decimal Delta)>();
            foreach (var p in changed)
            {
                // The batch is set to its counted value and the item moves by the same delta, so
                // both change by the same amount.
                if (p.Batch!=null) p.Batch.Quantity=p.New;
                p.Item.CurrentStockQty += p.Delta;
                // Checked per row against the running item total, so several batch rows of one
                // item are tested cumulatively, with 0.0005 of tolerance.
                if (p.Item.CurrentStockQty < -0.0005m) { transaction.Rollback(); return Error(p.Input.RowNumber, nameof(p.Input.CountedQuantity), "Resulting item stock cannot be negative. · माल का कुल स्टॉक शून्य से कम नहीं हो सकता।"); }
                p.Item.ModifiedAt=_clock.Now;
                var cloudSyncId = cloud.Value ? Guid.NewGuid() : (Guid?)null;
                // The delta goes to QtyIn or QtyOut and is valued at the item's purchase rate; for
                // example, -10 at a rate of 2.5 gives QtyOut 10 and ValueOut 25.
                var transactionRow = new StockTransaction {
                    ItemId=p.Item.Id,TransactionDate=_clock.Today,TransactionType=VoucherType.StockAdjustment,
                    ReferenceNumber=$"{ReasonLabel(p.Input.Reason)} · physical count{(p.Batch==null?"":" · batch "+p.Batch.BatchNumber)}",
                    QtyIn=p.Delta>0?p.Delta:0,QtyOut=p.Delta<0?-p.Delta:0,Rate=p.Item.PurchaseRate,
                    ValueIn=p.Delta>0?Money(p.Delta*p.Item.PurchaseRate):0,ValueOut=p.Delta<0?Money(-p.Delta*p.Item.PurchaseRate):0,CreatedAt=_clock.Now,CloudDocumentSyncId=cloudSyncId };
                db.StockTransactions.Add(transactionRow);
                posted.Add((transactionRow, p.Item, p.Batch, p.New, p.Delta));
            }
            db.SaveChanges();
            if (cloud.Value)
            {
                // The queued reason is the shared label when every row has the same reason; mixed
                // reasons use "Physical count".
                var reason = changed.All(c => c.Input.Reason == changed[0].Input.Reason)
                    ? ReasonLabel(changed[0].Input.Reason)
                    : "Physical count";
                var queued = _cloudStockCount.EnqueueStockCount(
                    db, countId, DateOnly.FromDateTime(_clock.Today),
                    reason, posted);
                // An enqueue failure rolls back both the adjustments and the first save.
                if (!queued.Success) { transaction.Rollback(); return Error(0, "CloudMode", queued.Error); }
                db.SaveChanges();
            }
            transaction.Commit();
            // Written after commit; names are taken from the first 15 changed rows and are not
            // deduplicated.
            _audit.Log("Create","StockCount",$"{changed.Count} adjustments","Physical stock reconciliation: "+string.Join(", ",changed.Take(15).Select(p=>p.Item.ItemName)));
            return new() { AdjustedCount = changed.Count };
        }catch(Exception ex){ try{transaction.Rollback();}catch{} return Error(0,"Save","Could not reconcile stock. · स्टॉक मिलान सेव नहीं हुआ। "+ex.Message);} }

    /// <summary>
    /// Every reason other than Correction is labelled "Physical count".
    /// </summary>
    private static string ReasonLabel(StockAdjustmentReason reason)
        => reason == StockAdjustmentReason.Correction ? "Correction" : "Physical count";

    /// <summary>
    /// A zero or negative requested factor means the pack factor. Only 1 (base unit) or the pack
    /// factor is accepted; anything else adds an error and returns the pack factor so the caller
    /// can carry on. Example: pack factor 10 with 12 requested gives an error and 10.
    /// </summary>
    private static decimal QuantityFactor(
        StockCountRowInput row, Item item, decimal packFactor, int rowNumber,
        ICollection<StockCountRowError> errors)
    {
        var selected = row.QuantityDisplayFactor <= 0 ? packFactor : row.QuantityDisplayFactor;
        if (selected == 1m || selected == packFactor) return selected;
        errors.Add(new StockCountRowError(
            rowNumber, nameof(row.QuantityDisplayFactor),
            $"The count unit no longer matches {item.ItemName}. Choose {PackUnitService.DisplayUnit(item, looseMode: true)} or {PackUnitService.DisplayUnit(item)} again."));
        return packFactor;
    }

    /// <summary>
    /// Produces the text that Reconcile also accepts as a batch reference; without an expiry, it
    /// shows "no expiry".
    /// </summary>
    private static string BatchDisplay(ItemBatch batch)
        => batch.ExpiryDate==null?batch.BatchNumber+" · no expiry":$"{batch.BatchNumber} · EXP {batch.ExpiryDate:MM'/'yy}";

    /// <summary>
    /// Builds an outcome holding a single error.
    /// </summary>
    private static StockCountOutcome Error(int row, string field, string message) => new() { Errors = [new StockCountRowError(row, field, message)] };
}
