/*
 * Applies one cloud-sent sales order, quotation or delivery challan snapshot to the local books,
 * as an upload or as an inbound restatement. A single private routine runs the checks in a fixed
 * order, and each one can stop with a refusal before anything is written: firm link, year and
 * party, date range, items, revision, numbering lease, number reuse and the converted bill. Only
 * after every check passes does it replace the order header and all its lines and save them,
 * inside the caller's open transaction. SameSnapshot lets an inbound restatement of a revision
 * already stored succeed without writing.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services;

/// <summary>
/// Applies one accepted upload, or the restatement of one already-known order
/// snapshot. This owns an order and its lines together.
/// </summary>
public sealed class SalesOrderReplayService
{
    /// <summary>
    /// Supplies the CreatedAt and ModifiedAt stamps for orders and lines written here.
    /// </summary>
    private readonly IBusinessClock _clock;

    public SalesOrderReplayService(IBusinessClock clock) { _clock = clock; }

    /// <summary>
    /// Used for an upload. This path needs an active cutover for the firm and a numbering lease
    /// whenever the order number is new or changed.
    /// </summary>
    public CloudSalesOrderReplayOutcome ReplayUpload(BillingDbContext db, SalesOrderSnapshotV1 command)
        => Apply(db, command, cloudUpload: true);

    /// <summary>
    /// Used for an inbound restatement. This path needs only a linked firm, and it accepts a repeat
    /// of the stored revision when the content is the same.
    /// </summary>
    public CloudSalesOrderReplayOutcome ReplayInbound(BillingDbContext db, SalesOrderSnapshotV1 command)
        => Apply(db, command, cloudUpload: false);

    private CloudSalesOrderReplayOutcome Apply(BillingDbContext db, SalesOrderSnapshotV1 command, bool cloudUpload)
    {
        // Refusals and writes both happen inside the caller's receipt transaction, so this throws
        // rather than saving outside it.
        if (db.Database.CurrentTransaction is null)
            throw new InvalidOperationException("A replicated order must run inside its receipt transaction.");

        var invalid = CloudSalesOrderCommand.Validate(command);
        if (!invalid.Success)
            return Refuse(CloudPostingRefusal.Malformed, invalid.Error);
        // Each path checks its own state table. Uploads need an Active cutover and inbound
        // snapshots need a Linked firm link, both for the command's cloud firm.
        bool linked = cloudUpload
            ? db.CloudCutovers.AsNoTracking().Any(x =>
                x.State == CloudCutoverState.Active && x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking().Any(x =>
                x.LinkState == CloudFirmLinkState.Linked && x.CloudFirmId == command.CloudFirmId);
        if (!linked)
            return Refuse(
                cloudUpload ? CloudPostingRefusal.CutoverNotActive : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for this cloud firm.");

        var year = db.FinancialYears.FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId);
        var party = db.Parties.FirstOrDefault(x => x.SyncId == command.PartySyncId);
        if (year is null || party is null)
            return Refuse(CloudPostingRefusal.MasterUnknown, "The order's year or party has not arrived here yet.");
        // Delivery challans may name a party of any type. Orders and quotations need a Customer or
        // Both party.
        if (!command.IsDeliveryChallan && party.PartyType is not (PartyType.Customer or PartyType.Both))
            return Refuse(CloudPostingRefusal.Malformed, "A sales order or quotation must name a customer.");

        // The order date becomes midnight and is compared with the year's start and end dates, so
        // both boundary days count as inside the year.
        var orderDate = command.OrderDate.ToDateTime(TimeOnly.MinValue);
        if (orderDate < year.StartDate.Date || orderDate > year.EndDate.Date)
            return Refuse(CloudPostingRefusal.OutsideFinancialYear, "The order date is outside the financial year it names.");

        var itemSyncIds = command.Lines.Select(x => x.ItemSyncId).Distinct().ToList();
        var items = db.Items
            .Where(x => itemSyncIds.Contains(x.SyncId))
            .ToDictionary(x => x.SyncId);
        // Item ids are made distinct first, so repeated items do not upset the count. For example,
        // lines for A, A and B give two ids, and if only A is found then 1 against 2 means a
        // refusal.
        if (items.Count != itemSyncIds.Count)
            return Refuse(CloudPostingRefusal.MasterUnknown, "An order item has not arrived here yet.");

        var row = db.SalesOrders
            .Include(x => x.Items)
            .FirstOrDefault(x => x.CloudDocumentSyncId == command.OrderSyncId);
        // An order not yet stored here must arrive as a first version with ExpectedRevision 0.
        // Anything else means an earlier revision is still missing.
        if (row is null && command.ExpectedRevision != 0)
            return Refuse(CloudPostingRefusal.MasterUnknown,
                "The earlier order revision has not arrived here yet.");
        // A new row always counts as a changed number, so an order's first upload must carry a
        // lease. Restating an unchanged number skips the lease checks, and series stays null.
        bool numberChanged = row is null || !string.Equals(row.OrderNumber, command.OrderNumber, StringComparison.Ordinal);
        OfflineDocumentSeries? series = null;
        int issuedSequence = 0;
        if (cloudUpload && numberChanged)
        {
            if (command.SeriesAssignmentId is not { } assignmentId || assignmentId == Guid.Empty)
                return Refuse(CloudPostingRefusal.SeriesMismatch,
                    "A changed order number has no numbering lease.");
            series = db.OfflineDocumentSeries.AsNoTracking()
                .FirstOrDefault(x => x.AssignmentId == assignmentId);
            if (series is null)
                return Refuse(CloudPostingRefusal.DeviceUnknown,
                    "This installation's order-number lease has not arrived here yet.");
            var device = db.CloudDeviceRegistrations.AsNoTracking()
                .FirstOrDefault(x => x.Id == series.CloudDeviceRegistrationId);
            // A lease whose device registration cannot be found also fails here, because its
            // device id reads as null.
            if (device?.DeviceId != command.DeviceId)
                return Refuse(CloudPostingRefusal.NumberNotOwnedByDevice,
                    "That order-number lease belongs to another installation.");
            var expectedSeries = command.IsDeliveryChallan
                ? VoucherType.DeliveryChallan
                : command.IsQuotation ? VoucherType.Quotation : VoucherType.Order;
            if (series.SeriesType != expectedSeries || series.FinancialYearId != year.Id)
                return Refuse(CloudPostingRefusal.SeriesMismatch,
                    "That lease is for a different document type or financial year.");
            // ValidateShape also gives back the sequence number read from the order number. It is
            // recorded against the lease only after the save is prepared.
            var shape = CloudPostingNumberPolicy.ValidateShape(
                command.OrderNumber, series.Prefix, series.Suffix, series.PadWidth, out issuedSequence);
            if (shape != CloudPostingRefusal.None)
                return Refuse(shape, "The order number was not issued by that installation's series.");
        }

        // Order numbers are unique within a financial year on both paths. The same order keeps its
        // own number across revisions.
        if (db.SalesOrders.Any(x =>
            x.FinancialYearId == year.Id && x.OrderNumber == command.OrderNumber && x.CloudDocumentSyncId != command.OrderSyncId))
            return Refuse(CloudPostingRefusal.NumberAlreadyUsed, "That order number is already used in this financial year.");

        var numberType = command.IsDeliveryChallan
            ? VoucherType.DeliveryChallan
            : command.IsQuotation ? VoucherType.Quotation : VoucherType.Order;
        // A number recorded as void for this document type and year can never be used, even by an
        // order that already holds it.
        if (MobileDocumentNumberVoids.IsVoid(db, numberType, year.Id, command.OrderNumber))
            return Refuse(CloudPostingRefusal.NumberAlreadyUsed,
                "NUMBER_VOIDED: That number was recorded as unused and void, so no document may carry it.");

        SalesInvoice? invoice = null;
        if (command.ConvertedInvoiceSyncId is { } invoiceSyncId)
        {
            invoice = db.SalesInvoices.FirstOrDefault(x => x.CloudDocumentSyncId == invoiceSyncId);
            if (invoice is null)
                return Refuse(CloudPostingRefusal.MasterUnknown, "The bill created from this order has not arrived here yet.");
        }

        // On an inbound snapshot at the stored revision, nothing is written. The same content
        // counts as success and different content is a conflict.
        if (row is not null && !cloudUpload && row.SyncRevision == command.Revision)
        {
            return SameSnapshot(row, command, year.Id, party.Id, invoice?.Id, items)
                ? new CloudSalesOrderReplayOutcome(CloudPostingRefusal.None, null)
                : Refuse(CloudPostingRefusal.RevisionConflict, "This counter has different order content at the same cloud revision.");
        }
        // Optimistic concurrency applies here. With a stored revision of 3, a command expecting 3
        // is applied and saves its own Revision, while one expecting 2 is refused.
        if (row is not null && row.SyncRevision != command.ExpectedRevision)
            return Refuse(CloudPostingRefusal.RevisionConflict, "This order changed on another counter first.");

        try
        {
            if (row is null)
            {
                row = new SalesOrder { CloudDocumentSyncId = command.OrderSyncId, CreatedAt = _clock.Now, CreatedBy = "Cloud sync" };
                db.SalesOrders.Add(row);
            }
            else
            {
                // Lines are replaced as a whole rather than merged, so removed or reordered lines
                // leave no leftovers.
                db.SalesOrderItems.RemoveRange(row.Items);
                row.Items.Clear();
                row.ModifiedAt = _clock.Now;
                row.ModifiedBy = "Cloud sync";
            }
            row.SyncRevision = command.Revision;
            row.OrderNumber = command.OrderNumber;
            row.OrderDate = orderDate;
            row.FinancialYearId = year.Id;
            row.PartyId = party.Id;
            row.Status = (OrderStatus)command.Status;
            row.IsQuotation = command.IsQuotation;
            row.IsDeliveryChallan = command.IsDeliveryChallan;
            // A missing challan reason stays null instead of becoming the enum's zero value.
            row.ChallanReason = command.ChallanReason is { } job ? (DeliveryChallanReason)job : null;
            row.ValidUntil = command.ValidUntil?.ToDateTime(TimeOnly.MinValue);
            row.QuotedAs = command.QuotedAs;
            row.VehicleNumber = command.VehicleNumber;
            row.ConvertedInvoiceId = invoice?.Id;
            row.Narration = command.Narration;
            foreach (var line in command.Lines)
            {
                var item = items[line.ItemSyncId];
                row.Items.Add(new SalesOrderItem
                {
                    ItemId = item.Id,
                    Quantity = line.Quantity!.Value,
                    Rate = line.Rate!.Value,
                    DisplayQuantity = line.DisplayQuantity!.Value,
                    DisplayUnit = line.DisplayUnit,
                    DisplayRate = line.DisplayRate!.Value,
                    DisplayMrp = line.DisplayMrp!.Value,
                    BaseUnitsPerDisplayUnit = line.BaseUnitsPerDisplayUnit!.Value,
                    DiscountPercent = line.DiscountPercent!.Value,
                    DiscountAmount = line.DiscountAmount!.Value,
                    CreatedAt = _clock.Now,
                    CreatedBy = "Cloud sync",
                });
            }
            // The lease was read without tracking, so a tracked copy is fetched to record the
            // accepted sequence in the same save.
            if (series is not null)
                OfflineDocumentSeriesService.RecordAccepted(
                    db.OfflineDocumentSeries.First(x => x.Id == series.Id),
                    issuedSequence);
            db.SaveChanges();
            return new CloudSalesOrderReplayOutcome(CloudPostingRefusal.None, null);
        }
        catch (DbUpdateException)
        {
            // A save failure becomes a refusal telling the sender the order will be offered again,
            // instead of an exception.
            return Refuse(CloudPostingRefusal.NotStored, "This order could not be stored as sent; it will be offered again.");
        }
    }

    private static CloudSalesOrderReplayOutcome Refuse(CloudPostingRefusal refusal, string? detail)
        => CloudSalesOrderReplayOutcome.Refuse(refusal, detail);

    /// <summary>
    /// Compares the stored order with a command field by field, after mapping sync ids to local
    /// ids. The caller uses it only for inbound snapshots at the same revision.
    /// </summary>
    private static bool SameSnapshot(
        SalesOrder row,
        SalesOrderSnapshotV1 command,
        int financialYearId,
        int partyId,
        int? invoiceId,
        IReadOnlyDictionary<Guid, Item> items)
    {
        // ValidUntil is compared as a date only, so a time part on the stored value is ignored.
        if (row.OrderNumber != command.OrderNumber ||
            row.OrderDate.Date != command.OrderDate.ToDateTime(TimeOnly.MinValue) ||
            row.FinancialYearId != financialYearId ||
            row.PartyId != partyId ||
            (int)row.Status != command.Status ||
            row.IsQuotation != command.IsQuotation ||
            row.IsDeliveryChallan != command.IsDeliveryChallan ||
            (int?)row.ChallanReason != command.ChallanReason ||
            (row.ValidUntil is null ? null : DateOnly.FromDateTime(row.ValidUntil.Value)) != command.ValidUntil ||
            row.QuotedAs != command.QuotedAs ||
            row.VehicleNumber != command.VehicleNumber ||
            row.ConvertedInvoiceId != invoiceId ||
            row.Narration != command.Narration)
            return false;

        // Stored lines are sorted by Id and paired by position with the command's lines, so a
        // different line order counts as different content.
        var rows = row.Items.OrderBy(x => x.Id).ToList();
        if (rows.Count != command.Lines.Count)
            return false;
        for (var i = 0; i < rows.Count; i++)
        {
            var stored = rows[i];
            var line = command.Lines[i];
            if (!items.TryGetValue(line.ItemSyncId, out var item) ||
                stored.ItemId != item.Id ||
                stored.Quantity != line.Quantity!.Value ||
                stored.Rate != line.Rate!.Value ||
                stored.DisplayQuantity != line.DisplayQuantity!.Value ||
                stored.DisplayUnit != line.DisplayUnit ||
                stored.DisplayRate != line.DisplayRate!.Value ||
                stored.DisplayMrp != line.DisplayMrp!.Value ||
                stored.BaseUnitsPerDisplayUnit != line.BaseUnitsPerDisplayUnit!.Value ||
                stored.DiscountPercent != line.DiscountPercent!.Value ||
                stored.DiscountAmount != line.DiscountAmount!.Value)
                return false;
        }
        return true;
    }
}
