/*
 * Builds one stock-adjustment cloud command from a saved correction movement and enqueues it in
 * the caller's current database transaction. The adjustment id comes from the movement's cloud
 * document id. The date, delta and rate are read from the movement, and the GST scheme and GSTIN
 * from the first company row. After the link, identity, reason-length and device checks, the
 * command is validated before a stable operation id is derived and the outbox is called. The
 * standalone version always succeeds and does nothing.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Enqueues the stock-correction command inside the SAME database transaction
/// that persists the quantity correction. The cost baseline travels as an
/// immutable decimal text value; the cloud recomputes on an integer-paise plan
/// and refuses any disagreement (see <c>ClientCommandApplier</c>).
///
/// Posting is skipped while inbound replication is active (the cloud's own
/// state must not loop back as a command) and while the firm is unlinked or
/// relinking. A standalone installation commits its history without a cloud
/// to notify.
/// </summary>
public sealed class CloudStockPosting : ICloudStockPosting
{
    private readonly CloudSyncOutboxService _outbox;
    private readonly IDeviceIdentityProvider _identity;
    private readonly IInboundReplicationScope? _inbound;

    public CloudStockPosting(
        CloudSyncOutboxService outbox, IDeviceIdentityProvider identity,
        IInboundReplicationScope? inbound = null)
    {
        _outbox = outbox;
        _identity = identity;
        _inbound = inbound;
    }

    public bool IsActive(BillingDbContext db) => CloudWriteSafety.IsOperationalCloudFirm(db);

    public Result EnqueueAdjustment(
        BillingDbContext db, StockTransaction movement, Guid itemSyncId,
        Guid? batchSyncId, string reason, StockAdjustmentReason reversalReason,
        bool treatedAsScheduleISupply)
    {
        // Inbound replication is checked before any other rule, so even a movement with no cloud
        // id succeeds quietly while it runs.
        if (_inbound?.IsActive == true) return Result.Ok();

        if (movement.CloudDocumentSyncId is not { } adjustmentSyncId ||
            adjustmentSyncId == Guid.Empty)
        {
            return Result.Fail("The stock correction has no cloud identity.");
        }

        // SingleOrDefault throws if several links are in the Linked state.
        var link = db.CloudFirmLinks.AsNoTracking()
            .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
        if (link is null) return Result.Fail("This firm is not linked to the cloud.");
        // The item, and its batch when the correction names one, must already
        // carry their cloud names when a correction is recorded in an
        // operational firm — the bootstrap gate names everything before
        // finish — so every successful local correction yields exactly one
        // cloud command.
        if (itemSyncId == Guid.Empty || batchSyncId == Guid.Empty)
            return Result.Fail("The item or batch has no cloud identity yet.");

        // This early length check gives a specific message. Validate later also rejects a blank
        // reason.
        if (reason.Length > 200)
            return Result.Fail($"Shorten the reason to {200} characters or fewer.");

        Guid deviceId;
        try { deviceId = _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException)
        {
            return Result.Fail("This installation's device identity could not be read.");
        }

        // With no company row, the scheme code and GSTIN are sent as null, and Validate skips the
        // scheme check.
        var company = db.Companies.AsNoTracking().FirstOrDefault();
        var command = new StockAdjustmentCommandV1(
            AdjustmentSyncId: adjustmentSyncId,
            CloudFirmId: link.CloudFirmId,
            DeviceId: deviceId,
            AdjustmentDate: DateOnly.FromDateTime(movement.TransactionDate),
            ItemSyncId: itemSyncId,
            BatchSyncId: batchSyncId,
            QuantityDelta: new DecimalText(movement.QtyIn - movement.QtyOut),
            Rate: new DecimalText(movement.Rate),
            Reason: reason,
            GstReversalReasonCode: (int)reversalReason,
            TreatedAsScheduleISupply: treatedAsScheduleISupply,
            GstSchemeCode: company is null ? null : (int)company.GstScheme,
            GstinSnapshot: company?.Gstin);
        var validation = CloudStockAdjustmentCommand.Validate(command);
        if (!validation.Success) return validation;

        // Replays must reopen this ONE operation with this exact payload, so
        // the identity depends only on the immutable movement id.
        var operationId = CloudMasterBootstrapService.OperationIdFor(
            "stock-adjustment.create.v1", adjustmentSyncId, adjustmentSyncId.ToString("N"));
        var enqueue = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
            operationId, deviceId, "stock-adjustment.create.v1",
            "StockAdjustment", adjustmentSyncId.ToString("N"),
            CloudStockAdjustmentCommand.Serialize(command)));
        return enqueue.Success ? Result.Ok() : Result.Fail(enqueue.Error);
    }
}

/// <summary>
/// Standalone installations: there is no cloud to notify, so the correction
/// stands alone in its local transaction.
/// </summary>
public sealed class StandaloneStockPosting : ICloudStockPosting
{
    /// <summary>
    /// Always reports that cloud posting is off. EnqueueAdjustment below returns success without
    /// reading its arguments.
    /// </summary>
    public bool IsActive(BillingDbContext db) => false;

    public Result EnqueueAdjustment(
        BillingDbContext db, StockTransaction movement, Guid itemSyncId,
        Guid? batchSyncId, string reason, StockAdjustmentReason reversalReason,
        bool treatedAsScheduleISupply) => Result.Ok();
}
