/*
 * Pushes locally queued catalogue contributions to a central service, then pulls reference change
 * pages from it into the local cache. RunOnceAsync checks the transport's origin, takes a
 * one-at-a-time gate, and submits contributions until one fails. Only if a central sync is due
 * does it pull pages, keyed by the origin's absolute URI. HttpCatalogReferenceTransport wraps the
 * API client and turns any unsuccessful call into null, so the sync loop can stop quietly.
 */
using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services.CatalogLookup;

/// <summary>Drains pending catalogue contributions and applies the central feed.</summary>
public sealed class CatalogReferenceSync
{
    private readonly LocalCatalogRepository _cache;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Allows one RunOnceAsync at a time per instance, so submissions and cursor reads never
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CatalogReferenceSync(LocalCatalogRepository cache, TimeProvider? clock = null)
    {
        _cache = cache;
        _clock = clock ?? TimeProvider.System;
    }

    public async Task RunOnceAsync(ICatalogReferenceTransport transport, CancellationToken ct)
    {
        // Rejects non-HTTPS origins and any origin with a path, query or user info, before the
        // gate is taken.
        if (!Uri.TryCreate(transport.Origin, UriKind.Absolute, out var origin) || origin.Scheme != "https" ||
            origin.AbsolutePath != "/" || !string.IsNullOrEmpty(origin.Query) || !string.IsNullOrEmpty(origin.UserInfo))
            throw new ArgumentException("An HTTPS central catalogue origin is required.");
        await _gate.WaitAsync(ct);
        try
        {
            foreach (var pending in _cache.PendingContributions(limit: 20))
            {
                var receipt = await transport.SubmitAsync(pending, ct);
                // A null receipt means the call failed; the remaining contributions stay
                // unacknowledged, and the central pull still runs.
                if (receipt is null) break;
                if (receipt.Id != pending.Id || receipt.Status is not ("pending_review" or "published"))
                    throw new InvalidDataException("Invalid catalogue acknowledgement.");
                _cache.AcknowledgeContribution(pending.Id);
            }
            var now = _clock.GetUtcNow();
            if (!_cache.CentralSyncDue(origin.AbsoluteUri, now)) return;
            // At most ten pages are pulled per run; if all ten carry changes, the run ends without
            // marking the sync complete.
            for (var pages = 0; pages < 10; pages++)
            {
                ct.ThrowIfCancellationRequested();
                // The cursor is re-read on each pass, so the next pull starts from whatever
                // ApplyCentralPage stored.
                var cursor = _cache.CentralCursor(origin.AbsoluteUri);
                var page = await transport.PullAsync(cursor, ct);
                if (page is null) return;
                _cache.ApplyCentralPage(origin.AbsoluteUri, cursor, page);
                // An empty page ends the sync, stamped with the time that was read before pulling
                // began.
                if (page.Changes.Count == 0) { _cache.CompleteCentralSync(origin.AbsoluteUri, now); return; }
            }
        }
        finally { _gate.Release(); }
    }
}

public sealed class HttpCatalogReferenceTransport : ICatalogReferenceTransport
{
    private readonly string _origin;
    private readonly CloudApiClient _client;
    private readonly CloudSyncCredentials _credentials;
    public HttpCatalogReferenceTransport(string origin, CloudApiClient client, CloudSyncCredentials credentials)
    { _origin = origin; _client = client; _credentials = credentials; }
    public string Origin => _origin;
    public async Task<CatalogContributionReceipt?> SubmitAsync(CatalogContribution contribution, CancellationToken ct)
    {
        var result = await _client.ContributeCatalogReferenceAsync(_credentials, contribution, ct);
        return result.Success ? result.Value : null;
    }
    public async Task<CatalogReferencePage?> PullAsync(long after, CancellationToken ct)
    {
        var result = await _client.CatalogReferenceChangesAsync(_credentials, after, ct);
        return result.Success ? result.Value : null;
    }
}
