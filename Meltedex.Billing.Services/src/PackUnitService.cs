/*
 * Translates invoice quantities and rates between the billing screen's unit and the item's loose
 * base unit. DisplayFactor is the pivot for every conversion: it is UnitsPerPack when the item has
 * a named pack and loose mode is off, otherwise 1. ToInput builds a line that carries both base
 * and display values. ValidateInput later recomputes the base values from the display ones and
 * compares them with the current item. Snapshot pulls out the display values for saving. Rates are
 * rounded to four decimals; quantities are never rounded.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Converts between item-master base units and the pack unit used by the billing screen.
/// Stock and ledgers are always stored in the item's loose base unit.
/// </summary>
public static class PackUnitService
{
    /// <summary>
    /// A pack needs both more than one unit and a non-blank name. If either is missing, every
    /// conversion uses factor 1.
    /// </summary>
    public static bool HasPack(Item? item) =>
        item is not null &&
        item.UnitsPerPack > 1m &&
        !string.IsNullOrWhiteSpace(item.PackName);

    public static decimal DisplayFactor(Item? item, bool looseMode = false) =>
        HasPack(item) && !looseMode ? item!.UnitsPerPack : 1m;

    /// <summary>
    /// Falls back from the pack name to the unit symbol, then the unit name, then the literal
    /// "Unit".
    /// </summary>
    public static string DisplayUnit(Item? item, bool looseMode = false)
        => HasPack(item) && !looseMode
            ? item!.PackName.Trim()
            : item!.PrimaryUnit?.Symbol ?? item.PrimaryUnit?.Name ?? "Unit";

    public static decimal ToBaseQuantity(Item? item, decimal displayQuantity, bool looseMode)
        => displayQuantity * DisplayFactor(item, looseMode);

    /// <summary>
    /// E.g. a pack of 12 priced 100 gives base rate 8.3333. ToDisplayRate turns that back into
    /// 99.9996, not 100.
    /// </summary>
    public static decimal ToBaseRate(Item? item, decimal displayRate, bool looseMode)
        => RoundRate(displayRate / DisplayFactor(item, looseMode));

    public static decimal ToDisplayRate(Item? item, decimal baseRate, bool looseMode)
        => RoundRate(baseRate * DisplayFactor(item, looseMode));

    public static decimal ToDisplayQuantity(Item? item, decimal baseQuantity, bool looseMode)
        => baseQuantity / DisplayFactor(item, looseMode);

    public static decimal RoundRate(decimal value) =>
        Math.Round(value, 4, MidpointRounding.AwayFromZero);

    /// <summary>Creates the pack-unit invoice line and preserves the converted base invariant.</summary>
    public static InvoiceLineInput ToInput(
        Item item,
        decimal displayQuantity,
        decimal displayRate,
        decimal discountPercent,
        bool looseMode,
        string? batchNumber = null,
        DateTime? batchExpiry = null,
        decimal? displayMrp = null,
        int? batchId = null,
        decimal? purchaseGstRateOverride = null)
    {
        // Quantity is multiplied exactly while Rate and BatchMrp are rounded, which is what
        // ValidateInput later checks. BatchMrp stays null unless a positive MRP is given.
        var factor = DisplayFactor(item, looseMode);
        return new InvoiceLineInput
        {
            ItemId = item.Id,
            Quantity = displayQuantity * factor,
            Rate = RoundRate(displayRate / factor),
            DiscountPercent = discountPercent,
            PurchaseGstRateOverride = purchaseGstRateOverride,

            DisplayQuantity = displayQuantity,
            DisplayUnit = DisplayUnit(item, looseMode),
            DisplayRate = displayRate,
            DisplayMrp = displayMrp,
            BaseUnitsPerDisplayUnit = factor,

            BatchNumber = batchNumber,
            BatchExpiry = batchExpiry,
            BatchMrp = displayMrp is > 0 ? RoundRate(displayMrp.Value / factor) : null,
            BatchId = batchId
        };
    }

    /// <summary>Checks that a dynamic line still came from the current pack setup.</summary>
    public static Result ValidateInput(Item item, InvoiceLineInput line)
    {
        // A zero or negative factor is treated as 1. Missing display values fall back to the base
        // ones, so lines without pack data still validate.
        var factor = line.BaseUnitsPerDisplayUnit <= 0 ? 1m : line.BaseUnitsPerDisplayUnit;
        var displayQuantity = line.DisplayQuantity ?? line.Quantity;
        var displayRate = line.DisplayRate ?? line.Rate;

        if (factor != Math.Truncate(factor) || factor < 1)
        {
            return Result.Fail("Pack size must be a whole number.");
        }

        if (displayQuantity <= 0)
        {
            return Result.Fail("Quantity must be more than zero.");
        }

        if (factor > 1 && displayQuantity != Math.Truncate(displayQuantity))
        {
            return Result.Fail("Pack quantity must be a whole number.");
        }

        // The match must be exact, e.g. 3 packs of 12 must store 36.
        if (line.Quantity != displayQuantity * factor)
        {
            return Result.Fail("Pack quantity does not match the internal stock quantity.");
        }

        // Allows half a unit of the fourth decimal, the precision RoundRate produces.
        if (Math.Abs(line.Rate - RoundRate(displayRate / factor)) > 0.00005m)
        {
            return Result.Fail("Pack price does not match the internal unit price.");
        }

        // Only pack lines are checked against the item. A changed pack size or a renamed pack
        // fails; case and surrounding spaces are ignored.
        if (factor > 1 &&
            (!HasPack(item) ||
             factor != item.UnitsPerPack ||
             !string.Equals(line.DisplayUnit?.Trim(), item.PackName?.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return Result.Fail("The selected pack no longer matches Item Master. Re-add the item.");
        }

        return Result.Ok();
    }

    /// <summary>Display snapshot saved on the detail row; stock remains on the loose quantity.</summary>
    public static (decimal DisplayQuantity, string DisplayUnit, decimal DisplayRate,
        decimal DisplayMrp, decimal BaseUnitsPerDisplayUnit) Snapshot(
        Item item,
        InvoiceLineInput line,
        decimal resolvedBaseMrp)
    {
        var factor = line.BaseUnitsPerDisplayUnit <= 0 ? 1m : line.BaseUnitsPerDisplayUnit;
        var displayQuantity = line.DisplayQuantity ?? line.Quantity;
        var displayUnit = !string.IsNullOrWhiteSpace(line.DisplayUnit)
            ? line.DisplayUnit.Trim()
            : item.PrimaryUnit?.Symbol ?? item.PrimaryUnit?.Name ?? "Unit";
        var displayRate = line.DisplayRate ?? line.Rate;
        // With no stored display MRP, the base MRP is scaled up by the factor, e.g. 2.5 per unit ×
        // 10 = 25.
        var displayMrp = line.DisplayMrp ?? RoundRate(resolvedBaseMrp * factor);

        return (displayQuantity, displayUnit, displayRate, displayMrp, factor);
    }
}
