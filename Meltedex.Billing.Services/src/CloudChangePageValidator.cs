/*
 * Checks one pulled page of changes before anything else uses it, and returns the first failure
 * code it finds. It first checks the cursor and row count. It then walks the events in order,
 * requiring each sequence number to follow the previous one, non-empty ids, a UTC timestamp, and a
 * payload hash equal to one rebuilt through CloudSyncCommandFingerprint.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Defensive boundary for an HTTP pull response. Every delivered event must
/// extend the requested cursor contiguously and retain the exact canonical
/// command body.
/// </summary>
public static class CloudChangePageValidator
{
    public static Result Validate(SyncChangesResponse? page, long requestedAfter)
    {
        if (requestedAfter < 0)
        {
            return Result.Fail("pull.cursor-invalid");
        }
        if (page?.Events is null)
        {
            return Result.Fail("pull.response-empty");
        }
        // Pages over 200 rows are refused, the same upper bound the HTTP transport puts on limit.
        if (page.Events.Count > 200)
        {
            return Result.Fail("pull.rows-exceeded");
        }

        var expected = requestedAfter;
        if (page.ReservedThrough is { } reservedThrough)
        {
            // A reserved position is accepted only on the very first pull and only at 1. Sequences
            // then have to start at 2.
            if (requestedAfter != 0 || reservedThrough != 1)
            {
                return Result.Fail("pull.reserved-invalid");
            }
            expected = reservedThrough;
        }

        // An empty page is valid only if the cursor stays where it was and HasMore is false. An
        // empty page with HasMore set could never move the cursor.
        if (page.Events.Count == 0)
        {
            if (page.NextCursor != expected)
            {
                return Result.Fail("pull.cursor-mismatch");
            }
            return page.HasMore ? Result.Fail("pull.empty-page-stalled") : Result.Ok();
        }

        var next = expected;
        foreach (var change in page.Events)
        {
            // Each sequence must be exactly one more than the last, so after 10 the events 11, 12,
            // 13 pass and 11, 13 fails. The MaxValue check stops next + 1 from overflowing.
            if (next == long.MaxValue || change.Sequence != next + 1)
            {
                return Result.Fail("pull.sequence-gap");
            }
            next = change.Sequence;

            if (string.IsNullOrWhiteSpace(change.CommandType)
                || change.CommandType.Length > 80)
            {
                return Result.Fail("pull.command-invalid");
            }
            if (change.OperationId == Guid.Empty
                || change.OriginDeviceId == Guid.Empty)
            {
                return Result.Fail("pull.identity-invalid");
            }
            // AppliedAtUtc must carry a zero offset, so server times with any other offset are
            // refused.
            if (change.AppliedAtUtc.Offset != TimeSpan.Zero)
            {
                return Result.Fail("pull.server-time-invalid");
            }

            var fingerprint = CloudSyncCommandFingerprint.Create(new CloudSyncCommand(
                change.OperationId,
                change.OriginDeviceId,
                change.CommandType,
                change.AggregateType,
                change.AggregateId,
                change.Payload.GetRawText()));
            if (!fingerprint.Success)
            {
                return Result.Fail("pull.fingerprint-invalid");
            }

            // Re-deriving the hash rejects payloads whose bytes no longer
            // match the hash the server delivered.
            if (!string.Equals(
                    fingerprint.Value.PayloadSha256,
                    change.PayloadSha256,
                    StringComparison.Ordinal))
            {
                return Result.Fail("pull.payload-hash-mismatch");
            }
        }

        // The returned cursor must equal the last sequence checked, which is 13 in the example
        // above.
        return page.NextCursor == next
            ? Result.Ok()
            : Result.Fail("pull.cursor-mismatch");
    }
}
