/*
 * Changes how one item's opening stock is tracked, inside a single serializable transaction.
 * Convert opens the context and transaction and calls Apply, which runs every check and edits the
 * tracked entities in memory, and saves and commits only when Apply succeeds. Apply chooses one of
 * four paths from the requested target and the item's current tracking: batches to count, pieces
 * to count, count or batches to serial/IMEI pieces, and count to batches. Every successful path
 * stamps ModifiedAt, adds an audit row and raises SyncRevision through local functions that share
 * db and item.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Changes one item's tracking (just count, batch &amp; expiry, or numbered pieces)
/// while its opening stock is in hand.
/// </summary>
public sealed class ItemTrackingConversionService
{
    private readonly IDbContextFactory<BillingDbContext> factory;
    private readonly AuditService audit;
    private readonly IBusinessClock clock;

    public ItemTrackingConversionService(IDbContextFactory<BillingDbContext> factory,
        AuditService audit,
        IExecutionContext session,
        IBusinessClock clock)
    {
        this.factory = factory;
        this.audit = audit;
        this.clock = clock;
    }

    /// <summary>
    /// A failed result returns before SaveChanges, so the transaction is disposed without a commit
    /// and none of the in-memory edits reach the database.
    /// </summary>
    public Result Convert(ItemTrackingConversionRequest request)
    {
        using var db = factory.CreateDbContext();
        using var transaction = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var result = Apply(db, request);
        if (!result.Success) return result;
        db.SaveChanges();
        transaction.Commit();
        return result;
    }

    /// <summary>
    /// Never saves, so a caller must save and commit itself. A later failure can leave earlier
    /// edits tracked, for example pieces already voided before PrepareInward fails, so callers must
    /// discard the context when the result fails.
    /// </summary>
    internal Result Apply(BillingDbContext db, ItemTrackingConversionRequest request)
    {
        var item = db.Items.SingleOrDefault(x => x.Id == request.ItemId);
        if (item == null) return Result.Fail("Item not found. Refresh the list and try again.");
        if (item.IsService) return Result.Fail("A service has no stock to track.");

        // Optimistic check: the client sends the stock and revision it last saw, and any edit
        // since then makes either one differ.
        if (item.CurrentStockQty != request.ExpectedStockQty || item.SyncRevision != request.ExpectedItemRevision)
            return Result.Fail("Stock or item details changed. Refresh this item and check the quantities again.");

        // Only opening-balance entries may exist, because the new tracking must account for stock
        // that has no later movements.
        if (db.StockTransactions.Any(x => x.ItemId == item.Id && x.TransactionType != VoucherType.OpeningStock))
            return Result.Fail("This item has already been used in stock entries or bills. Its tracking cannot be changed here.");
        if (CloudFirmMode.IsLive(db))
            return Result.Fail("Tracking conversion for a cloud-linked shop is not available yet.");
        if (item.CurrentStockQty <= 0)
            return Result.Fail("Change Track by directly in the item form when stock is zero.");

        // Batch-to-count only applies when the item has no numbered pieces. Batch rows are zeroed
        // rather than deleted; for example, stock 10 held as batches of 4 and 6 leaves both rows
        // at 0 while the item keeps 10.
        if (request.Target == ItemTrackingTarget.None && item.TrackBatches && item.SerialTracking == SerialTracking.None)
        {
            if (request.Batches.Count != 0 || request.Numbers.Count != 0)
                return Result.Fail("No new batch or number is needed for Just count.");
            var existingBatches = db.ItemBatches.Where(x => x.ItemId == item.Id).ToList();
            if (existingBatches.Sum(x => x.Quantity) != item.CurrentStockQty)
                return Result.Fail("Batch stock does not match this item's stock. Check stock first.");
            foreach (var batch in existingBatches)
                batch.Quantity = 0;
            item.TrackBatches = false;
            item.ModifiedAt = clock.Now;
            audit.Add(db, "Change tracking", "Item", item.ItemCode, $"Batch & expiry → Just count; {item.CurrentStockQty:0.###} units retained");
            BumpRevision();
            return Result.Ok();
        }

        // RemoveCurrentPieces voids the pieces and resets SerialTracking, so this path changes
        // nothing else on the item itself.
        if (request.Target == ItemTrackingTarget.None && item.SerialTracking != SerialTracking.None)
        {
            if (request.Batches.Count != 0 || request.Numbers.Count != 0)
                return Result.Fail("No new batch or number is needed for Just count.");
            var removed = RemoveCurrentPieces();
            if (!removed.Success) return removed;
            item.ModifiedAt = clock.Now;
            audit.Add(db, "Change tracking", "Item", item.ItemCode, $"Numbered pieces → Just count; {item.CurrentStockQty:0.###} units retained");
            BumpRevision();
            return Result.Ok();
        }

        if (request.Target is ItemTrackingTarget.Serial or ItemTrackingTarget.Imei)
        {
            // Choosing the current kind is rejected, but switching between serial and IMEI goes
            // through the removal below.
            if (item.SerialTracking == (request.Target == ItemTrackingTarget.Imei ? SerialTracking.Imei : SerialTracking.Serial))
                return Result.Fail("This item already uses that tracking choice.");
            if (item.UnitsPerPack > 1m) return Result.Fail("Numbered pieces must be sold one at a time. Remove the pack size first.");
            if (request.Batches.Count != 0) return Result.Fail("No batch entry is needed for numbered pieces.");
            var activeBatches = db.ItemBatches.Where(x => x.ItemId == item.Id).ToList();
            // The batch total is checked only when batches are tracked; otherwise the loaded rows
            // are expected to be zero and are zeroed anyway.
            if (item.TrackBatches && activeBatches.Sum(x => x.Quantity) != item.CurrentStockQty)
                return Result.Fail("Batch stock does not match this item's stock. Check stock first.");
            // Existing pieces are voided first so that the entered numbers replace them.
            if (item.SerialTracking != SerialTracking.None)
            {
                var removed = RemoveCurrentPieces();
                if (!removed.Success) return removed;
            }
            item.SerialTracking = request.Target == ItemTrackingTarget.Imei ? SerialTracking.Imei : SerialTracking.Serial;
            var pieces = request.Numbers.Select(x => new SerialPieceInput(x.Number, x.SecondNumber)).ToList();
            // Receives the whole current stock quantity along with the entered numbers, and any
            // error it returns is passed on unchanged.
            var prepared = SerialService.PrepareInward(db, item, pieces, item.CurrentStockQty, new());
            if (!prepared.Success) return Result.Fail(prepared.Error);
            // Batches are zeroed only after the pieces have been prepared successfully.
            foreach (var batch in activeBatches) batch.Quantity = 0;
            item.TrackBatches = false;
            item.ModifiedAt = clock.Now;
            // Recorded as an opening movement dated on the item's opening stock date, or today
            // when none is set.
            new SerialService(factory, clock).RecordInward(
                db, prepared.Value!, SerialMovementKind.Opening, item.OpeningStockDate ?? clock.Today, null, null, "TRACK CHANGE", null);
            audit.Add(db, "Change tracking", "Item", item.ItemCode, $"Count or batch → {item.SerialTracking}; {item.CurrentStockQty:0.###} numbered pieces");
            BumpRevision();
            return Result.Ok();
        }
        if (request.Target != ItemTrackingTarget.Batch) return Result.Fail("This tracking choice is not available for conversion yet.");
        if (item.TrackBatches) return Result.Fail("This item already tracks batches.");
        // Batch conversion needs at least one batch row and no numbers.
        if (request.Numbers.Count != 0 || request.Batches.Count == 0)
            return Result.Fail("Enter the batches that make up the current stock.");
        // Rows are keyed case-insensitively on number plus expiry date, so "b1" and "B1" with no
        // expiry both give "b1|" and clash, while the same number with different expiry dates is
        // allowed.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in request.Batches)
        {
            var number = row.Number.Trim();
            if (number.Length == 0 || number.Equals("OPENING", StringComparison.OrdinalIgnoreCase)
                || !keys.Add($"{number}|{row.ExpiryDate?.Date:yyyy-MM-dd}"))
                return Result.Fail("Enter a different real batch number for each row.");
            // The message sets the rule: for example, 2.5 passes, while 0 and 1.0005 fail.
            if (row.Quantity <= 0 || NumericRules.HasMoreThan(row.Quantity, 3))
                return Result.Fail("Each batch quantity must be more than zero, with at most 3 decimals.");
            if (row.Mrp < 0 || NumericRules.HasMoreThan(row.Mrp, 4)) return Result.Fail("Check the batch MRP.");
            // Reads the business type of the first company row for every batch row; only a
            // pharmacy requires an expiry.
            if (db.Companies.AsNoTracking().Select(x => x.BusinessType).FirstOrDefault() == BusinessType.Pharmacy && row.ExpiryDate == null)
                return Result.Fail("Enter the expiry printed on each medicine batch.");
        }
        // The totals must be exactly equal: with stock 10, rows of 4 and 6 pass, while 4 and 5
        // fail.
        if (request.Batches.Sum(x => x.Quantity) != item.CurrentStockQty)
            return Result.Fail("Batch quantities must add up to the current stock.");
        if (item.SerialTracking != SerialTracking.None)
        {
            var removed = RemoveCurrentPieces();
            if (!removed.Success) return removed;
        }
        // Batch rows left from earlier tracking must already be zero, so the new rows account for
        // the whole stock.
        var existing = db.ItemBatches.Where(x => x.ItemId == item.Id).ToList();
        if (existing.Any(x => x.Quantity != 0))
            return Result.Fail("Older batch stock is still active. Check stock before changing tracking.");
        // Each row is matched to an old batch row by its upper-cased number and by expiry, where
        // both dates are empty or both fall on the same day. A match is reused instead of adding a
        // duplicate; an old row with an expiry never matches a row without one.
        foreach (var row in request.Batches)
        {
            var number = row.Number.Trim().ToUpperInvariant();
            var expiry = row.ExpiryDate?.Date;
            var matches = existing.Where(x => x.BatchNumber.Equals(number, StringComparison.OrdinalIgnoreCase)
                && ((!x.ExpiryDate.HasValue && !expiry.HasValue) || (x.ExpiryDate.HasValue && x.ExpiryDate.Value.Date == expiry))).ToList();
            if (matches.Count > 1)
                return Result.Fail("This batch appears more than once in the item's history. Check it before saving.");
            if (matches.Count == 1)
            {
                matches[0].Quantity = row.Quantity;
                matches[0].Mrp = row.Mrp;
                matches[0].ModifiedAt = clock.Now;
            }
            else
            {
                db.ItemBatches.Add(new ItemBatch
                {
                    ItemId = item.Id,
                    BatchNumber = number,
                    ExpiryDate = expiry,
                    Quantity = row.Quantity,
                    Mrp = row.Mrp,
                    CreatedAt = clock.Now
                });
            }
        }
        item.TrackBatches = true;
        item.ModifiedAt = clock.Now;
        audit.Add(db, "Change tracking", "Item", item.ItemCode, $"Just count → Batch & expiry; {item.CurrentStockQty:0.###} in {request.Batches.Count} batches");
        BumpRevision();
        return Result.Ok();

        // Needs exactly one in-stock piece per unit of stock, so a fractional stock such as 5.5
        // always fails. Pieces with any movement other than Opening or TrackingOff are refused.
        // Each piece is voided with a TrackingOff movement dated today, and the item's serial
        // tracking and warranty are cleared.
        Result RemoveCurrentPieces()
        {
            var current = db.ItemSerials.Where(x => x.ItemId == item.Id && x.Status == SerialStatus.InStock).ToList();
            if (current.Count != item.CurrentStockQty)
                return Result.Fail("Numbered stock does not match this item's stock. Check stock first.");
            if (db.ItemSerialMovements.Any(x => x.ItemSerial.ItemId == item.Id
                && x.Kind != SerialMovementKind.Opening && x.Kind != SerialMovementKind.TrackingOff))
                return Result.Fail("Numbered pieces have later history and cannot be changed here.");
            foreach (var piece in current)
            {
                piece.Status = SerialStatus.Removed;
                db.ItemSerialMovements.Add(new ItemSerialMovement
                {
                    ItemSerial = piece,
                    Kind = SerialMovementKind.TrackingOff,
                    Date = clock.Today,
                    CreatedAt = clock.Now
                });
            }
            item.SerialTracking = SerialTracking.None;
            item.WarrantyMonths = null;
            return Result.Ok();
        }

        // Set through the change tracker so that EF records the new revision; checked makes an
        // overflow throw instead of wrapping.
        void BumpRevision() => db.Entry(item).Property(x => x.SyncRevision).CurrentValue = checked(item.SyncRevision + 1);
    }
}
