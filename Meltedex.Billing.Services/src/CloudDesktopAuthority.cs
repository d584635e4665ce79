/*
 * Decides whether a cloud-linked desktop gets full, read-only or expired access and folds that
 * result into a licence status. Current reads the firm link, moves "now" forward to the last
 * server contact if that is later, and resolves the device id and credential. It then uses a held
 * entitlement check when one applies, and otherwise falls back to the offline lease expiry stored
 * in the database. Both paths go through RestrictToSubscription, which can only downgrade Full.
 * Compose converts the outcome into an Active or ReadOnly status with a remaining-day count.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

/// <summary>The desktop's OWN observation of its cloud lease: full, read-only
/// or expired. Derived each evaluation from the signed entitlement or the lease
/// stamps the desktop already mirrors; no background task.</summary>
public sealed class CloudDesktopAuthority
{
    /// <summary>The one-reason read-only message — the exact sentence every
    /// read-only surface shows, so one calm reason, never four alerts.</summary>
    public const string ReadOnlyMessage =
        "Cannot save changes. Connect to the internet and open Cloud Account to check access. Your saved data is safe.";

    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly CloudFirmLinkService _links;
    private readonly IDeviceIdentityProvider _identity;
    private readonly IDeviceCredentialProvider _credentials;
    private readonly IBusinessClock _clock;
    /// <summary>
    /// Optional; when null the entitlement check is skipped and every linked evaluation uses the
    /// stored lease stamp.
    /// </summary>
    private readonly DesktopEntitlementKeeper? _entitlements;
    /// <summary>
    /// Optional; when null RestrictToSubscription has no snapshot and returns the access unchanged.
    /// </summary>
    private readonly ICloudSubscriptionSnapshotStore? _subscriptions;

    public CloudDesktopAuthority(
        IDbContextFactory<BillingDbContext> factory,
        CloudFirmLinkService links,
        IDeviceIdentityProvider identity,
        IDeviceCredentialProvider credentials,
        IBusinessClock clock,
        DesktopEntitlementKeeper? entitlements = null,
        ICloudSubscriptionSnapshotStore? subscriptions = null)
    {
        _factory = factory;
        _links = links;
        _identity = identity;
        _credentials = credentials;
        _clock = clock;
        _entitlements = entitlements;
        _subscriptions = subscriptions;
    }

    /// <summary>The window after the last cloud-stamped lease expiry during which
    /// the desktop is read-only rather than expired.</summary>
    public static readonly TimeSpan LeaseReadOnlyWindow = TimeSpan.FromDays(7);

    /// <summary>Observe the current cloud lease state. Not cloud-linked → NotCloudLinked
    /// (the local rules stand). The effective "now" is max(real clock, the last
    /// server contact time) — clock tampering back cannot unlock past a cloud expiry.</summary>
    public CloudDesktopAccess Current()
    {
        var link = _links.Current();
        if (link is null)
        {
            return CloudDesktopAccess.NotCloudLinked;
        }

        // SpecifyKind only relabels the clock value as UTC; it does not convert it, so the clock
        // is assumed to already report UTC.
        var now = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
        // Using the later of clock and last contact means setting the clock back cannot move "now"
        // before a time the server has already confirmed.
        if (link.LastContactServerUtc is { } lastContact && lastContact > now)
        {
            now = DateTime.SpecifyKind(lastContact, DateTimeKind.Utc);
        }

        // The signed, origin-bound desktop entitlement takes precedence
        // over the mirrored lease stamps.
        Guid deviceId;
        string credential;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
            credential = _credentials.GetOrCreate(link.CloudFirmId, deviceId).Credential;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            // If the device identity or credential cannot be read, the result is Expired with no
            // dates, which Compose reports as ReadOnly with 0 days; other exception types
            // propagate.
            return new CloudDesktopAccess(CloudDesktopAccessState.Expired, CloudDesktopAccessSource.None, null, null);
        }

        if (_entitlements is not null)
        {
            var check = _entitlements.Check(link.CloudOrigin, link.CloudFirmId, deviceId, credential, now);
            // A None state or a missing entitlement falls through to the lease path; any held
            // state other than Full or ReadOnly maps to Expired.
            if (check.State != DesktopEntitlementState.None && check.Entitlement is { } entitlement)
            {
                var state = check.State switch
                {
                    DesktopEntitlementState.Full => CloudDesktopAccessState.Full,
                    DesktopEntitlementState.ReadOnly => CloudDesktopAccessState.ReadOnly,
                    _ => CloudDesktopAccessState.Expired,
                };
                return RestrictToSubscription(new CloudDesktopAccess(
                    state, CloudDesktopAccessSource.Entitlement,
                    entitlement.FullAccessUntilUtc.UtcDateTime,
                    entitlement.ReadOnlyUntilUtc.UtcDateTime), link, now);
            }
        }

        // Pre-D binding (no held entitlement): fall back to the mirrored lease stamps.
        DateTime? stamp;
        try
        {
            // SingleOrDefault gives null when no row exists, and throws InvalidOperationException
            // on duplicates, which the catch also turns into null and so Expired.
            using var context = _factory.CreateDbContext();
            // registrations intentionally key only the singleton DeviceId; the firm is the link above.
            stamp = context.CloudDeviceRegistrations
                .AsNoTracking()
                .Where(r => r.DeviceId == deviceId)
                .Select(r => r.OfflineLeaseExpiresAtUtc)
                .SingleOrDefault();
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            stamp = null;
        }

        if (stamp is null)
        {
            return new CloudDesktopAccess(CloudDesktopAccessState.Expired, CloudDesktopAccessSource.None, null, null);
        }

        var fullUntil = stamp.Value;
        // With lease stamp T: before T is Full, from T until T plus 7 days is ReadOnly, and at or
        // after T plus 7 days is Expired, because both comparisons are strict.
        var readOnlyUntil = fullUntil + LeaseReadOnlyWindow;
        var tier = now < fullUntil ? CloudDesktopAccessState.Full
            : now < readOnlyUntil ? CloudDesktopAccessState.ReadOnly
            : CloudDesktopAccessState.Expired;
        var access = new CloudDesktopAccess(tier, CloudDesktopAccessSource.Lease, fullUntil, readOnlyUntil);
        return RestrictToSubscription(access, link, now);
    }

    /// <summary>Subscription evidence only restricts cloud Full: a read-only or closed
    /// subscription, or one whose end date has passed, turns Full into read-only
    /// until the subscription's own read-only deadline.</summary>
    private CloudDesktopAccess RestrictToSubscription(CloudDesktopAccess access, CloudFirmBinding binding, DateTime now)
    {
        var snapshot = _subscriptions?.Read(binding.CloudOrigin, binding.CloudFirmId);
        // Only Full is narrowed; ReadOnly and Expired results, or a missing snapshot, pass through
        // untouched.
        if (snapshot is null || access.State != CloudDesktopAccessState.Full)
        {
            return access;
        }

        // Matching ignores case; any other Access value, including null, leaves the subscription
        // not read-only.
        var isReadOnly = string.Equals(snapshot.Access, "ReadOnly", StringComparison.OrdinalIgnoreCase)
            || string.Equals(snapshot.Access, "Closed", StringComparison.OrdinalIgnoreCase);
        var fullUntil = access.FullAccessUntilUtc;
        // A paid subscription's own end date is authoritative: an expired subscription
        // stops Full immediately, never waiting for an offline lease to run out days
        // later.
        if (snapshot.EndsAtUtc is { } subscriptionEnd
            && (fullUntil is null || subscriptionEnd < fullUntil))
        {
            // The earlier deadline wins, e.g. a lease running to day 20 and a subscription ending
            // on day 12 give day 12.
            fullUntil = subscriptionEnd;
        }
        // Full survives only when the subscription is not read-only and the deadline is still
        // ahead; a deadline equal to now counts as reached.
        if (!isReadOnly && !(fullUntil is { } end && end <= now))
        {
            return access with { FullAccessUntilUtc = fullUntil };
        }
        // A read-only subscription whose deadline is still ahead reports now as the end of full
        // access; otherwise the deadline that has already passed is kept.
        var restricted = isReadOnly && (fullUntil is null || fullUntil > now) ? now : fullUntil;
        return new CloudDesktopAccess(
            CloudDesktopAccessState.ReadOnly, CloudDesktopAccessSource.Subscription,
            restricted, snapshot.ReadOnlyUntilUtc);
    }

    /// <summary>Fold the current cloud access into the given license status.</summary>
    public LicenseAccessStatus Apply(LicenseAccessStatus licence)
    {
        // Days are counted from the raw clock, not from the contact-adjusted now that Current uses
        // for the tier.
        return Compose(licence, Current(), _clock.UtcNow);
    }

    /// <summary>Fold the cloud lease into a decorated license status: Full
    /// within the lease carries its remaining days; otherwise the state becomes
    /// read-only with the days left until ReadOnlyUntilUtc and the one message. A
    /// desktop that has not onlined refuses mutation but keeps reading.</summary>
    public static LicenseAccessStatus Compose(LicenseAccessStatus licence, CloudDesktopAccess cloud, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(licence);
        ArgumentNullException.ThrowIfNull(cloud);
        if (cloud.State == CloudDesktopAccessState.NotCloudLinked)
        {
            return licence;
        }

        // Full counts down to FullAccessUntilUtc; ReadOnly and Expired both count down to
        // ReadOnlyUntilUtc.
        var until = cloud.State == CloudDesktopAccessState.Full
            ? cloud.FullAccessUntilUtc
            : cloud.ReadOnlyUntilUtc;
        // Rounds up partial days, e.g. 1.2 days left gives 2; a deadline that is null or already
        // passed gives 0.
        var days = until is { } d && d > nowUtc
            ? (int)Math.Ceiling((d - nowUtc).TotalDays)
            : 0;

        // Expired is not separate here: it yields ReadOnly mode with the message, and once the
        // read-only deadline has passed it shows 0 days.
        return cloud.State == CloudDesktopAccessState.Full
            ? new LicenseAccessStatus(LicenseAccessMode.Active, licence.License, null, days, null, false, LicenseAuthority.Cloud)
            : new LicenseAccessStatus(LicenseAccessMode.ReadOnlyGrace, licence.License, null, days, ReadOnlyMessage, false, LicenseAuthority.Cloud);
    }
}
