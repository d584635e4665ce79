/*
 * Holds one near- or past-expiry batch and derives its display text, showing quantity and MRP per
 * pack when the item has a named pack larger than one unit.
 */
namespace Meltedex.Billing.Services;

/// <summary>One in-stock batch approaching or past its expiry, for the dashboard panel.</summary>
public record ExpiryRow(string Item, string BatchNumber, DateTime? Expiry, int? DaysLeft, decimal Quantity, decimal Mrp, bool Expired,
    string Unit = "", string? PackName = null, decimal UnitsPerPack = 1m, int ItemId = 0, int BatchId = 0)
{
    /// <summary>
    /// Both are required: UnitsPerPack of 1 or a blank PackName falls back to base units.
    /// </summary>
    public bool HasPack => UnitsPerPack > 1 && !string.IsNullOrWhiteSpace(PackName);
    public string QuantityText => HasPack
        ? PackConversionService.StockText(Quantity, UnitsPerPack, PackName!, Unit)
        : $"{Quantity:0.##} {Unit}".Trim();
    /// <summary>
    /// Example: Mrp 2.50 per unit with 10 per pack gives 25.00 before RoundRate.
    /// </summary>
    public decimal DisplayMrp => HasPack ? PackUnitService.RoundRate(Mrp * UnitsPerPack) : Mrp;
    public string MrpUnit => HasPack ? PackName! : Unit;
}
