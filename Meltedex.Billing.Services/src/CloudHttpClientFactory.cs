/*
 * Builds a CloudApiClient for one cloud address. The address is normalised to its https origin
 * first, so a typed address with a path, a trailing slash or upper-case letters reaches the same
 * origin, and anything that is not https is refused before a request exists. Every client shares
 * one connection pool; the time limit is applied per request by the client itself.
 */
using System.Net.Http.Headers;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public static class CloudHttpClientFactory
{
    /// <summary>For calls a person waits on at a screen.</summary>
    public static readonly TimeSpan InteractiveTimeout = TimeSpan.FromSeconds(20);

    /// <summary>For background calls when the caller names no limit.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// One pool for every client, so building a client per call costs no new connections. It is
    /// never disposed: it lives as long as the process.
    /// </summary>
    private static readonly Lazy<HttpMessageHandler> SharedHandler = new(HttpCloudSyncTransport.CreateHandler);

    /// <summary>
    /// A client for the https origin of <paramref name="address"/>, or a failure whose text can be
    /// shown as it is.
    /// </summary>
    public static Result<CloudApiClient> Create(string address, TimeSpan? timeout = null)
    {
        var origin = CloudFirmLinkService.NormalizeOrigin(address);
        if (origin is null)
        {
            return Result<CloudApiClient>.Fail("A valid https cloud address is required.");
        }

        // A zero or negative limit falls back to the default rather than failing every request.
        var limit = timeout is { } given && given > TimeSpan.Zero ? given : DefaultTimeout;
        // The client's own limit is off; CloudApiClient applies the limit per request so a long
        // download can name its own.
        var http = new HttpClient(SharedHandler.Value, disposeHandler: false)
        {
            BaseAddress = new Uri(origin + "/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        SayCapabilities(http);
        return Result<CloudApiClient>.Ok(new CloudApiClient(http, new Uri(origin), limit));
    }

    /// <summary>
    /// Tells the cloud, on every request of this client, which desktop capabilities this build
    /// has, and that the reply is wanted as JSON.
    /// </summary>
    public static void SayCapabilities(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        http.DefaultRequestHeaders.Remove(DeviceCapabilities.Header);
        http.DefaultRequestHeaders.TryAddWithoutValidation(DeviceCapabilities.Header, DeviceCapabilities.HeaderValue);
        if (!http.DefaultRequestHeaders.Accept.Any(x => x.MediaType == "application/json"))
        {
            http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
    }
}
