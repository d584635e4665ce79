/*
 * Runs the catalogue reference sync in the background while the desktop is open: at start and then
 * once per interval, when syncing is on, a firm is open and linked to Meltedex Cloud and the device
 * is signed in, it sends the queued contributions to the firm's cloud and applies the central
 * change pages. A failed round is left for the next one; StopAsync ends the loop and waits for it.
 */
namespace Meltedex.Billing.Services.CatalogLookup;

public sealed class DesktopCatalogReferenceRunner
{
    private readonly DesktopCatalogSyncOptions _options;
    private readonly DesktopCatalogLookup _lookup;
    private readonly CloudFirmLinkService _links;
    private readonly ICloudSyncCredentialSource _credentials;
    private readonly AppSession _session;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    private DesktopCatalogReferenceRunner(DesktopCatalogSyncOptions options, DesktopCatalogLookup lookup,
        CloudFirmLinkService links, ICloudSyncCredentialSource credentials, AppSession session)
    {
        _options = options;
        _lookup = lookup;
        _links = links;
        _credentials = credentials;
        _session = session;
    }

    public static DesktopCatalogReferenceRunner Create(DesktopCatalogSyncOptions options, DesktopCatalogLookup lookup,
        CloudFirmLinkService links, ICloudSyncCredentialSource credentials, AppSession session) =>
        new(options, lookup, links, credentials, session);

    /// <summary>Starts the loop; a second call while it runs does nothing.</summary>
    public void Start()
    {
        if (_loop is not null || !_options.Enabled) return;
        _stop = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_stop.Token));
    }

    public async Task StopAsync()
    {
        if (_loop is null) return;
        _stop!.Cancel();
        try { await _loop.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _stop.Dispose();
        (_stop, _loop) = (null, null);
    }

    /// <summary>One exchange, when a linked firm is open and the device is signed in; false when none ran.</summary>
    public async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        if (_session.CurrentCompany is null || _links.Current() is not { } binding) return false;
        if (await _credentials.CurrentAsync(ct).ConfigureAwait(false) is not { } credentials) return false;
        var client = CloudHttpClientFactory.Create(binding.CloudOrigin);
        if (!client.Success) return false;
        await _lookup.Service.ReferenceSync.RunOnceAsync(
            new HttpCatalogReferenceTransport(binding.CloudOrigin, client.Value!, credentials), ct).ConfigureAwait(false);
        return true;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await RunOnceAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The cache and the queue stay as they were; the next round tries again.
            }
            await Task.Delay(_options.Interval, ct).ConfigureAwait(false);
        }
    }
}
