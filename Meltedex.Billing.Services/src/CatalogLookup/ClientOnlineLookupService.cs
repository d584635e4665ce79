/*
 * Answers product searches for billing by trying the local catalogue first. If that finds nothing,
 * it tries one online provider, picked from the query's shape and the shop's business type. Every
 * online fetch goes through SearchAsync. SearchAsync holds one gate, reuses saved or still-fresh
 * results, stores new fetches and, when the constructor flag is set, queues every fetched item as
 * a reference. Network, parsing and timeout failures come back as a result with a warning and
 * whatever was saved before, not as an exception.
 */
namespace Meltedex.Billing.Services.CatalogLookup;

public sealed class ClientOnlineLookupService(
    LocalCatalogRepository cache,
    IEnumerable<ICatalogLookupProvider> providers,
    TimeProvider clock,
    bool queueAllFetched = false)
{
    private LocalCatalogRepository _cache = cache;
    private TimeProvider _clock = clock;
    private bool _queueAllFetched = queueAllFetched;
    /// <summary>
    /// Held across the cache reads, the provider call and the save, so concurrent searches on one
    /// instance run strictly one after another, whichever provider they target.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Copied to an array once, so the OfType and Single lookups below always see the same
    /// providers.
    /// </summary>
    public IReadOnlyList<ICatalogLookupProvider> Providers { get; } = providers.ToArray();
    public CatalogReferenceSync ReferenceSync { get; } = new(cache);
    public IReadOnlyList<CatalogLookupItem> SearchLocal(string query) => _cache.Search(query, 20);
    public bool QueueSelectedReference(CatalogLookupItem item) => _cache.QueueSelectedReference(item.Source, item.SourceId);

    public async Task<CatalogLookupResult> CheckMedicinesOnlineAsync(string query,
        CancellationToken cancellationToken = default, bool forceRefresh = false)
    {
        // Medicine checks need the primary pharmacy adapter; without it, a result with no items
        // and a message comes back and nothing is fetched.
        var pharmacy = Providers.OfType<PharmEasyCatalogAdapter>().FirstOrDefault();
        if (pharmacy is null)
        {
            return new([], null, false, "Online medicine lookup is not available.");
        }

        // When the second pharmacy adapter is registered, it is used if the primary fails;
        // otherwise only the primary is searched.
        var pharmacyFallback = Providers.OfType<OneMgCatalogAdapter>().FirstOrDefault();
        return pharmacyFallback is null
            ? await SearchAsync(pharmacy.Id, query, forceRefresh, cancellationToken)
            : await SearchWithFallbackAsync(pharmacy.Id, pharmacyFallback.Id, query, forceRefresh, cancellationToken);
    }

    public async Task<CatalogLookupResult> FindItemAsync(string query,
        Core.BusinessType businessType, CancellationToken cancellationToken = default)
    {
        query = query.Trim();
        // The limits apply to the trimmed text, so "  ab  " becomes "ab" and throws.
        if (query.Length < 3 || query.Length > 160)
        {
            throw new ArgumentException("Enter between 3 and 160 characters.");
        }
        var local = SearchLocal(query);
        // Any local hit wins, so online sources are consulted only when the local catalogue has
        // nothing.
        if (local.Count > 0)
        {
            return new(local, null, true);
        }
        // A query that normalizes to an ISBN goes only to Open Library, using the normalized form
        // rather than the typed text.
        var isbn = OpenLibraryCatalogAdapter.NormalizeIsbn(query);
        if (isbn is not null)
        {
            var provider = Providers.OfType<OpenLibraryCatalogAdapter>().FirstOrDefault();
            return provider is null
                ? new([], null, true)
                : await SearchAsync(provider.Id, isbn, false, cancellationToken);
        }
        if (OpenFoodFactsClientAdapter.IsProductBarcode(query))
        {
            // Barcodes reach Open Food Facts only for retail and wholesale shops, and codes
            // starting 978 or 979 are never sent there; every other barcode case returns an empty
            // result without going online.
            if (businessType is not Core.BusinessType.Retail
                || query.StartsWith("978", StringComparison.Ordinal) || query.StartsWith("979", StringComparison.Ordinal))
            {
                return new([], null, true);
            }
            var provider = Providers.OfType<OpenFoodFactsClientAdapter>().FirstOrDefault();
            return provider is null
                ? new([], null, true)
                : await SearchAsync(provider.Id, query, false, cancellationToken);
        }
        // Plain text goes online only for pharmacies, through the same primary-then-fallback pair
        // as the medicine check; other shop types end with an empty result.
        if (businessType == Core.BusinessType.Pharmacy
            && Providers.OfType<PharmEasyCatalogAdapter>().FirstOrDefault() is { } pharmacy)
        {
            var pharmacyFallback = Providers.OfType<OneMgCatalogAdapter>().FirstOrDefault();
            return pharmacyFallback is null
                ? await SearchAsync(pharmacy.Id, query, false, cancellationToken)
                : await SearchWithFallbackAsync(pharmacy.Id, pharmacyFallback.Id, query, false, cancellationToken);
        }
        return new([], null, true);
    }

    public async Task<CatalogLookupResult> SearchWithFallbackAsync(string primary, string fallback, string query,
        bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // Unless a refresh is forced, a saved result for the primary, then for the fallback, is
        // returned if its verification time is not later than now. A missing or future timestamp
        // skips it. This check runs outside the gate, on the query as given rather than
        // normalized.
        if (!forceRefresh)
        {
            foreach (var providerId in new[] { primary, fallback })
            {
                var cached = ReadSaved(providerId, query);
                if (cached?.LastOnlineVerifiedAt is { } verifiedAt && verifiedAt <= _clock.GetUtcNow())
                {
                    if (_queueAllFetched)
                    {
                        foreach (var item in cached.Items)
                        {
                            QueueSelectedReference(item);
                        }
                    }
                    return cached;
                }
            }
        }
        var result = await SearchAsync(primary, query, forceRefresh, cancellationToken);
        // A warning means the primary lookup failed. The fallback is then tried and its result is
        // returned as it is, even if it also carries a warning.
        return result.Warning is null ? result : await SearchAsync(fallback, query, forceRefresh, cancellationToken);
    }

    public async Task<CatalogLookupResult> SearchAsync(string providerId, string query,
        bool forceRefresh = false, CancellationToken cancellationToken = default)
    {
        // Normalizing comes first, so the length limits apply to the same text used for every
        // cache read and write below.
        query = LocalCatalogRepository.NormalizeQuery(query);
        if (query.Length < 3 || query.Length > 160)
        {
            throw new ArgumentException("Enter between 3 and 160 characters.");
        }
        // Single throws unless exactly one registered provider has this id.
        var provider = Providers.Single(x => x.Id == providerId);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var cached = ReadSaved(providerId, query);
            var now = _clock.GetUtcNow();
            // Saved results are preferred, then a fresh exact entry; a forced refresh skips both
            // and always goes online.
            if (!forceRefresh && cached?.LastOnlineVerifiedAt is { } verifiedAt && verifiedAt <= now)
            {
                return cached;
            }
            if (!forceRefresh && _cache.ReadFreshExact(providerId, query, now) is { } stored)
            {
                return stored;
            }
            // Network, JSON and invalid-data errors, and cancellations the caller's token did not
            // request (such as a timeout), return the earlier saved items with their old time and
            // a warning. Caller cancellation and any other exception propagate.
            try
            {
                var items = await provider.SearchAsync(query, cancellationToken);
                // Taken after the fetch completes; the same time is stored with the items and
                // returned as their verification time.
                var verified = _clock.GetUtcNow();
                _cache.SaveFetch(providerId, query, items, verified);
                if (_queueAllFetched)
                {
                    foreach (var item in items)
                    {
                        QueueSelectedReference(item);
                    }
                }
                return new(items, verified, false);
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidDataException
                || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                return new(cached?.Items ?? [], cached?.LastOnlineVerifiedAt, cached is not null,
                    "Online lookup is unavailable. Cached results, if any, may be out of date. Try again later.");
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Merges the saved query result with master matches, or with a fresh exact entry when there
    /// are no master matches. When both exist and the saved result has items, master items come
    /// first and duplicates by source and source id keep their first copy. For example, master
    /// [A,B] plus saved [B,C] gives [A,B,C], with the saved record's other fields. Otherwise it
    /// returns master, then saved, then null.
    /// </summary>
    private CatalogLookupResult? ReadSaved(string source, string query)
    {
        var saved = _cache.ReadQuery(source, query);
        var master = _cache.ReadMasterMatches(source, query) ?? _cache.ReadFreshExact(source, query, _clock.GetUtcNow(), true);
        return saved is not null && saved.Items.Count > 0 && master is not null
            ? saved with { Items = master.Items.Concat(saved.Items).DistinctBy(x => (x.Source, x.SourceId)).ToArray() }
            : master ?? saved;
    }
}
