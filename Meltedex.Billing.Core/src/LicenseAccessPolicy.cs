/*
 * Turns an activation key into an access status in a fixed order: signature, binding and shape
 * through OfflineLicense.Inspect, then a trial issue-date check, expiry parsing, clock-rollback
 * detection and finally a calendar-date comparison. Failures before the rollback check give
 * Blocked with no payload, while a rollback gives Blocked but keeps the payload and expiry. A key
 * with no expiry is Active, an unexpired key is Active with its days left, and an expired key drops
 * to ReadOnlyGrace rather than Blocked. LicenseAccessStatus carries the result and derives its
 * start, read-only and reminder flags from the mode.
 */
namespace Meltedex.Billing.Core;

/// <summary>
/// Pure, testable policy that turns a verified license payload into what the
/// app is allowed to do. No I/O, no clock, no registry, no DI — callers pass
/// time and the public key in, so the policy is deterministic and reusable.
/// </summary>
public static class LicenseAccessPolicy
{
    /// <summary>
    /// Active-mode statuses with this many days or fewer remaining set ShouldRemind; for example,
    /// DaysRemaining 15 reminds and 16 does not.
    /// </summary>
    public const int ReminderDays = 15;

    /// <summary>
    /// How far the clock can go backwards before the license is blocked.
    /// Six hours tolerates DST and a rare real-world backwards-only clock
    /// adjustment, while still catching the common rollback-by-hours/days.
    /// A manual date rewind beyond this becomes
    /// <see cref="LicenseAccessMode.Blocked"/> with
    /// <see cref="LicenseAccessStatus.ClockRollbackDetected"/> set.
    /// </summary>
    public static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromHours(6);

    /// <summary>Convenience overload for a single trusted public key.</summary>
    public static LicenseAccessStatus Evaluate(
        string key,
        string machineId,
        string publicKeyPem,
        DateTime utcNow,
        DateTime? lastTrustedUtc = null)
        => Evaluate(key, machineId, [publicKeyPem], utcNow, lastTrustedUtc);

    /// <summary>
    /// Every supplied key is treated as a licence signer and there are no trial signers, so a
    /// trial-signed key fails here as having an invalid signature.
    /// </summary>
    public static LicenseAccessStatus Evaluate(
        string key,
        string machineId,
        IEnumerable<string> trustedPublicKeyPems,
        DateTime utcNow,
        DateTime? lastTrustedUtc = null)
        => Evaluate(key, machineId, trustedPublicKeyPems, [], utcNow, lastTrustedUtc);

    public static LicenseAccessStatus Evaluate(
        string key,
        string machineId,
        IEnumerable<string> licencePublicKeyPems,
        IEnumerable<string> trialPublicKeyPems,
        DateTime utcNow,
        DateTime? lastTrustedUtc = null)
    {
        // Inspect ignores calendar expiry, so an expired but authentic key gets past this point
        // and reaches the grace branch below.
        var validation = OfflineLicense.Inspect(key, machineId, licencePublicKeyPems, trialPublicKeyPems);
        if (!validation.IsValid)
        {
            return new LicenseAccessStatus(LicenseAccessMode.Blocked, null, null, 0, validation.Error);
        }

        var payload = validation.License!;
        // Only trial-signed keys get the issue-date check, and the last trusted time is passed
        // along to it as well.
        if (validation.SignerRole == LicenseSignerRole.Trial &&
            OfflineTrialTerms.IssuedInFuture(payload, utcNow, lastTrustedUtc))
        {
            return new LicenseAccessStatus(
                LicenseAccessMode.Blocked,
                null,
                null,
                0,
                OfflineLicense.TrialIssuedInFutureMessage);
        }

        DateOnly? expiresOn = null;
        if (!string.IsNullOrWhiteSpace(payload.ExpiresOn))
        {
            // An expiry that is present but not exactly in yyyy-MM-dd form blocks the key; only
            // null, empty or whitespace counts as no expiry.
            if (!DateOnly.TryParseExact(payload.ExpiresOn, "yyyy-MM-dd", out var parsed))
            {
                return new LicenseAccessStatus(
                    LicenseAccessMode.Blocked, null, null, 0,
                    "The activation key has an invalid expiry date.");
            }

            expiresOn = parsed;
        }

        // No expiry is a perpetual license — always full access.
        if (expiresOn is null)
        {
            // DaysRemaining is set to int.MaxValue, and because ExpiresOn is null, ShouldRemind
            // stays false for this status.
            return new LicenseAccessStatus(LicenseAccessMode.Active, payload, null, int.MaxValue, null);
        }

        // Normalize the wall clock to UTC before converting to a date so the
        // caller is not forced to pass a UTC-kind value.
        var nowUtc = utcNow.Kind == DateTimeKind.Utc ? utcNow : utcNow.ToUniversalTime();

        // System clock behind the last trusted time — blocked before comparing
        // dates. This prevents a backdated machine from appearing to have time
        // remaining. ClockRollbackTolerance absorbs small clock adjustments.
        var trusted = lastTrustedUtc is null
            ? (DateTime?)null
            : lastTrustedUtc.Value.Kind == DateTimeKind.Utc
                ? lastTrustedUtc.Value
                : lastTrustedUtc.Value.ToUniversalTime();
        // Example: if the last trusted time is 12:00 UTC and the computer shows 07:00 UTC, it is
        // five hours behind, inside the six-hour tolerance, so evaluation continues; at 05:59 it
        // is blocked. This check runs after the no-expiry return, so keys without expiry are never
        // blocked for rollback.
        if (trusted is not null && nowUtc < trusted.Value - ClockRollbackTolerance)
        {
            return new LicenseAccessStatus(
                LicenseAccessMode.Blocked,
                payload,
                expiresOn,
                0,
                "The computer clock is earlier than the last trusted app time. " +
                $"Computer: {nowUtc:dd-MM-yyyy HH:mm} UTC; last trusted: {trusted:dd-MM-yyyy HH:mm} UTC. " +
                "Correct the Windows date and time, then reopen Meltedex Billing.",
                ClockRollbackDetected: true);
        }

        // Compare calendar dates, not timestamps. An activation valid through
        // 31-05-2026 must remain fully valid during the 31-05-2026 calendar
        // day. UTC is only used as the stable date basis for the computer on
        // which the application is running.
        var todayUtc = DateOnly.FromDateTime(nowUtc);

        // Example: an expiry ten days after today gives DaysRemaining 10; on the expiry day itself
        // DaysRemaining is 0 and the mode is still Active.
        if (todayUtc <= expiresOn.Value)
        {
            var daysLeft = expiresOn.Value.DayNumber - todayUtc.DayNumber;
            return new LicenseAccessStatus(LicenseAccessMode.Active, payload, expiresOn, daysLeft, null);
        }

        // From the day after expiry onward, the payload stays attached and DaysRemaining is 0, so
        // CanStart is true but LicenseRuntime.CanWrite is false.
        return new LicenseAccessStatus(
            LicenseAccessMode.ReadOnlyGrace,
            payload,
            expiresOn,
            0,
            $"This activation expired on {expiresOn:dd-MM-yyyy}. Your books remain available to view and export; renew to make new entries.");
    }
}

/// <summary>
/// Outcome of evaluating an activation key: access mode, expiry and the
/// number of days remaining.
/// </summary>
public sealed record LicenseAccessStatus(
    LicenseAccessMode Mode,
    LicensePayload? License,
    DateOnly? ExpiresOn,
    int DaysRemaining,
    string? Error,
    bool ClockRollbackDetected = false,
    LicenseAuthority Authority = LicenseAuthority.OfflineLicence)
{
    /// <summary>
    /// Both Active and ReadOnlyGrace can start; only Blocked cannot.
    /// </summary>
    public bool CanStart => Mode != LicenseAccessMode.Blocked;

    public bool IsReadOnly => Mode == LicenseAccessMode.ReadOnlyGrace;

    /// <summary>
    /// True when access is governed by a cloud subscription rather than the
    /// offline grace / renewal-reminder contract.
    /// </summary>
    public bool IsCloudSubscription => Authority == LicenseAuthority.Cloud;

    /// <summary>
    /// True while the remaining window is inside the reminder period.
    /// </summary>
    public bool ShouldRemind =>
        ExpiresOn is not null &&
        (Mode == LicenseAccessMode.ReadOnlyGrace ||
         (Mode == LicenseAccessMode.Active && DaysRemaining <= LicenseAccessPolicy.ReminderDays));
}

/// <summary>What an evaluated key allows: full use, read-only after expiry, nothing, or a
/// provisional status while an activation is pending.</summary>
public enum LicenseAccessMode
{
    Blocked,
    Active,
    ReadOnlyGrace,
    New
}

/// <summary>Which authority the access status comes from.</summary>
public enum LicenseAuthority
{
    OfflineLicence,
    Cloud,
    Missing
}
