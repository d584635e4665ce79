/*
 * Runs one outbound sync round at a time: stale in-flight rows are returned to pending, the oldest
 * due pending rows are claimed up to the command and byte limits, and the batch goes out in a
 * single upload. The answer is then applied row by row in a fresh context. Every step uses its own
 * short-lived context from the factory, so rows move between steps only through their persisted
 * Status, AttemptCount and attempt timestamps. Any failure or missing answer leaves the row
 * pending with a jittered backoff, so a later round can claim it again.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Bounded outbound cloud-sync dispatcher. Due commands are claimed
/// oldest-first, the (bounded) batch is uploaded in one transport request,
/// and the acknowledgements are applied back to the claimed rows.
///
/// A per-process gate serializes dispatchers. Transport failures are
/// persisted as backoff on the claimed rows; rows still inside their
/// persisted backoff window are skipped when claiming.
/// </summary>
public sealed class CloudSyncDispatcher
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly IBusinessClock _clock;
    private readonly ICloudSyncTransport _transport;
    private readonly CloudSyncDispatchOptions _options;
    /// <summary>
    /// Returns a sample that RetryDelay clamps to [0, 1]; it can be injected so that delays are
    /// repeatable.
    /// </summary>
    private readonly Func<double> _jitterSource;
    /// <summary>
    /// Holds at most one DispatchOnceAsync call in its work at a time on this instance; it does not
    /// coordinate with other instances or with other processes that share the store.
    /// </summary>
    private readonly SemaphoreSlim _dispatchGate = new(1, 1);

    public CloudSyncDispatcher(
        IDbContextFactory<BillingDbContext> factory,
        IBusinessClock clock,
        ICloudSyncTransport transport,
        CloudSyncDispatchOptions? options = null,
        Func<double>? jitterSource = null)
    {
        _factory = factory;
        _clock = clock;
        _transport = transport;
        // Normalized is applied once here, so every later read of _options (batch limits, stale
        // cutoff, delays) sees values that have already been adjusted.
        _options = (options ?? new CloudSyncDispatchOptions()).Normalized();
        // Random.Shared.NextDouble yields values in [0, 1), so the default jitter never removes
        // the full JitterFraction.
        _jitterSource = jitterSource ?? Random.Shared.NextDouble;
    }

    public CloudSyncDispatchOptions Options => _options;

    /// <summary>
    /// Exponential backoff for <paramref name="attemptCount"/> (1-based):
    /// <c>BaseRetryDelay * 2^(attemptCount - 1)</c>, capped at
    /// <c>MaxRetryDelay</c> and minus a jitter taken from
    /// <paramref name="jitterSample"/> in <c>[0, 1]</c> scaled by
    /// <c>JitterFraction</c>. Unbounded attempt counts cannot overflow.
    /// </summary>
    public static TimeSpan RetryDelay(int attemptCount, CloudSyncDispatchOptions options, double jitterSample)
    {
        // The method is public and static, so it normalizes again for callers that pass raw
        // options.
        options = options.Normalized();
        // An attemptCount of zero or less falls back to exponent 0, and anything above 21 stays at
        // 2^20. Because of this, Math.Pow never grows without bound.
        var exponent = Math.Clamp(attemptCount - 1, 0, 20);
        var grown = options.BaseRetryDelay.TotalMilliseconds * Math.Pow(2d, exponent);
        var full = Math.Min(grown, options.MaxRetryDelay.TotalMilliseconds);
        // Example: with a base of 2000 ms, a cap of 5000 ms, attempt 3, a JitterFraction of 0.2
        // and a sample of 0.5, the grown delay is 8000 ms, capped to 5000 ms, minus 500 ms, giving
        // 4500 ms.
        var jitterMs = full * options.JitterFraction * Math.Clamp(jitterSample, 0d, 1d);
        return TimeSpan.FromMilliseconds(full - jitterMs);
    }

    public async Task<CloudSyncDispatchReport> DispatchOnceAsync(CancellationToken cancellationToken = default)
    {
        // The gate is released only when WaitAsync actually succeeded. A cancelled wait must not
        // release, or the count would rise above one.
        var entered = false;
        try
        {
            await _dispatchGate.WaitAsync(cancellationToken);
            entered = true;
            return await DispatchCoreAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new CloudSyncDispatchReport(0, 0, 0, 0, 0, 0, 0, 0, 0,
                CloudSyncTransportFailure.None, null, Cancelled: true);
        }
        finally
        {
            if (entered)
            {
                _dispatchGate.Release();
            }
        }
    }

    private async Task<CloudSyncDispatchReport> DispatchCoreAsync(CancellationToken cancellationToken)
    {
        // Recovery runs before claiming and leaves rows due at once, so rows freed here can be
        // claimed in the same round. Recovery is limited to MaxCommandsPerBatch rows per round.
        var recovered = await RecoverStaleInFlightAsync(cancellationToken);
        var batch = await ClaimNextBatchAsync(cancellationToken);

        // An empty claim (nothing due, a lost claim race, or an oversized first row) skips the
        // transport call entirely.
        if (batch.Commands.Count == 0)
        {
            return new CloudSyncDispatchReport(recovered, 0, 0, 0, 0, 0, 0, 0, 0,
                CloudSyncTransportFailure.None, null, Cancelled: false);
        }

        // Transport failures are persisted as backoff and reported; only an
        // actual host cancellation ends the round, distinctly flagged.
        CloudSyncUploadResult result;
        try
        {
            result = await _transport.UploadAsync(batch, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Rows claimed for this batch stay InFlight, with AttemptCount already raised. They
            // become claimable again only after RecoverStaleInFlightAsync sees them past
            // StaleInFlightAfter.
            return new CloudSyncDispatchReport(recovered, batch.Commands.Count, 0, 0, 0, 0, 0, 1,
                batch.EncodedBytes, CloudSyncTransportFailure.None, null, Cancelled: true);
        }
        catch (Exception exception)
        {
            // A TaskCanceledException reaches this catch only when the caller's token was not
            // cancelled, such as an HTTP client timeout, and Classify maps it to Timeout.
            var classified = Classify(exception);
            result = CloudSyncUploadResult.Failed(classified, null) with
            {
                FailureCode = CloudSyncErrorCodes.For(classified)
            };
        }

        // Reports retrying rows after applying the response (the policy is
        // just-applied Retryable rows plus unacknowledged rows).
        return await ApplyResultAsync(batch, result) with
        {
            RecoveredStale = recovered,
            Sent = batch.Commands.Count,
            TransportCalls = 1,
            EncodedBytes = batch.EncodedBytes
        };
    }

    /// <summary>
    /// Any exception type not listed is reported as a Protocol failure.
    /// </summary>
    private static CloudSyncTransportFailure Classify(Exception exception) => exception switch
    {
        TimeoutException or TaskCanceledException => CloudSyncTransportFailure.Timeout,
        HttpRequestException or IOException => CloudSyncTransportFailure.Network,
        _ => CloudSyncTransportFailure.Protocol
    };

    /// <summary>
    /// Clears persisted backoff windows so the next dispatch retries
    /// immediately. Returns the number of rows updated.
    /// </summary>
    public async Task<int> ClearBackoffAsync(CancellationToken cancellationToken = default)
    {
        var now = _clock.UtcNow;
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        // Only Pending rows whose backoff lies in the future are touched. Failed, Conflict and
        // InFlight rows keep their state.
        var waiting = await db.CloudSyncOutboxMessages
            .Where(x => x.Status == CloudSyncOutboxStatus.Pending &&
                        x.NextAttemptAtUtc != null && x.NextAttemptAtUtc > now)
            .ToListAsync(cancellationToken);
        if (waiting.Count == 0)
        {
            return 0;
        }

        foreach (var row in waiting)
        {
            row.NextAttemptAtUtc = null;
        }

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // On an optimistic-concurrency conflict it reports zero rows changed instead of
            // throwing.
            return 0;
        }

        return waiting.Count;
    }

    private async Task<int> RecoverStaleInFlightAsync(CancellationToken cancellationToken)
    {
        // A row counts as stale when its last claim is at least StaleInFlightAfter old, or when it
        // has no claim time at all.
        var cutoff = _clock.UtcNow - _options.StaleInFlightAfter;
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var stale = await db.CloudSyncOutboxMessages
            .Where(x => x.Status == CloudSyncOutboxStatus.InFlight &&
                        (x.LastAttemptAtUtc == null || x.LastAttemptAtUtc <= cutoff))
            .OrderBy(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .Take(_options.MaxCommandsPerBatch)
            .ToListAsync(cancellationToken);
        if (stale.Count == 0)
        {
            return 0;
        }

        // AttemptCount is kept, so the next failure of a recovered row continues the exponential
        // backoff instead of restarting it.
        foreach (var row in stale)
        {
            row.Status = CloudSyncOutboxStatus.Pending;
            row.NextAttemptAtUtc = null;
            row.LastErrorCode = "dispatch.stale";
        }

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrent update wins, and this round reports nothing recovered.
            return 0;
        }

        return stale.Count;
    }

    private async Task<CloudSyncUploadBatch> ClaimNextBatchAsync(CancellationToken cancellationToken)
    {
        // The empty encoding is computed once and reused for every early return, giving a batch
        // with no commands.
        var empty = CloudSyncWireCodec.Encode(Array.Empty<CloudSyncUploadItem>());
        await using var db = await _factory.CreateDbContextAsync(cancellationToken);
        var now = _clock.UtcNow;

        // Shortlist outside the claim, from a small projection of the payload
        // length so the encoded batch size stays bounded.
        var due = await db.CloudSyncOutboxMessages.AsNoTracking()
            .Where(x => x.Status == CloudSyncOutboxStatus.Pending &&
                        (x.NextAttemptAtUtc == null || x.NextAttemptAtUtc <= now))
            .OrderBy(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .Select(x => new { x.Id, PayloadLength = x.PayloadJson.Length })
            .Take(_options.MaxCommandsPerBatch)
            .ToListAsync(cancellationToken);
        if (due.Count == 0)
        {
            return empty;
        }

        var shortlist = new List<int>();
        var projected = 0L;
        foreach (var row in due)
        {
            // Each row's estimate adds a fixed 1024 bytes of overhead to its payload length. The
            // first row is always admitted, even when it alone exceeds the limit.
            var estimate = row.PayloadLength + 1024;
            // Example: with a 10000-byte limit and payloads of 4000 and 4000 characters, the
            // estimates are 5024 each. The second would bring the total to 10048, so the shortlist
            // stops at one row.
            if (shortlist.Count > 0 && projected + estimate > _options.MaxEncodedBytesPerBatch)
            {
                break;
            }

            shortlist.Add(row.Id);
            projected += estimate;
        }

        // The shortlisted rows are reloaded with tracking, because the claim must modify them.
        // Their state may have changed since the untracked query.
        var candidates = await db.CloudSyncOutboxMessages
            .Where(x => shortlist.Contains(x.Id))
            .OrderBy(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .ToListAsync(cancellationToken);

        // Claim oldest-first; stop if adding a command would push the encoded
        // request over the byte bound, so every claimed command is uploaded.
        var claimed = new List<CloudSyncUploadItem>();
        var batch = empty;
        foreach (var row in candidates)
        {
            // This re-check skips rows that another worker claimed or rescheduled between the two
            // queries.
            if (row.Status != CloudSyncOutboxStatus.Pending ||
                (row.NextAttemptAtUtc != null && row.NextAttemptAtUtc > now))
            {
                continue;
            }

            claimed.Add(new CloudSyncUploadItem(
                row.OperationId, row.DeviceId, row.CommandType,
                row.AggregateType, row.AggregateId, row.PayloadJson, row.PayloadSha256));
            // The whole claimed list is re-encoded after each addition, so the size check uses the
            // real encoded length, not the estimate.
            var encoded = CloudSyncWireCodec.Encode(claimed);
            if (encoded.EncodedBytes > _options.MaxEncodedBytesPerBatch)
            {
                claimed.RemoveAt(claimed.Count - 1);
                // A row that cannot fit even alone is failed permanently. The round then ends
                // empty, and the next round moves on to the rows behind it.
                if (claimed.Count == 0)
                {
                    row.Status = CloudSyncOutboxStatus.Failed;
                    row.NextAttemptAtUtc = null;
                    row.LastErrorCode = "dispatch.too-large";
                    await db.SaveChangesAsync(cancellationToken);
                    return empty;
                }

                break;
            }

            row.Status = CloudSyncOutboxStatus.InFlight;
            // The attempt is counted at claim time. Retry therefore sees the count including this
            // attempt, and the first failure gets the base delay.
            row.AttemptCount += 1;
            row.LastAttemptAtUtc = now;
            row.NextAttemptAtUtc = null;
            // batch always holds the encoding of the last list that fit, so the returned batch
            // matches exactly the rows marked InFlight.
            batch = encoded;
        }

        if (claimed.Count == 0)
        {
            return empty;
        }

        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Another worker won an optimistic claim race; return an empty
            // batch rather than aborting the round.
            return empty;
        }

        return batch;
    }

    private async Task<CloudSyncDispatchReport> ApplyResultAsync(
        CloudSyncUploadBatch batch,
        CloudSyncUploadResult result)
    {
        var now = _clock.UtcNow;

        var sentIds = batch.Commands.Select(x => x.OperationId).ToList();
        // CancellationToken.None is used so that the outcome of an upload that already happened is
        // always written, even if the host is shutting down.
        await using var db = await _factory.CreateDbContextAsync(CancellationToken.None);
        // Only rows that are still InFlight are updated. A row that is no longer InFlight by now
        // is left alone, and its answer counts as ignored.
        var rows = await db.CloudSyncOutboxMessages
            .Where(x => sentIds.Contains(x.OperationId) && x.Status == CloudSyncOutboxStatus.InFlight)
            .ToListAsync(CancellationToken.None);

        if (!result.Delivered)
        {
            // A code supplied by the transport takes precedence over the generic code for the
            // failure kind, and both are sanitized before storage.
            var code = CloudSyncErrorCodes.Sanitize(
                result.FailureCode ?? CloudSyncErrorCodes.For(result.Failure));
            foreach (var row in rows)
            {
                Retry(row, now, code);
            }

            var retryingAll = rows.Count;
            await db.SaveChangesAsync(CancellationToken.None);
            return new CloudSyncDispatchReport(
                0, 0, 0, 0, 0, retryingAll, 0, 0, 0, result.Failure, code, false);
        }

        var byOperation = rows.ToDictionary(x => x.OperationId);
        var acknowledged = 0;
        var conflicted = 0;
        var failed = 0;
        var retrying = 0;
        var ignored = 0;
        // Tracks answered operations, so that a repeated acknowledgement is ignored and the first
        // one received decides the row.
        var seen = new HashSet<Guid>();

        foreach (var ack in result.Acknowledgements)
        {
            if (!byOperation.TryGetValue(ack.OperationId, out var row) ||
                !seen.Add(ack.OperationId))
            {
                ignored++;
                continue;
            }

            switch (ack.Outcome)
            {
                case CloudSyncAcknowledgementOutcome.Accepted:
                // The server treats a Duplicate as already applied, so it finalizes the row the
                // same way Accepted does.
                case CloudSyncAcknowledgementOutcome.Duplicate:
                    row.Status = CloudSyncOutboxStatus.Acknowledged;
                    row.AcknowledgedAtUtc = ack.ServerUtc.UtcDateTime;
                    row.AcknowledgedServerVersion = ack.ServerVersion?.Value;
                    row.NextAttemptAtUtc = null;
                    row.LastErrorCode = null;
                    acknowledged++;
                    // When the acknowledgement's error code yields a local date,
                    // RecordIfLockedAsync receives this same context, before the single
                    // SaveChangesAsync below.
                    if (CloudLateLockedEntry.TryReadAcknowledgement(ack.ErrorCode, out var localDate))
                    {
                        await CloudLateLockedEntry.RecordIfLockedAsync(
                            db, row.CommandType, row.PayloadJson, row.AggregateId,
                            row.OperationId, row.DeviceId, ack.ServerUtc, _clock.Now,
                            Environment.MachineName, CancellationToken.None, localDate);
                    }
                    break;
                case CloudSyncAcknowledgementOutcome.Retryable:
                    Retry(row, now, CloudSyncErrorCodes.Sanitize(ack.ErrorCode ?? "retryable"));
                    retrying++;
                    break;
                case CloudSyncAcknowledgementOutcome.Conflict:
                    // Not retried locally; there is no silent rebase.
                    row.Status = CloudSyncOutboxStatus.Conflict;
                    row.NextAttemptAtUtc = null;
                    row.LastErrorCode = CloudSyncErrorCodes.Sanitize(ack.ErrorCode ?? "conflict");
                    conflicted++;
                    break;
                // Any other outcome, including values added later to the enum, fails the row
                // permanently.
                default:
                    row.Status = CloudSyncOutboxStatus.Failed;
                    row.NextAttemptAtUtc = null;
                    row.LastErrorCode = CloudSyncErrorCodes.Sanitize(ack.ErrorCode ?? "rejected");
                    failed++;
                    break;
            }
        }

        // Sent rows that the server never mentioned are treated as retryable rather than lost.
        foreach (var row in rows.Where(x => !seen.Contains(x.OperationId)))
        {
            Retry(row, now, "ack.missing");
            retrying++;
        }

        await db.SaveChangesAsync(CancellationToken.None);
        return new CloudSyncDispatchReport(
            0, 0, acknowledged, conflicted, failed, retrying, ignored, 0, 0,
            CloudSyncTransportFailure.None, null, false);
    }

    private void Retry(CloudSyncOutboxMessage row, DateTime now, string code)
    {
        row.Status = CloudSyncOutboxStatus.Pending;
        // Example: a row on its second attempt, with a base of 2000 ms and a jitter sample of 0,
        // becomes due 4000 ms after now.
        row.NextAttemptAtUtc = now + RetryDelay(row.AttemptCount, _options, _jitterSource());
        row.LastErrorCode = code;
    }
}
