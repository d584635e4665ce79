/*
 * Applies one purchase-order snapshot to the local database inside the caller's open transaction.
 * The snapshot comes either as this counter's own upload or as an inbound copy from the cloud.
 * Apply runs its checks in a fixed order: payload shape, firm activation, year and supplier,
 * items, receipt bills, numbering lease (uploads only), number reuse and voids, then revision. It
 * returns a refusal at the first failure and writes nothing. Once every check passes, it replaces
 * the order's lines and receipts wholesale, stamps the new revision, records the lease's accepted
 * sequence and saves. SameSnapshot lets an inbound redelivery of the stored revision succeed
 * without writing when its content matches.
 */
using Microsoft.EntityFrameworkCore;

using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Receives a replicated purchase order.
/// A purchase order records no stock movement, so receiving one changes no total either; the
/// receipt rows name their bill by its cloud id, translated here.</summary>
public sealed class PurchaseOrderReplayService
{
    /// <summary>
    /// Source of every CreatedAt and ModifiedAt stamp written below.
    /// </summary>
    private readonly IBusinessClock _clock;

    public PurchaseOrderReplayService(IBusinessClock clock)
    {
        _clock = clock;
    }

    /// <summary>A counter sends an uploaded order. The accepted revision entered the payload
    /// before signing, so a replay or a fetch from another counter rebuilds the same portable
    /// row.</summary>
    public CloudPurchaseOrderReplayOutcome ReplayUpload(
        BillingDbContext db,
        PurchaseOrderSnapshotV1 command) =>
        Apply(db, command, cloudUpload: true);

    /// <summary>Cloud authenticated the order, and every counter applies the same revision.
    /// A retry or stale cursor can deliver the current revision again.</summary>
    public CloudPurchaseOrderReplayOutcome ReplayInbound(
        BillingDbContext db,
        PurchaseOrderSnapshotV1 command) =>
        Apply(db, command, cloudUpload: false);

    private CloudPurchaseOrderReplayOutcome Apply(
        BillingDbContext db,
        PurchaseOrderSnapshotV1 command,
        bool cloudUpload)
    {
        // SaveChanges at the end joins the caller's transaction, so the caller decides whether the
        // whole receipt commits. Running without one is a calling error, so it throws instead of
        // refusing.
        if (db.Database.CurrentTransaction == null)
        {
            throw new InvalidOperationException("A replicated purchase order must run inside its receipt transaction.");
        }

        // Shape checks run before any database lookup, and a failure returns the validator's own
        // error text as a Malformed refusal.
        var valid = CloudPurchaseOrderCommand.Validate(command);
        if (!valid.Success)
        {
            return Refuse(CloudPostingRefusal.Malformed, valid.Error);
        }

        // The two paths test different records. An upload needs a completed cutover for the firm,
        // while an inbound copy needs an enabled firm link, and each gets its own refusal code.
        var active = cloudUpload
            ? db.CloudCutovers.AsNoTracking().Any(x =>
                x.State == CloudCutoverState.Active && x.CloudFirmId == command.CloudFirmId)
            : db.CloudFirmLinks.AsNoTracking().Any(x =>
                x.LinkState == CloudFirmLinkState.Linked && x.CloudFirmId == command.CloudFirmId);
        if (!active)
        {
            return Refuse(
                cloudUpload ? CloudPostingRefusal.CutoverNotActive : CloudPostingRefusal.FirmNotLinked,
                "These books are not active for this cloud firm.");
        }

        // Year and supplier are matched by sync id. A missing one is reported as not yet arrived
        // rather than malformed, since masters can trail the documents that use them.
        var year = db.FinancialYears.FirstOrDefault(x => x.SyncId == command.FinancialYearSyncId);
        var supplier = db.Parties.FirstOrDefault(x => x.SyncId == command.SupplierSyncId);
        if (year == null || supplier == null)
        {
            return Refuse(
                CloudPostingRefusal.MasterUnknown,
                "The purchase order's year or supplier has not arrived here yet.");
        }

        // A party typed only as a customer is refused; Supplier or Both passes.
        if (supplier.PartyType is not (PartyType.Supplier or PartyType.Both))
        {
            return Refuse(
                CloudPostingRefusal.Malformed,
                "A purchase order must name a supplier.");
        }

        // The check compares dates only and includes both ends. For a year running 1 Apr to 31
        // Mar, an order dated 31 Mar passes even if EndDate carries a time, because only its date
        // part is used.
        var orderDate = command.OrderDate.ToDateTime(TimeOnly.MinValue);
        if (orderDate < year.StartDate.Date || orderDate > year.EndDate.Date)
        {
            return Refuse(
                CloudPostingRefusal.OutsideFinancialYear,
                "The purchase-order date is outside the financial year it names.");
        }

        // Distinct makes repeated items count once: three lines over two items expect two
        // dictionary entries, and any shortfall means an item is missing here.
        var itemSyncIds = command.Lines.Select(x => x.ItemSyncId).Distinct().ToList();
        var items = db.Items.Where(x => itemSyncIds.Contains(x.SyncId)).ToDictionary(x => x.SyncId);
        if (items.Count != itemSyncIds.Count)
        {
            return Refuse(
                CloudPostingRefusal.MasterUnknown,
                "A purchase-order item has not arrived here yet.");
        }

        // Receipt bills are matched by their cloud id, not the local key. With no receipts the
        // query is skipped and an empty map is used.
        var receiptInvoiceSyncIds = command.Receipts.Select(x => x.PurchaseInvoiceSyncId).Distinct().ToList();
        var invoices = receiptInvoiceSyncIds.Count == 0
            ? new Dictionary<Guid, PurchaseInvoice>()
            : db.PurchaseInvoices
                .Where(x =>
                    x.CloudDocumentSyncId.HasValue &&
                    receiptInvoiceSyncIds.Contains(x.CloudDocumentSyncId.Value))
                .ToDictionary(x => x.CloudDocumentSyncId!.Value);
        if (invoices.Count != receiptInvoiceSyncIds.Count)
        {
            return Refuse(
                CloudPostingRefusal.MasterUnknown,
                "A purchase bill received against this order has not arrived here yet.");
        }

        // The lines and receipts are loaded with the order so that they can be removed on rewrite
        // or compared by SameSnapshot.
        var row = db.PurchaseOrders
            .Include(x => x.Items)
            .Include(x => x.Receipts)
            .FirstOrDefault(x => x.CloudDocumentSyncId == command.OrderSyncId);

        // A new order must expect revision 0. Any other expectation means an earlier revision
        // exists elsewhere and has not arrived.
        if (row == null && command.ExpectedRevision != 0)
        {
            return Refuse(
                CloudPostingRefusal.MasterUnknown,
                "The earlier purchase-order revision has not arrived here yet.");
        }

        // The number counts as changed for a new order or a renumbered one; the comparison is
        // ordinal, so a change of case also counts.
        var changesNumber = row == null || !string.Equals(row.OrderNumber, command.OrderNumber, StringComparison.Ordinal);
        OfflineDocumentSeries? series = null;
        var sequence = 0;
        // Only an upload that introduces a number has to prove that its counter's lease issued it;
        // inbound copies and unchanged numbers skip this block.
        if (cloudUpload && changesNumber)
        {
            // A missing assignment id and an empty Guid are refused alike.
            if (command.SeriesAssignmentId is not { } assignmentId || assignmentId == Guid.Empty)
            {
                return Refuse(
                    CloudPostingRefusal.SeriesMismatch,
                    "A changed purchase-order number has no numbering lease.");
            }

            series = db.OfflineDocumentSeries.AsNoTracking().FirstOrDefault(x => x.AssignmentId == assignmentId);
            if (series == null)
            {
                return Refuse(
                    CloudPostingRefusal.DeviceUnknown,
                    "This installation's purchase-order lease has not arrived here yet.");
            }

            // The lease's owner is looked up through its device registration. A registration that
            // is absent here gives null, which does not match the sending device.
            var deviceId = db.CloudDeviceRegistrations.AsNoTracking()
                .FirstOrDefault(x => x.Id == series.CloudDeviceRegistrationId)?.DeviceId;
            if (deviceId != command.DeviceId)
            {
                return Refuse(
                    CloudPostingRefusal.NumberNotOwnedByDevice,
                    "That purchase-order lease belongs to another installation.");
            }

            // The lease must be a purchase-order series for the same financial year as the order.
            if (series.SeriesType != VoucherType.PurchaseOrder ||
                series.FinancialYearId != year.Id)
            {
                return Refuse(
                    CloudPostingRefusal.SeriesMismatch,
                    "That lease is for a different document type or financial year.");
            }

            // The number is parsed against the lease's prefix, suffix and padding, and the
            // sequence it yields is recorded on the lease after a successful write.
            var shape = CloudPostingNumberPolicy.ValidateShape(
                command.OrderNumber,
                series.Prefix,
                series.Suffix,
                series.PadWidth,
                out sequence);
            if (shape != CloudPostingRefusal.None)
            {
                return Refuse(shape, "The purchase-order number was not issued by that installation's series.");
            }
        }

        // Both paths refuse a number held by a different order in the same year. Excluding this
        // order's own sync id lets a resend keep its number.
        if (db.PurchaseOrders.Any(x =>
                x.FinancialYearId == year.Id &&
                x.OrderNumber == command.OrderNumber &&
                x.CloudDocumentSyncId != command.OrderSyncId))
        {
            return Refuse(
                CloudPostingRefusal.NumberAlreadyUsed,
                "That purchase-order number is already used in this financial year.");
        }

        // A number once recorded as void stays unusable, even though no order carries it.
        if (MobileDocumentNumberVoids.IsVoid(
                db,
                VoucherType.PurchaseOrder,
                year.Id,
                command.OrderNumber))
        {
            return Refuse(
                CloudPostingRefusal.NumberAlreadyUsed,
                "NUMBER_VOIDED: That number was recorded as unused and void, so no document may carry it.");
        }

        // The converted bill is translated through the same map of receipt bills built above.
        int? convertedInvoiceId = command.ConvertedPurchaseInvoiceSyncId is { } invoiceChipId
            ? invoices[invoiceChipId].Id
            : null;

        // The cursor can trail the row; the same signed revision is authentication proof here.
        if (row != null && !cloudUpload && row.SyncRevision == command.Revision)
        {
            // A matching copy succeeds without any write. Different content at the same revision
            // is a conflict rather than something to overwrite.
            return SameSnapshot(row, command, year.Id, supplier.Id, convertedInvoiceId, items, invoices)
                ? new CloudPurchaseOrderReplayOutcome(CloudPostingRefusal.None, null)
                : Refuse(
                    CloudPostingRefusal.RevisionConflict,
                    "This counter has different purchase-order content at the same cloud revision.");
        }

        // Optimistic check: the stored revision must equal the one the sender built on. Stored 3
        // with expected 3 proceeds; stored 4 with expected 3 is refused.
        if (row != null && row.SyncRevision != command.ExpectedRevision)
        {
            return Refuse(
                CloudPostingRefusal.RevisionConflict,
                "This purchase order changed on another counter first.");
        }

        // Only a failed save is caught, and it is reported as NotStored so the order can be
        // offered again.
        try
        {
            if (row == null)
            {
                // A new row is keyed by the cloud sync id, which later lookups and the
                // number-reuse check rely on.
                row = new PurchaseOrder
                {
                    CloudDocumentSyncId = command.OrderSyncId,
                    CreatedAt = _clock.Now,
                    CreatedBy = "Cloud sync",
                };
                db.PurchaseOrders.Add(row);
            }
            else
            {
                // The snapshot replaces rather than merges. The old children are deleted and the
                // in-memory collections emptied before the new ones are added.
                db.PurchaseOrderReceipts.RemoveRange(row.Receipts);
                db.PurchaseOrderItems.RemoveRange(row.Items);
                row.Receipts.Clear();
                row.Items.Clear();
                row.ModifiedAt = _clock.Now;
                row.ModifiedBy = "Cloud sync";
            }

            // Storing the revision here makes it the expected revision for the next change.
            row.SyncRevision = command.Revision;
            row.OrderNumber = command.OrderNumber;
            row.OrderDate = orderDate;
            row.FinancialYearId = year.Id;
            row.PartyId = supplier.Id;
            row.ExpectedDate = command.ExpectedDate?.ToDateTime(TimeOnly.MinValue);
            row.Status = (OrderStatus)command.Status;
            row.ConvertedPurchaseInvoiceId = convertedInvoiceId;
            row.Narration = command.Narration;

            // Lines are added in command order. SameSnapshot later pairs stored lines, ordered by
            // Id, with command lines by index.
            foreach (var line in command.Lines)
            {
                row.Items.Add(new PurchaseOrderItem
                {
                    ItemId = items[line.ItemSyncId].Id,
                    Quantity = line.Quantity!.Value,
                    ReceivedQuantity = line.ReceivedQuantity!.Value,
                    Rate = line.Rate!.Value,
                    DisplayQuantity = line.DisplayQuantity!.Value,
                    DisplayUnit = line.DisplayUnit,
                    DisplayRate = line.DisplayRate!.Value,
                    DisplayMrp = line.DisplayMrp!.Value,
                    BaseUnitsPerDisplayUnit = line.BaseUnitsPerDisplayUnit!.Value,
                    CreatedAt = _clock.Now,
                    CreatedBy = "Cloud sync",
                });
            }

            // Each receipt points at its bill's local id, translated from the cloud id.
            foreach (var receipt in command.Receipts)
            {
                row.Receipts.Add(new PurchaseOrderReceipt
                {
                    PurchaseInvoiceId = invoices[receipt.PurchaseInvoiceSyncId].Id,
                    ReceivedOn = receipt.ReceivedOn.ToDateTime(TimeOnly.MinValue),
                    Quantity = receipt.Quantity!.Value,
                    CreatedAt = _clock.Now,
                    CreatedBy = "Cloud sync",
                });
            }

            // A series is set only on an upload with a new number. It was read untracked, so a
            // tracked copy is fetched for RecordAccepted to change.
            if (series != null)
            {
                OfflineDocumentSeriesService.RecordAccepted(
                    db.OfflineDocumentSeries.First(x => x.Id == series.Id),
                    sequence);
            }

            // One save writes the header, children and lease together.
            db.SaveChanges();
            return new CloudPurchaseOrderReplayOutcome(CloudPostingRefusal.None, null);
        }
        catch (DbUpdateException)
        {
            return Refuse(
                CloudPostingRefusal.NotStored,
                "This purchase order could not be stored as sent; it will be offered again.");
        }
    }

    /// <summary>
    /// Single exit for refusals, so every failure above produces the same outcome shape.
    /// </summary>
    private static CloudPurchaseOrderReplayOutcome Refuse(
        CloudPostingRefusal refusal,
        string detail) =>
        CloudPurchaseOrderReplayOutcome.Refuse(refusal, detail);

    /// <summary>
    /// Compares the stored order with the command on every field that Apply writes, except audit
    /// stamps and the revision. Both dates are compared by their date part only.
    /// </summary>
    private static bool SameSnapshot(
        PurchaseOrder row,
        PurchaseOrderSnapshotV1 command,
        int financialYearId,
        int supplierId,
        int? convertedInvoiceId,
        IReadOnlyDictionary<Guid, Item> items,
        IReadOnlyDictionary<Guid, PurchaseInvoice> invoices)
    {
        if (row.OrderNumber != command.OrderNumber ||
            row.OrderDate.Date != command.OrderDate.ToDateTime(TimeOnly.MinValue) ||
            row.FinancialYearId != financialYearId ||
            row.PartyId != supplierId ||
            row.ExpectedDate?.Date != command.ExpectedDate?.ToDateTime(TimeOnly.MinValue) ||
            (int)row.Status != command.Status ||
            row.ConvertedPurchaseInvoiceId != convertedInvoiceId ||
            row.Narration != command.Narration)
        {
            return false;
        }

        // Pairing is by position, so the same lines in a different order count as different
        // content.
        var rows = row.Items.OrderBy(x => x.Id).ToList();
        if (rows.Count != command.Lines.Count)
        {
            return false;
        }

        for (var i = 0; i < rows.Count; i++)
        {
            var value = rows[i];
            var line = command.Lines[i];
            // An item or bill absent from the loaded maps makes the snapshots differ instead of
            // throwing.
            if (!items.TryGetValue(line.ItemSyncId, out var item) ||
                value.ItemId != item.Id ||
                value.Quantity != line.Quantity!.Value ||
                value.ReceivedQuantity != line.ReceivedQuantity!.Value ||
                value.Rate != line.Rate!.Value ||
                value.DisplayQuantity != line.DisplayQuantity!.Value ||
                value.DisplayUnit != line.DisplayUnit ||
                value.DisplayRate != line.DisplayRate!.Value ||
                value.DisplayMrp != line.DisplayMrp!.Value ||
                value.BaseUnitsPerDisplayUnit != line.BaseUnitsPerDisplayUnit!.Value)
            {
                return false;
            }
        }

        // Receipts get the same positional pairing as lines, with the bill translated to its local
        // id.
        var receipts = row.Receipts.OrderBy(x => x.Id).ToList();
        if (receipts.Count != command.Receipts.Count)
        {
            return false;
        }

        for (var i = 0; i < receipts.Count; i++)
        {
            var value = receipts[i];
            var receipt = command.Receipts[i];
            if (!invoices.TryGetValue(receipt.PurchaseInvoiceSyncId, out var invoice) ||
                value.PurchaseInvoiceId != invoice.Id ||
                value.ReceivedOn.Date != receipt.ReceivedOn.ToDateTime(TimeOnly.MinValue) ||
                value.Quantity != receipt.Quantity!.Value)
            {
                return false;
            }
        }

        // Reached only when the header, every line and every receipt match.
        return true;
    }
}
