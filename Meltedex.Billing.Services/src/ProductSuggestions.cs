/*
 * Declares suggestion records and a prebuilt pool that pairs each candidate with a normalized
 * form, so the pool can be reused across rankings.
 */
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

/// <summary>
/// A product/description suggestion, either from the company's saved history or from the catalog.
/// </summary>
public sealed record ProductSuggestion(string Name, bool IsSaved);

/// <summary>
/// A suggestion with a ranking score and an optional catalogue match.
/// </summary>
public sealed record RankedProductSuggestion(
    string Name,
    bool IsSaved,
    int Score,
    CatalogueSuggestion? Catalogue = null);

/// <summary>
/// Pre-built, deduplicated suggestion pool. Build once and re-rank per keystroke via
/// <see cref="ProductSuggestionEngine.RankPrepared"/>.
/// </summary>
public sealed class ProductSuggestionIndex
{
    /// <summary>
    /// Only this assembly can build the pool, because the constructor and the entries are internal.
    /// </summary>
    internal List<Entry> Entries { get; }

    internal ProductSuggestionIndex(List<Entry> entries) => Entries = entries;

    /// <summary>A pool with no candidates, until one is built.</summary>
    public static ProductSuggestionIndex Empty { get; } = new([]);

    /// <summary>Number of distinct suggestion candidates in the pool.</summary>
    public int Count => Entries.Count;

    internal sealed record Entry(ProductSuggestion Item, string Normalized);
}
