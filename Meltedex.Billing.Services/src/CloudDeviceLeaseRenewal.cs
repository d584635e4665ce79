/*
 * Decides on each call whether to renew the device's offline lease, check the firm's cloud
 * session, both, or neither, and carries out what is due. The lease end is read from the local
 * registration row and cut short by any earlier full-access grant held locally. The session
 * manager then supplies an access token, and the device-registration exchange returns the new
 * lease, which the installer stores. The link service, entitlement keeper and clock witness are
 * then told what the server said. A single-entry gate and two timestamps, one for retries and one
 * for session checks, are the only state kept between calls.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

/// <summary>
/// Keeps a linked desktop's offline lease inside its window. The lease is renewed
/// through the device-registration exchange when it is near its end, and the firm's
/// sync session is checked with the server at regular intervals in between.
/// </summary>
public sealed class CloudDeviceLeaseRenewal
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly CloudFirmLinkService _links;
    private readonly CloudSessionManager _sessions;
    private readonly CloudDeviceLeaseInstaller _leases;
    private readonly IDeviceIdentityProvider _identity;
    private readonly IDeviceCredentialProvider _credentials;
    private readonly IBusinessClock _clock;
    private readonly DesktopEntitlementKeeper? _entitlements;
    private readonly ITrustedClockWitness _clockWitness;
    private readonly Func<string, Result<CloudApiClient>> _clientFactory;
    private readonly CloudLeaseRenewalOptions _options;
    /// <summary>
    /// Admits one renewal at a time; a second caller does not wait but gets Throttled.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Starts at MinValue so the first call is never held back by the retry window.
    /// </summary>
    private DateTime _nextAttemptAfterUtc = DateTime.MinValue;

    /// <summary>
    /// Starts at MinValue so the first call always counts as a session check.
    /// </summary>
    private DateTime _nextSubscriptionCheckUtc = DateTime.MinValue;

    public CloudDeviceLeaseRenewal(
        IDbContextFactory<BillingDbContext> factory,
        CloudFirmLinkService links,
        CloudSessionManager sessions,
        CloudDeviceLeaseInstaller leases,
        IDeviceIdentityProvider identity,
        IDeviceCredentialProvider credentials,
        IBusinessClock clock,
        DesktopEntitlementKeeper? entitlements = null,
        ITrustedClockWitness? clockWitness = null,
        Func<string, Result<CloudApiClient>>? clientFactory = null,
        CloudLeaseRenewalOptions? options = null)
    {
        _factory = factory;
        _links = links;
        _sessions = sessions;
        _leases = leases;
        _identity = identity;
        _credentials = credentials;
        _clock = clock;
        _entitlements = entitlements;
        // Falls back to NoTrustedClockWitness so ServerTimeObserved can be called without a null
        // check.
        _clockWitness = clockWitness ?? new NoTrustedClockWitness();
        _clientFactory = clientFactory
            ?? (address => CloudHttpClientFactory.Create(address));
        _options = options ?? new CloudLeaseRenewalOptions();
    }

    /// <summary>
    /// Renews the lease through the device-registration exchange when it is near its end,
    /// and checks the firm's session with the server at most every fifteen minutes, or at
    /// once when <paramref name="forceCheck"/> is set.
    ///
    /// A call made while another one is running returns at once as throttled. After a
    /// failed attempt the next one waits out the retry interval unless it is forced.
    /// </summary>
    public async Task<CloudLeaseRenewalOutcome> RenewIfDueAsync(
        CancellationToken cancellationToken,
        bool forceCheck = false)
    {
        // A zero timeout makes WaitAsync return false at once when the gate is held, rather than
        // queueing the caller.
        if (!await _gate.WaitAsync(0, cancellationToken))
        {
            return CloudLeaseRenewalOutcome.Throttled;
        }

        // The finally block releases the gate on every return path, including the early ones
        // inside.
        try
        {
            var binding = _links.Current();
            if (binding is null)
            {
                return CloudLeaseRenewalOutcome.NotLinked;
            }

            Guid deviceId;
            string credential;
            try
            {
                // Reading or creating the identity and credential may touch local storage. The
                // four caught exception types end in Failed without setting the retry window, so
                // the next tick tries again.
                deviceId = _identity.GetOrCreate().DeviceId;
                credential = _credentials.GetOrCreate(binding.CloudFirmId, deviceId).Credential;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
                or PlatformNotSupportedException or InvalidOperationException)
            {
                return CloudLeaseRenewalOutcome.Failed;
            }

            var now = _clock.UtcNow;
            DateTime? expiryUtc;
            await using (var db = await _factory.CreateDbContextAsync(cancellationToken))
            {
                // SingleOrDefaultAsync gives null both when this device has no registration row
                // and when its lease column is null; either case is reported as NotLinked below.
                expiryUtc = await db.CloudDeviceRegistrations
                    .AsNoTracking()
                    .Where(x => x.DeviceId == deviceId)
                    .Select(x => x.OfflineLeaseExpiresAtUtc)
                    .SingleOrDefaultAsync(cancellationToken);
            }

            if (expiryUtc is null)
            {
                return CloudLeaseRenewalOutcome.NotLinked;
            }

            // What the lease grants locally comes first: a full-access grant held here
            // that ends sooner than the lease counts as the end of the window.
            var plan = _entitlements?.Check(
                binding.CloudOrigin,
                binding.CloudFirmId,
                deviceId,
                credential,
                new DateTimeOffset(DateTime.SpecifyKind(now, DateTimeKind.Utc), TimeSpan.Zero));
            // Shortening happens only when a keeper exists, reports a linked state, holds an
            // entitlement, and that entitlement's full access ends before the lease. For example,
            // a lease ending in ten days with full access ending in two gives a window of two
            // days.
            if (plan is not null
                && plan.State is not DesktopEntitlementState.None
                && plan.Entitlement is { } locallyHeld
                && locallyHeld.FullAccessUntilUtc.UtcDateTime < expiryUtc)
            {
                expiryUtc = locallyHeld.FullAccessUntilUtc.UtcDateTime;
            }

            // The lease counts as running out when the remaining time is at or under
            // RenewWhenLeaseEndsWithin, which also covers a lease already past its end.
            var leaseRunningOut = expiryUtc - now <= _options.RenewWhenLeaseEndsWithin;
            var subscriptionCheckDue = forceCheck || now >= _nextSubscriptionCheckUtc;

            // A forced check reaches the server on the spot. The retry interval still keeps
            // a failing server from being hit again on the next tick.
            if (!forceCheck && !subscriptionCheckDue && now < _nextAttemptAfterUtc)
            {
                return CloudLeaseRenewalOutcome.Throttled;
            }

            if (!leaseRunningOut && !subscriptionCheckDue)
            {
                return CloudLeaseRenewalOutcome.NotDue;
            }

            // A client that cannot be built for the stored origin counts as a failed attempt and
            // starts the retry window.
            var client = _clientFactory(binding.CloudOrigin);
            if (!client.Success || client.Value is not { } api)
            {
                return Failed(now);
            }

            // Asks the session manager to establish a session only when a session check is due;
            // otherwise it is asked just for a token.
            var accessToken = await _sessions.AccessTokenAsync(
                binding.CloudOrigin,
                binding.CloudFirmId,
                deviceId,
                api,
                cancellationToken,
                forceRefresh: subscriptionCheckDue);
            // The next session check is scheduled before the token is tested, so a SignInRequired
            // result also waits fifteen minutes unless forced.
            _nextSubscriptionCheckUtc = now.AddMinutes(15);
            if (accessToken is null)
            {
                return CloudLeaseRenewalOutcome.SignInRequired;
            }

            // Within the retry window, an unforced call stops here after its session check and
            // leaves the lease alone.
            if (!forceCheck && now < _nextAttemptAfterUtc)
            {
                return CloudLeaseRenewalOutcome.NotDue;
            }

            // A forced call renews even when the lease is not close to its end; an unforced call
            // renews only when it is.
            if (!leaseRunningOut && !forceCheck)
            {
                return CloudLeaseRenewalOutcome.NotDue;
            }

            var response = await api.RegisterDeviceAsync(
                accessToken,
                new DeviceRegistrationRequest(
                    deviceId,
                    Environment.MachineName,
                    credential,
                    "Desktop",
                    AcceptsFollowingYear: true,
                    MachineKey: CloudMachineKey.For(binding.CloudFirmId),
                    Capabilities: DeviceCapabilities.ThisBuild),
                cancellationToken);
            if (!response.Success || response.Value is not { } registration)
            {
                return Failed(now);
            }

            // A reply for another firm or device is rejected rather than installed, and counts as
            // a failure.
            if (registration.FirmId != binding.CloudFirmId || registration.DeviceId != deviceId)
            {
                return Failed(now);
            }

            if (!_leases.Apply(binding.CloudFirmId, deviceId, registration).Success)
            {
                return Failed(now);
            }

            // Records the server's own time as the last contact, not the local clock.
            _links.RecordContact(binding.CloudFirmId, registration.ServerUtc.UtcDateTime);

            var entitlement = _entitlements?.Keep(
                binding.CloudOrigin,
                binding.CloudFirmId,
                deviceId,
                credential,
                registration.Entitlement,
                registration.ServerUtc);

            // Server time reaches the witness before the entitlement test, so it is recorded even
            // when that test fails.
            _clockWitness.ServerTimeObserved(registration.ServerUtc.UtcDateTime);
            // An Invalid result fails the attempt only when there was an entitlement to judge,
            // either sent by the server or already held locally.
            if (entitlement?.State == DesktopEntitlementState.Invalid
                && (registration.Entitlement is not null || plan?.Entitlement is not null))
            {
                return Failed(now);
            }

            // A success also sets the retry window, so the next unforced renewal waits at least
            // RetryAfterFailure.
            _nextAttemptAfterUtc = now + _options.RetryAfterFailure;
            return CloudLeaseRenewalOutcome.Renewed;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Every failure after the client stage goes through here, so each one starts the same retry
    /// wait.
    /// </summary>
    private CloudLeaseRenewalOutcome Failed(DateTime now)
    {
        _nextAttemptAfterUtc = now + _options.RetryAfterFailure;
        return CloudLeaseRenewalOutcome.Failed;
    }
}
