/*
 * Builds one cloud status record for the desktop from three sources: the confirmed or pending firm
 * link, this device's registration row in the local database, and the stored session for the
 * link's origin, firm and device. Control returns early when there is no confirmed link or when
 * the device identity cannot be read. Otherwise the device id is obtained first, because both the
 * registration lookup and the session queries are keyed on it. Each call opens and disposes its
 * own database context, so nothing is cached between calls.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

/// <summary>
/// Desktop-side reading of the cloud link state. 
/// Two sources do not agree by design: the protected session says whether a 
/// valid sign-in is even present for this device, while the device catalogue row 
/// is refreshed only by a bootstrap — so a session can be valid without ever 
/// having been bootstrapped, and vice versa.
/// </summary>
public sealed class CloudAccountService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly CloudFirmLinkService _links;
    private readonly CloudSessionManager _sessions;
    private readonly IDeviceIdentityProvider _identity;
    private readonly CloudDesktopAuthority? _authority;

    public CloudAccountService(
        IDbContextFactory<BillingDbContext> factory,
        CloudFirmLinkService links,
        CloudSessionManager sessions,
        IDeviceIdentityProvider identity,
        CloudDesktopAuthority? authority = null)
    {
        _factory = factory;
        _links = links;
        _sessions = sessions;
        _identity = identity;
        _authority = authority;
    }

    public CloudAccountStatus Status()
    {
        var binding = _links.Current();

        // No confirmed firm yet. A half-finished link still counts as "setup incomplete",
        // not "no account".
        if (binding == null)
        {
            // A pending link supplies name, origin and last contact only; account, device code and
            // lease are looked up solely for a confirmed binding.
            var pending = _links.Pending();
            if (pending == null)
            {
                return new CloudAccountStatus(
                    CloudConnectionState.NotLinked, null, null, null, null, null, null, null);
            }

            return new CloudAccountStatus(
                CloudConnectionState.SetupIncomplete,
                pending.CloudDisplayName,
                pending.CloudOrigin,
                null,
                null,
                null,
                pending.LastContactServerUtc,
                "Cloud setup was interrupted. Sign in again to finish it safely.");
        }

        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception ex) when (
            ex is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            return new CloudAccountStatus(
                CloudConnectionState.SessionExpired,
                binding.CloudDisplayName,
                binding.CloudOrigin,
                null,
                null,
                null,
                binding.LastContactServerUtc,
                "This installation's device identity could not be read.");
        }

        string? deviceCode = null;
        DateTime? leaseExpiresUtc = null;
        using (var db = _factory.CreateDbContext())
        {
            // This is a read-only query, and SingleOrDefault throws if more than one row shares
            // this device id. When no row exists, device code and lease stay null and the rest of
            // the status is still returned.
            var registration = db.CloudDeviceRegistrations
                .AsNoTracking()
                .SingleOrDefault(x => x.DeviceId == deviceId);
            if (registration != null)
            {
                deviceCode = registration.DeviceCode;
                leaseExpiresUtc = registration.OfflineLeaseExpiresAtUtc;
            }
        }

        var account = _sessions.AccountIdentifier(
            binding.CloudOrigin, binding.CloudFirmId, deviceId);

        // Arm order matters: the guarded Available case must come before the plain one, or a live
        // access token would never yield LinkedSessionReady. Every state other than Available,
        // including unlisted ones, maps to SessionExpired and differs only in its message.
        var (state, detail) = _sessions.StateOf(
            binding.CloudOrigin, binding.CloudFirmId, deviceId) switch
        {
            CloudSessionState.Available when _sessions.HasLiveAccessToken =>
                (CloudConnectionState.LinkedSessionReady,
                    "The cloud session is ready. Last contact is shown below; this is not a live connection test."),
            CloudSessionState.Available =>
                (CloudConnectionState.LinkedNotChecked,
                    "Signed in, but this app has not contacted the cloud since it started."),
            CloudSessionState.Uncertain =>
                (CloudConnectionState.SessionExpired,
                    "A sign-in was interrupted. Sign in again to be safe — nothing was lost."),
            CloudSessionState.Expired =>
                (CloudConnectionState.SessionExpired,
                    "The cloud sign-in has expired."),
            CloudSessionState.Damaged =>
                (CloudConnectionState.SessionExpired,
                    "The saved cloud sign-in could not be read on this Windows account."),
            _ =>
                (CloudConnectionState.SessionExpired,
                    "Sign in to the cloud account again."),
        };

        // Only this path passes the authority's current value; the earlier returns leave that
        // argument out, and it is null when no authority was supplied.
        return new CloudAccountStatus(
            state,
            binding.CloudDisplayName,
            binding.CloudOrigin,
            account,
            deviceCode,
            leaseExpiresUtc,
            binding.LastContactServerUtc,
            detail,
            _authority?.Current());
    }
}
