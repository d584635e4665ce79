/*
 * Reserves purchase-order numbers for this device and turns a saved purchase order into a
 * versioned snapshot command in the cloud outbox. A caller first calls NextNumber to get a number,
 * the order sync id computed from it and the series assignment. It then saves the order and calls
 * EnqueueSnapshot inside the same open transaction, optionally passing the reservation back so it
 * can be checked against the order. EnqueueSnapshot queues nothing until the Bound link, party,
 * financial year, every item and every receipt bill already carry cloud identities.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Carries the reserved number together with the sync id computed from it, so EnqueueSnapshot can
/// confirm the saved order still uses both.
/// </summary>
public sealed record CloudPurchaseOrderNumberReservation(
    string Number, Guid OrderSyncId, Guid SeriesAssignmentId, Guid DeviceId);

public interface ICloudPurchaseOrderSync
{
    bool IsActive(BillingDbContext db);
    Result<CloudPurchaseOrderNumberReservation> NextNumber(
        BillingDbContext db, FinancialYear year);
    Result EnqueueSnapshot(BillingDbContext db, PurchaseOrder order,
        FinancialYear year, long expectedRevision,
        CloudPurchaseOrderNumberReservation? reservation = null);
}

public sealed class CloudPurchaseOrderSync : ICloudPurchaseOrderSync
{
    private readonly OfflineDocumentSeriesService _series;
    private readonly CloudSyncOutboxService _outbox;
    private readonly IDeviceIdentityProvider _identity;
    /// <summary>
    /// Optional; when no scope is injected, EnqueueSnapshot never takes the inbound early return.
    /// </summary>
    private readonly IInboundReplicationScope _inbound;

    public CloudPurchaseOrderSync(
        OfflineDocumentSeriesService series,
        CloudSyncOutboxService outbox,
        IDeviceIdentityProvider identity,
        IInboundReplicationScope? inbound = null)
    {
        _series = series; _outbox = outbox; _identity = identity; _inbound = inbound;
    }

    public bool IsActive(BillingDbContext db) => CloudFirmMode.IsLive(db);

    public Result<CloudPurchaseOrderNumberReservation> NextNumber(
        BillingDbContext db, FinancialYear year)
    {
        Guid device;
        // Only these three exception types become a failure result; any other exception from the
        // identity provider reaches the caller.
        try { device = _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return Result<CloudPurchaseOrderNumberReservation>.Fail(
                "This installation's device identity could not be read.");
        }
        // The series is looked up per financial year, per device and per PurchaseOrder voucher
        // type, so the number comes from this installation's own assignment.
        var active = CloudSalesPosting.ActiveSeries(
            db, year, device, VoucherType.PurchaseOrder);
        if (!active.Success)
            return Result<CloudPurchaseOrderNumberReservation>.Fail(active.Error);
        var assignment = active.Value!;
        // A failed draw returns before any sync id is computed, so a reservation never exists
        // without a number.
        var number = _series.Next(db, assignment.AssignmentId);
        if (!number.Success)
            return Result<CloudPurchaseOrderNumberReservation>.Fail(number.Error);
        // The order sync id is computed from the "purchase-order" prefix, the assignment id and
        // the reserved number rather than generated at random.
        var syncId = CloudMasterBootstrapService.OperationIdFor(
            "purchase-order", assignment.AssignmentId, number.Value!);
        return Result<CloudPurchaseOrderNumberReservation>.Ok(new(
            number.Value!, syncId, assignment.AssignmentId, device));
    }

    public Result EnqueueSnapshot(
        BillingDbContext db,
        PurchaseOrder order,
        FinancialYear year,
        long expectedRevision,
        CloudPurchaseOrderNumberReservation? reservation = null)
    {
        // While inbound replication is active this reports success without queueing, so saves made
        // during replication produce no outbox command.
        if (_inbound?.IsActive == true) return Result.Ok();
        // The outbox row must commit or roll back with the order; without an open transaction the
        // method fails instead of writing on its own.
        if (db.Database.CurrentTransaction == null)
            return Result.Fail("Cloud purchase-order sync must share the order transaction.");
        // Only a Bound link counts, and its CloudFirmId becomes the snapshot's firm id.
        var link = db.CloudFirmLinks.AsNoTracking().FirstOrDefault(x =>
            x.LinkState == CloudFirmLinkState.Linked);
        if (link == null)
            return Result.Fail("This firm is not linked to the cloud.");
        // The caller must already have raised SyncRevision by exactly one: with expectedRevision 4
        // the order must hold 5, and 4 or 6 fails. A missing or empty order sync id also fails.
        if (order.CloudDocumentSyncId is not { } orderSync
            || orderSync == Guid.Empty
            || order.SyncRevision != expectedRevision + 1)
            return Result.Fail("The purchase order no longer matches its cloud revision.");
        // With no reservation this check is skipped; with one, both the sync id and the number
        // must match what was saved.
        if (reservation is not null
            && (reservation.OrderSyncId != orderSync
                || reservation.Number != order.OrderNumber))
            return Result.Fail("The purchase order no longer matches its cloud number reservation.");
        var party = db.Parties.AsNoTracking().FirstOrDefault(x => x.Id == order.PartyId);
        var fy = db.FinancialYears.AsNoTracking()
            .FirstOrDefault(x => x.Id == order.FinancialYearId);
        if (party == null || party.SyncId == Guid.Empty
            || fy == null || fy.SyncId == Guid.Empty)
            return Result.Fail("A purchase-order master has no cloud identity yet.");
        // Item ids are de-duplicated so the count comparison works: lines for items 7, 7 and 9
        // give {7, 9}, and the dictionary must hold two non-empty sync ids. A missing item row
        // shortens the dictionary and fails.
        var itemIds = order.Items.Select(x => x.ItemId).Distinct().ToList();
        var itemSyncIds = db.Items.AsNoTracking().Where(x => itemIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId }).ToDictionary(x => x.Id, x => x.SyncId);
        if (itemSyncIds.Count != itemIds.Count || itemSyncIds.Values.Any(x => x == Guid.Empty))
            return Result.Fail("A purchase-order item has no cloud identity yet.");
        var invoiceIds = order.Receipts.Select(x => x.PurchaseInvoiceId).Distinct().ToList();
        // With no receipts the query is skipped, and the empty dictionary passes the count check.
        var invoiceSyncIds = invoiceIds.Count == 0 ? new Dictionary<int, Guid?>()
            : db.PurchaseInvoices.AsNoTracking().Where(x => invoiceIds.Contains(x.Id))
                .Select(x => new { x.Id, x.CloudDocumentSyncId })
                .ToDictionary(x => x.Id, x => x.CloudDocumentSyncId);
        if (invoiceSyncIds.Count != invoiceIds.Count
            || invoiceSyncIds.Values.Any(x => x is null || x == Guid.Empty))
            return Result.Fail("A received purchase bill has no cloud identity yet.");
        // The converted bill must be one of the receipt bills; an id outside the receipts is
        // absent from the dictionary, so TryGetValue fails and so does the enqueue.
        Guid? convertedSync = null;
        if (order.ConvertedPurchaseInvoiceId is { } convertedId
            && (!invoiceSyncIds.TryGetValue(convertedId, out convertedSync)
                || convertedSync is null || convertedSync == Guid.Empty))
            return Result.Fail("The latest received purchase bill has no cloud identity yet.");
        // Lines and receipts are sorted by Id so the snapshot does not depend on collection order.
        // The dictionary lookups and the receipt ! cannot miss, because every id and value was
        // checked above.
        var snapshot = new PurchaseOrderSnapshotV1(
            orderSync,
            link.CloudFirmId,
            reservation?.DeviceId ?? CurrentDevice(),
            reservation?.SeriesAssignmentId,
            expectedRevision,
            order.SyncRevision,
            order.OrderNumber,
            DateOnly.FromDateTime(order.OrderDate),
            fy.SyncId,
            party.SyncId,
            order.ExpectedDate is { } expected
                ? DateOnly.FromDateTime(expected)
                : null,
            (int)order.Status,
            convertedSync,
            order.Narration,
            order.Items.OrderBy(x => x.Id).Select(x => new PurchaseOrderLineV1(
                itemSyncIds[x.ItemId],
                new DecimalText(x.Quantity),
                new DecimalText(x.ReceivedQuantity),
                new DecimalText(x.Rate),
                new DecimalText(x.DisplayQuantity),
                x.DisplayUnit,
                new DecimalText(x.DisplayRate),
                new DecimalText(x.DisplayMrp),
                new DecimalText(x.BaseUnitsPerDisplayUnit))).ToList(),
            order.Receipts.OrderBy(x => x.Id).Select(x => new PurchaseOrderReceiptV1(
                invoiceSyncIds[x.PurchaseInvoiceId]!.Value,
                DateOnly.FromDateTime(x.ReceivedOn),
                new DecimalText(x.Quantity))).ToList());
        // Validation runs before the operation id and outbox write, so a rejected snapshot leaves
        // no outbox row.
        var validated = CloudPurchaseOrderCommand.Validate(snapshot);
        if (!validated.Success) return validated;
        // The new revision is formatted with the invariant culture, so the operation id for an
        // order revision does not depend on the machine's locale.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "purchase-order.snapshot.v1", orderSync,
            order.SyncRevision.ToString(CultureInfo.InvariantCulture));
        // The entity key is the order sync id in "N" format, 32 hex digits without hyphens.
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            snapshot.DeviceId,
            PurchaseOrderCommandTypes.SnapshotV1,
            "PurchaseOrder",
            orderSync.ToString("N"),
            CloudPurchaseOrderCommand.Serialize(snapshot)));
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error);
    }

    /// <summary>
    /// Used only when no reservation supplies the device; an unreadable identity yields Guid.Empty
    /// instead of a failure.
    /// </summary>
    private Guid CurrentDevice()
    {
        try { return _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException) { return Guid.Empty; }
    }
}
