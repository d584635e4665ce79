namespace Meltedex.Billing.Services.CatalogLookup;

/// <summary>
/// Every catalogue method reports its outcome here — items plus how they were
/// obtained and how fresh they are — so the UI can show provenance and a
/// useful outage message instead of a generic error.
/// </summary>
public sealed record CatalogLookupResult(
    IReadOnlyList<CatalogLookupItem> Items,
    DateTimeOffset? LastOnlineVerifiedAt,
    bool FromCache,
    string? Warning = null);
