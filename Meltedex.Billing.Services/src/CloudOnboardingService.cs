/*
 * Moves a linked firm's books into the cloud through an opening checkpoint whose commands sit in
 * the sync outbox. Status reports the stage and counts those commands by state. Start checks the
 * caller, the link and the items, then queues the master bootstrap followed by the checkpoint
 * commands. Reconcile finishes the open checkpoint once its "cutover.complete" command is Applied,
 * and Abandon marks the still-pending commands Superseded before stopping it. Status and Start
 * both run Reconcile first, so a checkpoint that the cloud has already confirmed reads as finished
 * before the stage is decided.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed record CloudOnboardingStatus(
    CloudOnboardingStage Stage,
    Guid? SnapshotId,
    int Waiting,
    int Acknowledged,
    int NeedsAttention,
    string? ErrorCode = null)
{
    /// <summary>
    /// Status sets a SnapshotId only for ReadyToFinish and WaitingForCloud, so the window reads as
    /// open exactly in those two stages.
    /// </summary>
    public bool MaintenanceWindowOpen => SnapshotId is not null && Stage != CloudOnboardingStage.Active;
}

public sealed record CloudImportSaved(int Added, int Skipped, CloudImportSummary NeedsAttention);

public sealed class CloudOnboardingService
{
    /// <summary>
    /// Stamped on pending commands that Abandon supersedes, so they can be told apart from commands
    /// that failed.
    /// </summary>
    public const string AbandonedErrorCode = "cutover_abandoned";
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly CloudFirmLinkService _links;
    private readonly CloudMasterBootstrapService _bootstrap;
    private readonly CloudCutoverService _cutover;
    private readonly IBusinessClock _clock;
    private readonly IExecutionContext _context;

    public CloudOnboardingService(
        IDbContextFactory<BillingDbContext> factory,
        CloudFirmLinkService links,
        CloudMasterBootstrapService bootstrap,
        CloudCutoverService cutover,
        IBusinessClock clock,
        IExecutionContext context)
    {
        _factory = factory;
        _links = links;
        _bootstrap = bootstrap;
        _cutover = cutover;
        _clock = clock;
        _context = context;
    }

    public CloudOnboardingStatus Status()
    {
        if (_links.Current() is null)
            return new CloudOnboardingStatus(CloudOnboardingStage.NotLinked, null, 0, 0, 0);
        // Its result is ignored; it runs so that a checkpoint whose final command was applied is
        // reported as Active rather than still in progress.
        Reconcile();
        using var db = _factory.CreateDbContext();
        if (CloudWriteSafety.IsOperationalCloudFirm(db))
            return new CloudOnboardingStatus(CloudOnboardingStage.Active, null, 0, 0, 0);
        var window = _cutover.Window();
        if (window is null)
            return new CloudOnboardingStatus(CloudOnboardingStage.NotStarted, null, 0, 0, 0);
        // The checkpoint's commands are loaded once and every count below is taken in memory from
        // this list.
        var all = Commands(db, window.SnapshotId).AsNoTracking().ToList();
        // Failed and Rejected both count; for example 3 Applied and 1 Rejected gives
        // WaitingForCloud with NeedsAttention 1.
        var needsAttention = all.Count(x => x.Status is CloudSyncOutboxStatus.Failed);
        // Takes the code from the most recent attempt that failed or was rejected and has a
        // non-blank code, or null if there is none.
        var error = all
            .Where(x => x.Status is CloudSyncOutboxStatus.Failed)
            .OrderByDescending(x => x.LastAttemptAtUtc)
            .Select(x => x.LastErrorCode)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        // The stage depends only on the failed or rejected count, while Waiting counts Pending and
        // Sending commands separately.
        return new CloudOnboardingStatus(
            needsAttention == 0 ? CloudOnboardingStage.Uploading : CloudOnboardingStage.NeedsAttention,
            window.SnapshotId,
            all.Count(x => x.Status is CloudSyncOutboxStatus.Pending or CloudSyncOutboxStatus.InFlight),
            all.Count(x => x.Status == CloudSyncOutboxStatus.Acknowledged),
            needsAttention,
            error);
    }

    public Result<CloudCutoverPlan> Start()
    {
        // The administrator check comes before the link check, so a non-administrator sees the
        // permission message even when the firm is unlinked.
        if (!_links.CanLink())
            return Result<CloudCutoverPlan>.Fail("Only an administrator can start the cloud opening checkpoint.");
        if (_links.Current() is null)
            return Result<CloudCutoverPlan>.Fail("Link this firm to the cloud first.");
        Reconcile();
        using (var db = _factory.CreateDbContext())
        {
            if (CloudWriteSafety.IsOperationalCloudFirm(db))
                return Result<CloudCutoverPlan>.Fail("The cloud opening checkpoint is already active.");
            if (db.Items.Any(i => i.SerialTracking != SerialTracking.None))
                return Result<CloudCutoverPlan>.Fail("This shop counts some items by serial number or IMEI, which does not sync to Meltedex Cloud yet.");
        }
        if (_cutover.Window() is not null)
            return Result<CloudCutoverPlan>.Fail("A cloud opening checkpoint is already in progress. Sync it or stop it explicitly.");
        // The bootstrap is queued first; if it fails, no checkpoint commands are queued and its
        // error is passed back.
        var seeded = _bootstrap.EnqueueAll();
        if (!seeded.Success) return Result<CloudCutoverPlan>.Fail(seeded.Error);
        return _cutover.Enqueue();
    }

    /// <summary>Finishes the open checkpoint once its final command has been applied by the cloud.</summary>
    public Result Reconcile()
    {
        var window = _cutover.Window();
        if (window is null) return Result.Ok();
        using var db = _factory.CreateDbContext();
        // SingleOrDefault throws if a snapshot has more than one "cutover.complete" command.
        var final = Commands(db, window.SnapshotId).AsNoTracking()
            .SingleOrDefault(x => x.CommandType == "cutover.complete");
        // A missing or not-yet-applied final command leaves the window open and still returns Ok.
        return final?.Status == CloudSyncOutboxStatus.Acknowledged ? _cutover.Finish(window.SnapshotId) : Result.Ok();
    }

    /// <summary>Stops the open checkpoint; if its final command was already applied, finishes it instead.</summary>
    public Result Abandon()
    {
        if (!_links.CanLink()) return Result.Fail("Only an administrator can stop the cloud opening checkpoint.");
        var window = _cutover.Window();
        if (window is null) return Result.Ok();
        using var db = _factory.CreateDbContext();
        // One transaction spans reading the commands and superseding them, so the states checked
        // below are the ones that get changed.
        using var tx = db.Database.BeginTransaction();
        var commands = Commands(db, window.SnapshotId).ToList();
        var final = commands.SingleOrDefault(x => x.CommandType == "cutover.complete");
        if (final?.Status == CloudSyncOutboxStatus.Acknowledged)
        {
            // Nothing has been written yet; finishing takes priority over stopping once the cloud
            // has applied the final step.
            tx.Rollback();
            return _cutover.Finish(window.SnapshotId);
        }
        if (commands.Any(x => x.Status == CloudSyncOutboxStatus.InFlight))
        {
            tx.Rollback();
            // Refuses without changing anything while any command is marked Sending.
            return Result.Fail("A checkpoint request is still in flight. Wait a moment and try again.");
        }
        // Only Pending commands change; Failed, Rejected and Applied ones keep their state.
        foreach (var pending in commands.Where(x => x.Status == CloudSyncOutboxStatus.Pending))
        {
            pending.Status = CloudSyncOutboxStatus.Superseded;
            pending.LastErrorCode = AbandonedErrorCode;
            pending.NextAttemptAtUtc = null;
            pending.ModifiedAt = _clock.UtcNow;
            pending.ModifiedBy = _context.CurrentUser?.Username;
        }
        // Committed before _cutover.Abandon runs, which happens outside this transaction.
        db.SaveChanges();
        tx.Commit();
        return _cutover.Abandon();
    }

    private static IQueryable<CloudSyncOutboxMessage> Commands(BillingDbContext db, Guid snapshotId)
    {
        // The "N" format writes the Guid as 32 hex digits without hyphens; with the colon, it
        // matches only AggregateIds that belong to this snapshot.
        var prefix = $"{snapshotId:N}:";
        return db.CloudSyncOutboxMessages.Where(x =>
            x.AggregateType == "CloudCutover"
            && x.AggregateId.StartsWith(prefix));
    }
}
