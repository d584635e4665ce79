/*
 * Lets the owner or an administrator see and remove the linked firm's PCs and phones, and switch
 * on the firm-wide bill-account choice. Every request first goes through ConnectAsync, which needs
 * a firm link, the sync credentials and a working API client. Any one of these missing gives the
 * same sign-in message. Server failures are turned into this screen's own wording by error code,
 * then by failure kind. Two static helpers decide how a row's state reads and whether its remove
 * action is offered.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Lists and removes the PCs and phones signed in to the linked firm, over the devices
/// endpoints, and switches on the firm's bill-account choice. Each request runs under
/// the signed-in sync person's own session.
/// </summary>
public sealed class CloudDevicesClient
{
    private readonly CloudFirmLinkService _links;
    private readonly ICloudSyncCredentialSource _credentials;
    private readonly Func<string, Result<CloudApiClient>> _clientFactory;

    /// <summary>
    /// Shown whenever ConnectAsync yields nothing: no firm link, no stored credentials, or a client
    /// that could not be built.
    /// </summary>
    private const string SignIn = "Sign in to Meltedex Cloud on this PC first (Tools → Cloud Account).";

    public CloudDevicesClient(
        CloudFirmLinkService links,
        ICloudSyncCredentialSource credentials,
        Func<string, Result<CloudApiClient>>? clientFactory = null)
    {
        _links = links;
        _credentials = credentials;
        _clientFactory = clientFactory ?? (address => CloudHttpClientFactory.Create(address));
    }

    /// <summary>The firm's devices, this one included and removed ones flagged.</summary>
    public async Task<Result<CloudDeviceListResponse>> ListAsync(CancellationToken cancellationToken)
    {
        ( var api, var accessToken)=await ConnectAsync(cancellationToken) is ( var a, var t) ? (a,t):default;
        // A null api means ConnectAsync returned null, since the deconstruction then falls back to
        // default.
        if ( api is null){ return Result<CloudDeviceListResponse>.Fail(SignIn); }

        // The token is non-null here because it came back from ConnectAsync together with the
        // client.
        var result = await api.ListDevicesAsync(accessToken!, cancellationToken);
        // Explain matches known error codes first. Otherwise it picks by failure kind:
        // Authentication gets a sign-in hint, Offline or Timeout gets a connection hint, and
        // anything else gets a generic retry message.
        return result.Success && result.Value is not null
            ? Result<CloudDeviceListResponse>.Ok(result.Value)
            : Result<CloudDeviceListResponse>.Fail(Explain(result.ErrorCode, result.Failure));
    }

    /// <summary>
    /// Removes a device from the linked firm.
    /// </summary>
    public async Task<Result> RemoveAsync(Guid deviceId, CancellationToken cancellationToken)
    {
        ( var api, var accessToken)=await ConnectAsync(cancellationToken) is ( var a, var t) ? (a,t):default;
        // Removal uses the same connection steps and sign-in message as the list.
        if ( api is null){ return Result.Fail(SignIn); }

        var result = await api.RevokeDeviceAsync(accessToken!, deviceId, cancellationToken);
        return result.Success ? Result.Ok() : Result.Fail(Explain(result.ErrorCode, result.Failure));
    }

    /// <summary>
    /// Switches on the firm's bill-account choice and records locally that it is on.
    /// Only the owner or an administrator can make it.
    /// </summary>
    public async Task<Result<BillAccountChoiceResponse>> EnableBillAccountChoiceAsync(
        CancellationToken cancellationToken)
    {
        ( var api, var accessToken)=await ConnectAsync(cancellationToken) is ( var a, var t) ? (a,t):default;
        if ( api is null){ return Result<BillAccountChoiceResponse>.Fail(SignIn); }

        var result = await api.EnableBillAccountChoiceAsync(accessToken!, cancellationToken);
        if (!result.Success || result.Value is null)
        {
            // For this call a forbidden reply gets its own sentence, in place of Explain's
            // devices-focused one.
            var reason = result.ErrorCode == "forbidden"
                ? "Only the owner or an administrator can switch this on."
                : Explain(result.ErrorCode, result.Failure);
            return Result<BillAccountChoiceResponse>.Fail(reason);
        }

        // The local flag is set only when the server confirms the choice is on. A success with
        // Enabled false returns the response without changing local state.
        if (result.Value.Enabled)
        {
            _links.RecordBillAccountChoiceEnabled();
        }

        return Result<BillAccountChoiceResponse>.Ok(result.Value);
    }

    /// <summary>What the state column shows for a row - removal wins over the active flags.</summary>
    public static string StateOf(CloudDeviceSummary device)
    {
        // Revocation is checked before replacement, so a row carrying both dates reads as Removed.
        // Dates show in local time as day, short month name and four-digit year.
        if (device.RevokedAtUtc is { } removed)
        {
            return $"Removed {removed.ToLocalTime():d MMM yyyy}";
        }
        if (device.ReplacedAtUtc is { } replaced)
        {
            return $"Replaced {replaced.ToLocalTime():d MMM yyyy}";
        }
        // Only rows with neither date reach this line, and they are told apart by whether they are
        // this PC.
        return device.IsThisDevice ? "This PC" : "In use";
    }

    /// <summary>Whether a row can still be removed - a removed or replaced one is already gone, and this PC is not removed from itself.</summary>
    public static bool CanRemove(CloudDeviceSummary device)
        => device.RevokedAtUtc is null && device.ReplacedAtUtc is null && !device.IsThisDevice;

    /// <summary>
    /// Returns null rather than throwing at each missing step, so callers need only one check.
    /// </summary>
    private async Task<(CloudApiClient Api, string AccessToken)?> ConnectAsync(CancellationToken cancellationToken)
    {
        var binding = _links.Current();
        if (binding is null)
        {
            return null;
        }

        var credentials = await _credentials.CurrentAsync(cancellationToken);
        if (credentials is null)
        {
            return null;
        }

        var api = _clientFactory(binding.CloudOrigin);
        // A failed factory result or a null client value gives null, the same as having no link.
        return api.Success && api.Value is not null
            ? (api.Value, credentials.AccessToken)
            : null;
    }

    /// <summary>A wording this screen owns, chosen by what went wrong rather than the server's sentence.</summary>
    private static string Explain(string? code, CloudApiFailure failure) => code switch
    {
        "forbidden" => "Only the owner or an administrator can see and remove this firm's PCs and phones.",
        "device_in_use" => "This is the PC you are using. Remove it from another PC or from the phone app.",
        "device_not_found" => "That PC or phone is no longer on this firm. Refresh the list.",
        "device_changed" => "That PC or phone changed while it was being removed. Refresh the list.",
        _ => failure == CloudApiFailure.Authentication
            ? "Only the owner or an administrator can see and remove this firm's PCs and phones. "
                + "If that is you, sign in to Meltedex Cloud again."
            : failure is CloudApiFailure.Network or CloudApiFailure.Timeout
                ? "Could not reach Meltedex Cloud. Check the internet and try again."
                : "Meltedex Cloud could not do that just now. Try again in a minute.",
    };
}
