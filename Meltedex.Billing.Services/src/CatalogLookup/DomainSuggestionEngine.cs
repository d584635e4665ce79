/*
 * Guesses what kind of goods a reference item is from the words of its name, and offers the HSN
 * heading of each kind it matches together with the unit it is usually sold by. It never guesses a
 * GST rate. The HSN catalogue, when it holds the heading, supplies its description for the
 * explanation.
 */
using System.Text.RegularExpressions;

namespace Meltedex.Billing.Services.CatalogLookup;

public sealed class DomainSuggestionEngine
{
    private static readonly (string Domain, string Hsn, string? SaleUnit, string[] Words)[] Domains =
    [
        ("Medicines", "3004", null, ["tablet", "tablets", "tab", "capsule", "capsules", "cap", "syrup", "suspension", "injection", "ointment", "drops", "mg"]),
        ("Dressings", "3005", "PCS", ["bandage", "gauze", "plaster", "cotton"]),
        ("Books", "4901", "PCS", ["book", "edition", "guide", "textbook"]),
        ("Biscuits and bakery", "1905", "PKT", ["biscuit", "biscuits", "cookies", "rusk", "bread"]),
        ("Tea", "0902", "PKT", ["tea"]),
        ("Rice", "1006", "KG", ["rice", "basmati"]),
        ("Soap", "3401", "PCS", ["soap"]),
        ("Oral care", "3306", "PCS", ["toothpaste", "toothpowder"]),
    ];

    private readonly HsnSacCatalog _hsn;

    public DomainSuggestionEngine(HsnSacCatalog hsn) => _hsn = hsn;

    /// <summary>Every kind the name's words point to; empty when none does.</summary>
    public IReadOnlyList<DomainSuggestion> Suggest(string? name, string? category)
    {
        var words = Regex.Split(((name ?? "") + " " + (category ?? "")).ToLowerInvariant(), "[^a-z0-9]+")
            .Where(w => w.Length > 0).ToHashSet();
        // "500mg" is a strength, read as the word mg.
        if (words.Any(w => Regex.IsMatch(w, @"^\d+mg$"))) words.Add("mg");
        return Domains
            .Where(d => d.Words.Any(words.Contains))
            .Select(d => new DomainSuggestion(d.Domain, [d.Hsn], null, d.SaleUnit,
                $"The name reads as {d.Domain.ToLowerInvariant()}"
                + (_hsn.Find(d.Hsn) is { } entry ? $"; HSN {d.Hsn}: {entry.Description}" : $"; HSN {d.Hsn}")
                + ". Confirm before saving."))
            .ToList();
    }
}
