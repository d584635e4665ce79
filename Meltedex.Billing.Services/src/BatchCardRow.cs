/*
 * Flattens one batch into a display row: the stored fields are raw per-unit values, and the
 * computed properties turn them into display text and prices. When HasPack holds (more than one
 * unit per pack and a non-blank pack name), quantities go through PackConversionService.StockText
 * and prices are multiplied by UnitsPerPack and rounded by PackUnitService.RoundRate. Otherwise
 * the base-unit values pass through unchanged.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// One batch of a stock item, flattened for the card UI — everything the
/// "one SKU, many batches" card needs, resolved to display values.
/// </summary>
public record BatchCardRow(
    int BatchId,
    string BatchNumber,
    DateTime? Expiry,
    int? DaysLeft,
    bool Expired,
    decimal Received,
    decimal Sold,
    decimal Balance,
    decimal PurchaseCost,
    decimal Mrp,
    decimal EffectiveSell,
    string Unit,
    string PackName,
    decimal UnitsPerPack)
{
    /// <summary>True when the item packs to more than one basic unit.</summary>
    public bool HasPack => UnitsPerPack > 1m && !string.IsNullOrWhiteSpace(PackName);

    /// <summary>True when nothing is left on this batch.</summary>
    public bool Depleted => Balance <= 0m;

    /// <summary>
    /// Shared by the three quantity texts. The unpacked branch prints at most two decimals, so
    /// 12.50 with unit "kg" gives "12.5 kg". Trim drops the trailing space when Unit is empty,
    /// leaving "12.5".
    /// </summary>
    private string Qty(decimal q) => HasPack
        ? PackConversionService.StockText(q, UnitsPerPack, PackName, Unit)
        : $"{q:0.##} {Unit}".Trim();

    /// <summary>Received, dual rendered when packed.</summary>
    public string ReceivedText => Qty(Received);

    /// <summary>Sold, dual rendered when packed.</summary>
    public string SoldText => Qty(Sold);

    /// <summary>Balance, dual rendered when packed.</summary>
    public string BalanceText => Qty(Balance);

    /// <summary>MRP per display unit (pack when packed).</summary>
    public decimal DisplayMrp => HasPack ? PackUnitService.RoundRate(Mrp * UnitsPerPack) : Mrp;

    /// <summary>Cost per display unit (pack when packed).</summary>
    public decimal DisplayCost => HasPack ? PackUnitService.RoundRate(PurchaseCost * UnitsPerPack) : PurchaseCost;

    /// <summary>Sell price per display unit (pack when packed).</summary>
    public decimal DisplaySell => HasPack ? PackUnitService.RoundRate(EffectiveSell * UnitsPerPack) : EffectiveSell;

    /// <summary>Label for the MRP column — the pack name when packed, else the unit.</summary>
    public string MrpUnit => HasPack ? PackName : Unit;
}
