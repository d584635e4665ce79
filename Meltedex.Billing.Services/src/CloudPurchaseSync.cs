/*
 * Reserves purchase-bill numbers for this device and queues a versioned snapshot of a saved
 * purchase bill in the cloud outbox. NextNumber computes the bill's sync id from the series
 * assignment and the reserved number. EnqueueSnapshot then checks the open transaction, the Bound
 * cloud link, the bill's revision and the cloud identities of its party, financial year and items
 * before it builds and validates the snapshot. Round-off, base rate, base MRP and line amount go
 * through PurchasePostingScale.FromDecimal, while quantities, rate and discount are carried as
 * DecimalText.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// EnqueueSnapshot compares InvoiceSyncId with the saved bill's SyncId.
/// </summary>
public sealed record CloudPurchaseNumberReservation(
    string Number, Guid InvoiceSyncId, Guid SeriesAssignmentId, Guid DeviceId);

public interface ICloudPurchaseSync
{
    bool IsActive(BillingDbContext db);
    Result<CloudPurchaseNumberReservation> NextNumber(
        BillingDbContext db, FinancialYear year);
    Result EnqueueSnapshot(
        BillingDbContext db,
        PurchaseInvoice invoice,
        FinancialYear year,
        long expectedRevision,
        Guid? reversedId = null,
        CloudPurchaseNumberReservation? reservation = null);
}

/// <summary>
/// Shared-transaction bridge for purchase-bill writes. It must be
/// called by the purchase service after the financial save so ledger, stock
/// and numbering commit or roll back together with the cloud command. No
/// row is written when the firm is not currently cloud-enabled.
/// </summary>
public sealed class CloudPurchaseSync : ICloudPurchaseSync
{
    private readonly OfflineDocumentSeriesService _series;
    private readonly CloudSyncOutboxService _outbox;
    private readonly IDeviceIdentityProvider _identity;
    /// <summary>
    /// Optional; without it the inbound early return in EnqueueSnapshot is never taken.
    /// </summary>
    private readonly IInboundReplicationScope _inbound;

    public CloudPurchaseSync(
        OfflineDocumentSeriesService series,
        CloudSyncOutboxService outbox,
        IDeviceIdentityProvider identity,
        IInboundReplicationScope? inbound = null)
    {
        _series = series; _outbox = outbox; _identity = identity; _inbound = inbound;
    }

    public bool IsActive(BillingDbContext db) => CloudFirmMode.IsLive(db);

    public Result<CloudPurchaseNumberReservation> NextNumber(
        BillingDbContext db, FinancialYear year)
    {
        Guid device;
        // Only these three exception types become a failure result; others reach the caller.
        try { device = _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return Result<CloudPurchaseNumberReservation>.Fail(
                "This installation's device identity could not be read.");
        }

        // Uses the Purchase voucher type, not the PurchaseOrder type used for orders, when looking
        // up this device's assignment for the year.
        var active = CloudSalesPosting.ActiveSeries(
            db, year, device, VoucherType.Purchase);
        if (!active.Success)
            return Result<CloudPurchaseNumberReservation>.Fail(active.Error);
        var assignment = active.Value!;
        var number = _series.Next(db, assignment.AssignmentId);
        if (!number.Success)
            return Result<CloudPurchaseNumberReservation>.Fail(number.Error);

        // The bill's sync id is computed from the "purchase" prefix, the assignment id and the
        // number, and is returned for the caller to store on the bill.
        var invoiceSyncId = CloudMasterBootstrapService.OperationIdFor(
            "purchase", assignment.AssignmentId, number.Value!);
        return Result<CloudPurchaseNumberReservation>.Ok(new(
            number.Value!, invoiceSyncId, assignment.AssignmentId, device));
    }

    public Result EnqueueSnapshot(
        BillingDbContext db,
        PurchaseInvoice invoice,
        FinancialYear year,
        long expectedRevision,
        Guid? reversedId = null,
        CloudPurchaseNumberReservation? reservation = null)
    {
        // During inbound replication nothing is queued and success is reported.
        if (_inbound?.IsActive == true) return Result.Ok();
        // The outbox row must share the caller's transaction so it commits or rolls back with the
        // financial save.
        if (db.Database.CurrentTransaction == null)
            return Result.Fail("Cloud purchase sync must share the invoice transaction.");
        var link = db.CloudFirmLinks.AsNoTracking().FirstOrDefault(x =>
            x.LinkState == CloudFirmLinkState.Linked);
        if (link == null)
            return Result.Fail("This firm is not linked to the cloud.");
        // The bill must hold exactly expectedRevision + 1: passing 2 requires SyncRevision 3. A
        // null or empty SyncId also fails.
        if (invoice.SyncId == null || invoice.SyncId == Guid.Empty
            || invoice.SyncRevision != expectedRevision + 1)
            return Result.Fail("The purchase bill no longer matches its cloud revision.");
        // Only the sync id is compared with the reservation.
        if (reservation is not null && reservation.InvoiceSyncId != invoice.SyncId)
            return Result.Fail("The purchase bill no longer matches its cloud number reservation.");

        var party = db.Parties.AsNoTracking()
            .FirstOrDefault(x => x.Id == invoice.PartyId);
        var fy = db.FinancialYears.AsNoTracking()
            .FirstOrDefault(x => x.Id == invoice.FinancialYearId);
        // The null-conditional checks cover both a missing row and a missing or empty sync id for
        // the party and the financial year.
        if (party?.SyncId == null || party.SyncId == Guid.Empty
            || fy?.SyncId == null || fy.SyncId == Guid.Empty)
            return Result.Fail("A purchase-bill master has no cloud identity yet.");

        // Distinct ids make the count comparison exact: a missing item row or any empty sync id
        // fails the whole enqueue.
        var itemIds = invoice.Items.Select(x => x.ItemId).Distinct().ToList();
        var itemSyncIds = db.Items.AsNoTracking()
            .Where(x => itemIds.Contains(x.Id))
            .Select(x => new { x.Id, x.SyncId })
            .ToDictionary(x => x.Id, x => x.SyncId);
        if (itemSyncIds.Count != itemIds.Count
            || itemSyncIds.Values.Any(x => x == Guid.Empty))
            return Result.Fail("A purchase-bill item has no cloud identity yet.");

        // reversedId is passed through as given. Lines are sorted by Id, and each indexer lookup
        // is safe because every item id was found above.
        var snapshot = new PurchaseSnapshotV1(
            invoice.SyncId.Value,
            link.CloudFirmId,
            reservation?.DeviceId ?? CurrentDevice(),
            reservation?.SeriesAssignmentId,
            expectedRevision,
            invoice.SyncRevision,
            invoice.InvoiceNumber,
            DateOnly.FromDateTime(invoice.Date),
            fy.SyncId,
            party.SyncId,
            reversedId,
            invoice.CashDiscount,
            PurchasePostingScale.FromDecimal(invoice.PostingRoundOff),
            invoice.Narration,
            invoice.Items.OrderBy(x => x.Id).Select(x => new PurchaseLineV1(
                itemSyncIds[x.ItemId],
                new DecimalText(x.Quantity),
                new DecimalText(x.BaseQuantity),
                new DecimalText(x.Rate),
                PurchasePostingScale.FromDecimal(x.BaseRate),
                PurchasePostingScale.FromDecimal(x.BaseMrp),
                new DecimalText(x.Discount),
                x.Taxable,
                PurchasePostingScale.FromDecimal(x.Amount))).ToList());

        // A rejected snapshot returns before anything is written to the outbox.
        var validated = CloudPurchaseCommand.Validate(snapshot);
        if (!validated.Success) return validated;
        // Pairing the bill's sync id with its invariant-formatted revision gives each revision its
        // own operation id.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "purchase.snapshot.v1", invoice.SyncId.Value,
            invoice.SyncRevision.ToString(CultureInfo.InvariantCulture));
        // The entity key is the bill's sync id in "N" format, without hyphens.
        var queued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId,
            snapshot.DeviceId,
            CloudPurchaseCommand.OperationName,
            "Purchase",
            invoice.SyncId.Value.ToString("N"),
            CloudPurchaseCommand.Serialize(snapshot)));
        return queued.Success ? Result.Ok() : Result.Fail(queued.Error);
    }

    /// <summary>
    /// Called only when no reservation supplies the device; an unreadable identity gives
    /// Guid.Empty.
    /// </summary>
    private Guid CurrentDevice()
    {
        try { return _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException)
        { return Guid.Empty; }
    }
}
