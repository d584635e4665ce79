/*
 * Turns a finished local stock count into one cloud command and adds it to the sync outbox inside
 * the caller's open database transaction. For each line it takes the movement's cloud id, the item
 * and optional batch cloud ids, and the delta and rate values. It then validates the assembled
 * command and derives a stable operation id from the count id. Any failure returns a failed Result
 * before the enqueue step, so nothing is queued. The standalone version reports success without
 * touching the database.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Enqueues a complete immutable stock-count command inside the same database
/// transaction as its local stock movements. During inbound bootstrap it no-ops
/// so cloud commands cannot loop back as new commands. Offline, unlinked, or
/// re-linking firms commit only their independent local truth.
/// </summary>
public sealed class CloudStockCountPosting : ICloudStockCountPosting
{
    private readonly CloudSyncOutboxService _outbox;
    private readonly IDeviceIdentityProvider _identity;
    private readonly IInboundReplicationScope? _inbound;

    public CloudStockCountPosting(
        CloudSyncOutboxService outbox, IDeviceIdentityProvider identity,
        IInboundReplicationScope? inbound = null)
    {
        _outbox = outbox;
        _identity = identity;
        _inbound = inbound;
    }

    public bool IsActive(BillingDbContext db) => CloudWriteSafety.IsOperationalCloudFirm(db);

    public Result EnqueueStockCount(
        BillingDbContext db, Guid countSyncId, DateOnly countDate, string reason,
        IReadOnlyList<(StockTransaction Movement, Item Item, ItemBatch? Batch,
            decimal Delta, decimal Rate)> lines)
    {
        // While inbound replication runs, the method reports success without enqueuing, so
        // replayed cloud data is not sent back as a new command.
        if (_inbound?.IsActive == true) return Result.Ok();
        if (countSyncId == Guid.Empty)
            return Result.Fail("The stock count has no cloud identity.");

        // SingleOrDefault throws if more than one link row is in the Linked state. Zero rows means
        // "not linked".
        var link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");

        Guid deviceId;
        // Only these three exception types become a failed Result. Any other exception from the
        // identity provider propagates.
        try { deviceId = _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return Result.Fail("This installation's device identity could not be read.");
        }

        var commandLines = new List<StockCountLineV1>(lines.Count);
        foreach (var (movement, item, batch, delta, rate) in lines)
        {
            if (movement.CloudDocumentSyncId is not { } movementId ||
                movementId == Guid.Empty)
            {
                return Result.Fail("A stock count line has no movement cloud identity.");
            }
            // A count is bootstrap-gated, so both aggregates must already be
            // cloud-named. This check leaves no silently skipped operation.
            if (item.SyncId == Guid.Empty || batch?.SyncId == Guid.Empty)
                return Result.Fail("An item or batch has no cloud identity yet.");
            commandLines.Add(new StockCountLineV1(
                movementId, item.SyncId, batch?.SyncId,
                new DecimalText(delta), new DecimalText(rate),
                new DecimalText(movement.Rate)));
        }
        var command = new StockCountCreateCommandV1(
            countSyncId, link.CloudFirmId, deviceId, countDate, reason, commandLines);
        // Validation here catches the line-count limits, duplicate movements and duplicate
        // item/batch pairs that the loop above does not check.
        var validation = CloudStockCountCommand.Validate(command);
        if (!validation.Success) return validation;

        // Replay must submit exactly this count id, items, batches, deltas,
        // rates, date, and reason.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "stock-count.create.v1", countSyncId, countSyncId.ToString("N"));
        var enqueue = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId, deviceId, "stock-count.create.v1",
            "StockCount", countSyncId.ToString("N"),
            CloudStockCountCommand.Serialize(command)));
        // The outbox error is rewrapped so the caller receives the same Result type on every path.
        return enqueue.Success ? Result.Ok() : Result.Fail(enqueue.Error);
    }
}

/// <summary>Standalone installations have no cloud to notify; the caller's
/// transaction remains the complete operation-plus-audit unit.</summary>
public sealed class StandaloneStockCountPosting : ICloudStockCountPosting
{
    /// <summary>
    /// Reports that cloud posting is off, and the enqueue method below succeeds without touching
    /// the database or its lines.
    /// </summary>
    public bool IsActive(BillingDbContext db) => false;

    public Result EnqueueStockCount(
        BillingDbContext db, Guid countSyncId, DateOnly countDate, string reason,
        IReadOnlyList<(StockTransaction Movement, Item Item, ItemBatch? Batch,
            decimal Delta, decimal Rate)> lines) => Result.Ok();
}
