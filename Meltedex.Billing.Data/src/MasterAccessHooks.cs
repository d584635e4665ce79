/*
 * Provides two extension points for master write sessions: a before-save hook with a no-op
 * default, and one shared transaction interceptor that forwards each commit or rollback of a
 * save's transaction to the context. Contexts other than BillingDbContext are ignored. The sync
 * and async paths report the same outcome.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

// Trusted-master access paths: the delta hook a master write session integrates
// through, and the committed-transaction signal the delta outbox acknowledges on.
// Both default to no-ops so a private mirror, the converter, and an import behave
// exactly as before.

namespace Meltedex.Billing.Data;

/// <summary>
/// Hook a trusted-master write session integrates through to record tracked
/// ledger changes for the delta outbox. Called once before each save commits,
/// while the changeset is still full; a master run, and only a master run,
/// installs an implementation. The desktop, the converter and every private
/// mirror leave the hook unset.
/// </summary>
public interface IMasterDeltaWriteHook
{
    void BeforeSave(BillingDbContext db);

    /// <summary>
    /// Called after a save whose shared transaction just committed. The
    /// write-ahead owner acknowledges any outbox rows it has supplied: the
    /// commit is what made those changes, and their provenance sentinel, real,
    /// so nothing before then may be trimmed. Defaults to doing nothing.
    /// </summary>
    void OutboxCommitted()
    {
    }
}

/// <summary>
/// The default hook: BeforeSave does nothing, and OutboxCommitted keeps the interface's empty
/// default body.
/// </summary>
public sealed class NoMasterDeltaWriteHook : IMasterDeltaWriteHook
{
    public void BeforeSave(BillingDbContext db) { }
}

/// <summary>
/// Observes commit and rollback of the database transaction a context save runs
/// in, so delta-outbox acknowledgement can key off the committed transaction
/// instead of a provider-dependent connection-enlistment signal. SaveChanges
/// cannot be the commit point: EF Core owns its transaction when none is
/// supplied.
/// </summary>
internal sealed class OutboxCommitInterceptor : DbTransactionInterceptor
{
    /// <summary>
    /// One stateless instance, so the same object can be registered on every context.
    /// </summary>
    public static readonly OutboxCommitInterceptor Instance = new();

    /// <summary>
    /// A commit passes true to TransactionEnded; a null or non-billing context turns the call into
    /// a no-op through the conditional access.
    /// </summary>
    public override void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData)
        => (eventData.Context as BillingDbContext)?.TransactionEnded(true);

    public override Task TransactionCommittedAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        (eventData.Context as BillingDbContext)?.TransactionEnded(true);
        // The work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// A rollback passes false, so the context can tell discarded saves from committed ones.
    /// </summary>
    public override void TransactionRolledBack(DbTransaction transaction, TransactionEndEventData eventData)
        => (eventData.Context as BillingDbContext)?.TransactionEnded(false);

    public override Task TransactionRolledBackAsync(DbTransaction transaction, TransactionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        (eventData.Context as BillingDbContext)?.TransactionEnded(false);
        return Task.CompletedTask;
    }
}
