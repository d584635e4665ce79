/*
 * Gathers what the sync worker needs, in a fixed order: the current firm link, a client for its
 * origin, this PC's device id and credential, then an access token from the session manager. Each
 * step returns null instead of throwing, and a null result means the worker uploads nothing.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The credentials the background sync worker needs: the linked firm's access token,
/// this PC's device id and its protected device credential. If any of them cannot be
/// had, there are no credentials and nothing is uploaded.
/// </summary>
public sealed class DesktopCloudSyncCredentialSource : ICloudSyncCredentialSource
{
    private readonly CloudFirmLinkService _links;
    private readonly CloudSessionManager _sessions;
    private readonly IDeviceIdentityProvider _identity;
    private readonly IDeviceCredentialProvider _credentials;
    private readonly Func<string, Billing.Core.Result<CloudApiClient>> _clientFactory;

    public DesktopCloudSyncCredentialSource(
        CloudFirmLinkService links, CloudSessionManager sessions,
        IDeviceIdentityProvider identity, IDeviceCredentialProvider credentials,
        Func<string, Billing.Core.Result<CloudApiClient>>? clientFactory = null)
    {
        _links = links;
        _sessions = sessions;
        _identity = identity;
        _credentials = credentials;
        // Unlike the staff service, no timeout is passed to the factory here.
        _clientFactory = clientFactory ?? (origin => CloudHttpClientFactory.Create(origin));
    }

    public async ValueTask<CloudSyncCredentials?> CurrentAsync(CancellationToken cancellationToken)
    {
        var binding = _links.Current();
        if (binding is null)
        {
            return null;
        }

        var client = _clientFactory(binding.CloudOrigin);
        if (!client.Success || client.Value is null)
        {
            return null;
        }

        Guid deviceId;
        string credential;
        try
        {
            var installation = _identity.GetOrCreate();
            deviceId = installation.DeviceId;
            // The credential is keyed by the linked firm and this device, so linking to a
            // different firm reads a different credential.
            credential = _credentials.GetOrCreate(binding.CloudFirmId, installation.DeviceId).Credential;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException
            or UnauthorizedAccessException)
        {
            return null;
        }

        // The token is requested last, so a credential that cannot be read never costs a session
        // call.
        var accessToken = await _sessions.AccessTokenAsync(binding.CloudOrigin, binding.CloudFirmId,
            deviceId, client.Value, cancellationToken);
        if (accessToken is null)
        {
            return null;
        }

        // All three values come from the same binding and installation read.
        return new CloudSyncCredentials(accessToken, deviceId, credential);
    }
}
