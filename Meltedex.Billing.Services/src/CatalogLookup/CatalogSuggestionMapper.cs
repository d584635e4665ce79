/*
 * Turns one lookup item into a product-form suggestion by parsing its pack label and asking the
 * domain engine to classify its name, then fills the remaining fields with empty or fixed values.
 */
namespace Meltedex.Billing.Services.CatalogLookup;

public sealed record DomainSuggestion(
    string Domain, IReadOnlyList<string> SuggestedHsnCodes, decimal? SuggestedGstPercent,
    string? SuggestedSaleUnit, string Explanation);

/// <summary>
/// Maps a catalogue lookup result onto the fields the product form needs:
/// pack conversion, HSN guess and sale unit — all labelled as suggestions.
/// </summary>
public static class CatalogSuggestionMapper
{
    public static CatalogueSuggestion ToSuggestion(CatalogLookupItem item, HsnSacCatalog hsnCatalog)
    {
        var pack = PackConversionParser.Parse(item.PackLabel);
        var domain = new DomainSuggestionEngine(hsnCatalog).Suggest(item.ItemName, null);
        // An HSN code is offered only when exactly one domain matches; otherwise it stays null.
        string? hsn = domain.Count == 1 && domain[0].SuggestedHsnCodes.Count == 1 ? domain[0].SuggestedHsnCodes[0] : null;
        // The suggestion key joins source and source id with a colon; the attribution falls back
        // to the source name.
        return new CatalogueSuggestion(
            item.Source + ":" + item.SourceId, item.ItemName, item.Composition ?? "",
            item.Brand ?? "", "", "", "", 1m,
            item.PackLabel ?? "", pack.SaleUnit ?? "", hsn, null, item.Mrp,
            null, true, true, false, item.Composition ?? "",
            "Reference source: " + (item.Attribution ?? item.Source) + ". Review before saving.",
            false, pack.PackUnit, pack.UnitsPerPack, true);
    }
}
