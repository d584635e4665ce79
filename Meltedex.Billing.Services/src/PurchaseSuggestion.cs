/*
 * Formats one reorder-suggestion row for a grid: every text property and the displayed rate branch
 * on HasPack, showing packs when a pack is set and plain units otherwise.
 */
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// One product row of the reorder suggestion. The Pack* fields mirror the product's unit
/// pack (null/1/empty = none). SupplierId (0 = unset) lets the suggestion be grouped by
/// supplier.
/// </summary>
public record PurchaseSuggestion(int ItemId, string Item, string Unit, decimal Stock,
    decimal ReorderLevel, decimal SoldRecently, decimal DaysLeft, decimal SuggestedQty,
    string Supplier, decimal LastRate, string? PackName = null, decimal UnitsPerPack = 1,
    int SupplierId = 0)
{
    /// <summary>
    /// A pack applies only with more than one unit per pack and a non-blank name, so a value of 1
    /// or an empty name shows plain units.
    /// </summary>
    public bool HasPack => UnitsPerPack > 1m && !string.IsNullOrWhiteSpace(PackName);

    public string? OrderUnit => HasPack ? PackName : Unit;

    // Grid cell text, in packs when a pack is set
    public string StockText => QuantityText(Stock);
    public string ReorderText => QuantityText(ReorderLevel);
    public string SoldText => QuantityText(SoldRecently);
    /// <summary>
    /// Rounds up to whole packs, so 25 units at 12 per pack shows 3 packs; without a pack, Trim
    /// drops the trailing space when Unit is empty.
    /// </summary>
    public string SuggestedText => HasPack
        ? $"{Math.Ceiling(SuggestedQty / UnitsPerPack):0} {PackName}"
        : $"{SuggestedQty:0.##} {Unit}".Trim();

    // per-unit cost is the stored rate; a displayed pack costs Units x that rate
    public decimal DisplayLastRate => HasPack ? PackUnitService.RoundRate(LastRate * UnitsPerPack) : LastRate;
    private string QuantityText(decimal quantity)
        => HasPack ? PackConversionService.StockText(quantity, UnitsPerPack, PackName, Unit) : $"{quantity:0.##} {Unit}".Trim();
}
