namespace Meltedex.Billing.Services;

/// <summary>
/// Whether the owner's searchable catalogue could be found and is presumably good.
/// </summary>
public sealed record CatalogueStatus(
    bool Available,
    string? Path,
    string? Name,
    string? GeneratedAt,
    int ItemCount,
    string? Error);
