/*
 * Merges product-name suggestions for a typed query from saved names and the trade catalogue into
 * at most take entries. Saved matches come first, then catalogue entries, then unsaved matches,
 * and a repeated name is dropped ignoring case.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public static class ItemEntrySuggestionService
{
    public static List<RankedProductSuggestion> Search(IReadOnlyList<ProductSuggestion> savedAndLegacyNames, ProductSuggestionIndex savedIndex,
        CatalogueService catalogue, BusinessType businessType, string query, int take = 8)
    {
        var queryText = query?.Trim() ?? "";
        if (queryText.Length == 0 || take <= 0) return [];
        // A one-letter query uses a prefix match ordered saved first, then shorter, then
        // alphabetical; longer queries take the engine's ranking from the saved index.
        var ranked = queryText.Length == 1 ? savedAndLegacyNames.Where(x => x.Name.StartsWith(queryText, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.IsSaved).ThenBy(x => x.Name.Length).ThenBy(x => x.Name).Take(take)
            .Select(x => new RankedProductSuggestion(x.Name, x.IsSaved, 0, null)).ToList() : ProductSuggestionEngine.Search(savedIndex, queryText, take);
        var local = ranked.Where(x => x.IsSaved).ToList();
        var names = local.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (local.Count >= take) return local;
        foreach (var catalogueItem in catalogue.Search(businessType, queryText, take))
        {
            if (!names.Add(catalogueItem.DisplayName)) continue;
            local.Add(new RankedProductSuggestion(catalogueItem.DisplayName, false, 0, catalogueItem));
            // Returning here leaves out the unsaved matches once catalogue items fill the list.
            if (local.Count == take) return local;
        }
        foreach (var saved in ranked.Where(x => !x.IsSaved))
        {
            if (!names.Add(saved.Name)) continue;
            local.Add(saved);
            if (local.Count == take) break;
        }
        return local;
    }
}
