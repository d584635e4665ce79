/*
 * Checks a cloud address, signs in, links the open company to a cloud firm by registering this PC,
 * and signs out again. CompleteLinkAsync validates the input with Describe, refuses a binding that
 * points elsewhere, prepares the device id and credential, registers the device, and passes the
 * response to FinishLink. FinishLink repeats the same checks because it is public and can be
 * called on its own. It then begins the binding, applies the lease, adopts the session and
 * activates the firm, in that order, stopping at the first failure. SignOutAsync clears the local
 * session and raises the sync signal even when the remote logout fails.
 */
using System.Text.RegularExpressions;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Links the open company to a cloud firm: checks the cloud, signs in, registers this PC
/// and signs out again.
/// </summary>
public sealed class CloudLinkService
{
    private readonly CloudFirmLinkService _links;
    private readonly CloudSessionManager _sessions;
    private readonly CloudDeviceLeaseInstaller _leases;
    private readonly IDeviceIdentityProvider _identity;
    private readonly IDeviceCredentialProvider _credentials;
    private readonly IExecutionContext _context;
    private readonly ICloudSyncSignal _syncSignal;
    /// <summary>
    /// Turns a cloud address into a client, or into a failure whose Error text is passed straight
    /// back to the user.
    /// </summary>
    private readonly Func<string, Result<CloudApiClient>> _clientFactory;
    /// <summary>
    /// May be null. FinishLink calls it with ?. so that, without a keeper, no entitlement is kept.
    /// </summary>
    private readonly DesktopEntitlementKeeper? _entitlements;
    private readonly ITrustedClockWitness _clockWitness;

    public CloudLinkService(
        CloudFirmLinkService links,
        CloudSessionManager sessions,
        CloudDeviceLeaseInstaller leases,
        IDeviceIdentityProvider identity,
        IDeviceCredentialProvider credentials,
        IExecutionContext context,
        Func<string, Result<CloudApiClient>>? clientFactory = null,
        ICloudSyncSignal? syncSignal = null,
        DesktopEntitlementKeeper? entitlements = null,
        ITrustedClockWitness? clockWitness = null)
    {
        _links = links;
        _sessions = sessions;
        _leases = leases;
        _identity = identity;
        _credentials = credentials;
        _context = context;
        // The no-op signal and clock witness fill null arguments, so later code calls them without
        // null checks.
        _syncSignal = syncSignal ?? new NoCloudSyncSignal();
        // By default every client is built with the interactive timeout.
        _clientFactory = clientFactory ?? (addr => CloudHttpClientFactory.Create(addr, CloudHttpClientFactory.InteractiveTimeout));
        _entitlements = entitlements;
        _clockWitness = clockWitness ?? new NoTrustedClockWitness();
    }

    /// <summary>
    /// Checks that a cloud address is reachable and accepting sign-ins, and returns its
    /// advertised capabilities.
    /// </summary>
    public async Task<Result<CloudCapabilities>> CheckAsync(string cloudAddress, CancellationToken cancellationToken = default)
    {
        // A factory failure, such as an address that cannot be used, returns its own error. A
        // failed health call is worded through Describe(CloudApiFailure).
        var clientResult = _clientFactory(cloudAddress);
        if (!clientResult.Success || clientResult.Value is null)
            return Result<CloudCapabilities>.Fail(clientResult.Error);
        var response = await clientResult.Value.HealthAsync(cancellationToken);
        if (!response.Success || response.Value is null)
            return Result<CloudCapabilities>.Fail(Describe(response.Failure));
        // A reachable cloud with authentication turned off still counts as a failure.
        if (!response.Value.Capabilities.AuthenticationEnabled)
            return Result<CloudCapabilities>.Fail("That cloud address is reachable but not accepting sign-ins yet.");
        return Result<CloudCapabilities>.Ok(response.Value.Capabilities);
    }

    /// <summary>Signs in without disturbing the current firm binding.</summary>
    public async Task<Result<CloudSignInResult>> SignInAsync(
        string cloudAddress,
        string accountIdentifier,
        string password,
        Guid? firmId = null,
        CancellationToken cancellationToken = default)
    {
        // Only this method applies the CanLink gate. SignInForLocalLoginAsync skips it but
        // requires a firm id.
        if (!_links.CanLink())
            return Result<CloudSignInResult>.Fail("Only an administrator signed in on this PC can set up the cloud account.");
        return await CloudSignIn.SignInAsync(_clientFactory, _identity, cloudAddress, accountIdentifier, password, firmId, cancellationToken);
    }

    /// <summary>
    /// Signs in to a known cloud firm for a local login, without the administrator check.
    /// </summary>
    public Task<Result<CloudSignInResult>> SignInForLocalLoginAsync(
        string cloudAddress,
        string accountIdentifier,
        string password,
        Guid firmId,
        CancellationToken cancellationToken = default)
    {
        return CloudSignIn.SignInAsync(_clientFactory, _identity, cloudAddress, accountIdentifier, password, firmId, cancellationToken);
    }

    /// <summary>
    /// The outcome word ends the message: "registered" gives "Nothing was registered." A blank
    /// display name falls back to the generic wording.
    /// </summary>
    private static string DifferentFirm(CloudFirmBinding existing, string outcome)
    {
        if (!string.IsNullOrWhiteSpace(existing.CloudDisplayName))
            return $"This PC keeps the books of {existing.CloudDisplayName.Trim()}, and that account belongs to a different firm. " +
                   $"Sign in with the owner account of {existing.CloudDisplayName.Trim()}. Nothing was {outcome}.";
        return $"This PC's books belong to a different cloud firm. Sign in with that firm's owner account. Nothing was {outcome}.";
    }

    /// <summary>
    /// The checks run in order: address, open company, then firm choice. The normalized origin
    /// returned here, not the raw address, is what later comparisons and clients use.
    /// </summary>
    public Result<CloudLinkConfirmation> Describe(string cloudAddress, CloudFirmChoice choice)
    {
        var origin = CloudFirmLinkService.NormalizeOrigin(cloudAddress);
        if (origin is null)
            return Result<CloudLinkConfirmation>.Fail("A valid https cloud address is required.");
        if (_context.CurrentCompany is not { } company)
            return Result<CloudLinkConfirmation>.Fail("Open a company before linking it to the cloud.");
        // This also guards a null choice, so callers read choice.FirmId only after Describe
        // succeeds.
        if (choice is null || choice.FirmId == Guid.Empty)
            return Result<CloudLinkConfirmation>.Fail("Choose the cloud firm to link.");
        return Result<CloudLinkConfirmation>.Ok(new CloudLinkConfirmation(company.Name, company.Gstin, choice.FirmId, choice.DisplayName, origin));
    }

    /// <summary>
    /// Registers this PC with the cloud for the chosen firm, then finishes the link.
    /// A binding to another firm, cloud or company is refused before anything is registered.
    /// </summary>
    public async Task<Result<CloudAccountStatus>> CompleteLinkAsync(
        string cloudAddress,
        CloudFirmChoice choice,
        string accountIdentifier,
        CloudTokenResponse tokens,
        CancellationToken cancellationToken = default)
    {
        var described = Describe(cloudAddress, choice);
        if (!described.Success)
            return Result<CloudAccountStatus>.Fail(described.Error);
        var origin = described.Value!.CloudOrigin;

        // A current binding is preferred over a pending one, and either one blocks a mismatched
        // link.
        var existing = _links.Current() ?? _links.Pending();
        // The link is refused if the firm id, the origin (compared case-insensitively) or the
        // linked company differs. If all three match, linking again goes ahead. CurrentCompany is
        // known to be non-null here because Describe succeeded.
        if (existing is not null &&
            (existing.CloudFirmId != choice.FirmId ||
             !string.Equals(existing.CloudOrigin, origin, StringComparison.OrdinalIgnoreCase) ||
             existing.LinkedCompanyId != _context.CurrentCompany!.Id))
            return Result<CloudAccountStatus>.Fail(DifferentFirm(existing, "registered"));

        // The client is built from the normalized origin, not the address as typed.
        var clientResult = _clientFactory(origin);
        if (!clientResult.Success || clientResult.Value is null)
            return Result<CloudAccountStatus>.Fail(clientResult.Error);

        // The device id and credential are prepared before any network call. The credential is
        // tied to both the firm and this device.
        Guid deviceId;
        string credential;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
            credential = _credentials.GetOrCreate(choice.FirmId, deviceId).Credential;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            // Only these exception types become a failure result. Any other exception propagates
            // to the caller.
            return Result<CloudAccountStatus>.Fail("This installation's protected cloud credential could not be prepared.");
        }
        var attached = await clientResult.Value.RegisterDeviceAsync(
            tokens.AccessToken,
            new DeviceRegistrationRequest(
                deviceId,
                Environment.MachineName,
                credential,
                "Desktop",
                true,
                CloudMachineKey.For(choice.FirmId),
                null,
                DeviceCapabilities.ThisBuild),
            cancellationToken);
        // A refusal or an empty response is turned into a repair hint by
        // DescribeRegistrationRefusal.
        if (!attached.Success || attached.Value is null)
            return Result<CloudAccountStatus>.Fail(DescribeRegistrationRefusal(attached));

        // The registration response goes to FinishLink, which checks it against the firm and
        // device sent here.
        return FinishLink(cloudAddress, choice, accountIdentifier, tokens, deviceId, credential, attached.Value);
    }

    /// <summary>Names the most likely repair, then quotes the raw error code.</summary>
    internal static string DescribeRegistrationRefusal(CloudApiResult<DeviceRegistrationResponse> result)
    {
        // Known error codes are matched first. An unknown code with an authentication failure gets
        // its own message, and everything else falls back to the generic failure wording.
        var message = result.ErrorCode switch
        {
            "device_revoked" => "This PC was removed from your Meltedex Cloud account. An owner can add it again under Devices on tradobilling.com, then sign in here.",
            "invalid_device_credential" => "This PC's cloud key no longer matches the one on record - usually after Windows was reinstalled or the app's data folder was replaced. An owner must remove this PC under Devices on tradobilling.com, then sign in here again.",
            "device_limit_reached" => "Your plan's device limit is reached. Remove a device you no longer use on tradobilling.com, then try again.",
            "device_replaced" => "Another PC has taken this one's place in your Meltedex Cloud account. Use that PC from now on. This PC keeps sending the bills it made for a few more days, then stops.",
            "replaced_device_unavailable" => "The PC you chose was already removed or replaced. Sign in again to see the current list.",
            "replaced_device_kind_mismatch" => "A PC can only take the place of another PC, not a phone.",
            "device_registration_forbidden" => "Only the owner or an administrator can add a PC. Sign in with the owner's mobile number.",
            "product_not_entitled" => "Your Meltedex Cloud plan does not include the desktop app. Choose a plan that includes it on tradobilling.com.",
            "device_kind_mismatch" or "device_kind_required" => "This PC is registered as a different kind of installation. Update Meltedex Billing, then sign in again.",
            "device_session_mismatch" => "The sign-in did not match this PC. Sign in again from this PC.",
            _ when result.Failure == CloudApiFailure.Authentication => "Your password was accepted, but the cloud would not let this account use this firm right now. Check the subscription and your access on tradobilling.com.",
            _ => Describe(result.Failure),
        };
        // ErrorCode comes from the response body: only a plain code is quoted.
        var code = result.ErrorCode;
        // Only 1 to 48 lowercase letters or underscores are appended. For example,
        // "device_limit_reached" is quoted, while a null code, "Device-Revoked" or a 60-character
        // code leaves the message alone.
        return code is not null && Regex.IsMatch(code, @"^[a-z_]{1,48}$")
            ? message + " (" + code + ")"
            : message;
    }

    /// <summary>
    /// Finishes linking after the device registration succeeded: starts the binding, applies
    /// the device lease, adopts the session, activates the firm and keeps the entitlement.
    /// </summary>
    public Result<CloudAccountStatus> FinishLink(
        string cloudAddress,
        CloudFirmChoice choice,
        string accountIdentifier,
        CloudTokenResponse tokens,
        Guid deviceId,
        string credential,
        DeviceRegistrationResponse registration)
    {
        // A null registration is a caller error, so it throws instead of returning a failed
        // result.
        ArgumentNullException.ThrowIfNull(registration);
        var described = Describe(cloudAddress, choice);
        if (!described.Success)
            return Result<CloudAccountStatus>.Fail(described.Error);
        var origin = described.Value!.CloudOrigin;

        // Same binding check as in CompleteLinkAsync, reported as "linked" because this method can
        // be reached directly.
        var existing = _links.Current() ?? _links.Pending();
        if (existing is not null &&
            (existing.CloudFirmId != choice.FirmId ||
             !string.Equals(existing.CloudOrigin, origin, StringComparison.OrdinalIgnoreCase) ||
             existing.LinkedCompanyId != _context.CurrentCompany!.Id))
            return Result<CloudAccountStatus>.Fail(DifferentFirm(existing, "linked"));

        // A lease for any other firm or device is refused before any local state changes.
        if (registration.FirmId != choice.FirmId || registration.DeviceId != deviceId)
            return Result<CloudAccountStatus>.Fail("The cloud returned a device lease for a different firm. Nothing was linked.");

        // Each later step runs only if the one before it succeeded.
        var begun = _links.Begin(choice.FirmId, origin, choice.DisplayName);
        if (!begun.Success)
            return Result<CloudAccountStatus>.Fail(begun.Error);

        var leased = _leases.Apply(choice.FirmId, deviceId, registration);
        if (!leased.Success)
            return Result<CloudAccountStatus>.Fail(leased.Error);

        // Saving the session can throw storage, permission or cryptography errors. These become a
        // message asking for a retry.
        try
        {
            var adopted = _sessions.Adopt(origin, choice.FirmId, deviceId, accountIdentifier, tokens);
            if (!adopted.Success)
                return Result<CloudAccountStatus>.Fail(adopted.Error);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or PlatformNotSupportedException)
        {
            return Result<CloudAccountStatus>.Fail("The protected cloud sign-in could not be saved on this Windows account. Retry sign-in.");
        }

        // Activation comes only after the lease and session are in place.
        var activated = _links.Activate(choice.FirmId);
        if (!activated.Success)
            return Result<CloudAccountStatus>.Fail(activated.Error);

        // The server's time, not the local clock, is recorded here and passed to the clock
        // witness.
        _links.RecordContact(choice.FirmId, registration.ServerUtc.UtcDateTime);
        _entitlements?.Keep(origin, choice.FirmId, deviceId, credential, registration.Entitlement, registration.ServerUtc);
        _clockWitness.ServerTimeObserved(registration.ServerUtc.UtcDateTime);
        // Listeners are told only after every local change has been made.
        _syncSignal.AuthenticationChanged();
        // The status takes the device code, lease expiry and server time from the registration.
        // The last two fields are left null.
        return Result<CloudAccountStatus>.Ok(new CloudAccountStatus(
            CloudConnectionState.LinkedSessionReady,
            choice.DisplayName,
            origin,
            accountIdentifier,
            registration.DeviceCode,
            registration.OfflineLeaseExpiresAtUtc.UtcDateTime,
            registration.ServerUtc.UtcDateTime,
            null,
            null));
    }

    /// <summary>
    /// Only a current binding is signed out. With none, or with only a pending one, nothing
    /// happens.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var binding = _links.Current();
        if (binding is null)
            return;

        Guid deviceId;
        // If the device id cannot be read, the method returns without clearing the local session
        // or raising the signal.
        try { deviceId = _identity.GetOrCreate().DeviceId; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException) { return; }
        try
        {
            var clientResult = _clientFactory(binding.CloudOrigin);
            if (clientResult.Success && clientResult.Value is not null)
            {
                var tokens = await _sessions.AccessTokenAsync(binding.CloudOrigin, binding.CloudFirmId, deviceId, clientResult.Value, cancellationToken, false);
                // With no access token, the remote logout is skipped and only the local clearing
                // runs.
                if (tokens is not null)
                    await clientResult.Value.LogoutAsync(tokens, string.Empty, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is IOException or System.Net.Http.HttpRequestException or OperationCanceledException) { /* still clear locally */ }
        finally
        {
            // This always runs once a device id is known, whether the remote logout succeeded,
            // failed with a caught exception, or threw something that propagates.
            _sessions.SignOutLocally(binding.CloudOrigin, binding.CloudFirmId, deviceId);
            _syncSignal.AuthenticationChanged();
        }
    }

    /// <summary>
    /// Any enum value not listed, including future ones, maps to the unreadable-reply message.
    /// </summary>
    internal static string Describe(CloudApiFailure failure) => failure switch
    {
        CloudApiFailure.Unconfigured => "No cloud address is configured.",
        CloudApiFailure.Authentication => "The cloud did not accept this sign-in.",
        CloudApiFailure.Network => "The cloud could not be reached. Check the internet connection.",
        CloudApiFailure.Timeout => "The cloud did not answer in time. Try again.",
        CloudApiFailure.Server => "The cloud is busy or unavailable. Try again shortly.",
        CloudApiFailure.Throttled => "Too many attempts. Wait a minute, then try again.",
        CloudApiFailure.Refused => "The cloud refused this request.",
        _ => "The cloud sent a reply this version could not read.",
    };
}
