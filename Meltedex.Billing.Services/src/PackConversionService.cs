/*
 * Validates a purchase made in whole packs and turns it into loose-unit stock, with the pack price
 * and MRP each divided by the pack size and rounded to four decimals. It also works the other way,
 * formatting a loose stock count as whole packs plus a remainder. Both methods are stateless and
 * independent.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>Loose-unit values used by inventory after a pack purchase.</summary>
public sealed record PackPurchaseConversion(
    decimal LooseQuantity,
    decimal LooseRate,
    decimal LooseMrp);

public static class PackConversionService
{
    /// <summary>
    /// The checks run in order and the first failure is returned. Because unitsPerPack must be
    /// above one, the divisions below never divide by zero.
    /// </summary>
    public static Result<PackPurchaseConversion> ConvertPurchase(
        decimal packs,
        decimal unitsPerPack,
        decimal pricePerPack,
        decimal mrpPerPack)
    {
        if (packs <= 0)
        {
            return Result<PackPurchaseConversion>.Fail("Number of packs must be more than zero.");
        }

        if (unitsPerPack <= 1)
        {
            return Result<PackPurchaseConversion>.Fail("Units in one pack must be more than one.");
        }

        // Fractional counts such as 2.5 are rejected, so LooseQuantity is always a whole multiple
        // of the pack size.
        if (packs != Math.Truncate(packs))
        {
            return Result<PackPurchaseConversion>.Fail(
                "Enter a whole number of packs, for example 1 or 5.\n" +
                "पैक की संख्या पूरी लिखें, जैसे 1 या 5।");
        }

        if (unitsPerPack != Math.Truncate(unitsPerPack))
        {
            return Result<PackPurchaseConversion>.Fail(
                "Units in one pack must be a whole number.\n" +
                "एक पैक में माल की संख्या पूरी रखें।");
        }

        if (pricePerPack < 0 || mrpPerPack < 0)
        {
            return Result<PackPurchaseConversion>.Fail("Pack price and MRP cannot be negative.");
        }

        // E.g. 3 packs of 10 at price 25 and MRP 33.33 give quantity 30, rate 2.5 and MRP 3.333,
        // with halves rounded away from zero.
        var conversion = new PackPurchaseConversion(
            packs * unitsPerPack,
            Math.Round(pricePerPack / unitsPerPack, 4, MidpointRounding.AwayFromZero),
            Math.Round(mrpPerPack / unitsPerPack, 4, MidpointRounding.AwayFromZero));

        return Result<PackPurchaseConversion>.Ok(conversion);
    }

    /// <summary>Formats internal stock as a user-friendly pack balance.</summary>
    public static string StockText(decimal looseQuantity, decimal unitsPerPack, string packName, string unitSymbol)
    {
        if (unitsPerPack <= 1)
        {
            return $"{looseQuantity:0.###} {unitSymbol}".Trim();
        }

        // E.g. 25 units at 10 per pack give 2 packs and 5 loose, shown as "2 Box + 5 pcs". Exactly
        // 20 units show just "2 Box".
        var packs = Math.Floor(looseQuantity / unitsPerPack);
        var loose = Math.Round(looseQuantity - packs * unitsPerPack, 3, MidpointRounding.AwayFromZero);
        var packText = $"{packs:0} {packName}";
        return loose > 0 ? $"{packText} + {loose:0.###} {unitSymbol}" : packText;
    }
}
