/*
 * Turns a locally saved sales order into a cloud snapshot and writes it to the sync outbox inside
 * the transaction that saves the order. StandaloneSalesOrderSync is the unlinked variant: it is
 * never active, refuses numbers and accepts snapshots without writing anything.
 * CloudSalesOrderSync.EnqueueSnapshot first needs an open transaction and a linked firm. It then
 * resolves the cloud ids of the party, financial year, items and any converted bill, builds the
 * snapshot and validates it with CloudSalesOrderCommand.Validate. Only then does it queue one
 * outbox row, keyed by the order's sync id and revision. Callers must already have raised the
 * order's SyncRevision to expectedRevision + 1.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// EnqueueSnapshot accepts a reservation only when its OrderSyncId and Number match the order. Its
/// DeviceId and SeriesAssignmentId are copied into the snapshot.
/// </summary>
public sealed record CloudOrderNumberReservation(
    string Number, Guid OrderSyncId, Guid SeriesAssignmentId, Guid DeviceId);

/// <summary>Offline installations have no cloud identity or leases and therefore no outbox work.</summary>
public sealed class StandaloneSalesOrderSync : ICloudSalesOrderSync
{
    public bool IsActive(BillingDbContext db) => false;

    public Result<CloudOrderNumberReservation> NextNumber(
        BillingDbContext db, FinancialYear year, VoucherType documentType) =>
        Result<CloudOrderNumberReservation>.Fail("This installation is not linked to a cloud firm.");

    /// <summary>
    /// Returns success without touching the outbox.
    /// </summary>
    public Result EnqueueSnapshot(
        BillingDbContext db, SalesOrder order, FinancialYear year, long expectedRevision,
        CloudOrderNumberReservation? reservation = null) => Result.Ok();
}

public sealed partial class CloudSalesOrderSync : ICloudSalesOrderSync
{
    private readonly OfflineDocumentSeriesService _series;
    private readonly CloudSyncOutboxService _outbox;
    private readonly IDeviceIdentityProvider _identity;
    /// <summary>
    /// When no scope is supplied, inbound replication never suppresses queuing.
    /// </summary>
    private readonly IInboundReplicationScope? _inbound;

    public CloudSalesOrderSync(
        OfflineDocumentSeriesService series, CloudSyncOutboxService outbox,
        IDeviceIdentityProvider identity, IInboundReplicationScope? inbound = null)
    { _series = series; _outbox = outbox; _identity = identity; _inbound = inbound; }

    public bool IsActive(BillingDbContext db) => CloudFirmMode.IsLive(db);

    /// <summary>
    /// Draws the next order, quotation or challan number from this device's lease for the document
    /// type, and derives the order sync id from the lease assignment and the number.
    /// </summary>
    public Result<CloudOrderNumberReservation> NextNumber(
        BillingDbContext db, FinancialYear year, VoucherType documentType)
    {
        var device = CurrentDevice();
        if (device == Guid.Empty)
            return Result<CloudOrderNumberReservation>.Fail("This installation's device identity could not be read.");
        var active = CloudSalesPosting.ActiveSeries(db, year, device, documentType);
        if (!active.Success) return Result<CloudOrderNumberReservation>.Fail(active.Error);
        var assignment = active.Value!;
        var number = _series.Next(db, assignment.AssignmentId);
        if (!number.Success) return Result<CloudOrderNumberReservation>.Fail(number.Error);
        var syncId = CloudMasterBootstrapService.OperationIdFor(
            "sales-order", assignment.AssignmentId, number.Value!);
        return Result<CloudOrderNumberReservation>.Ok(new(number.Value!, syncId, assignment.AssignmentId, device));
    }

    public Result EnqueueSnapshot(
        BillingDbContext db, SalesOrder order, FinancialYear year, long expectedRevision,
        CloudOrderNumberReservation? reservation = null)
    {
        // While an inbound replication scope is active, no outbox row is written and success is
        // returned.
        if (_inbound?.IsActive == true) return Result.Ok();
        // The outbox row is written through the current transaction, so it commits or rolls back
        // together with the order.
        if (db.Database.CurrentTransaction is null)
            return Result.Fail("Cloud order sync must share the order transaction.");
        var link = db.CloudFirmLinks.AsNoTracking().FirstOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");
        // The order must already carry the next revision; a first upload with expected revision 0
        // needs SyncRevision 1.
        if (order.CloudDocumentSyncId is not { } orderSyncId || orderSyncId == Guid.Empty
            || order.SyncRevision != expectedRevision + 1)
            return Result.Fail("The order no longer matches its cloud revision.");
        if (reservation is not null
            && (reservation.OrderSyncId != orderSyncId || reservation.Number != order.OrderNumber))
            return Result.Fail("The order no longer matches its cloud number reservation.");
        var party = db.Parties.AsNoTracking().FirstOrDefault(x => x.Id == order.PartyId);
        var fy = db.FinancialYears.AsNoTracking().FirstOrDefault(x => x.Id == order.FinancialYearId);
        if (party is null || party.SyncId == Guid.Empty || fy is null || fy.SyncId == Guid.Empty)
            return Result.Fail("An order master has no cloud identity yet.");
        // Distinct ids let the count comparison below detect a missing item row even when an item
        // repeats across lines; an Empty sync id also fails.
        var itemIds = order.Items.Select(x => x.ItemId).Distinct().ToList();
        var itemSyncIds = db.Items.AsNoTracking().Where(x => itemIds.Contains(x.Id)).Select(x => new { x.Id, x.SyncId }).ToDictionary(x => x.Id, x => x.SyncId);
        if (itemSyncIds.Count != itemIds.Count || itemSyncIds.Values.Any(x => x == Guid.Empty))
            return Result.Fail("An order item has no cloud identity yet.");
        Guid? invoiceSyncId = null;
        if (order.ConvertedInvoiceId is { } invoiceId)
        {
            invoiceSyncId = db.SalesInvoices.AsNoTracking().Where(x => x.Id == invoiceId)
                .Select(x => x.CloudDocumentSyncId).SingleOrDefault();
            if (invoiceSyncId is null || invoiceSyncId == Guid.Empty)
                return Result.Fail("The converted bill has no cloud identity yet.");
        }
        // Without a reservation, the device comes from CurrentDevice and the lease is null, so
        // Validate rejects a first upload. Lines are ordered by Id, so one order always yields the
        // same line sequence.
        var snapshot = new SalesOrderSnapshotV1(
            orderSyncId, link.CloudFirmId, reservation?.DeviceId ?? CurrentDevice(),
            reservation?.SeriesAssignmentId, expectedRevision, order.SyncRevision,
            order.OrderNumber, DateOnly.FromDateTime(order.OrderDate), fy.SyncId, party.SyncId,
            (int)order.Status, order.IsQuotation, order.IsDeliveryChallan,
            order.ChallanReason is { } reason ? (int)reason : null,
            order.ValidUntil is { } until ? DateOnly.FromDateTime(until) : null,
            order.QuotedAs, order.VehicleNumber, invoiceSyncId, order.Narration,
            order.Items.OrderBy(x => x.Id).Select(x => new SalesOrderLineV1(
                itemSyncIds[x.ItemId], new(x.Quantity), new(x.Rate),
                new(x.DisplayQuantity), x.DisplayUnit, new(x.DisplayRate), new(x.DisplayMrp),
                new(x.BaseUnitsPerDisplayUnit), new(x.DiscountPercent),
                new(x.DiscountAmount))).ToList());
        var validated = CloudSalesOrderCommand.Validate(snapshot);
        if (!validated.Success) return validated;
        // The operation id is built from the command kind, the order sync id and the
        // invariant-culture revision text. The same order revision therefore always gets the same
        // id.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "sales-order.snapshot.v1", orderSyncId,
            order.SyncRevision.ToString(CultureInfo.InvariantCulture));
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId, snapshot.DeviceId, "sales-order.snapshot.v1",
            nameof(SalesOrder), orderSyncId.ToString("N"), CloudSalesOrderCommand.Serialize(snapshot)));
        // The outbox's error text is passed through unchanged.
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error!);
    }

    private Guid CurrentDevice()
    {
        // Only these three exception types become Guid.Empty, which Validate then rejects; any
        // other exception propagates to the caller.
        try { return _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException) { return Guid.Empty; }
    }
}
