/*
 * Stores sync commands as pending outbox rows on the caller's own context and transaction, then
 * lists due rows for sending. Enqueueing fingerprints the command and reuses an existing row for
 * the same operation id only when all fields and the payload hash match; listing uses its own
 * short-lived context.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed record CloudSyncCommand(Guid OperationId, Guid DeviceId, string CommandType, string AggregateType, string AggregateId, string PayloadJson);

public class CloudSyncOutboxService(IDbContextFactory<BillingDbContext> factory, IBusinessClock clock)
{
    public Result<CloudSyncOutboxMessage> EnqueueInCurrentTransaction(BillingDbContext db, CloudSyncCommand command)
    {
        // Refusing when no transaction is open keeps the outbox row from being saved apart from
        // the document.
        if (db.Database.CurrentTransaction is null)
            return Result<CloudSyncOutboxMessage>.Fail("Cloud sync must be queued inside the transaction that saves the business document.");
        var fingerprint = CloudSyncCommandFingerprint.Create(command);
        if (!fingerprint.Success)
            return Result<CloudSyncOutboxMessage>.Fail(fingerprint.Error);

        // The change tracker is checked first because a row added earlier on this context but not
        // yet saved does not show up in the database query.
        var row = db.ChangeTracker.Entries<CloudSyncOutboxMessage>().Select(x => x.Entity).FirstOrDefault(x => x.OperationId == fingerprint.Value.OperationId)
            ?? db.CloudSyncOutboxMessages.SingleOrDefault(x => x.OperationId == fingerprint.Value.OperationId);
        if (row is not null)
        {
            // A repeated operation id returns the existing row unchanged, and payloads are
            // compared by hash, not by text.
            return row.DeviceId == fingerprint.Value.DeviceId
                && row.CommandType == fingerprint.Value.CommandType
                && row.AggregateType == fingerprint.Value.AggregateType
                && row.AggregateId == fingerprint.Value.AggregateId
                && row.PayloadSha256 == fingerprint.Value.PayloadSha256
                ? Result<CloudSyncOutboxMessage>.Ok(row)
                : Result<CloudSyncOutboxMessage>.Fail("That operation id is already attached to a different sync command.");
        }
        var message = new CloudSyncOutboxMessage
        {
            OperationId = fingerprint.Value.OperationId,
            DeviceId = fingerprint.Value.DeviceId,
            CommandType = fingerprint.Value.CommandType,
            AggregateType = fingerprint.Value.AggregateType,
            AggregateId = fingerprint.Value.AggregateId,
            PayloadJson = fingerprint.Value.NormalizedPayloadJson,
            PayloadSha256 = fingerprint.Value.PayloadSha256,
            Status = CloudSyncOutboxStatus.Pending,
            CreatedAt = clock.UtcNow
        };
        // The row is only tracked here, so the caller's save and commit persist it.
        db.CloudSyncOutboxMessages.Add(message);
        return Result<CloudSyncOutboxMessage>.Ok(message);
    }

    public List<CloudSyncOutboxMessage> Pending(int take = 100)
    {
        // For example, 0 becomes 1 and 1000 becomes 500.
        take = Math.Clamp(take, 1, 500);
        using var db = factory.CreateDbContext();
        var now = clock.UtcNow;
        // Rows come back detached, and Id breaks ties in CreatedAt so the order stays stable.
        return db.CloudSyncOutboxMessages.AsNoTracking()
            .Where(x => x.Status == CloudSyncOutboxStatus.Pending && (x.NextAttemptAtUtc == null || x.NextAttemptAtUtc <= now))
            .OrderBy(x => x.CreatedAt).ThenBy(x => x.Id).Take(take).ToList();
    }
}
