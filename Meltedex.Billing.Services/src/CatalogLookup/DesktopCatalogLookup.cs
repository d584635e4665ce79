/*
 * The desktop's catalogue lookup: one lookup service over the per-user reference cache, with the
 * generic placeholder templates seeded into it, and the online sources this desktop can ask. By
 * default those are Open Library and Open Food Facts; a host that configures medicine sources
 * passes its own list.
 */
namespace Meltedex.Billing.Services.CatalogLookup;

public sealed class DesktopCatalogLookup
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public DesktopCatalogLookup()
        : this(LocalCatalogRepository.DefaultPath, [new OpenLibraryCatalogAdapter(Http), new OpenFoodFactsClientAdapter(Http)])
    {
    }

    public DesktopCatalogLookup(string cachePath, IEnumerable<ICatalogLookupProvider> providers)
    {
        var cache = new LocalCatalogRepository(cachePath);
        cache.SeedTemplates();
        Service = new ClientOnlineLookupService(cache, providers, TimeProvider.System);
    }

    public ClientOnlineLookupService Service { get; }
}

/// <summary>Whether and how often the desktop exchanges catalogue references with the central catalogue.</summary>
public sealed class DesktopCatalogSyncOptions
{
    public bool Enabled { get; init; } = true;

    public TimeSpan Interval { get; init; } = TimeSpan.FromHours(6);
}
