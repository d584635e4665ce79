/*
 * Keeps a device's cloud session. Refresh tokens persist through ICloudSessionStore, while the
 * current bearer and the origin, firm and device it belongs to live in memory under _stateLock.
 * Adopt stores a newly issued session. AccessTokenAsync returns the cached bearer while more than
 * RenewBefore remains; otherwise it refreshes behind a one-slot semaphore, saves the rotated
 * refresh token, and clears the stored session only on a permanent failure that still refers to
 * the session it read. _sessionRevision lets a waiting caller see whether Adopt, a refresh or
 * SignOutLocally changed the session meanwhile.
 */
using System.IO;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Immutable status for display. DesktopAccess defaults to null, so callers without that
/// information can omit it.
/// </summary>
public sealed record CloudAccountStatus(
    CloudConnectionState State,
    string CloudDisplayName,
    string CloudOrigin,
    string AccountIdentifier,
    string DeviceCode,
    DateTime? LeaseExpiresAtUtc,
    DateTime? LastContactServerUtc,
    string Detail,
    CloudDesktopAccess? DesktopAccess = null);

/// <summary>
/// Holds at most one cached bearer at a time. A bearer is only returned when its origin, firm and
/// device all match the caller's, so switching firms on one instance forces a refresh.
/// </summary>
public sealed class CloudSessionManager
{
    private readonly ICloudSessionStore _store;
    private readonly IBusinessClock _clock;
    /// <summary>
    /// Optional. When it is null, RememberSubscription returns at once and no subscription snapshot
    /// is ever written.
    /// </summary>
    private readonly ICloudSubscriptionSnapshotStore? _snapshots;

    /// <summary>
    /// Bumped at the start of every mutation. An async operation captures the value it started under and compares it
    /// before reusing the cached bearer: a revision that has moved on means the operation lost a race with Adopt or
    /// SignOutLocally.
    /// </summary>
    private long _sessionRevision;

    /// <summary>Set for the duration of a refresh request. Lets StateOf tell the UI "working" instead of
    /// "needs sign-in" while the stored session is still Uncertain.</summary>
    private string? _refreshingKey;

    // One process-local refresh gate. Token requests remain one request per caller, but concurrent requests share a
    // current bearer if one is already valid and coalesce refreshes if the first one finds it expired.
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Guards the bearer, its expiry and its identity triple. Adopt, the successful refresh and
    /// SignOutLocally also bump the revision and write the store while holding it.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// The bearer and its expiry belong to the triple of _origin, _firmId and _deviceId. A default
    /// expiry makes every freshness check fail.
    /// </summary>
    private string? _accessToken;
    private DateTime _accessExpiresAtUtc;
    private string? _origin;
    private Guid _firmId;
    private Guid _deviceId;

    public CloudSessionManager(
        ICloudSessionStore store,
        IBusinessClock clock,
        ICloudSubscriptionSnapshotStore? snapshots = null)
    {
        _store = store;
        _clock = clock;
        _snapshots = snapshots;
    }

    /// <summary>Best-effort: the snapshot is an offline aid, and failing to write it must never fail
    /// the login or refresh that produced it.</summary>
    private void RememberSubscription(
        string origin,
        Guid cloudFirmId,
        CloudTokenResponse tokens,
        string? accountIdentifier)
    {
        if (_snapshots is null)
            return;
        // When the token response yields no snapshot, From returns null and nothing is saved.
        var snapshot = CloudSubscriptionSnapshot.From(tokens, _clock.UtcNow);
        if (snapshot is null)
            return;
        // Only IOException and UnauthorizedAccessException are swallowed; any other exception from
        // Save propagates to Adopt or the refresh.
        try { _snapshots.Save(origin, cloudFirmId, snapshot with { AccountIdentifier = accountIdentifier }); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A lost snapshot costs nothing but the chance of offline work; the session is intact.
        }
    }

    /// <summary>True while an access bearer is in memory and fresh enough to present without a refresh first. Lets a
    /// caller decide to spend one cheap request fanning its firms out concurrently before doing it one at a time.</summary>
    public bool HasLiveAccessToken
    {
        get
        {
            // No origin, firm or device is compared here. With an expiry of 10:05 the bearer
            // counts as live while the clock reads before 10:03.
            lock (_stateLock)
                return _accessToken is not null && _accessExpiresAtUtc - RenewBefore > _clock.UtcNow;
        }
    }

    /// <summary>
    /// The safety window: a bearer with two minutes or less remaining is treated as expired and
    /// refreshed.
    /// </summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The role ("Owner", "Administrator"...) the in-memory bearer carries while it is live, or
    /// null when this desktop holds no live bearer or the bearer names no role.
    /// </summary>
    public string? LiveCloudRole()
    {
        string? token;
        lock (_stateLock)
            token = _accessToken is not null && _accessExpiresAtUtc - RenewBefore > _clock.UtcNow ? _accessToken : null;
        return token is null ? null : CloudStaffAdminClient.ReadAccess(token)?.Role;
    }

    /// <summary>Stores a newly issued session and makes its bearer the current one.</summary>
    public Result Adopt(
        string cloudOrigin,
        Guid cloudFirmId,
        Guid deviceId,
        string? accountIdentifier,
        CloudTokenResponse tokens)
    {
        // Every rejection happens before the lock, so a refused response leaves the store and the
        // cached bearer untouched.
        ArgumentNullException.ThrowIfNull(tokens);
        var origin = CloudFirmLinkService.NormalizeOrigin(cloudOrigin);
        if (origin is null) return Result.Fail("A valid https cloud address is required.");
        if (string.IsNullOrWhiteSpace(tokens.AccessToken) || string.IsNullOrWhiteSpace(tokens.RefreshToken))
            return Result.Fail("The cloud did not return a usable session.");

        lock (_stateLock)
        {
            // Bumped before the store write, so any AccessTokenAsync call that began earlier sees
            // a changed revision and does not reuse a bearer on that basis.
            _sessionRevision++;
            // A null account identifier is stored as an empty string.
            _store.Save(new CloudStoredSession(origin, cloudFirmId, deviceId, tokens.RefreshToken,
                tokens.RefreshTokenExpiresAtUtc.UtcDateTime, accountIdentifier ?? string.Empty));
            _origin = origin;
            _firmId = cloudFirmId;
            _deviceId = deviceId;
            _accessToken = tokens.AccessToken;
            _accessExpiresAtUtc = tokens.AccessTokenExpiresAtUtc.UtcDateTime;
            // The entitlement claims ride along on the tokens just adopted, so capturing
            // them here covers every adoption without a separate status request.
            RememberSubscription(origin, cloudFirmId, tokens, accountIdentifier);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Returns a bearer with at least the safety window remaining, refreshing it under the refresh gate when needed.
    /// </summary>
    public async Task<string?> AccessTokenAsync(string cloudOrigin, Guid cloudFirmId, Guid deviceId,
        CloudApiClient client, CancellationToken cancellationToken, bool forceRefresh = false)
    {
        var origin = CloudFirmLinkService.NormalizeOrigin(cloudOrigin);
        if (origin is null) return null;
        // The key is used only to mark an in-flight refresh for StateOf.
        var key = SessionKey(origin, cloudFirmId, deviceId);

        // Captured before any lock and before the first await, so a race with Adopt or SignOutLocally
        // can be recognised after waiting for the gate.
        var revision = Volatile.Read(ref _sessionRevision);

        // Fast path that needs no gate: a matching, fresh bearer is returned at once unless
        // forceRefresh is set.
        lock (_stateLock)
        {
            if (!forceRefresh && _origin == origin && _firmId == cloudFirmId && _deviceId == deviceId
                && _accessToken is not null && _accessExpiresAtUtc - RenewBefore > _clock.UtcNow)
                return _accessToken;
        }

        // A permanent failure only clears the stored session if it has not been replaced meanwhile.
        bool SessionReplaced(CloudSessionLookup lookup)
        {
            // The session counts as replaced when the store can no longer be read, or when the
            // session it now returns is not the very instance read before the refresh request.
            var current = _store.Read(origin, cloudFirmId, deviceId);
            return current.State == CloudSessionState.Damaged
                || !ReferenceEquals(current.Session, lookup.Session);
        }

        // The wait sits outside the try, so a cancelled wait throws without releasing a gate it
        // never acquired.
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            if (!forceRefresh && Volatile.Read(ref _sessionRevision) == revision)
            {
                lock (_stateLock)
                {
                    if (_origin == origin && _firmId == cloudFirmId && _deviceId == deviceId
                        && _accessToken is not null && _accessExpiresAtUtc - RenewBefore > _clock.UtcNow)
                        return _accessToken;
                }
            }

            lock (_stateLock)
                if (_origin == origin && _firmId == cloudFirmId && _deviceId == deviceId
                    && _accessToken is not null && (forceRefresh || _accessExpiresAtUtc - RenewBefore > _clock.UtcNow))
                    _accessToken = null;

            if (Interlocked.Read(ref _sessionRevision) == revision)
            {
                lock (_stateLock)
                {
                    if (!forceRefresh && _origin == origin && _firmId == cloudFirmId && _deviceId == deviceId
                        && _accessToken is not null && _accessExpiresAtUtc - RenewBefore > _clock.UtcNow)
                        return _accessToken;
                }
            }

            // With no stored session, for example after SignOutLocally, the method returns null
            // without contacting the cloud.
            var loaded = _store.Read(origin, cloudFirmId, deviceId);
            var session = loaded.Session;
            if (session is null) return null;

            // The matching bearer is dropped before the request, so HasLiveAccessToken and
            // fast-path callers stop handing it out while the refresh runs.
            lock (_stateLock)
            {
                if (_origin == origin && _firmId == cloudFirmId && _deviceId == deviceId)
                {
                    _accessToken = null;
                    _accessExpiresAtUtc = default;
                }
            }

            CloudRefreshResult refreshed;
            try
            {
                // Marks this session as refreshing for StateOf; the finally clears the mark even
                // when RefreshAsync throws or is cancelled.
                System.Threading.Volatile.Write(ref _refreshingKey, key);
                refreshed = await client.RefreshAsync(origin, cloudFirmId, deviceId,
                    session.RefreshToken, cancellationToken);
            }
            finally
            {
                System.Threading.Volatile.Write(ref _refreshingKey, null);
            }
            // Success counts only when the result is successful and carries a value.
            if (refreshed.Result is { Success: true, Value: not null } result)
            {
                lock (_stateLock)
                {
                    _sessionRevision++;
                    // The with expression keeps the origin, ids and account identifier of the
                    // stored session and replaces only the rotated refresh-token fields.
                    _store.Save(session with
                    {
                        RefreshToken = result.Value.RefreshToken,
                        RefreshTokenExpiresAtUtc = result.Value.RefreshTokenExpiresAtUtc.UtcDateTime,
                        SessionFamilyId = result.Value.SessionFamilyId
                    });
                    _origin = origin; _firmId = cloudFirmId; _deviceId = deviceId;
                    _accessToken = result.Value.AccessToken;
                    _accessExpiresAtUtc = result.Value.AccessTokenExpiresAtUtc.UtcDateTime;
                    System.Threading.Volatile.Write(ref _refreshingKey, null);
                    // The account identifier comes from the stored session, because a refresh
                    // response is not relied on for it.
                    RememberSubscription(origin, cloudFirmId, result.Value, session.AccountIdentifier);
                }

                return result.Value.AccessToken;
            }

            // A transient failure keeps the stored session for a later retry. A permanent one
            // clears it only if Adopt or another refresh has not replaced it meanwhile.
            if (SessionSignalPolicy.IsPermanent(refreshed.AuthenticationFailure) && !SessionReplaced(loaded))
            {
                lock (_stateLock)
                {
                    if (_origin == origin && _firmId == cloudFirmId && _deviceId == deviceId)
                        _accessToken = null;
                }
                _store.Clear(origin, cloudFirmId, deviceId);
            }
            // Every failure returns null; the caller cannot tell transient from permanent here.
            return null;
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>Removes only this local session.</summary>
    public void SignOutLocally(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
    {
        // An invalid origin still forgets the in-memory bearer, but it clears nothing in the
        // store.
        var origin = CloudFirmLinkService.NormalizeOrigin(cloudOrigin);
        lock (_stateLock)
        {
            _sessionRevision++;
            if (origin is not null) _store.Clear(origin, cloudFirmId, deviceId);
            // Monitor locks are re-entrant, so this nested lock on _stateLock is allowed. It
            // clears the bearer whichever session it belonged to.
            ForgetAccessToken();
        }
    }

    private static string SessionKey(string origin, Guid firmId, Guid deviceId)
    {
        // The origin is lower-cased, and the firm and device ids are written as 32 hex digits
        // without hyphens (format N), all joined by '|'. Origins that differ only in case
        // therefore give equal keys.
        return $"{origin.ToLowerInvariant()}|{firmId:N}|{deviceId:N}";
    }

    /// <summary>What the stored session for this origin/firm/device is, for the UI to say
    /// "working" rather than "needs sign-in" while its rolling refresh token is still good.</summary>
    public CloudSessionState StateOf(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
    {
        // An origin that does not normalize reports None without reading the store.
        var normalized = CloudFirmLinkService.NormalizeOrigin(cloudOrigin);
        if (normalized is null) return CloudSessionState.None;
        var raw = _store.Read(normalized, cloudFirmId, deviceId).State;
        // While a refresh for this session is in flight, the store still holds the slot it is
        // about to replace; report it as being worked on instead of flashing "needs sign-in".
        if (raw == CloudSessionState.Uncertain
            && System.Threading.Volatile.Read(ref _refreshingKey) == SessionKey(normalized, cloudFirmId, deviceId))
            return CloudSessionState.Available;
        return raw;
    }

    /// <summary>
    /// The account named the last time this device adopted a session for the firm, or null when
    /// there is none to read.
    /// </summary>
    public string? AccountIdentifier(string cloudOrigin, Guid cloudFirmId, Guid deviceId)
    {
        var normalized = CloudFirmLinkService.NormalizeOrigin(cloudOrigin);
        if (normalized is null) return null;
        // Null when the origin is invalid or the store holds no session. An adoption made without
        // an identifier yields an empty string instead.
        return _store.Read(normalized, cloudFirmId, deviceId).Session?.AccountIdentifier;
    }

    private void ForgetAccessToken()
    {
        // The identity triple is left in place; the default expiry alone makes every freshness
        // check fail until the next Adopt or refresh.
        lock (_stateLock)
        {
            _accessToken = null;
            _accessExpiresAtUtc = default;
        }
    }
}
