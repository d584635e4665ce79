/*
 * Turns a firm's opening position into versioned cloud commands and passes them to the sync
 * outbox. Each public method follows the same path: it returns early while inbound replication
 * runs, resolves the linked cloud firm id and this device's id through Context, builds a command,
 * validates it, serializes it and hands it to Enqueue. Enqueue derives the outbox operation id
 * from the command type and aggregate id. Every method uses the caller's BillingDbContext, and the
 * class keeps no state of its own beyond its injected services.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services
{
    public sealed class CloudOpeningPosting : ICloudOpeningPosting
    {
        private readonly CloudSyncOutboxService _outbox;
        private readonly IDeviceIdentityProvider _identity;
        /// <summary>
        /// Optional; when no scope is injected, queuing is never skipped for inbound replication.
        /// </summary>
        private readonly IInboundReplicationScope? _inbound;
        public CloudOpeningPosting(CloudSyncOutboxService outbox,
            IDeviceIdentityProvider identity, IInboundReplicationScope? inbound = null)
        {
            _outbox = outbox; _identity = identity; _inbound = inbound;
        }

        /// <summary>
        /// Asks only CloudWriteSafety; the link and device-identity checks in Context are not run
        /// here.
        /// </summary>
        public bool IsActive(BillingDbContext db) =>
            CloudWriteSafety.IsOperationalCloudFirm(db);

        public Result EnqueueOpeningStock(BillingDbContext db, Item item,
            DateTime asOfDate, IReadOnlyList<(StockTransaction Transaction, ItemBatch? Batch)> lines)
        {
            // Returns success rather than failure, so the caller's own work goes on and simply no
            // command is queued.
            if (_inbound?.IsActive == true) return Result.Ok();
            var context = Context(db);
            if (!context.Success) return Result.Fail(context.Error!);
            // One bad line fails the whole posting: a missing or empty document sync id, or a
            // batch whose sync id is empty. Lines without a batch pass, and an empty list fails.
            if (item.SyncId == Guid.Empty || lines.Count == 0 ||
                lines.Any(x => x.Transaction.CloudDocumentSyncId is not { } lineId || lineId == Guid.Empty ||
                    (x.Batch is not null && x.Batch.SyncId == Guid.Empty)))
                return Result.Fail("The opening stock has no cloud identity yet.");
            // A new Guid on every call, so calling twice queues two separate commands for the same
            // item.
            var id = Guid.NewGuid();
            // A line with no batch sends null batch fields and an MRP of 0, and a batch expiry
            // keeps only its date part.
            var command = new OpeningStockCommandV1(id, context.Value.CloudFirmId, context.Value.DeviceId,
                DateOnly.FromDateTime(asOfDate), item.SyncId, lines.Select(x => new OpeningStockLineV1(
                    x.Transaction.CloudDocumentSyncId!.Value, x.Batch?.SyncId, x.Batch?.BatchNumber,
                    x.Batch?.ExpiryDate is { } expiry ? DateOnly.FromDateTime(expiry) : null,
                    new DecimalText(x.Batch?.Mrp ?? 0),
                    new DecimalText(x.Transaction.QtyIn), new DecimalText(x.Transaction.Rate),
                    new DecimalText(x.Transaction.ValueIn))).ToList());
            var valid = CloudOpeningPositionCommand.ValidateStock(command);
            if (!valid.Success) return valid;
            return Enqueue(db, context.Value.DeviceId, "opening-stock.create.v1",
                "OpeningStock", id, CloudOpeningPositionCommand.Serialize(command));
        }

        public Result EnqueueOpeningBalance(BillingDbContext db, Ledger ledger,
            decimal previousAmount, BalanceType previousType)
        {
            if (_inbound?.IsActive == true) return Result.Ok();
            var context = Context(db);
            if (!context.Success) return Result.Fail(context.Error!);
            if (ledger.SyncId == Guid.Empty)
                return Result.Fail("The account has no cloud identity yet.");
            var id = Guid.NewGuid();
            // Sends the previous amount and type next to the ledger's current opening values, with
            // both balance types cast to int.
            var command = new OpeningBalanceCommandV1(id, context.Value.CloudFirmId,
                context.Value.DeviceId, ledger.SyncId, new DecimalText(previousAmount),
                (int)previousType, new DecimalText(ledger.OpeningBalance), (int)ledger.OpeningBalanceType);
            var valid = CloudOpeningPositionCommand.ValidateBalance(command);
            if (!valid.Success) return valid;
            return Enqueue(db, context.Value.DeviceId, "opening-balance.set.v1",
                "OpeningBalance", id, CloudOpeningPositionCommand.Serialize(command));
        }

        public Result EnqueueOpeningDocument(BillingDbContext db, Guid documentSyncId,
            Party party, FinancialYear year, int documentType, string? number, DateOnly documentDate,
            DateOnly dueDate, DateOnly migrationStartDate, decimal outstandingAmount)
        {
            if (_inbound?.IsActive == true) return Result.Ok();
            var context = Context(db);
            if (!context.Success) return Result.Fail(context.Error!);
            // Unlike the other two methods, this one makes no sync-id check of its own and uses
            // the caller's documentSyncId as both command id and aggregate id.
            var command = new OpeningDocumentCommandV1(documentSyncId, context.Value.CloudFirmId,
                context.Value.DeviceId, party.SyncId, year.SyncId, documentType, number,
                documentDate, dueDate, migrationStartDate, new DecimalText(outstandingAmount));
            var valid = CloudOpeningPositionCommand.ValidateDocument(command);
            if (!valid.Success) return valid;
            return Enqueue(db, context.Value.DeviceId, "opening-document.create.v1",
                "OpeningDocument", documentSyncId, CloudOpeningPositionCommand.Serialize(command));
        }

        private Result<(Guid CloudFirmId, Guid DeviceId)> Context(BillingDbContext db)
        {
            // SingleOrDefault throws if more than one link row is Linked, and that exception is
            // not caught here.
            var link = db.CloudFirmLinks.AsNoTracking()
                .SingleOrDefault(x => x.LinkState == CloudFirmLinkState.Linked);
            if (link is null)
                return Result<(Guid CloudFirmId, Guid DeviceId)>.Fail("This firm is not linked to the cloud.");
            // Only IO, invalid-operation and platform-not-supported errors from GetOrCreate become
            // a failed result; any other exception reaches the caller.
            try { return Result<(Guid CloudFirmId, Guid DeviceId)>.Ok((link.CloudFirmId,
                _identity.GetOrCreate().DeviceId)); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or
                PlatformNotSupportedException)
            { return Result<(Guid CloudFirmId, Guid DeviceId)>.Fail(
                "This installation's device identity could not be read."); }
        }

        private Result Enqueue(BillingDbContext db, Guid deviceId, string commandType,
            string aggregate, Guid aggregateId, string payload)
        {
            // The aggregate id goes in "N" form, 32 hex digits without hyphens, both into the
            // operation id and as the aggregate key.
            var operationId = CloudMasterBootstrapService.OperationIdFor(commandType, aggregateId,
                aggregateId.ToString("N"));
            var enqueued = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(operationId,
                deviceId, commandType, aggregate, aggregateId.ToString("N"), payload));
            // The outbox's error text is passed to the caller unchanged.
            return enqueued.Success ? Result.Ok() : Result.Fail(enqueued.Error!);
        }
    }
}
