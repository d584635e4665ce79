/*
 * Checks one opening stock batch for a new item and turns it into a single stock count row. The
 * checks run in order and return on the first failure, so that message is what the user sees. On
 * success, quantity is counted in single units, and cost and MRP are divided down to one unit.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Normalizes one guided starting batch into a stock count row.</summary>
public static class ItemStartingBatch
{
    public static Result<StockCountRowInput> Prepare(Item displayItem, decimal packs, decimal loose, string batch,
        string expiryText, bool medical)
    {
        if (!displayItem.TrackBatches || displayItem.IsService)
            return Result<StockCountRowInput>.Fail("Enable batch tracking for this stock.");
        if (packs < 0 || loose < 0 || NumericRules.HasMoreThan(packs, 3) || NumericRules.HasMoreThan(loose, 3))
            return Result<StockCountRowInput>.Fail("Enter valid quantities, up to 3 decimal places.");
        // An item with no pack counts in single units, so a factor of 1 makes packs and units the
        // same.
        var unitsPerPack = PackUnitService.HasPack(displayItem) ? displayItem.UnitsPerPack : 1m;
        if (unitsPerPack == 1m && loose != 0) return Result<StockCountRowInput>.Fail("Clear Loose qty or select a pack first.");
        // With packs of 10, 2 packs and 3 loose give 23 units, so a part pack must be entered as
        // loose units.
        if (unitsPerPack > 1m && packs != decimal.Truncate(packs)) return Result<StockCountRowInput>.Fail("Enter whole packs; put extra units in Loose qty.");
        decimal quantity;
        // Decimal arithmetic throws on overflow instead of wrapping, so the overflow is caught and
        // reported.
        try { quantity = packs * unitsPerPack + loose; }
        catch (OverflowException) { return Result<StockCountRowInput>.Fail("Quantity is too large."); }
        if (quantity <= 0 || (medical && quantity != decimal.Truncate(quantity)))
            return Result<StockCountRowInput>.Fail(medical ? "Enter a whole medicine quantity greater than zero." : "Enter quantity greater than zero.");
        if (string.IsNullOrWhiteSpace(batch) || batch.Trim().Equals("OPENING", StringComparison.OrdinalIgnoreCase))
            return Result<StockCountRowInput>.Fail("Enter the batch number printed on the pack.");
        // Non-medical stock may leave expiry empty, but medical stock needs one.
        if (!BulkPurchaseService.TryParseExpiry(expiryText, out var expiry) || (medical && expiry is null))
            return Result<StockCountRowInput>.Fail("Enter expiry as MM/YY.");
        if (displayItem.PurchaseRate <= 0 || (medical && displayItem.Mrp <= 0))
            return Result<StockCountRowInput>.Fail("Enter purchase cost and MRP before adding stock.");
        // The display factor is 1 because the quantity is already in units; for example, a pack
        // cost of 120 over 10 units gives 12 before rounding.
        return Result<StockCountRowInput>.Ok(new StockCountRowInput
        {
            RowNumber = 1, ItemReference = displayItem.ItemCode, BatchNumber = batch.Trim(), BatchExpiry = expiry,
            CountedQuantity = quantity, QuantityDisplayFactor = 1m,
            CostPerDisplayUnit = PackUnitService.RoundRate(displayItem.PurchaseRate / unitsPerPack),
            MrpPerDisplayUnit = PackUnitService.RoundRate(displayItem.Mrp / unitsPerPack), RackLocation = displayItem.RackLocation
        });
    }
}
