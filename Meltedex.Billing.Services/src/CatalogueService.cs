/*
 * The bundled product catalogue the item screens search while a name is typed. Each entry belongs
 * to the business types that stock it; a business type with no entries of its own searches them
 * all. Search ranks entries whose words start with every word of the query, names that start with
 * the query first; FindExact matches a whole display name ignoring case. The static helpers turn
 * an entry into the values the item form takes: the business's own category name, a pharmacy
 * dosage form, a unit symbol the firm has, and the generic name as a search alias. HSN codes are
 * offered as suggestions only; no GST rate or MRP is suggested, so the user always confirms tax.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public sealed class CatalogueService
{
    /// <summary>GST unit codes (UQC) and the unit symbols the firm's unit list uses for them.</summary>
    private static readonly IReadOnlyDictionary<string, string> UnitSymbols =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["NOS"] = "NOS", ["PCS"] = "PCS", ["KGS"] = "KG", ["GMS"] = "GM", ["LTR"] = "LTR", ["MLT"] = "ML",
            ["MTR"] = "MTR", ["BOX"] = "BOX", ["DOZ"] = "DZN", ["BTL"] = "BTL", ["PAC"] = "PKT", ["TBS"] = "TAB",
            ["CAP"] = "CAP",
        };

    private static readonly string[] Words = [" ", "-", "/", "(", ")", ","];

    /// <summary>Up to <paramref name="take"/> entries whose words start with every word typed.</summary>
    public IReadOnlyList<CatalogueSuggestion> Search(BusinessType businessType, string query, int take = 8)
    {
        var typed = Tokens(query);
        if (typed.Length == 0 || take <= 0) return [];
        var text = query.Trim();
        return For(businessType)
            .Where(e => typed.All(t => Tokens(e.DisplayName + " " + e.GenericName + " " + e.SearchText)
                .Any(w => w.StartsWith(t, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(e => e.DisplayName.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            .ThenBy(e => e.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Take(take)
            .ToList();
    }

    /// <summary>The entry named exactly <paramref name="name"/>, ignoring case and outer spaces.</summary>
    public CatalogueSuggestion? FindExact(BusinessType businessType, string? name)
    {
        var wanted = name?.Trim();
        return string.IsNullOrEmpty(wanted)
            ? null
            : For(businessType).FirstOrDefault(e => e.DisplayName.Equals(wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every display name the business type stocks, for name autocompletion.</summary>
    public IReadOnlyList<string> DisplayNames(BusinessType businessType) =>
        For(businessType).Select(e => e.DisplayName).ToList();

    /// <summary>The business's own starter category the entry falls under, else the entry's category.</summary>
    public static string SuggestedCategory(CatalogueSuggestion suggestion, BusinessType businessType) =>
        BusinessProfiles.Categories(businessType).FirstOrDefault(c => English(c).Equals(suggestion.Category, StringComparison.OrdinalIgnoreCase))
        ?? suggestion.Category;

    /// <summary>For a pharmacy, the dosage form the entry's pack unit names; otherwise null.</summary>
    public static string? SuggestedDosageForm(CatalogueSuggestion suggestion, BusinessType businessType) =>
        BusinessProfiles.DosageForms(businessType)
            .FirstOrDefault(d => suggestion.PackUnit.StartsWith(English(d), StringComparison.OrdinalIgnoreCase)
                || English(d).StartsWith(suggestion.PackUnit, StringComparison.OrdinalIgnoreCase) && suggestion.PackUnit.Length >= 3);

    /// <summary>The unit symbol for the entry's sale unit code, or null when the code is not known.</summary>
    public static string? SuggestedUnitSymbol(CatalogueSuggestion suggestion, BusinessType businessType) =>
        UnitSymbols.TryGetValue(suggestion.SaleUnitUqc, out var symbol) ? symbol : null;

    /// <summary>The generic name, when it is not already the display name, so a search by it finds the item.</summary>
    public static string? SuggestedSearchAlias(CatalogueSuggestion suggestion) =>
        string.IsNullOrWhiteSpace(suggestion.GenericName)
        || suggestion.DisplayName.Contains(suggestion.GenericName, StringComparison.OrdinalIgnoreCase)
            ? null
            : suggestion.GenericName;

    private static IEnumerable<CatalogueSuggestion> For(BusinessType businessType)
    {
        var own = CatalogueData.Entries.Where(e => e.For.Contains(businessType)).Select(e => e.Item).ToList();
        return own.Count > 0 ? own : CatalogueData.Entries.Select(e => e.Item);
    }

    private static string English(string bilingual) => bilingual.Split(" · ")[0].Trim();

    private static string[] Tokens(string? text) =>
        (text ?? "").Split(Words, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
