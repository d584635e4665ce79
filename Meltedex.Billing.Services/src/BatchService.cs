/*
 * Manages medicine stock held as dated batches. It reports what can be sold on a bill date and
 * plans which batches each sale line draws from, nearest expiry first. It also adds received
 * stock, reverses or checks batch quantities for cancelled or returned documents, corrects expiry
 * dates under audit, and builds expiry, below-zero, stock-card and consistency reports. Query
 * methods open and dispose their own context from the factory; planning and stock-movement methods
 * take the caller's context and leave saving to it, except that StockIn saves to get a new batch's
 * id. PlanFefo and Availability share a planned dictionary of batch id to quantity already taken
 * on the current bill, so each line sees what earlier lines reserved.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// First-expiry-first-out batch picking for saleable stock.
/// Saleable means NOT expired — the system never sells expired medicine.
/// Near-expiry stock is still sellable.
/// </summary>
public class BatchService
{
    /// <summary>
    /// Each query method creates and disposes its own context from this factory; methods that take
    /// a BillingDbContext use the caller's instead, so their changes join the caller's save.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Checked by CorrectExpiry for Edit permission on the expiry module before anything else is
    /// read.
    /// </summary>
    private readonly IExecutionContext _session;
    /// <summary>
    /// Receives the expiry-correction trail on the same context as the change, so both are written
    /// by one SaveChanges.
    /// </summary>
    private readonly AuditService _audit;
    /// <summary>
    /// Used only to pick the GST scheme period in BatchStockCard; the expiry tests in the reports
    /// use DateTime.Today instead.
    /// </summary>
    private readonly IBusinessClock _clock;

    /// <summary>
    /// Serves both as the permission module checked in CorrectExpiry and as the module name written
    /// to the audit trail.
    /// </summary>
    public const string ExpiryPermissionModule = "BatchExpiry";

    public BatchService(IDbContextFactory<BillingDbContext> factory,
                        IExecutionContext session, AuditService audit,
                        IBusinessClock clock)
    {
        _factory = factory;
        _session = session;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// Lists stock-holding batches of the given items that are expired on the bill date, nearest
    /// expiry first, with a blank item name when the item row is not loaded.
    /// </summary>
    public IReadOnlyList<ExpiredBatchOnBill> ExpiredBatchesOnBill(
        IEnumerable<int> itemIds, DateTime billDate)
    {
        // Duplicate ids collapse here, and an empty list returns before a context is opened.
        var ids = itemIds.Distinct().ToList();
        if (ids.Count == 0) return Array.Empty<ExpiredBatchOnBill>();
        // Time of day is dropped so every expiry test compares whole dates.
        var refDate = billDate.Date;

        using var db = _factory.CreateDbContext();
        // The database filters on item and positive quantity; AsEnumerable moves the expiry test
        // into memory, since BatchRules is plain C# the query can't translate.
        return db.ItemBatches.Include(b => b.Item)
            .Where(b => ids.Contains(b.ItemId) && b.Quantity > 0)
            .AsEnumerable()
            .Where(b => BatchRules.IsExpired(b.ExpiryDate, refDate))
            .OrderBy(b => b.ExpiryDate)
            .Select(b => new ExpiredBatchOnBill(
                b.Id, b.Item?.ItemName ?? "", b.BatchNumber, b.ExpiryDate, b.Quantity))
            .ToList();
    }

    /// <summary>
    /// What can actually be sold on <paramref name="billDate"/>: goods still in
    /// stock and <b>not expired</b>. Near-expiry counts as sellable.
    /// </summary>
    public IReadOnlyDictionary<int, SellableStock> AvailabilityFor(
        IReadOnlyCollection<int> itemIds, DateTime billDate,
        decimal baseUnitsPerDisplayUnit = 1m)
    {
        // The result holds entries only for batch-tracked items found among the ids; other ids are
        // simply absent.
        var result = new Dictionary<int, SellableStock>();
        if (itemIds.Count == 0) return result;

        using var db = _factory.CreateDbContext();

        var items = db.Items.Where(i => itemIds.Contains(i.Id) && i.TrackBatches).ToList();
        // Returns early when none of the requested items are batch-tracked.
        if (items.Count == 0) return result;

        var ids = items.Select(i => i.Id).ToList();
        var refDate = billDate.Date;

        // SQLite can't sum a decimal column (decimal is stored as TEXT), so sum in memory.
        var batches = db.ItemBatches.Where(b => ids.Contains(b.ItemId) && b.Quantity > 0).ToList()
                        .GroupBy(b => b.ItemId).ToDictionary(g => g.Key, g => g.ToList());

        // A batch is sellable in whole packs only — never count a fraction of a pack.
        var factor = Math.Max(1m, baseUnitsPerDisplayUnit);

        // Unlike the single-item Availability, no planned quantities are subtracted here.
        foreach (var item in items)
        {
            if (!batches.TryGetValue(item.Id, out var mine) || mine.Count == 0)
                // No batch detail recorded — there is no batch to sell from.
                result[item.Id] = new SellableStock(item.CurrentStockQty, 0, 0);
            else
            {
                // Total and expired count every batch with positive quantity; sellable counts only
                // unexpired ones, in whole packs. Example: factor 10 with unexpired batches of 25
                // and 8 gives sellable 20 + 0 = 20, while total still includes the loose 5 and the
                // whole 8.
                var total = mine.Sum(b => b.Quantity);
                var expired = mine.Where(b => BatchRules.IsExpired(b.ExpiryDate, refDate))
                                  .Sum(b => b.Quantity);
                // Whole packs only — never count a fraction of a pack as sellable.
                var sellable = mine.Where(b => !BatchRules.IsExpired(b.ExpiryDate, refDate))
                                   .Sum(b => factor > 1m ? Math.Floor(b.Quantity / factor) * factor : b.Quantity);
                result[item.Id] = new SellableStock(total, sellable, expired);
            }
        }

        return result;
    }

    /// <summary>Single-item version — same ledger math.</summary>
    public SellableStock Availability(int itemId, DateTime billDate,
        IDictionary<int, decimal>? planned = null, decimal baseUnitsPerDisplayUnit = 1m)
    {
        using var db = _factory.CreateDbContext();
        var item = db.Items.FirstOrDefault(i => i.Id == itemId);
        // An unknown item reports zero everywhere rather than failing.
        if (item == null) return new SellableStock(0, 0, 0);
        return Availability(db, item, billDate, planned, baseUnitsPerDisplayUnit);
    }

    /// <summary>
    /// Total vs sellable vs expired for an item, less what is already planned.
    /// </summary>
    public SellableStock Availability(BillingDbContext db, Item item, DateTime billDate,
        IDictionary<int, decimal>? planned = null, decimal baseUnitsPerDisplayUnit = 1m)
    {
        // Returns the quantity already planned from a batch on this bill, or zero when there is no
        // dictionary or no entry for it.
        decimal Avail(int id) =>
            planned != null && planned.TryGetValue(id, out var p) ? p : 0m;

        var refDate = billDate.Date;
        // Pack sizes below 1 are treated as 1, which turns off the whole-pack rounding.
        var factor = Math.Max(1m, baseUnitsPerDisplayUnit);

        var mine = db.ItemBatches.Where(b => b.ItemId == item.Id && b.Quantity > 0).ToList();

        if (!item.TrackBatches)
        {
            // The item isn't batch-tracked, so report the stock that can really be sold,
            // rounded down to the pack size — a bill line sells whole packs only.
            var raw = Math.Max(0, item.CurrentStockQty);
            // Example: stock 37 with factor 10 gives 30. Negative stock is clamped to 0 first, yet
            // the total still reports the raw cached figure.
            var whole = factor > 1m ? Math.Floor(raw / factor) * factor : raw;
            return new SellableStock(item.CurrentStockQty, whole, 0);
        }

        // A tracked item with no stock-holding batches has nothing sellable, whatever the cached
        // stock says.
        if (mine.Count == 0)
            return new SellableStock(item.CurrentStockQty, 0, 0);

        var total = mine.Sum(b => b.Quantity);
        // Expired stock counts in full. Sellable takes each unexpired batch's stock less what this
        // bill already planned from it, clamped at 0, then floored to whole packs. Example: a
        // batch of 25 with 7 planned and factor 10 leaves 18, counted as 10.
        var expired = mine
            .Where(b => BatchRules.IsExpired(b.ExpiryDate, refDate))
            .Sum(b => b.Quantity);
        // Whole packs only — never count a fraction of a pack.
        var sellable = mine
            .Where(b => !BatchRules.IsExpired(b.ExpiryDate, refDate))
            .Sum(b => factor > 1m
                ? Math.Floor(Math.Max(0m, b.Quantity - Avail(b.Id)) / factor) * factor
                : Math.Max(0m, b.Quantity - Avail(b.Id)));

        // Total is not reduced by planned quantities; only sellable is.
        return new SellableStock(total, sellable, expired);
    }

    /// <summary>Batch ids of expired stock still on hand.</summary>
    private static List<int> ExpiredIds(BillingDbContext db, int itemId, DateTime refDate)
    {
        // Feeds FefoDiagnostic when a sale comes up short, naming the expired batches that still
        // hold stock.
        return db.ItemBatches
            .Where(b => b.ItemId == itemId && b.Quantity > 0)
            .AsEnumerable()
            .Where(b => BatchRules.IsExpired(b.ExpiryDate, refDate))
            .Select(b => b.Id)
            .ToList();
    }

    /// <summary>
    /// Feeds FefoDiagnostic when a chosen batch is expired, naming the unexpired batches that could
    /// be sold instead.
    /// </summary>
    private static List<int> UnexpiredIds(BillingDbContext db, int itemId, DateTime refDate)
    {
        return db.ItemBatches
            .Where(b => b.ItemId == itemId && b.Quantity > 0)
            .AsEnumerable()
            .Where(b => !BatchRules.IsExpired(b.ExpiryDate, refDate))
            .Select(b => b.Id)
            .ToList();
    }

    /// <summary>
    /// Change a batch's expiry date, leaving a trail.
    ///
    /// Guarded, because the date is what makes NOT selling expired medicine
    /// enforceable at all:
    /// <list type="bullet">
    ///   <item>A batch that has been billed cannot be edited — its date is
    ///   printed on the customer's invoice. Adjust the batch out and receive
    ///   it again correctly.</item>
    ///   <item>A batch must keep an expiry date.</item>
    ///   <item>They must confirm they read it off the pack, and say why.</item>
    /// </list>
    /// </summary>
    public Result CorrectExpiry(int batchId, DateTime? newExpiry, string reason,
        bool checkedAgainstPack = false, string? sourceScreen = null)
    {
        // Checks run cheapest first: permission, pack confirmation and reason are all tested
        // before any database work.
        if (!_session.Can(ExpiryPermissionModule, PermissionAction.Edit))
            return Result.Fail("You cannot correct a batch expiry. "
                + "Ask the administrator for permission."
                + "\nएक्सपायरी बदलने की अनुमति नहीं है।");

        if (!checkedAgainstPack)
            return Result.Fail("Confirm you have checked the date on the physical pack."
                + "\nपैक पर लिखी तारीख़ देखकर पुष्टि करें।");

        if (string.IsNullOrWhiteSpace(reason))
            return Result.Fail("Say why the date is changing — कारण लिखें।");

        using var db = _factory.CreateDbContext();
        var batch = db.ItemBatches.FirstOrDefault(b => b.Id == batchId);
        if (batch == null)
            return Result.Fail("Batch not found. — बैच नहीं मिला।");

        // This comes after the batch lookup, so a missing batch reports not found even when no
        // date was given.
        if (newExpiry == null)
            return Result.Fail("A batch must keep an expiry date. "
                + "— बैच की एक्सपायरी ज़रूरी है।");

        // Compared by date only; a batch with no expiry never equals a real date, so giving it one
        // goes ahead.
        var refDate = newExpiry.Value.Date;
        if (batch.ExpiryDate?.Date == refDate)
            return Result.Fail("That is already the expiry on this batch.");

        // A billed batch's date is on someone's invoice.
        var billed = db.SalesInvoiceItems.Any(l => l.BatchId == batchId);
        // Any sales line pointing at the batch blocks the edit, whatever that invoice's status.
        if (billed)
            return Result.Fail("This batch has already been billed, so its expiry can "
                + "no longer be changed.\nAdjust the batch out and receive it again "
                + "with the right date."
                + "\nइस बैच का बिल बन चुका है — स्टॉक सुधार से ठीक करें।");

        // Another batch of the same item and number can't carry the same date.
        var clash = db.ItemBatches.Any(b => b.Id != batchId
            && b.ItemId == batch.ItemId && b.BatchNumber == batch.BatchNumber
            && b.ExpiryDate == newExpiry.Value.Date);
        // StockIn looks batches up by item, number and date, so two rows sharing all three would
        // both match it.
        if (clash)
            return Result.Fail("Another batch with this number already carries that "
                + "date. Merge them with a stock adjustment instead."
                + " — इसी नंबर और तारीख़ का बैच पहले से है।");

        // The old date is kept only for the audit text, where it prints blank if the batch had
        // none.
        var before = batch.ExpiryDate;
        batch.ExpiryDate = newExpiry.Value.Date;

        _audit.Add(db, "Edit", ExpiryPermissionModule, batch.BatchNumber,
            $"item {batch.ItemId}: {before:dd-MM-yyyy} → {newExpiry.Value.Date:dd-MM-yyyy}; "
            + $"reason: {reason.Trim()}; checked against pack: yes"
            + (string.IsNullOrWhiteSpace(sourceScreen) ? "" : $"; from {sourceScreen}"));

        // One save writes the new date and the audit entry together.
        db.SaveChanges();
        return Result.Ok();
    }

    /// <summary>
    /// Add received stock as a batch. Used for every way stock comes in:
    /// a purchase, a new item, import, and a stock adjustment.
    /// </summary>
    /// <returns>the batch id, or a failure if the line is missing its batch details</returns>
    public Result<int> StockIn(BillingDbContext db, Item item, InvoiceLineInput line)
    {
        // Both batch details are required, so every incoming quantity lands in some batch.
        if (string.IsNullOrWhiteSpace(line.BatchNumber))
            return Result<int>.Fail($"{item.ItemName}: batch number required — इस दवाई का बैच नंबर डालें।");
        if (line.BatchExpiry == null)
            return Result<int>.Fail($"{item.ItemName}: batch expiry required — इस दवाई की एक्सपायरी डालें।");

        // The number is trimmed and uppercased, so " ab12 " and "AB12" with the same expiry add to
        // one batch. The same number with a different expiry becomes a separate batch.
        var batchNo = line.BatchNumber.Trim().ToUpperInvariant();
        var expiry = line.BatchExpiry.Value.Date;

        var batch = db.ItemBatches.FirstOrDefault(b =>
            b.ItemId == item.Id && b.BatchNumber == batchNo && b.ExpiryDate == expiry);

        // A new batch takes its MRP from the line, falling back to the item's MRP.
        if (batch == null)
        {
            batch = new ItemBatch
            {
                ItemId = item.Id,
                BatchNumber = batchNo,
                ExpiryDate = expiry,
                Mrp = line.BatchMrp ?? item.Mrp,
                CreatedAt = DateTime.Now
            };
            db.ItemBatches.Add(batch);
            // This save also writes anything else already pending on the caller's context.
            db.SaveChanges();   // need the batch id
        }

        // The quantity is only changed in memory; the caller's SaveChanges persists it. Receiving
        // into an existing batch leaves its MRP unchanged.
        batch.Quantity += line.Quantity;
        return Result<int>.Ok(batch.Id);
    }

    /// <summary>
    /// Decide which batch(es) a sale line draws from.
    /// Nothing is decremented here; only the planned quantities are recorded.
    /// </summary>
    /// <remarks>
    /// <b>A customer must never be sold medicine that has already expired.</b>
    ///
    /// If the only stock left is past its expiry, nothing is saleable.
    /// </remarks>
    public Result<List<(int BatchId, decimal Qty)>> PlanFefo(
        BillingDbContext db, Item item, InvoiceLineInput line, DateTime billDate,
        IDictionary<int, decimal> planned)
        => PlanFefo(db, item, line, billDate, planned, out _);

    /// <summary>
    /// Same decision, but also explains a failure.
    /// See <see cref="FefoDiagnostic"/>.
    /// </summary>
    public Result<List<(int BatchId, decimal Qty)>> PlanFefo(
        BillingDbContext db, Item item, InvoiceLineInput line, DateTime billDate,
        IDictionary<int, decimal> planned, out FefoDiagnostic? diagnostic)
    {
        // The diagnostic stays null on success and on failures that are not about expiry.
        diagnostic = null;
        var refDate = billDate.Date;

        // Stock still free in a batch: its quantity less what earlier lines of this bill planned
        // from it.
        decimal Avail(ItemBatch b) =>
            b.Quantity - (planned.TryGetValue(b.Id, out var p) ? p : 0m);

        // Adds to the shared planned dictionary, so a later line on the same bill sees this line's
        // reservation.
        void Plan(int batchId, decimal qty)
        {
            planned[batchId] = (planned.TryGetValue(batchId, out var p) ? p : 0m) + qty;
        }

        // A line that names its batch bypasses FEFO ordering and pack rounding, but it still can't
        // be expired or over-drawn.
        if (line.BatchId != null)
        {
            // The item id test stops a batch belonging to another item from being used.
            var chosen = db.ItemBatches.FirstOrDefault(b => b.Id == line.BatchId && b.ItemId == item.Id);
            if (chosen == null)
                return Result<List<(int, decimal)>>.Fail($"{item.ItemName}: chosen batch not found.");

            if (BatchRules.IsExpired(chosen.ExpiryDate, refDate))
            {
                diagnostic = new FefoDiagnostic(FefoFailure.ChosenBatchExpired, item.Id,
                    new[] { chosen.Id }, UnexpiredIds(db, item.Id, refDate));
                return Result<List<(int, decimal)>>.Fail(
                    $"{item.ItemName} batch {chosen.BatchNumber} is EXPIRED on the bill date — " +
                    "एक्सपायर्ड माल नहीं बिक सकता।");
            }
            // Example: a batch of 20 with 15 planned by an earlier line leaves 5, so a line of 8
            // fails.
            if (Avail(chosen) < line.Quantity)
                return Result<List<(int, decimal)>>.Fail(
                    $"{item.ItemName} batch {chosen.BatchNumber}: only {Avail(chosen):0.##} left.");

            Plan(chosen.Id, line.Quantity);
            return Result<List<(int, decimal)>>.Ok(new List<(int, decimal)> { (chosen.Id, line.Quantity) });
        }

        // Expired batches are dropped in memory before ordering, so they are never candidates.
        var candidates = db.ItemBatches
            .Where(b => b.ItemId == item.Id && b.Quantity > 0)
            .AsEnumerable()
            .Where(b => !BatchRules.IsExpired(b.ExpiryDate, refDate))
            .OrderBy(b => !b.ExpiryDate.HasValue)   // 1st: batches with a real expiry
            .ThenBy(b => b.ExpiryDate)              // 2nd: nearest expiry first (FEFO)
            .ThenBy(b => b.Id)                      //      then oldest batch
            .ToList();

        var plan = new List<(int, decimal)>();
        var need = line.Quantity;

        // A bill line sells whole packs — never tablets. Take from a batch no
        // more than a whole-pack multiple of its stock, so a batch's loose
        // remainder travels on the next bill line instead.
        var packFactor = Math.Max(1m, line.BaseUnitsPerDisplayUnit);

        // Example with pack factor 10 and need 30: a batch with 25 free gives 20, the next with 15
        // free gives 10, and need reaches 0. The loose 5 in each batch stays behind.
        foreach (var b in candidates)
        {
            if (need <= 0) break;
            var avail = Avail(b);
            var take = Math.Min(packFactor > 1m ? Math.Floor(avail / packFactor) * packFactor : avail, need);
            // A batch with less than one whole pack free, or nothing free, is skipped rather than
            // ending the loop.
            if (take <= 0) continue;
            Plan(b.Id, take);
            plan.Add((b.Id, take));
            need -= take;
        }

        if (need > 0)
        {
            // The diagnostic is set only when expired stock exists, because the shortage is then
            // about expiry; a plain shortage leaves it null.
            var expired = ExpiredIds(db, item.Id, refDate);
            if (expired.Count > 0)
                diagnostic = new FefoDiagnostic(FefoFailure.NotEnoughUnexpiredStock, item.Id,
                    expired, candidates.Select(b => b.Id).ToList());

            var unit = item.PrimaryUnit?.Symbol ?? "the loose unit";
            if (packFactor > 1m)
            {
                // Quantity taken divided by pack size gives the complete packs found. Example: 20
                // of 30 taken with factor 10 reports 2 packs.
                var whole = (line.Quantity - need) / packFactor;
                return Result<List<(int, decimal)>>.Fail(
                    $"{item.ItemName}: only {whole:0} {line.DisplayUnit ?? item.PackName} available as complete packs. " +
                    $"Choose {unit} on the bill, or press F8 to sell loose.\n" +
                    "पूरे पैक कम हैं — बिल में खुली इकाई चुनें या F8 दबाएँ।");
            }
            // With no pack rounding, the message falls back to the unit symbol when the line has
            // no display unit.
            var displayUnit = line.DisplayUnit ?? unit;
            return Result<List<(int, decimal)>>.Fail(
                $"{item.ItemName}: only {(line.Quantity - need):0.##} {displayUnit} in stock, " +
                $"but {line.Quantity:0.##} {displayUnit} is on the bill.\n" +
                $"स्टॉक कम है — बिल की मात्रा घटाएँ या पहले खरीद दर्ज करें।");
        }

        return Result<List<(int, decimal)>>.Ok(plan);
    }

    /// <summary>Put stock back into one batch.</summary>
    public void RestoreInto(BillingDbContext db, int batchId, decimal qty)
    {
        // First throws when the id is missing; the change is not saved here.
        var batch = db.ItemBatches.First(b => b.Id == batchId);
        batch.Quantity += qty;
    }

    /// <summary>Take stock back out of one batch. Fails if there isn't enough.</summary>
    public Result RemoveFrom(BillingDbContext db, int batchId, decimal qty, string itemName)
    {
        var batch = db.ItemBatches.First(b => b.Id == batchId);
        // Checked before subtracting, so a failure leaves the batch untouched.
        if (batch.Quantity < qty)
            return Result.Fail(
                $"{itemName} batch {batch.BatchNumber}: only {batch.Quantity:0.##} left to return.");
        batch.Quantity -= qty;
        return Result.Ok();
    }

    /// <summary>
    /// When a sales invoice is cancelled, the batches it drew from must go
    /// back too — otherwise stock is inflated.
    /// </summary>
    public void MirrorCancel(BillingDbContext db, IEnumerable<(int? BatchId, decimal Qty)> lines, bool addBack)
    {
        // Lines without a batch are ignored, and lines on the same batch are summed so each batch
        // is touched once.
        var rows = lines.Where(x => x.BatchId.HasValue)
                        .GroupBy(x => x.BatchId!.Value)
                        .Select(g => (BatchId: g.Key, Qty: g.Sum(x => x.Qty)))
                        .ToList();
        if (rows.Count == 0) return;

        var ids = rows.Select(x => x.BatchId).ToList();
        // One query loads every batch needed.
        var batches = db.ItemBatches.Where(b => ids.Contains(b.Id)).ToDictionary(b => b.Id);

        foreach (var row in rows)
        {
            // Nothing is saved here, so the caller decides whether changes already made in memory
            // to earlier rows are kept.
            if (!batches.TryGetValue(row.BatchId, out var batch))
                throw new InvalidOperationException($"Batch {row.BatchId} was not found.");
            // addBack true returns stock to the batch and false takes it out again; CanRemove
            // tests the same grouped quantities without changing anything.
            batch.Quantity += addBack ? row.Qty : -row.Qty;
        }
    }

    /// <summary>
    /// Check that every batch the lines draw on still holds enough stock to
    /// take those quantities back out.
    /// </summary>
    public Result CanRemove(BillingDbContext db, IEnumerable<(int? BatchId, decimal Qty)> lines)
    {
        // Several lines may draw on the same batch — check their sum.
        var rows = lines.Where(x => x.BatchId.HasValue)
            .GroupBy(x => x.BatchId!.Value)
            .Select(g => (BatchId: g.Key, Qty: g.Sum(x => x.Qty)))
            .ToList();
        // Nothing to check when no line has a batch.
        if (rows.Count == 0) return Result.Ok();

        var ids = rows.Select(x => x.BatchId).ToList();
        var batches = db.ItemBatches.Where(b => ids.Contains(b.Id)).ToDictionary(b => b.Id);

        foreach (var row in rows)
        {
            if (!batches.TryGetValue(row.BatchId, out var batch))
                return Result.Fail($"Batch {row.BatchId} was not found.");
            // A small tolerance absorbs decimal rounding: a batch holding 2.9996 still passes for
            // 3.
            if (batch.Quantity + 0.0005m < row.Qty)
                return Result.Fail(
                    $"Batch {batch.BatchNumber}: goods already sold from it — " +
                    "इस बैच का माल बिक चुका है।");
        }

        return Result.Ok();
    }

    /// <summary>Batches of an item, for the item's stock card.</summary>
    public List<ItemBatch> BatchesOf(int itemId, bool includeEmpty = false)
    {
        // Ordering runs in memory after ToList: batches with an expiry come first, nearest expiry
        // first, then by id.
        using var db = _factory.CreateDbContext();
        return db.ItemBatches
                 .Where(b => b.ItemId == itemId && (includeEmpty || b.Quantity > 0))
                 .ToList()
                 .OrderBy(b => b.ExpiryDate == null)
                 .ThenBy(b => b.ExpiryDate)
                 .ThenBy(b => b.Id)
                 .ToList();
    }

    /// <summary>
    /// Does <paramref name="batchNumber"/> already exist for this item with
    /// a <i>different</i> expiry date? If so, returns that row.
    /// </summary>
    public ItemBatch? ExpiryConflict(int itemId, string? batchNumber, DateTime? entered)
    {
        // There is nothing to compare without both a date and a number.
        if (entered == null || string.IsNullOrWhiteSpace(batchNumber)) return null;
        var number = batchNumber.Trim();

        using var db = _factory.CreateDbContext();
        // Matching runs in memory, trimmed and case-insensitive, so a stored number is found
        // whatever its case or padding. The first such row in query order is the one returned.
        var hit = db.ItemBatches
                    .Where(b => b.ItemId == itemId)
                    .AsEnumerable()
                    .FirstOrDefault(b => string.Equals(
                        b.BatchNumber?.Trim(), number, StringComparison.CurrentCultureIgnoreCase));

        // Example: batch AB12 stored with 31-03 and entered with 30-04 returns the row, while an
        // entry of 31-03 returns null.
        return hit == null || hit.ExpiryDate?.Date == entered.Value.Date ? null : hit;
    }

    /// <summary>Fetch batches by their ids.</summary>
    public Dictionary<int, ItemBatch> BatchesById(IEnumerable<int> ids)
    {
        // Duplicates collapse, and an empty set returns without opening a context.
        var wanted = ids.Distinct().ToList();
        if (wanted.Count == 0) return new Dictionary<int, ItemBatch>();
        using var db = _factory.CreateDbContext();
        return db.ItemBatches.Where(b => wanted.Contains(b.Id)).ToDictionary(b => b.Id);
    }

    /// <summary>Expired and near-expiry batches with stock left. Oldest expiry first.</summary>
    public List<ExpiryRow> ExpiryReport(int windowDays = 90)
    {
        using var db = _factory.CreateDbContext();
        // Expiry and days left are judged against the machine's date, not a bill date.
        var today = DateTime.Today;

        // Batches with no expiry date are left out. A row is kept if BatchRules finds it expired
        // or within windowDays of expiry.
        return db.ItemBatches.Include(b => b.Item).ThenInclude(i => i!.PrimaryUnit)
                 .Where(b => b.Quantity > 0 && b.ExpiryDate != null)
                 .AsEnumerable()
                 .Where(b => BatchRules.IsExpired(b.ExpiryDate, today)
                             || BatchRules.IsNearExpiry(b.ExpiryDate, today, windowDays))
                 .OrderBy(b => b.ExpiryDate)
                 .Select(b => new ExpiryRow(
                     b.Item?.ItemName ?? "?",
                     b.BatchNumber,
                     b.ExpiryDate,
                     BatchRules.DaysLeft(b.ExpiryDate, today),
                     b.Quantity,
                     b.Mrp,
                     BatchRules.IsExpired(b.ExpiryDate, today),
                     b.Item?.PrimaryUnit?.Symbol ?? "",
                     b.Item?.PackName,
                     b.Item?.UnitsPerPack ?? 1m,
                     b.ItemId,
                     b.Id))
                 .ToList();
    }

    /// <summary>
    /// Batches whose quantity has gone below zero, ordered by item name.
    /// </summary>
    /// <remarks>
    /// Reported regardless of expiry, so a negative figure is never hidden.
    /// </remarks>
    public List<BelowZeroBatch> BelowZero()
    {
        // Sorted in memory by item name after loading.
        using var db = _factory.CreateDbContext();
        return db.ItemBatches.Include(b => b.Item)
            .Where(b => b.Quantity < 0)
            .AsEnumerable()
            .OrderBy(b => b.Item?.ItemName)
            .Select(b => new BelowZeroBatch(
                b.ItemId, b.Item?.ItemName ?? "?", b.BatchNumber, b.Quantity))
            .ToList();
    }

    /// <summary>
    /// One row of the BelowZero report.
    /// </summary>
    public sealed record BelowZeroBatch(int ItemId, string ItemName,
        string BatchNumber, decimal Quantity);

    /// <summary>The rows of an item's batch stock card.</summary>
    public List<BatchCardRow> BatchStockCard(int itemId, bool includeDepleted = false)
    {
        using var db = _factory.CreateDbContext();
        var today = DateTime.Today;

        // TaxSlab is loaded for the shelf price, and PrimaryUnit for the unit symbol.
        var item = db.Items.Include(i => i.PrimaryUnit).Include(i => i.TaxSlab)
                     .FirstOrDefault(i => i.Id == itemId);
        if (item == null) return new List<BatchCardRow>();

        // Only the first company row is read.
        var company = db.Companies.Include(c => c.GstSchemePeriods)
            .FirstOrDefault();
        // GST is charged on the card only when that company's scheme on the clock's date is
        // Regular. No company or no matching period means no GST.
        var chargeGst = company is { }
            && GstSchemePeriodPolicy.OnDate(company, _clock.Today, out _)
               is { } treatment
            && treatment.GstScheme == GstScheme.Regular;

        // Zero-quantity batches are loaded too, since includeDepleted may need them.
        var batches = db.ItemBatches.Where(b => b.ItemId == itemId).ToList();
        // For the opening cost, an opening value of 500 over 50 units gives 10 before RoundRate.
        // It applies only when an opening transaction exists and the opening quantity is positive.
        if (batches.Count == 0) return new List<BatchCardRow>();

        // Opening stock owns no batch row; when an opening entry exists, its
        // cost is the item's own average opening rate.
        var openingCost = db.StockTransactions.Any(x =>
                x.ItemId == itemId && x.TransactionType == VoucherType.OpeningStock)
            && item.OpeningStockQty > 0
            ? PackUnitService.RoundRate(item.OpeningStockValue / item.OpeningStockQty)
            : 0m;

        // These ids feed four queries, each restricted to documents whose status is Active, so
        // cancelled documents never count.
        var batchIds = batches.Select(b => b.Id).ToList();

        var inPurchases = db.PurchaseInvoiceItems
            .Where(l => l.BatchId != null && batchIds.Contains(l.BatchId.Value)
                     && l.PurchaseInvoice.Status == Meltedex.Billing.Core.InvoiceStatus.Active)
            .Select(l => new
            {
                BatchId = l.BatchId!.Value, l.Quantity, l.Taxable,
                l.CgstAmount, l.SgstAmount, l.IgstAmount, l.CessAmount,
                Eligible = l.PurchaseInvoice.IsInputTaxCreditEligible, l.Id
            })
            .ToList()
            .GroupBy(l => l.BatchId)
            // The latest line gives the card's cost.
            .ToDictionary(g => g.Key, g =>
            {
                // The highest line id stands for the latest purchase. Example: taxable 1000 plus
                // 120 tax on a bill not eligible for input credit, over 100 units, gives 11.2
                // before RoundRate; if eligible, 10. Qty still sums all active purchase lines of
                // the batch.
                var last = g.OrderByDescending(x => x.Id).First();
                // Taxable excludes tax; tax that can't be claimed back is
                // part of the cost.
                var costBase = last.Taxable + (last.Eligible
                    ? 0m : last.CgstAmount + last.SgstAmount + last.IgstAmount + last.CessAmount);
                return new
                {
                    Qty = g.Sum(x => x.Quantity),
                    Cost = last.Quantity == 0
                        ? 0m
                        : PackUnitService.RoundRate(costBase / last.Quantity)
                };
            });

        // Purchase returns reduce what the card shows as received.
        var inPurchaseReturns = db.DebitNoteItems
            .Where(l => l.BatchId != null && batchIds.Contains(l.BatchId.Value)
                     && l.DebitNote.Status == Meltedex.Billing.Core.InvoiceStatus.Active)
            .Select(l => new { BatchId = l.BatchId!.Value, l.Quantity })
            .ToList()
            .GroupBy(l => l.BatchId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // Sales less sales returns give the card's outward quantity.
        var inSales = db.SalesInvoiceItems
            .Where(l => l.BatchId != null && batchIds.Contains(l.BatchId.Value)
                     && l.SalesInvoice.Status == Meltedex.Billing.Core.InvoiceStatus.Active)
            .Select(l => new { BatchId = l.BatchId!.Value, l.Quantity })
            .ToList()
            .GroupBy(l => l.BatchId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        var inSalesReturns = db.CreditNoteItems
            .Where(l => l.BatchId != null && batchIds.Contains(l.BatchId.Value)
                     && l.CreditNote.Status == Meltedex.Billing.Core.InvoiceStatus.Active)
            .Select(l => new { BatchId = l.BatchId!.Value, l.Quantity })
            .ToList()
            .GroupBy(l => l.BatchId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // Sorting happens before the depleted filter: dated batches first, nearest expiry first,
        // then by id.
        return batches
            .OrderBy(b => b.ExpiryDate == null)
            .ThenBy(b => b.ExpiryDate)
            .ThenBy(b => b.Id)
            .Where(b => includeDepleted || b.Quantity > 0)
            .Select(b =>
            {
                // TryGetValue leaves missing entries as null or 0, so a batch with no documents
                // reads as having no movement.
                inPurchases.TryGetValue(b.Id, out var proc);
                inSales.TryGetValue(b.Id, out var sold);
                inPurchaseReturns.TryGetValue(b.Id, out var purRet);
                inSalesReturns.TryGetValue(b.Id, out var salRet);
                var outSales = sold - salRet;

                // Example: balance 40, sold 15, sales returns 5 and purchase returns 0 give
                // outward 10 and received 50. The Max keeps a negative result from showing.
                var received = proc?.Qty
                    // No purchase line — work the received quantity back from the balance.
                    ?? Math.Max(0, b.Quantity + outSales + purRet);

                // Cost comes from the latest purchase, otherwise from the item's opening rate,
                // otherwise 0.
                return new BatchCardRow(
                    b.Id,
                    b.BatchNumber,
                    b.ExpiryDate,
                    BatchRules.DaysLeft(b.ExpiryDate, today),
                    BatchRules.IsExpired(b.ExpiryDate, today),
                    received - purRet,
                    outSales,
                    b.Quantity,                 // balance — never recomputed, so it can't be wrong
                    proc?.Cost ?? openingCost,   // falls back to the item's own average cost
                    b.Mrp,
                    EffectiveSellForBatch(item, b.Mrp, chargeGst),
                    item.PrimaryUnit?.Symbol ?? "",
                    item.PackName,
                    item.UnitsPerPack);
            })
            .ToList();
    }

    /// <summary>
    /// The per-unit shelf price for a batch card row, priced from the batch's
    /// own MRP the way <see cref="WholesalePricingService"/> bills it. GST is
    /// applied only when the company charges it.
    /// </summary>
    private static decimal EffectiveSellForBatch(Item item, decimal batchMrp, bool chargeGst)
    {
        // The retail rate is based on the batch MRP. Without a tax slab it is returned as it is;
        // otherwise the item's sale price tax mode and chargeGst decide what the customer pays per
        // unit.
        var retail = WholesalePricingService.RetailBaseRate(item, batchMrp);
        var slab = item.TaxSlab;
        return slab == null ? retail
            : WholesalePricingService.CustomerPaysPerUnit(retail, item.SalePriceTaxMode,
                slab, chargeGst);
    }

    /// <summary>
    /// Where the batch ledger and the stock cache disagree, per batch-tracked medicine.
    /// </summary>
    public List<string> InvariantViolations()
    {
        // Summing runs in memory, as SQLite stores decimal as text. Expired and negative batches
        // count toward the sum too.
        using var db = _factory.CreateDbContext();
        var sums = db.ItemBatches.AsNoTracking().ToList()
                     .GroupBy(b => b.ItemId)
                     .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));

        // Items with no batches compare 0 against their cached stock. Example: batches of 30 and
        // 20 against stock 45 yield "Name: batches 50 != stock 45".
        return db.Items.Where(i => i.TrackBatches).AsEnumerable()
                 .Where(i => sums.GetValueOrDefault(i.Id) != i.CurrentStockQty)
                 .Select(i => $"{i.ItemName}: batches {sums.GetValueOrDefault(i.Id):0.##} != stock {i.CurrentStockQty:0.##}")
                 .ToList();
    }
}
