/*
 * Pack and sale units with units per pack, plus the original label.
 */
namespace Meltedex.Billing.Services.CatalogLookup;
public sealed record PackConversionSuggestion(string? PackUnit, string? SaleUnit, decimal? UnitsPerPack, string? OriginalLabel);
