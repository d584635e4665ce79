/*
 * Holds one shared CloudSyncStatus snapshot behind a lock and replaces it only through Publish,
 * which applies a change function, stores the result if it differs, and then raises Changed. The
 * flag setters each flip one field. RefreshAsync rebuilds every count and inbound field from a
 * fresh DbContext and hands them to Publish in a single change. When a link and device identity
 * resolve, the inbound fields come from the cursor, failure and deferred-event rows for that
 * scope. Any read failure other than cancellation returns the stored snapshot untouched.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
namespace Meltedex.Billing.Services;

/// <summary>
/// The one read model behind every cloud chrome signal, DB-backed and live. It answers "can this desktop
/// reach the cloud on its own, and is its data there".
///
/// Kept fresh PER OPERATION, not on a metronome. Each run that loads it — the push, the pull, a send, a
/// receipt, a verification poll, a replacement — rephrases the link's state from what that run actually
/// saw, and publishes. The push loop calls <see cref="SetRunActive"/> for its own span, which is the one
/// signal that is genuinely about a running process rather than about an outcome.
/// </summary>
public sealed class CloudSyncStatusService
{
    /// <summary>
    /// Each refresh creates and disposes its own short-lived context, so no context is held between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly CloudFirmLinkService _links;
    private readonly IDeviceIdentityProvider _identity;
    /// <summary>
    /// Every read and write of _current goes through this lock, so a flag setter and a refresh
    /// cannot overwrite each other's update.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The first publish that yields something different from Empty is the first one to fire
    /// Changed.
    /// </summary>
    private CloudSyncStatus _current = CloudSyncStatus.Empty;

    public CloudSyncStatusService(
        IDbContextFactory<BillingDbContext> factory,
        CloudFirmLinkService links,
        IDeviceIdentityProvider identity)
    {
        _factory = factory;
        _links = links;
        _identity = identity;
    }

    /// <summary>
    /// Invoked when the reading actually changes, carrying the new state. Published from the thread that
    /// made the observation — handlers must marshal to their own context before touching UI.
    /// </summary>
    public event Action<CloudSyncStatus>? Changed;

    public CloudSyncStatus Current
    {
        // Read under the same lock that Publish writes under, so callers never see a half-applied
        // change.
        get { lock (_gate) return _current; }
    }

    /// <summary>The push loop is between passes / has stopped, so "has not run yet" and "stopped" are not
    /// the same reading.</summary>
    public void SetRunActive(bool active) => Publish(x => x with { RunActive = active });

    /// <summary>The auth gate closed — a sign-in is required — or reopened.</summary>
    public void SetPausedForSignIn(bool paused) => Publish(x => x with { PausedForSignIn = paused });

    /// <summary>A send discovered the network is unreachable, or a later attempt reached the cloud.</summary>
    public void SetUnreachable(bool unreachable) => Publish(x => x with { Unreachable = unreachable });

    /// <summary>A pass found no signed-in firm or no device identity, so there was nothing to do.</summary>
    public void SetNoCredentials(bool none) => Publish(x => x with { NoCredentials = none });

    /// <summary>
    /// Recounts the outbox and reloads the last remote contact. Safe to call as often as a run wants; the
    /// event fires only when the reading actually changes. A failure here leaves the last good reading in
    /// place rather than inventing one.
    /// </summary>
    public async Task<CloudSyncStatus> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // These defaults are published as they stand when there is no inbound scope, so a refresh
        // without a link sets the inbound fields back to zero and null instead of keeping earlier
        // values.
        int pending = 0;
        int retrying = 0;
        int inFlight = 0;
        int conflicted = 0;
        int failed = 0;
        DateTime? lastContact = null;
        string? lastError = null;
        long inboundSequence = 0;
        DateTime? inboundPull = null;
        var inboundHasMore = false;
        string? inboundCode = null;
        string? inboundDetail = null;
        long? inboundStoppedAt = null;
        int waitingForUpdate = 0;

        // Cancellation is left to reach the caller; any other exception ends the refresh with the
        // previous reading.
        try
        {
            await using var ctx = await _factory.CreateDbContextAsync(cancellationToken);
            // Pending rows are split by AttemptCount: 0 means the row is still waiting for its
            // first send, and anything higher is a retry. For example, a Pending row with
            // AttemptCount 2 counts under retrying, not pending.
            pending = await ctx.CloudSyncOutboxMessages
                .CountAsync(x => x.Status == CloudSyncOutboxStatus.Pending && x.AttemptCount == 0, cancellationToken);
            retrying = await ctx.CloudSyncOutboxMessages
                .CountAsync(x => x.Status == CloudSyncOutboxStatus.Pending && x.AttemptCount > 0, cancellationToken);
            inFlight = await ctx.CloudSyncOutboxMessages
                .CountAsync(x => x.Status == CloudSyncOutboxStatus.InFlight, cancellationToken);
            conflicted = await ctx.CloudSyncOutboxMessages
                .CountAsync(x => x.Status == CloudSyncOutboxStatus.Conflict, cancellationToken);
            failed = await ctx.CloudSyncOutboxMessages
                .CountAsync(x => x.Status == CloudSyncOutboxStatus.Failed, cancellationToken);

            // Uses the newest acknowledgment time across the outbox as the last successful
            // contact; it is null if no row has ever been acknowledged.
            lastContact = await ctx.CloudSyncOutboxMessages
                .AsNoTracking()
                .Where(x => x.AcknowledgedAtUtc != null)
                .OrderByDescending(x => x.AcknowledgedAtUtc)
                .Select(x => x.AcknowledgedAtUtc)
                .FirstOrDefaultAsync(cancellationToken);

            // Takes the code from the most recently attempted row that still carries one, so it
            // stays until that row's LastErrorCode is cleared or the row is removed.
            lastError = await ctx.CloudSyncOutboxMessages
                .AsNoTracking()
                .Where(x => x.LastErrorCode != null)
                .OrderByDescending(x => x.LastAttemptAtUtc)
                .Select(x => x.LastErrorCode)
                .FirstOrDefaultAsync(cancellationToken);

            // The inbound side, from the real stop/resume anchor — never the outbox's watermark, which
            // is about what this device sent. Scoped to the same identity the pull client keys on, so we
            // describe the firm/device this desktop is actually reading for; if there isn't one the
            // inbound reading stays at its honest zero rather than borrowing some other scope.
            var scope = InboundScope();
            // A null scope skips all three inbound queries.
            if (scope is { } key)
            {
                var (firmId, deviceId) = key;
                var cursor = await ctx.CloudPullCursors
                    .AsNoTracking()
                    .Where(x => x.CloudFirmId == firmId && x.DeviceId == deviceId)
                    .Select(x => new { x.LastAppliedSequence, x.LastPullAtUtc, x.LastPageHadMore })
                    .FirstOrDefaultAsync(cancellationToken);
                // Without a cursor row, the sequence stays 0, the pull time stays null and HasMore
                // stays false.
                if (cursor != null)
                {
                    inboundSequence = cursor.LastAppliedSequence;
                    inboundPull = cursor.LastPullAtUtc;
                    inboundHasMore = cursor.LastPageHadMore;
                }

                // Same ordering the desktop uses to name the stop when several rows are active.
                var stop = await ctx.CloudInboundFailures
                    .AsNoTracking()
                    .Where(x => x.ResolvedAtUtc == null && x.CloudFirmId == firmId && x.DeviceId == deviceId)
                    .OrderByDescending(x => x.FailedAtUtc)
                    .Select(x => new { x.Code, x.Detail, x.Sequence })
                    .FirstOrDefaultAsync(cancellationToken);
                // Only the newest unresolved failure is reported; older unresolved rows for the
                // same scope are not counted.
                if (stop != null)
                {
                    inboundCode = stop.Code;
                    inboundDetail = stop.Detail;
                    inboundStoppedAt = stop.Sequence;
                }

                // Filtered by firm only, unlike the cursor and failure queries, which also match
                // the device.
                waitingForUpdate = await ctx.CloudInboundDeferredEvents
                    .AsNoTracking()
                    .CountAsync(x => x.CloudFirmId == firmId, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Telemetry must never take the caller down. Nulling the last-known reading here would blank
            // the operator's only recovery context — so keep it.
            return Current;
        }

        // Every field is replaced in one Publish, so Changed fires at most once per refresh.
        // RunActive, PausedForSignIn, Unreachable and NoCredentials are carried over by the with
        // expression.
        return Publish(x => x with
        {
            Pending = pending,
            Retrying = retrying,
            InFlight = inFlight,
            Conflicted = conflicted,
            Failed = failed,
            LastSuccessfulContactUtc = lastContact,
            LastErrorCode = lastError,
            InboundSequence = inboundSequence,
            InboundLastPullAtUtc = inboundPull,
            InboundHasMore = inboundHasMore,
            InboundFailureCode = inboundCode,
            InboundFailureDetail = inboundDetail,
            InboundFailureSequence = inboundStoppedAt,
            InboundWaitingForUpdate = waitingForUpdate,
        });
    }

    /// <summary>
    /// Which inbound cursor this desktop is read against, or null when there is no current link — the
    /// same shape <c>CloudPullClient.ScopeKey</c> derives, so the two cannot quietly key on different
    /// devices.
    /// </summary>
    private (Guid CloudFirmId, Guid DeviceId)? InboundScope()
    {
        // Any exception from the link lookup or the identity provider counts as no scope, so the
        // inbound reading falls back to zero rather than failing the refresh.
        try
        {
            var link = _links.Current();
            if (link is null) return null;

            // GetOrCreate may be called on every refresh, and an empty device id is treated the
            // same as having no link.
            var deviceId = _identity.GetOrCreate().DeviceId;
            return deviceId != Guid.Empty ? (link.CloudFirmId, deviceId) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Applies the change to the stored snapshot under the lock and returns whichever value ends up
    /// stored.
    /// </summary>
    private CloudSyncStatus Publish(Func<CloudSyncStatus, CloudSyncStatus> change)
    {
        CloudSyncStatus next;
        lock (_gate)
        {
            next = change(_current);
            // This equality check is what suppresses repeated events, for example
            // SetUnreachable(true) called twice fires only once.
            if (next == _current)
            {
                return _current; // nothing changed, so nothing should repaint
            }
            // The swap happens inside the lock, so two concurrent publishes apply one after the
            // other and neither change is lost.
            _current = next;
        }

        // Fired outside the lock so a rebinding handler cannot deadlock against a later refresh, and
        // guarded so presentation can never break the writer that observed the change.
        try { Changed?.Invoke(next); }
        catch (Exception) { /* telemetry must not throw */ }

        // Returns the new snapshot even when a handler threw, because handler exceptions are
        // swallowed before this point.
        return next;
    }
}
