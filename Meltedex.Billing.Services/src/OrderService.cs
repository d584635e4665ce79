/*
 * Manages quotations, orders and delivery challans, which share one SalesOrder record told apart
 * by its IsQuotation and IsDeliveryChallan flags and which move from Pending to Converted or
 * Cancelled. Every write opens its own context and transaction and checks the financial year,
 * party, items or current status. It then takes a number from the local series or, when the cloud
 * counter is active, reserves one there and queues a snapshot of the document. A synchronised
 * document carries a SyncRevision that each change raises by one, passing the old value along as
 * the expected revision. The sync signal is raised only after commit. Billing posts the invoice
 * inside the same transaction as the order's status change.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public class OrderService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so any entity a
    /// method returns is no longer tracked once it comes back.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// The local per-year number series, used only when the cloud counter is not active.
    /// </summary>
    private readonly NumberSeriesService _numbers;
    private readonly IExecutionContext _session;
    private readonly InvoiceService _invoices;
    /// <summary>
    /// Says per context whether cloud numbering is active, reserves numbers there and queues
    /// document snapshots.
    /// </summary>
    private readonly ICloudSalesOrderSync _cloudOrders;
    private readonly ICloudSyncSignal _syncSignal;

    /// <summary>
    /// How many days a quotation stays valid when no date is given: a quotation dated day D runs to
    /// D plus 15.
    /// </summary>
    public const int DefaultQuotationDays = 15;

    public OrderService(IDbContextFactory<BillingDbContext> factory,
                        NumberSeriesService numbers, IExecutionContext session,
                        InvoiceService invoices, ICloudSalesOrderSync cloudOrders,
                        ICloudSyncSignal syncSignal)
    {
        _factory = factory; _numbers = numbers; _session = session;
        _invoices = invoices; _cloudOrders = cloudOrders; _syncSignal = syncSignal;
    }

    // Who the document goes to: a delivery challan may go to any active party,
    // a quotation or order only to an active customer.
    private static Party? FindConsignee(BillingDbContext db, int partyId, bool challan) =>
        db.Parties.FirstOrDefault(p => p.Id == partyId && p.IsActive
            && (challan || p.PartyType == PartyType.Customer || p.PartyType == PartyType.Both));

    /// <summary>
    /// Chooses the challan or customer message to match the rule FindConsignee applied for the same
    /// flag.
    /// </summary>
    private static Result<SalesOrder> NoConsignee(bool challan) => Result<SalesOrder>.Fail(
        challan ? "Choose who is receiving the goods.\nमाल किसे भेजा जा रहा है, चुनें।"
                : "Choose an active customer.\nचालू ग्राहक चुनें।");

    public Result<SalesOrder> Create(SalesOrderRequest req)
    {
        // An empty line list is rejected first, before the financial year or the database is
        // touched.
        if (req.Lines.Count == 0)
            return Result<SalesOrder>.Fail("Add at least one item.\nकम से कम एक माल डालें।");
        var fy = _session.CurrentFinancialYear;
        if (fy is null) return Result<SalesOrder>.Fail("No active financial year.");

        // FyGuard gets the current year, the order date and the company's books-locked date, and
        // any failure message is passed straight through.
        var fyG = FyGuard.Check(fy, req.OrderDate, _session.CurrentCompany?.BooksLockedUpto);
        if (!fyG.Success) return Result<SalesOrder>.Fail(fyG.Error);

        // An order books nothing, but it still names a party and items, so both
        // are checked before anything is saved.
        using var db = _factory.CreateDbContext();
        if (FindConsignee(db, req.PartyId, req.IsDeliveryChallan) == null)
            return NoConsignee(req.IsDeliveryChallan);
        // Loads every requested item in one query, with its primary unit for the pack check. An
        // item id repeated on several lines maps to one entry, and an id with no match is caught
        // by the loop below.
        var items = db.Items.Include(i => i.PrimaryUnit)
            .Where(i => req.Lines.Select(l => l.ItemId).Contains(i.Id))
            .ToDictionary(i => i.Id);
        foreach (var line in req.Lines)
        {
            if (!items.TryGetValue(line.ItemId, out var item))
                return Result<SalesOrder>.Fail("Order item not found.");
            var packCheck = PackUnitService.ValidateInput(item, line);
            if (!packCheck.Success) return Result<SalesOrder>.Fail(packCheck.Error);
        }

        // This check runs before the transaction opens, so a conflicting request never reserves a
        // number.
        if (req.IsQuotation && req.IsDeliveryChallan)
            return Result<SalesOrder>.Fail(
                "A document is either a quotation or a delivery challan, not both.\nएक ही दस्तावेज़ कोटेशन और चालान दोनों नहीं हो सकता।");

        using var tx = db.Database.BeginTransaction();
        try
        {
            var voucherType = req.IsDeliveryChallan ? VoucherType.DeliveryChallan
                            : req.IsQuotation       ? VoucherType.Quotation
                            : VoucherType.Order;
            // Read once and reused, so numbering, the starting SyncRevision and the queued
            // snapshot all follow the same answer.
            var synchronizedCounter = _cloudOrders.IsActive(db);
            CloudOrderNumberReservation? assignedNumber = null;
            if (synchronizedCounter)
            {
                // The reservation gives both the document number and the cloud sync id stored on
                // the order.
                var reserved = _cloudOrders.NextNumber(db, fy, voucherType);
                if (!reserved.Success) return Result<SalesOrder>.Fail(reserved.Error);
                assignedNumber = reserved.Value;
            }
            // SyncRevision starts at 1 on a synchronised counter and at 0 otherwise. While the
            // counter is active, the edit, accept, bill and cancel paths refuse a document whose
            // revision is below 1 or that has no sync id. A local number is taken only when
            // nothing was reserved, with prefix DC, QT or ORD by document kind. A supplied
            // ValidUntil keeps only its date part.
            var order = new SalesOrder
            {
                CloudDocumentSyncId = assignedNumber?.OrderSyncId,
                SyncRevision = synchronizedCounter ? 1 : 0,
                OrderDate = req.OrderDate, PartyId = req.PartyId,
                FinancialYearId = fy.Id, Narration = req.Narration,
                CreatedAt = DateTime.Now, CreatedBy = _session.CurrentUser?.Username,
                IsQuotation = req.IsQuotation,
                IsDeliveryChallan = req.IsDeliveryChallan,
                // A reason only means something on a delivery challan; blank it
                // anywhere else so a stray value cannot ride along later.
                ChallanReason = req.IsDeliveryChallan ? req.ChallanReason : null,
                VehicleNumber = req.IsDeliveryChallan
                    ? (string.IsNullOrWhiteSpace(req.VehicleNumber) ? null : req.VehicleNumber.Trim())
                    : null,
                // A quotation is valid by default for a window from quotation date (15 days).
                ValidUntil = req.IsQuotation ? req.ValidUntil?.Date ?? req.OrderDate.Date.AddDays(DefaultQuotationDays) : null,
                OrderNumber = assignedNumber?.Number ?? (req.IsDeliveryChallan
                    ? _numbers.Next(db, fy.Id, VoucherType.DeliveryChallan, "DC")
                    : req.IsQuotation
                    ? _numbers.Next(db, fy.Id, VoucherType.Quotation, "QT")
                    : _numbers.Next(db, fy.Id, VoucherType.Order, "ORD"))
            };
            // Each line keeps its base quantity and rate plus a pack-unit snapshot taken at the
            // item's current MRP. DiscountAmount is derived from these: 3 units at 120 with 5
            // percent gives 3 × 120 × 5 / 100 = 18, passed through Rounding.Money.
            foreach (var line in req.Lines)
            {
                var item = items[line.ItemId];
                var pack = PackUnitService.Snapshot(item, line, item.Mrp);
                order.Items.Add(new SalesOrderItem
                {
                    ItemId = line.ItemId, Quantity = line.Quantity, Rate = line.Rate,
                    DisplayQuantity = pack.DisplayQuantity,
                    DisplayUnit = pack.DisplayUnit,
                    DisplayRate = pack.DisplayRate,
                    DisplayMrp = pack.DisplayMrp,
                    BaseUnitsPerDisplayUnit = pack.BaseUnitsPerDisplayUnit,
                    DiscountPercent = line.DiscountPercent,
                    DiscountAmount = Rounding.Money(line.Quantity * line.Rate * line.DiscountPercent / 100m), CreatedAt = DateTime.Now
                });
            }
            db.SalesOrders.Add(order);
            // The first save writes the order and its lines, so the row exists before the snapshot
            // is built from it.
            db.SaveChanges();
            if (synchronizedCounter)
            {
                // Passes 0 as the prior revision because no earlier version of this document
                // exists. What the snapshot adds is written by the second save.
                var change = _cloudOrders.EnqueueSnapshot(db, order, fy, 0, assignedNumber);
                if (!change.Success) return Result<SalesOrder>.Fail(change.Error);
                db.SaveChanges();
            }
            tx.Commit();
            // Raised only after commit, so nothing is signalled for work that could still be
            // rolled back.
            if (synchronizedCounter) _syncSignal.QueueChanged();
            return Result<SalesOrder>.Ok(order);
        }
        finally { tx.Dispose(); }
    }

    public SalesOrder? Get(int orderId)
    {
        using var db = _factory.CreateDbContext();
        // Loads the party, the lines, each line's item and that item's tax slab, and returns null
        // when no order has this id. Anything not included here stays unloaded, because the
        // context is gone on return.
        return db.SalesOrders.Include(o => o.Party)
            .Include(o => o.Items).ThenInclude(i => i.Item).ThenInclude(i => i!.TaxSlab)
            .FirstOrDefault(o => o.Id == orderId);
    }

    /// <summary>Only an open (not yet billed) order may be changed — once it is
    /// converted or cancelled the books hold it, so an edit would be meaningless.</summary>
    public static bool CanEdit(SalesOrder order) =>
        order.Status == OrderStatus.Pending && order.ConvertedInvoiceId is null;

    /// <summary>Change an open quotation or order lines — a quote is usually right
    /// on quantity or rate but wrong about the customer. Editing is allowed only
    /// while the order is still pending; once it is billed or cancelled the books
    /// hold it, and a billed order is fixed with a sales return instead.</summary>
    public Result<SalesOrder> Update(int orderId, SalesOrderRequest req)
    {
        // The same request checks as in Create run before the order is loaded, so a bad request
        // fails without opening a transaction.
        if (req.Lines.Count == 0)
            return Result<SalesOrder>.Fail("Add at least one item.\nकम से कम एक माल डालें।");
        var fy = _session.CurrentFinancialYear;
        if (fy is null) return Result<SalesOrder>.Fail("No active financial year.");

        var fyG = FyGuard.Check(fy, req.OrderDate, _session.CurrentCompany?.BooksLockedUpto);
        if (!fyG.Success) return Result<SalesOrder>.Fail(fyG.Error);

        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            var order = db.SalesOrders.Include(o => o.Items)
                .FirstOrDefault(o => o.Id == orderId);
            if (order is null) return Result<SalesOrder>.Fail("Order not found.\nऑर्डर नहीं मिला।");
            // Cancelled is tested before CanEdit so that it gets its own message. Anything else
            // CanEdit rejects is reported as billed.
            if (order.Status == OrderStatus.Cancelled)
                return Result<SalesOrder>.Fail("This is cancelled and cannot be changed.\nयह रद्द है, इसे बदला नहीं जा सकता।");
            if (!CanEdit(order))
                return Result<SalesOrder>.Fail("This has already been billed, so it can no longer be changed.\nUse a sales return if the bill itself is wrong.\nइसका बिल बन चुका है, अब बदलाव नहीं हो सकता।");
            // Follows the stored challan flag rather than the request's, since an edit never
            // changes the document kind. The request's IsQuotation and IsDeliveryChallan are not
            // read here.
            if (FindConsignee(db, req.PartyId, order.IsDeliveryChallan) == null)
                return NoConsignee(order.IsDeliveryChallan);

            var items = db.Items.Include(i => i.PrimaryUnit)
                .Where(i => req.Lines.Select(l => l.ItemId).Contains(i.Id))
                .ToDictionary(i => i.Id);
            foreach (var line in req.Lines)
            {
                if (!items.TryGetValue(line.ItemId, out var item))
                    return Result<SalesOrder>.Fail("Order item not found.");
                var packCheck = PackUnitService.ValidateInput(item, line);
                if (!packCheck.Success) return Result<SalesOrder>.Fail(packCheck.Error);
            }

            var synchronizedCounter = _cloudOrders.IsActive(db);
            // Captured before anything on the order changes, because this is the value the
            // snapshot is queued against.
            var expectedRevision = order.SyncRevision;
            if (synchronizedCounter && (order.CloudDocumentSyncId == null || expectedRevision < 1))
                return Result<SalesOrder>.Fail("This order predates cloud synchronization and cannot be edited on this counter.");
            // For a quotation, ValidUntil takes the requested date if there is one, else the
            // stored date, else order date plus 15 days. Moving the quotation date therefore
            // leaves an existing validity date as it was.
            order.OrderDate = req.OrderDate;
            order.PartyId = req.PartyId;
            order.Narration = req.Narration;
            // Only a quotation carries a validity window; refresh it from the edited
            // quotation date (15 days) unless one is set. A plain order's stays null.
            order.ValidUntil = order.IsQuotation ? req.ValidUntil?.Date ?? order.ValidUntil ?? req.OrderDate.Date.AddDays(DefaultQuotationDays) : null;
            // Challan fields are rewritten only on a challan. Unlike in Create, a null
            // ChallanReason here replaces the stored one.
            if (order.IsDeliveryChallan)
            {
                order.ChallanReason = req.ChallanReason;
                order.VehicleNumber = string.IsNullOrWhiteSpace(req.VehicleNumber) ? null : req.VehicleNumber.Trim();
            }
            order.ModifiedAt = DateTime.Now; order.ModifiedBy = _session.CurrentUser?.Username;

            // Replace the lines wholesale — simpler and safer than a diff, and a
            // pending order carries no stock or books, so nothing downstream depends
            // on keeping the old line ids.
            db.SalesOrderItems.RemoveRange(order.Items);
            // Clearing the collection after RemoveRange stops the tracked order from holding the
            // deleted lines beside the new ones.
            order.Items.Clear();
            foreach (var line in req.Lines)
            {
                var item = items[line.ItemId];
                var pack = PackUnitService.Snapshot(item, line, item.Mrp);
                order.Items.Add(new SalesOrderItem
                {
                    ItemId = line.ItemId, Quantity = line.Quantity, Rate = line.Rate,
                    DisplayQuantity = pack.DisplayQuantity,
                    DisplayUnit = pack.DisplayUnit,
                    DisplayRate = pack.DisplayRate,
                    DisplayMrp = pack.DisplayMrp,
                    BaseUnitsPerDisplayUnit = pack.BaseUnitsPerDisplayUnit,
                    DiscountPercent = line.DiscountPercent,
                    DiscountAmount = Rounding.Money(line.Quantity * line.Rate * line.DiscountPercent / 100m), CreatedAt = DateTime.Now
                });
            }
            if (synchronizedCounter)
                // Queue the replacement snapshot before this transaction commits. The
                // optimistic revision in SaveChanges prevents stale edits from
                // overwriting a concurrent counter’s version.
                order.SyncRevision = expectedRevision + 1;
            if (synchronizedCounter)
            {
                // The snapshot is queued before SaveChanges, so the order, its new lines and the
                // queued change go out in a single save.
                var change = _cloudOrders.EnqueueSnapshot(db, order, fy, expectedRevision);
                if (!change.Success) return Result<SalesOrder>.Fail(change.Error);
            }
            db.SaveChanges();
            tx.Commit();
            if (synchronizedCounter) _syncSignal.QueueChanged();
            return Result<SalesOrder>.Ok(order);
        }
        finally { tx.Dispose(); }
    }

    /// <summary>A customer said yes: turn an open quotation into a real order.
    /// Still books nothing until it is converted to a bill.</summary>
    public Result<SalesOrder> AcceptQuotation(int quotationId)
    {
        var fy = _session.CurrentFinancialYear;
        if (fy is null) return Result<SalesOrder>.Fail("No active financial year.");
        using var db = _factory.CreateDbContext();
        // The order is read inside the transaction, so the reserved number and the flag change
        // commit together or not at all.
        using var tx = db.Database.BeginTransaction();
        var order = db.SalesOrders.Include(o => o.Items).FirstOrDefault(o => o.Id == quotationId);
        if (order is null) return Result<SalesOrder>.Fail("Quotation not found.\nकोटेशन नहीं मिला।");
        if (order.IsDeliveryChallan)
            return Result<SalesOrder>.Fail("A delivery challan is not an offer, so there is nothing to accept. Bill it when the goods are sold.");
        if (!order.IsQuotation) return Result<SalesOrder>.Fail("This is already a confirmed order.\nयह पहले से पक्का ऑर्डर है।");
        // A pending quotation is all that can be accepted. A cancelled one gets its own message,
        // and any other status is reported as no longer open.
        if (order.Status != OrderStatus.Pending)
            return Result<SalesOrder>.Fail(order.Status == OrderStatus.Cancelled ? "This quotation was cancelled.\nयह कोटेशन रद्द हो चुका है।" : "This quotation is no longer open.\nयह कोटेशन अब खुला नहीं है।");

        var synchronizedCounter = _cloudOrders.IsActive(db);
        var expectedRevision = order.SyncRevision;
        CloudOrderNumberReservation? assignedNumber = null;
        if (synchronizedCounter)
        {
            if (order.CloudDocumentSyncId == null || expectedRevision < 1)
                return Result<SalesOrder>.Fail("This quotation predates cloud synchronization and cannot be accepted on this counter.");
            // Numbers are reserved in the current year, so on a synchronised counter a quotation
            // from another year is refused here.
            if (order.FinancialYearId != fy.Id)
                return Result<SalesOrder>.Fail("A quotation from an earlier financial year must be copied to a new order.");
            var reserved = _cloudOrders.NextNumber(db, fy, VoucherType.Order);
            if (!reserved.Success) return Result<SalesOrder>.Fail(reserved.Error);
            // Keeps the reserved number but swaps in the quotation's sync id, so the accepted
            // order stays the same cloud document.
            assignedNumber = reserved.Value with { OrderSyncId = order.CloudDocumentSyncId.Value };
        }

        order.QuotedAs = order.OrderNumber;                 // remember the quote's own number
        order.IsQuotation = false;
        // Clearing ValidUntil also takes the order out of IsExpiredQuotation, which only looks at
        // quotations.
        order.ValidUntil = null;
        order.OrderNumber = assignedNumber?.Number
            ?? _numbers.Next(db, fy.Id, VoucherType.Order, "ORD");
        if (synchronizedCounter) order.SyncRevision = expectedRevision + 1;
        order.ModifiedAt = DateTime.Now; order.ModifiedBy = _session.CurrentUser?.Username;
        if (synchronizedCounter)
        {
            var change = _cloudOrders.EnqueueSnapshot(db, order, fy, expectedRevision, assignedNumber);
            if (!change.Success) return Result<SalesOrder>.Fail(change.Error);
        }
        db.SaveChanges(); tx.Commit();
        if (synchronizedCounter) _syncSignal.QueueChanged();
        return Result<SalesOrder>.Ok(order);
    }

    /// <summary>An open quotation past its validity window.</summary>
    public static bool IsExpiredQuotation(SalesOrder order) =>
        order.IsQuotation && order.Status == OrderStatus.Pending
        && order.ValidUntil is { } v && v.Date < DateTime.Today;

    /// <summary>Quotations and orders still open — not yet billed or cancelled.</summary>
    public List<SalesOrder> OpenOrders()
    {
        using var db = _factory.CreateDbContext();
        // Pending covers quotations, orders and challans alike. They are sorted oldest first, with
        // the id breaking ties between documents of the same date.
        return db.SalesOrders.Include(o => o.Party).Include(o => o.Items)
            .Where(o => o.Status == OrderStatus.Pending)
            .OrderBy(o => o.OrderDate).ThenBy(o => o.Id).ToList();
    }

    /// <summary>Bill a quotation or order on a chosen date. Left blank, the bill is
    /// dated today.</summary>
    public Result<SalesInvoice> ConvertToInvoice(int orderId, DateTime? billDate = null)
    {
        // Declared outside the try so that the notifications after the catch blocks can use the
        // committed invoice.
        SalesInvoice? posted;
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        try
        {
            var order = db.SalesOrders.Include(o => o.Items).FirstOrDefault(o => o.Id == orderId);
            if (order is null) return Result<SalesInvoice>.Fail("Order not found.");
            // Refuses any document that is not pending or is already linked to an invoice, and
            // names its current status in the message.
            if (order.Status != OrderStatus.Pending || order.ConvertedInvoiceId is not null)
                return Result<SalesInvoice>.Fail($"Order is already {order.Status}.");
            var synchronizedCounter = _cloudOrders.IsActive(db);
            var expectedRevision = order.SyncRevision;
            if (synchronizedCounter
                && (order.CloudDocumentSyncId == null || expectedRevision < 1))
                return Result<SalesInvoice>.Fail("This order predates cloud synchronization and cannot be billed on this counter.");
            // The bill is always on credit, and without billDate it is dated today.
            var request = new SalesInvoiceRequest
            { PartyId = order.PartyId, InvoiceDate = billDate ?? DateTime.Today, IsCredit = true };
            // Display fields fall back to base values. A line with DisplayQuantity 0 is billed at
            // its Quantity and DisplayRate 0 at its Rate, and BaseUnitsPerDisplayUnit 0 becomes 1.
            foreach (var line in order.Items)
                request.Lines.Add(new InvoiceLineInput
                {
                    ItemId = line.ItemId, Quantity = line.Quantity, Rate = line.Rate,
                    DiscountPercent = line.DiscountPercent,
                    DisplayQuantity = line.DisplayQuantity > 0 ? line.DisplayQuantity : line.Quantity,
                    DisplayUnit = line.DisplayUnit,
                    DisplayRate = line.DisplayRate > 0 ? line.DisplayRate : line.Rate,
                    DisplayMrp = line.DisplayMrp,
                    BaseUnitsPerDisplayUnit = Math.Max(1m, line.BaseUnitsPerDisplayUnit)
                });
            // Mark the order converted before the bill posts, so it cannot bill
            // twice at once. The invoice itself commits or rolls back with the
            // order together: a bill that saved without its conversion mark
            // would leave the order pending and billable a second time.
            order.Status = OrderStatus.Converted;
            order.ModifiedAt = DateTime.Now; order.ModifiedBy = _session.CurrentUser?.Username;
            // Posts into this context and transaction. A failed result is returned as is, and the
            // transaction is disposed uncommitted, so the Converted status is not kept.
            var posting = _invoices.PostSalesInvoiceInCurrentTransaction(db, request, admitDeviceReservedCloudUpload: false);
            if (!posting.Success) return posting;
            // The invoice id exists only after posting, so the link is set afterwards.
            order.ConvertedInvoiceId = posting.Value!.Id;
            if (synchronizedCounter)
            {
                order.SyncRevision = expectedRevision + 1;
                var year = db.FinancialYears.First(x => x.Id == order.FinancialYearId);
                var change = _cloudOrders.EnqueueSnapshot(db, order, year, expectedRevision);
                if (!change.Success) return Result<SalesInvoice>.Fail(change.Error);
            }
            db.SaveChanges(); tx.Commit();
            posted = posting.Value;
        }
        catch (DbUpdateConcurrencyException)
        {
            // Another counter changed or billed the order after it was read. Rolling back undoes
            // the invoice together with the status change.
            tx.Rollback();
            return Result<SalesInvoice>.Fail("This order was changed or billed on another counter. Refresh the list and try again.");
        }
        catch
        {
            tx.Rollback();
            // Any other exception also rolls everything back and becomes a failure result, so
            // callers never see the exception itself.
            return Result<SalesInvoice>.Fail("Could not convert the order to a bill. Nothing was saved. Please retry.");
        }

        // Only a committed bill reaches here. A posting notification must not
        // mask a rollback through the catch blocks above.
        _invoices.RecordSalesInvoicePost(posted!);
        // Runs only after commit, the same rule as the order paths' sync signal, here raised
        // through the invoice service.
        _invoices.NotifyCloudQueueChanged();
        return Result<SalesInvoice>.Ok(posted!);
    }

    public Result Cancel(int orderId)
    {
        using var db = _factory.CreateDbContext();
        using var tx = db.Database.BeginTransaction();
        var order = db.SalesOrders.Include(x => x.Items).FirstOrDefault(x => x.Id == orderId);
        if (order is null) return Result.Fail("Order not found.");
        // Only a pending document can be cancelled. A converted or already cancelled one reports
        // its status instead.
        if (order.Status != OrderStatus.Pending) return Result.Fail($"Order is already {order.Status}.");
        var synchronizedCounter = _cloudOrders.IsActive(db);
        var expectedRevision = order.SyncRevision;
        if (synchronizedCounter
            && (order.CloudDocumentSyncId == null || expectedRevision < 1))
            return Result.Fail("This order predates cloud synchronization and cannot be cancelled on this counter.");
        order.Status = OrderStatus.Cancelled;
        if (synchronizedCounter) order.SyncRevision = expectedRevision + 1;
        order.ModifiedAt = DateTime.Now;
        if (synchronizedCounter)
        {
            // Uses the order's own financial year rather than the session's, so an older document
            // is queued under the year it belongs to.
            var year = db.FinancialYears.First(x => x.Id == order.FinancialYearId);
            var change = _cloudOrders.EnqueueSnapshot(db, order, year, expectedRevision);
            if (!change.Success) return change;
        }
        // Save and commit run only after the snapshot is queued, so a failed queue returns before
        // anything is written.
        db.SaveChanges(); tx.Commit();
        if (synchronizedCounter) _syncSignal.QueueChanged();
        return Result.Ok();
    }
}
