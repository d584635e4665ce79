namespace Meltedex.Billing.Services.CatalogLookup;

/// <summary>
/// One lookup result from a reference source. The caller maps it
/// onto form fields as *suggestions* the user must review.
/// </summary>
public sealed record CatalogLookupItem(
    string Source,
    string SourceId,
    string ItemName,
    string? Brand = null,
    string? Barcode = null,
    decimal? Mrp = null,
    string? PackLabel = null,
    string? Composition = null,
    string? SourceUrl = null,
    string? Attribution = null,
    bool? RxRequired = null);
