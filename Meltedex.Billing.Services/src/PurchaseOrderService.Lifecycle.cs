/*
 * Manages supplier purchase orders from entry through receipt or cancellation, without moving
 * stock or money itself. Create and Update check the request, write the order lines with their
 * pack-unit snapshots, and commit in one transaction. The read methods supply lists, search rows,
 * counts, bill-to-order links and live pending quantities. RecordReceipt and ConvertToBill both
 * post goods received, either directly or by drafting a credit bill through the invoice service.
 * When cloud sync is active, every change bumps the order's SyncRevision and queues a snapshot in
 * the same transaction. The sync signal fires only after that transaction commits.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Purchase orders: reserve supplier availability, then record inward
/// against them. An order never moves stock or money by itself.
/// <para><b>Availability:</b> <see cref="PendingLines"/> derives each
/// line's pending qty live from <c>Quantity − ReceivedQuantity</c>.</para>
/// <para><b>Receipts:</b> <see cref="RecordReceipt"/> (optionally tied
/// to a real posted bill) and <see cref="ConvertToBill"/> (a convenience
/// wrapper that drafts a credit bill straight from the pending quantities
/// and routes through the normal save path). Both rely on the shared
/// <see cref="PurchaseOrderReceiptPosting.Apply"/>.</para>
/// </summary>
public class PurchaseOrderService
{
    /// <summary>
    /// Each public method opens its own short-lived context from this factory, so no entity
    /// tracking is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Supplies the local order number when no cloud reservation is in play.
    /// </summary>
    private readonly NumberSeriesService _numbers;
    private readonly IExecutionContext _session;
    /// <summary>
    /// Only ConvertToBill uses this, handing the drafted bill to its normal save path.
    /// </summary>
    private readonly InvoiceService _invoices;
    /// <summary>
    /// Decides whether cloud sync is active for a context, reserves cloud order numbers and queues
    /// order snapshots into the outbox.
    /// </summary>
    private readonly ICloudPurchaseOrderSync _cloudOrders;
    /// <summary>
    /// Raised only after a successful commit, so the signal never points at rows that were rolled
    /// back.
    /// </summary>
    private readonly ICloudSyncSignal _syncSignal;

    public PurchaseOrderService(IDbContextFactory<BillingDbContext> factory, NumberSeriesService numbers,
        IExecutionContext session, InvoiceService invoices,
        ICloudPurchaseOrderSync cloudOrders, ICloudSyncSignal syncSignal)
    {
        _factory = factory;
        _numbers = numbers;
        _session = session;
        _invoices = invoices;
        _cloudOrders = cloudOrders;
        _syncSignal = syncSignal;
    }

    /// <summary>
    /// Validates the request and the supplier, then inserts the order and its lines in one
    /// transaction. When cloud sync is active, it also reserves a cloud number and queues the first
    /// snapshot. Any failure after the transaction opens returns before Commit, so the transaction
    /// is disposed uncommitted and nothing is kept.
    /// </summary>
    public Result<PurchaseOrder> Create(PurchaseOrderRequest req)
    {
        if (req.Lines.Count == 0)
            return Result<PurchaseOrder>.Fail("Add at least one item.\nकम से कम एक माल डालें।");
        // Both the financial-year check and the order's FinancialYearId come from the session's
        // current year.
        var year = _session.CurrentFinancialYear;
        if (year is null) return Result<PurchaseOrder>.Fail("No active financial year.");

        // FyGuard checks the order date against the current year and the company's
        // books-locked-upto date; a null company passes a null lock date.
        var fy = FyGuard.Check(year, req.OrderDate, _session.CurrentCompany?.BooksLockedUpto);
        if (!fy.Success) return Result<PurchaseOrder>.Fail(fy.Error);
        // Only the date parts are compared, so an expected date later on the same day as the order
        // is allowed.
        if (req.ExpectedDate.HasValue && req.ExpectedDate.Value.Date < req.OrderDate.Date)
            return Result<PurchaseOrder>.Fail("Expected delivery cannot be before the order date.\nडिलीवरी की तारीख़ ऑर्डर से पहले नहीं हो सकती।");

        using var db = _factory.CreateDbContext();
        // The supplier must exist, be active and have type Supplier or Both; a customer-only party
        // is rejected.
        if (db.Parties.FirstOrDefault(p => p.Id == req.PartyId && p.IsActive
            && (p.PartyType == PartyType.Supplier || p.PartyType == PartyType.Both)) is null)
            return Result<PurchaseOrder>.Fail("Choose an active supplier.");

        // Loads every referenced item in one query, with its primary unit included for the
        // pack-unit checks. Two lines naming the same item share one dictionary entry.
        var itemMap = db.Items.Include(i => i.PrimaryUnit)
            .Where(i => req.Lines.Select(l => l.ItemId).Contains(i.Id)).ToDictionary(i => i.Id);
        foreach (var line in req.Lines)
        {
            // Any line whose item id is not in the database fails the whole order before anything
            // is written.
            if (!itemMap.TryGetValue(line.ItemId, out var item))
                return Result<PurchaseOrder>.Fail("Order item not found.");
            var unitError = PackUnitService.ValidateInput(item, line);
            if (!unitError.Success) return Result<PurchaseOrder>.Fail(unitError.Error!);
        }

        // The transaction starts only after all read-only validation, so the number reservation,
        // order insert and outbox entry commit or roll back together.
        using var tx = db.Database.BeginTransaction();
        var cloudActive = _cloudOrders.IsActive(db);
        CloudPurchaseOrderNumberReservation? cloudReservation = null;
        // When cloud sync is active, the number and sync id come from a cloud reservation instead
        // of the local series.
        if (cloudActive)
        {
            var reservation = _cloudOrders.NextNumber(db, year);
            if (!reservation.Success) return Result<PurchaseOrder>.Fail(reservation.Error!);
            cloudReservation = reservation.Value;
        }

        // A cloud-active order starts at revision 1. Revision 0 marks an order written while sync
        // was off, which later edits, receipts and cancellations refuse on a cloud-active counter.
        var order = new PurchaseOrder
        {
            CloudDocumentSyncId = cloudReservation?.OrderSyncId,
            SyncRevision = cloudActive ? 1 : 0,
            OrderDate = req.OrderDate,
            ExpectedDate = req.ExpectedDate,
            PartyId = req.PartyId,
            FinancialYearId = year.Id,
            Narration = req.Narration,
            CreatedAt = DateTime.Now,
            CreatedBy = _session.CurrentUser?.Username,
            OrderNumber = cloudReservation?.Number ?? _numbers.Next(db, year.Id, VoucherType.PurchaseOrder, "PO"),
        };

        // Each line keeps both the base quantity and rate and the display-unit snapshot, so later
        // screens and ConvertToBill can show the same pack basis without recomputing it.
        foreach (var line in req.Lines)
        {
            var item = itemMap[line.ItemId];
            // The item's current MRP is passed in, so the line records the MRP as it stood when
            // the order was entered.
            var snap = PackUnitService.Snapshot(item, line, item.Mrp);
            order.Items.Add(new PurchaseOrderItem
            {
                ItemId = line.ItemId,
                Quantity = line.Quantity,
                Rate = line.Rate,
                DisplayQuantity = snap.DisplayQuantity,
                DisplayUnit = snap.DisplayUnit,
                DisplayRate = snap.DisplayRate,
                DisplayMrp = snap.DisplayMrp,
                BaseUnitsPerDisplayUnit = snap.BaseUnitsPerDisplayUnit,
                CreatedAt = DateTime.Now,
            });
        }

        db.PurchaseOrders.Add(order);
        // This first save runs before the snapshot is queued, so the order already has its
        // generated Id when it is passed to EnqueueSnapshot. The second save writes whatever the
        // outbox call added.
        db.SaveChanges();
        if (cloudActive)
        {
            // An expected revision of 0 tells the outbox that this snapshot creates the document,
            // matching the starting revision of 1 set above.
            var outbox = _cloudOrders.EnqueueSnapshot(db, order, year, 0, cloudReservation);
            if (!outbox.Success) return Result<PurchaseOrder>.Fail(outbox.Error!);
            db.SaveChanges();
        }
        tx.Commit();
        if (cloudActive) _syncSignal.QueueChanged();
        return Result<PurchaseOrder>.Ok(order);
    }

    /// <summary>
    /// Replaces the header fields and all lines of an order that is still Pending and has nothing
    /// received. Under cloud sync it moves SyncRevision forward by one and queues a snapshot that
    /// carries the prior revision.
    /// </summary>
    public Result<PurchaseOrder> Update(int orderId, PurchaseOrderRequest req)
    {
        if (req.Lines.Count == 0)
            return Result<PurchaseOrder>.Fail("Add at least one item.\nकम से कम एक माल डालें।");
        var year = _session.CurrentFinancialYear;
        if (year is null) return Result<PurchaseOrder>.Fail("No active financial year.");

        var fy = FyGuard.Check(year, req.OrderDate, _session.CurrentCompany?.BooksLockedUpto);
        if (!fy.Success) return Result<PurchaseOrder>.Fail(fy.Error);
        if (req.ExpectedDate.HasValue && req.ExpectedDate.Value.Date < req.OrderDate.Date)
            return Result<PurchaseOrder>.Fail("Expected delivery cannot be before the order date.\nडिलीवरी की तारीख़ ऑर्डर से पहले नहीं हो सकती।");

        using var db = _factory.CreateDbContext();
        // The transaction opens before the order is loaded, so the status and revision checks and
        // the rewrite all happen inside it.
        using var tx = db.Database.BeginTransaction();
        var order = db.PurchaseOrders.Include(o => o.Items).FirstOrDefault(o => o.Id == orderId);
        if (order is null)
            return Result<PurchaseOrder>.Fail("Purchase order not found.\nखरीद ऑर्डर नहीं मिला।");
        // Cancelled orders get their own message before the broader check below, which also
        // rejects every non-Pending state and any line with a receipt.
        if (order.Status == OrderStatus.Cancelled)
            return Result<PurchaseOrder>.Fail("This order is cancelled and cannot be changed.\nयह ऑर्डर रद्द है, इसे बदला नहीं जा सकता।");
        if (order.Status != OrderStatus.Pending || order.Items.Any(i => i.ReceivedQuantity > 0))
            return Result<PurchaseOrder>.Fail("Goods have already been received against this order, so it can no longer be changed.\nCancel it instead, or raise a fresh order for the rest.\nइस ऑर्डर का माल आ चुका है, अब बदलाव नहीं हो सकता। इसे रद्द करें या बाक़ी के लिए नया ऑर्डर बनाएँ।");

        var cloudActive = _cloudOrders.IsActive(db);
        // The revision as loaded is kept so the snapshot can tell the outbox which revision this
        // edit builds on.
        var expectedRevision = order.SyncRevision;
        // An order written while sync was off has no sync id or has revision 0, and cannot be
        // edited while cloud sync is active.
        if (cloudActive && (order.CloudDocumentSyncId is null || expectedRevision < 1))
            return Result<PurchaseOrder>.Fail("This purchase order predates cloud synchronization and cannot be edited on this counter.");

        if (db.Parties.FirstOrDefault(p => p.Id == req.PartyId && p.IsActive
            && (p.PartyType == PartyType.Supplier || p.PartyType == PartyType.Both)) is null)
            return Result<PurchaseOrder>.Fail("Choose an active supplier.\nसक्रिय सप्लायर चुनें।");

        var itemMap = db.Items.Include(i => i.PrimaryUnit)
            .Where(i => req.Lines.Select(l => l.ItemId).Contains(i.Id)).ToDictionary(i => i.Id);
        foreach (var line in req.Lines)
        {
            if (!itemMap.TryGetValue(line.ItemId, out var item))
                return Result<PurchaseOrder>.Fail("Order item not found.\nमाल नहीं मिला।");
            var unitError = PackUnitService.ValidateInput(item, line);
            if (!unitError.Success) return Result<PurchaseOrder>.Fail(unitError.Error!);
        }

        order.OrderDate = req.OrderDate;
        order.ExpectedDate = req.ExpectedDate;
        order.PartyId = req.PartyId;
        order.Narration = req.Narration;
        order.ModifiedAt = DateTime.Now;
        order.ModifiedBy = _session.CurrentUser?.Username;

        // The old lines are deleted from the database and the tracked collection is emptied, so
        // the new lines below replace them entirely and are not merged. This is possible because
        // no line has any received quantity at this point.
        db.PurchaseOrderItems.RemoveRange(order.Items);
        order.Items.Clear();
        foreach (var line in req.Lines)
        {
            var item = itemMap[line.ItemId];
            var snap = PackUnitService.Snapshot(item, line, item.Mrp);
            order.Items.Add(new PurchaseOrderItem
            {
                ItemId = line.ItemId,
                Quantity = line.Quantity,
                Rate = line.Rate,
                DisplayQuantity = snap.DisplayQuantity,
                DisplayUnit = snap.DisplayUnit,
                DisplayRate = snap.DisplayRate,
                DisplayMrp = snap.DisplayMrp,
                BaseUnitsPerDisplayUnit = snap.BaseUnitsPerDisplayUnit,
                CreatedAt = DateTime.Now,
            });
        }

        // Example: an order loaded at revision 3 is saved as 4, and the snapshot is queued with an
        // expected revision of 3.
        if (cloudActive) order.SyncRevision = expectedRevision + 1;
        if (cloudActive)
        {
            var outbox = _cloudOrders.EnqueueSnapshot(db, order, year, expectedRevision);
            if (!outbox.Success) return Result<PurchaseOrder>.Fail(outbox.Error!);
        }

        // A single save writes the header changes, the line replacement and the outbox entry
        // together.
        db.SaveChanges();
        tx.Commit();
        if (cloudActive) _syncSignal.QueueChanged();
        return Result<PurchaseOrder>.Ok(order);
    }

    /// <summary>
    /// True when <paramref name="order"/> is still fully untouched:
    /// <see cref="OrderStatus.Pending"/> and no receipt recorded against
    /// any of its lines. Once a partial or full receipt lands the order
    /// is frozen for editing.
    /// </summary>
    public static bool CanEdit(PurchaseOrder order) =>
        order.Status == OrderStatus.Pending
        && order.Items.All(i => i.ReceivedQuantity <= 0m);

    /// <summary>
    /// Returns open orders, meaning Pending and PartiallyReceived, oldest first with Id as a
    /// tiebreak. Party, lines and items are loaded for display.
    /// </summary>
    public List<PurchaseOrder> OpenOrders()
    {
        using var db = _factory.CreateDbContext();
        return db.PurchaseOrders
            .Include(o => o.Party).Include(o => o.Items).ThenInclude(i => i.Item)
            .Where(o => o.Status == OrderStatus.Pending || o.Status == OrderStatus.PartiallyReceived)
            .OrderBy(o => o.OrderDate).ThenBy(o => o.Id)
            .ToList();
    }

    /// <summary>
    /// Loads one order with its party, lines with their items, and receipts, or null when the id
    /// does not exist.
    /// </summary>
    public PurchaseOrder? Get(int orderId)
    {
        using var db = _factory.CreateDbContext();
        return db.PurchaseOrders.Include(o => o.Party).Include(o => o.Items).ThenInclude(i => i.Item)
            .Include(o => o.Receipts).FirstOrDefault(o => o.Id == orderId);
    }

    /// <summary>
    /// Orders in <paramref name="from"/>–<paramref name="to"/> joined to
    /// the bill numbers of any receipts (one order, often several bills on
    /// partial receipt). <paramref name="status"/> filters to exactly one
    /// state when given; otherwise <paramref name="pendingOnly"/> restricts
    /// to <see cref="OrderStatus.Pending"/>+<see cref="OrderStatus.PartiallyReceived"/>
    /// (i.e. "open" orders awaiting goods).
    /// </summary>
    public List<PurchaseOrderRow> Search(DateTime from, DateTime to, string? text = null,
        OrderStatus? status = null, int take = 2_000, bool pendingOnly = false)
    {
        // Party, Items and Receipts are loaded eagerly because the row projection below reads all
        // three after the context's query has run.
        using var db = _factory.CreateDbContext();
        var q = db.PurchaseOrders.Include(o => o.Party).Include(o => o.Items).Include(o => o.Receipts)
            .Where(o => o.OrderDate >= from && o.OrderDate <= to);
        // A given status takes precedence, so pendingOnly is ignored whenever a status is passed.
        if (status is { } wanted)
            q = q.Where(o => o.Status == wanted);
        else if (pendingOnly)
            q = q.Where(o => o.Status == OrderStatus.Pending || o.Status == OrderStatus.PartiallyReceived);
        if (!string.IsNullOrWhiteSpace(text))
        {
            // The text is trimmed and matched as a substring of either the order number or the
            // party name.
            var t = text.Trim();
            q = q.Where(o => o.OrderNumber.Contains(t) || (o.Party != null && o.Party.Name.Contains(t)));
        }

        // Results are capped at take rows, newest first, so CountInPeriod can report more orders
        // than this list returns.
        var orders = q.OrderByDescending(o => o.OrderDate).ThenByDescending(o => o.Id).Take(take).ToList();

        // Gather the distinct bill ids off the already-materialised orders,
        // then fetch only those bills' numbers in a second query.
        var billIds = orders.SelectMany(o => o.Receipts).Select(r => r.PurchaseInvoiceId).Distinct().ToList();
        // With no receipts at all, the second query is skipped.
        var billNumbers = billIds.Count == 0
            ? new Dictionary<int, string>()
            : db.PurchaseInvoices.Where(i => billIds.Contains(i.Id))
                .ToDictionary(i => i.Id, i => i.InvoiceNumber);

        // Example for one line: quantity 10, received 4, rate 25 gives an order value of 250 and a
        // pending value of 150. A line received beyond its quantity is clamped to a pending of 0
        // and is never negative.
        return orders.Select(o => new PurchaseOrderRow(
            o.Id, o.OrderNumber, o.OrderDate, o.ExpectedDate, o.PartyId, o.Party?.Name ?? "", o.Status,
            o.Items.Count,
            o.Items.Sum(i => i.Quantity * i.Rate),
            // Pending value = value of qty not yet received, still costed
            // at the (unchanged) ordered rate.
            o.Items.Sum(i => Math.Max(0, i.Quantity - i.ReceivedQuantity) * i.Rate),
            o.Receipts.OrderBy(r => r.ReceivedOn).ThenBy(r => r.Id)
                .Select(r => billNumbers.GetValueOrDefault(r.PurchaseInvoiceId, "?"))
                .Where(n => n != "?").Distinct().ToList(),
            o.Narration)).ToList();
    }

    /// <summary>
    /// Cheap <c>COUNT(*)</c> for the same (text, status) filter that
    /// <see cref="Search"/> applies over
    /// <paramref name="from"/>/<paramref name="to"/>.
    /// </summary>
    public int CountInPeriod(DateTime from, DateTime to, string? text = null,
        OrderStatus? status = null, bool pendingOnly = false)
    {
        // Applies the same date range, status precedence, pendingOnly rule and trimmed text match
        // as Search, but without the take cap or any includes.
        using var db = _factory.CreateDbContext();
        var q = db.PurchaseOrders.Where(o => o.OrderDate >= from && o.OrderDate <= to);
        if (status is { } wanted)
            q = q.Where(o => o.Status == wanted);
        else if (pendingOnly)
            q = q.Where(o => o.Status == OrderStatus.Pending || o.Status == OrderStatus.PartiallyReceived);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = text.Trim();
            q = q.Where(o => o.OrderNumber.Contains(t) || (o.Party != null && o.Party.Name.Contains(t)));
        }

        return q.Count();
    }

    /// <summary>
    /// The originating purchase order behind an already-posted bill, or
    /// <c>null</c> when the bill never came from one. Used to show a
    /// read-only reference on the bill's detail view.
    /// </summary>
    public PurchaseOrder? OrderOfBill(int purchaseInvoiceId)
    {
        // When a bill has receipts, the order id is taken from the first receipt row the query
        // returns.
        using var db = _factory.CreateDbContext();
        var orderId = db.PurchaseOrderReceipts
            .Where(r => r.PurchaseInvoiceId == purchaseInvoiceId)
            .Select(r => (int?)r.PurchaseOrderId)
            .FirstOrDefault();
        // PurchaseOrderId is nullable here, and FirstOrDefault yields null when the bill has no
        // receipt, so both cases return null without a second query.
        return orderId is null ? null
            : db.PurchaseOrders.Include(o => o.Party).FirstOrDefault(o => o.Id == orderId);
    }

    /// <summary>
    /// Batched "source order" lookup for the Purchase Bills list — one
    /// query for every bill id in <paramref name="purchaseInvoiceIds"/>
    /// that has at least one receipt, keyed by bill id. Bills with no order
    /// simply omit themselves, so callers lean on <c>TryGetValue</c> to
    /// leave them blank rather than paying one <see cref="OrderOfBill"/>
    /// trip per row.
    /// </summary>
    public Dictionary<int, string> OrderNumbersOfBills(IEnumerable<int> purchaseInvoiceIds)
    {
        // Duplicate ids are removed, and an empty input returns an empty dictionary without
        // opening a context.
        var wanted = purchaseInvoiceIds.Distinct().ToList();
        if (wanted.Count == 0) return [];

        using var db = _factory.CreateDbContext();
        // Grouping runs in memory after AsEnumerable. If one bill has receipts against several
        // orders, the number shown is the order from whichever receipt the query returned first.
        return db.PurchaseOrderReceipts
            .Include(r => r.PurchaseOrder)
            .Where(r => wanted.Contains(r.PurchaseInvoiceId) && r.PurchaseOrder != null)
            .AsEnumerable()
            .GroupBy(r => r.PurchaseInvoiceId)
            .ToDictionary(g => g.Key, g => g.First().PurchaseOrder!.OrderNumber);
    }

    /// <summary>
    /// Live pending quantity per line (<c>Quantity − ReceivedQuantity</c>)
    /// for the receive screen and <see cref="ConvertToBill"/>.
    /// Lines whose item has since been deactivated drop out; lines with a
    /// pending that rounds to zero drop out too. Missing orders and ones
    /// with nothing left pending yield a failed result so the UI never
    /// opens an empty receive.
    /// </summary>
    public Result<List<PurchaseOrderPendingLine>> PendingLines(int orderId)
    {
        // Loads the lines with their items, because the active flag and item name both come from
        // the item.
        using var db = _factory.CreateDbContext();
        var order = db.PurchaseOrders.Include(o => o.Items).ThenInclude(i => i.Item)
            .FirstOrDefault(o => o.Id == orderId);
        if (order is null) return Result<List<PurchaseOrderPendingLine>>.Fail("Purchase order not found.");
        // Uses the same rule as Update and Cancel: while cloud sync is active, an order with no
        // sync id or a revision below 1 cannot be received.
        if (_cloudOrders.IsActive(db) && (order.CloudDocumentSyncId is null || order.SyncRevision < 1))
            return Result<List<PurchaseOrderPendingLine>>.Fail("This purchase order predates cloud synchronization and cannot be received on this counter.");
        if (order.Status is OrderStatus.Converted or OrderStatus.Cancelled)
            return Result<List<PurchaseOrderPendingLine>>.Fail(
                "This purchase order is already " + (order.Status == OrderStatus.Cancelled ? "cancelled" : "fully received") + ".");

        // Lines whose item is missing or inactive are dropped before the pending quantity is
        // computed. A display factor of 0 or less is raised to 1, so later divisions by it are
        // always defined.
        var lines = order.Items
            .Where(i => i.Item is { IsActive: true })
            .Select(i => new PurchaseOrderPendingLine(
                i.ItemId, i.Item!.ItemName,
                Math.Max(0, i.Quantity - i.ReceivedQuantity),
                i.Quantity, i.ReceivedQuantity, i.Rate,
                Math.Max(1, i.BaseUnitsPerDisplayUnit),
                i.DisplayUnit))
            .Where(l => l.PendingQuantity > 0.00005m)
            .ToList();

        // An order whose pending lines were all filtered out fails here instead of returning an
        // empty list, so callers can rely on Ok meaning at least one line.
        return lines.Count == 0
            ? Result<List<PurchaseOrderPendingLine>>.Fail(
                "Nothing is pending on this order. Its items may be inactive — check the Item Master.")
            : Result<List<PurchaseOrderPendingLine>>.Ok(lines);
    }

    /// <summary>
    /// Records inward goods against <paramref name="orderId"/> through the
    /// shared <see cref="PurchaseOrderReceiptPosting.Apply"/>, optionally
    /// tied to the posted bill <paramref name="purchaseInvoiceId"/>. When
    /// cloud sync is active and the order changed, a snapshot is queued.
    /// </summary>
    public Result<OrderStatus> RecordReceipt(int orderId, int purchaseInvoiceId,
        IReadOnlyDictionary<int, decimal> receivedByItemId)
    {
        // The bill lookup, the receipt posting, the snapshot and the save all run in one
        // transaction.
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        var cloudActive = _cloudOrders.IsActive(db);
        PurchaseInvoice? bill = null;
        // A bill id of 0 or less means there is no linked bill. The receipt is then dated today
        // rather than on a bill's invoice date.
        if (purchaseInvoiceId > 0)
        {
            bill = db.PurchaseInvoices.FirstOrDefault(i => i.Id == purchaseInvoiceId);
            if (bill is null) return Result<OrderStatus>.Fail("Purchase bill not found.");
        }

        // Apply does the actual receipt work and reports the order, whether anything changed and
        // the revision to queue against. This method only adds the snapshot, the save and the
        // commit.
        var posted = PurchaseOrderReceiptPosting.Apply(db,
            new PurchaseOrderReceiptInput(orderId, receivedByItemId),
            bill, bill?.InvoiceDate ?? DateTime.Today, DateTime.Now, cloudActive);
        if (!posted.Success) return Result<OrderStatus>.Fail(posted.Error!);

        // A posting that changed nothing queues no snapshot and raises no signal.
        if (cloudActive && posted.Value.Changed)
        {
            var order = posted.Value.Order;
            // The snapshot uses the order's own financial year, which can differ from the
            // session's current year.
            var fy = db.FinancialYears.First(y => y.Id == order.FinancialYearId);
            var outbox = _cloudOrders.EnqueueSnapshot(db, order, fy, posted.Value.ExpectedRevision);
            if (!outbox.Success) return Result<OrderStatus>.Fail(outbox.Error!);
        }

        // The save comes after the enqueue, so the receipt's effects and the outbox entry are
        // written in one round.
        db.SaveChanges();
        tx.Commit();
        if (cloudActive && posted.Value.Changed) _syncSignal.QueueChanged();
        return Result<OrderStatus>.Ok(posted.Value.Order.Status);
    }

    /// <summary>
    /// Convenience path for a supplier bill arriving with no pre-entered
    /// purchase bill: drafts and posts a credit bill for every still-pending
    /// quantity, inheriting the order's supplier and items, via
    /// <see cref="InvoiceService.CreatePurchaseInvoice"/>. Batched items
    /// still need their batch/expiry on the real inward, so those are
    /// refused rather than guessed at here.
    /// </summary>
    public Result<PurchaseInvoice> ConvertToBill(int orderId, DateTime? billDate = null, string? supplierInvoiceNumber = null)
    {
        // PendingLines runs first, so a missing, closed, sync-blocked or fully received order
        // fails before any bill is drafted.
        var pending = PendingLines(orderId);
        if (!pending.Success) return Result<PurchaseInvoice>.Fail(pending.Error!);

        using var db = _factory.CreateDbContext();
        // The order is loaded again in a fresh context to read each line's snapshot fields; First
        // is used because PendingLines has just found it.
        var order = db.PurchaseOrders.Include(o => o.Items).ThenInclude(i => i.Item).First(o => o.Id == orderId);
        // Only batch-tracked, non-service items that still have a pending quantity block
        // conversion. A batch-tracked line that is already fully received does not.
        var blocker = order.Items.FirstOrDefault(i => i.Item is { TrackBatches: true, IsService: false }
            && pending.Value.Any(p => p.ItemId == i.ItemId));
        if (blocker is not null)
            return Result<PurchaseInvoice>.Fail(
                blocker.Item!.ItemName + " is batch-tracked: enter its batch number, expiry and printed MRP on the purchase bill. "
                + "Open Pending POs → Receive.\n"
                + blocker.Item.ItemName + " बैच वाला है — बैच नंबर, एक्सपायरी और MRP खरीद बिल में भरें।");

        // The bill is always on credit. A blank supplier invoice number is stored as null, and
        // anything else is trimmed.
        var req = new PurchaseInvoiceRequest
        {
            PartyId = order.PartyId,
            InvoiceDate = billDate ?? DateTime.Today,
            IsCredit = true,
            SupplierInvoiceNumber = string.IsNullOrWhiteSpace(supplierInvoiceNumber) ? null : supplierInvoiceNumber.Trim(),
            PurchaseOrderReceipt = new PurchaseOrderReceiptInput(
                orderId,
                pending.Value.GroupBy(p => p.ItemId).ToDictionary(g => g.Key, g => g.Sum(p => p.PendingQuantity))),
        };
        foreach (var p in pending.Value)
        {
            // An item ordered on several lines is billed line by line at each line's own rate.
            var line = order.Items.First(i => i.ItemId == p.ItemId && i.Rate == p.Rate
                && i.Quantity == p.OrderedQuantity && i.ReceivedQuantity == p.ReceivedQuantity);
            // Example: a pending quantity of 24 base units on a line packed 12 per display unit
            // gives a display quantity of 2. A factor of 0 is treated as 1.
            var unitsPer = Math.Max(1, line.BaseUnitsPerDisplayUnit);
            req.Lines.Add(new InvoiceLineInput
            {
                ItemId = line.ItemId,
                Quantity = p.PendingQuantity,
                // Same basis as the order line: the base rate stays
                // authoritative and the PO's pack/MRP snapshot flows
                // straight through.
                Rate = line.Rate,
                DisplayQuantity = p.PendingQuantity / unitsPer,
                DisplayUnit = line.DisplayUnit,
                DisplayRate = line.DisplayRate > 0 ? line.DisplayRate : line.Rate,
                DisplayMrp = line.DisplayMrp,
                BaseUnitsPerDisplayUnit = unitsPer,
            });
        }

        return _invoices.CreatePurchaseInvoice(req);
    }

    /// <summary>
    /// Cancels a Pending/PartiallyReceived order's outstanding balance with
    /// no inventory movement: whatever was already received stays on its
    /// posted bill; this only stops the rest ever being received. When
    /// cloud sync is active, orders that predate it cannot be cancelled
    /// on this counter.
    /// </summary>
    public Result Cancel(int orderId)
    {
        // The load, the checks, the status change and the snapshot all happen inside one
        // transaction.
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        var order = db.PurchaseOrders.Include(o => o.Items).Include(o => o.Receipts)
            .FirstOrDefault(o => o.Id == orderId);
        if (order is null) return Result.Fail("Purchase order not found.");
        // Only Pending and PartiallyReceived orders can be cancelled. The message names whichever
        // terminal state blocked the request.
        if (order.Status is OrderStatus.Cancelled or OrderStatus.Converted)
            return Result.Fail("Purchase order is already " + (order.Status == OrderStatus.Cancelled ? "cancelled" : "fully received") + ".");

        var cloudActive = _cloudOrders.IsActive(db);
        var expectedRevision = order.SyncRevision;
        if (cloudActive)
        {
            if (order.CloudDocumentSyncId is null || expectedRevision < 1)
                return Result.Fail("This purchase order predates cloud synchronization and cannot be cancelled on this counter.");
        }

        // Only the status changes. Received quantities and receipts are left as they are, and no
        // bill or stock is touched.
        order.Status = OrderStatus.Cancelled;
        // As in Update, the revision moves forward by one and the snapshot carries the pre-cancel
        // revision as its expected value.
        if (cloudActive) order.SyncRevision = expectedRevision + 1;
        order.ModifiedAt = DateTime.Now;
        if (cloudActive)
        {
            var fy = db.FinancialYears.First(x => x.Id == order.FinancialYearId);
            var outbox = _cloudOrders.EnqueueSnapshot(db, order, fy, expectedRevision);
            // The outbox result is returned as is. The status change is never saved, because the
            // transaction is disposed without a commit.
            if (!outbox.Success) return outbox;
        }

        db.SaveChanges();
        tx.Commit();
        if (cloudActive) _syncSignal.QueueChanged();
        return Result.Ok();
    }
}
