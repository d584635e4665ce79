/*
 * Fetches one page of cloud changes over HTTP and wraps the outcome in CloudChangePullResult,
 * which holds either the page or a failure kind with a code. The unconfigured transport always
 * fails. The desktop transport checks its arguments first. It then resolves the linked firm, the
 * credentials and an API client in that order, stops at the first one that is missing, and only
 * then makes the call.
 */
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Receive-side boundary value. A successful result is only a validated HTTP
/// delivery of page bytes; it never promises decryption, projection, or
/// cursor advancement.
/// </summary>
public sealed record CloudChangePullResult(
    bool Delivered,
    SyncChangesResponse? Page,
    CloudApiFailure Failure,
    string? ErrorCode)
{
    public static CloudChangePullResult Ok(SyncChangesResponse page)
        => new(true, page, CloudApiFailure.None, null);

    /// <summary>
    /// Codes pass through CloudSyncErrorCodes.Sanitize before they are stored. Ok never carries a
    /// code.
    /// </summary>
    public static CloudChangePullResult Fail(CloudApiFailure failure, string? code = null)
        => new(false, null, failure, CloudSyncErrorCodes.Sanitize(code));
}

/// <summary>
/// Default transport that always reports receive transport as not configured.
/// Returning empty success here would wrongly imply the cloud had no changes.
/// </summary>
public sealed class UnconfiguredCloudChangePullTransport : ICloudChangePullTransport
{
    public Task<CloudChangePullResult> PullAsync(long after, int limit, CancellationToken cancellationToken)
        => Task.FromResult(CloudChangePullResult.Fail(CloudApiFailure.Unconfigured, "transport.unconfigured"));
}

/// <summary>
/// HTTP receive transport. Credentials and the linked firm are resolved anew
/// for each request.
/// </summary>
public sealed class DesktopCloudChangePullTransport : ICloudChangePullTransport
{
    private readonly CloudFirmLinkService _links;
    private readonly ICloudSyncCredentialSource _credentials;
    private readonly Func<string, Result<CloudApiClient>> _clientFactory;

    public DesktopCloudChangePullTransport(
        CloudFirmLinkService links,
        ICloudSyncCredentialSource credentials,
        Func<string, Result<CloudApiClient>>? clientFactory = null)
    {
        _links = links;
        _credentials = credentials;
        // If no factory is supplied, clients are built by CloudHttpClientFactory for the given
        // origin, with null as the second argument.
        _clientFactory = clientFactory
            ?? (address => CloudHttpClientFactory.Create(address, null));
    }

    public async Task<CloudChangePullResult> PullAsync(
        long after,
        int limit,
        CancellationToken cancellationToken)
    {
        // after must not be negative and limit must be between 1 and 200. Anything else is a
        // Protocol failure before any lookup or network use.
        if (after < 0 || limit is < 1 or > 200)
        {
            return CloudChangePullResult.Fail(CloudApiFailure.Protocol, "pull.arguments");
        }
        // The link and the credentials are read again on every call, so a relink or a new sign-in
        // applies to the next pull.
        var active = _links.Current();
        if (active is null)
        {
            return CloudChangePullResult.Fail(CloudApiFailure.Unconfigured, "transport.unconfigured");
        }
        var credentials = await _credentials.CurrentAsync(cancellationToken);
        if (credentials is null)
        {
            return CloudChangePullResult.Fail(CloudApiFailure.Authentication, "transport.auth");
        }
        // A failed factory call and a successful one with no client are both reported as
        // unconfigured.
        var client = _clientFactory(active.CloudOrigin);
        if (!client.Success || client.Value is null)
        {
            return CloudChangePullResult.Fail(CloudApiFailure.Unconfigured, "transport.unconfigured");
        }
        var response = await client.Value.PullChangesAsync(
            credentials.AccessToken,
            credentials.DeviceId,
            credentials.DeviceCredential,
            after,
            limit,
            cancellationToken);
        // A response that reports success but has no page becomes a failure that keeps the
        // response's failure kind and code.
        return response.Success && response.Value is not null
            ? CloudChangePullResult.Ok(response.Value)
            : CloudChangePullResult.Fail(response.Failure, response.ErrorCode);
    }
}
