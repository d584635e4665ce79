/*
 * Keeps one HTTP upload transport for the linked origin and rebuilds it when that origin changes,
 * checking on every upload. Resolve reads the link and reuses the cached transport while the
 * origin matches. Otherwise it disposes the old HttpClient and builds a new client and transport.
 * An upload with no link or an invalid origin fails as Unconfigured without any network call.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Routes the background push to the cloud origin this installation is linked to.
///
/// The origin can change when this PC is linked again, so the transport is resolved per
/// upload.
/// </summary>
public sealed class DesktopCloudSyncTransport : ICloudSyncTransport, IDisposable
{
    private readonly CloudFirmLinkService _links;
    private readonly ICloudSyncCredentialSource _credentials;
    private string? _origin;
    private HttpClient? _http;
    private ICloudSyncTransport? _inner;
    /// <summary>
    /// Guards _origin, _http and _inner, so they are read and replaced together.
    /// </summary>
    private readonly object _gate = new();

    public DesktopCloudSyncTransport(CloudFirmLinkService links, ICloudSyncCredentialSource credentials)
    {
        _links = links;
        _credentials = credentials;
    }

    public Task<CloudSyncUploadResult> UploadAsync(CloudSyncUploadBatch batch, CancellationToken cancellationToken)
    {
        var inner = Resolve();
        return inner is not null
            ? inner.UploadAsync(batch, cancellationToken)
            : Task.FromResult(CloudSyncUploadResult.Failed(CloudSyncTransportFailure.Unconfigured, "transport.unconfigured"));
    }

    private ICloudSyncTransport? Resolve()
    {
        CloudFirmBinding? binding;
        try
        {
            // Any exception from reading the link is treated as having no link, so the upload
            // reports Unconfigured.
            binding = _links.Current();
        }
        catch (Exception)
        {
            return null;
        }
        if (binding is null)
        {
            return null;
        }

        lock (_gate)
        {
            // The comparison ignores case, so an origin that differs only in letter case reuses
            // the cached transport.
            if (_inner is not null && string.Equals(_origin, binding.CloudOrigin, StringComparison.OrdinalIgnoreCase))
            {
                return _inner;
            }

            // The old client is disposed before the new origin is validated, so an invalid origin
            // leaves nothing cached.
            _http?.Dispose();
            // A trailing slash is added so that relative request paths resolve beneath the origin
            // instead of replacing its last path segment.
            var options = new CloudSyncTransportOptions { BaseAddress = new Uri(binding.CloudOrigin + "/") };
            try
            {
                options.Validate();
            }
            catch (ArgumentException)
            {
                _http = null;
                _inner = null;
                _origin = null;
                return null;
            }
            _http = new HttpClient(HttpCloudSyncTransport.CreateHandler());
            CloudHttpClientFactory.SayCapabilities(_http);
            _inner = new HttpCloudSyncTransport(_http, _credentials, options);
            _origin = binding.CloudOrigin;
            return _inner;
        }
    }

    /// <summary>
    /// After Dispose, _inner is null, so a later upload builds a new client even for the same
    /// origin.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _http?.Dispose();
            _http = null;
            _inner = null;
        }
    }
}
