/*
 * Computes per-unit sale rates for invoice lines. RetailBaseRate gives the retail rate,
 * SuggestedRate applies a wholesale quantity tier on top of it, CustomerPaysPerUnit adds tax to a
 * seller rate, and CanReplaceWithSuggestion and SuggestionAfterUnitSwitch decide whether a
 * suggested rate may overwrite the rate a line already holds. Every method is static and keeps no
 * state, so the methods can be called in any order. Results are rounded through Rounding.Money or
 * PackUnitService.RoundRate.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Wholesale price tiers: maps a line's quantity to a suggested sale rate for wholesale customers.
///
/// A tier carries a Mode (fixed rate / % off / ₹ off) and a Value — so one tier means a named fixed
/// rate (10 & above = ₹5,000), a percentage off (20 & above = 45% off), or a flat ₹ off (50 & above
/// = ₹100 off). The percentage and amount modes are measured against the generic wholesale RATE, so a
/// rule reads "X off the wholesale rate" whatever that happens to be.
///
/// One pure method, used everywhere a rate or quantity changes (invoice, purchase bill).
/// </summary>
public static class WholesalePricingService
{
    /// <summary>
    /// The rate a retail (non-wholesale) sale of this item would use: if the item's sale price is
    /// derived from MRP less a discount, that's it; otherwise the manually-entered rate.
    /// <paramref name="applicableMrp"/> is the MRP for the batch/variant actually being sold (the
    /// caller knows the selected batch); when omitted, the item's own MRP is used, and when there is
    /// no positive MRP to derive from, the manual rate is used.
    /// </summary>
    public static decimal RetailBaseRate(Item item, decimal? applicableMrp = null)
    {
        if (item.SalePriceMethod == SalePriceMethod.MrpDiscount)
        {
            // The pattern is false for null, zero or negative values, so any of these falls back
            // to the item's own MRP.
            var mrp = applicableMrp is > 0 ? applicableMrp.Value : item.Mrp;
            if (mrp > 0)
            {
                // The discount is clamped to 0 through 100, so the rate stays between zero and the
                // MRP; for example, MRP 200 with 10% off gives 180.
                return Rounding.Money(mrp * (100m - Math.Clamp(item.MrpDiscountPercent, 0m, 100m)) / 100m);
            }
        }

        // Reached both for manually priced items and for discount-priced items that have no
        // positive MRP.
        return item.SaleRate;
    }

    public static decimal SuggestedRate(Item item, decimal quantity, bool wholesaleCustomer, decimal? applicableMrp = null)
    {
        // Computed even for wholesale customers, because it is the fallback when the item has no
        // positive wholesale rate.
        var baseRate = RetailBaseRate(item, applicableMrp);
        if (!wholesaleCustomer)
        {
            return baseRate;
        }

        // The generic wholesale rate the tier modes count from — falls back to the retail base rate.
        var wholesaleRate = item.WholesaleRate > 0 ? item.WholesaleRate : baseRate;

        // Picks the tier with the largest MinQuantity that does not exceed the quantity, and
        // breaks ties by the highest Id. Tiers with a MinQuantity of zero or less never match. For
        // example, with tiers at 10 and 20 and a quantity of 15, the 10 tier applies.
        var tier = item.WholesalePriceTiers
            .Where(t => t.MinQuantity > 0 && t.MinQuantity <= quantity)
            .OrderByDescending(t => t.MinQuantity)
            .ThenByDescending(t => t.Id)
            .FirstOrDefault();

        if (tier is null)
        {
            // When no tier matches, the generic wholesale rate applies unchanged.
            return wholesaleRate;
        }

        // With a wholesale rate of 5000, a Percentage tier of 45 gives 2750 and an Amount tier of
        // 100 gives 4900. A negative Amount counts as zero.
        decimal rate = tier.Mode switch
        {
            WholesaleTierMode.Percentage => wholesaleRate * (100m - Math.Clamp(tier.Value, 0m, 100m)) / 100m,
            WholesaleTierMode.Amount => wholesaleRate - Math.Max(0m, tier.Value),
            _ => tier.Value, // FixedRate — an absolute rate
        };
        // The floor at zero covers Amount tiers larger than the rate and negative fixed values.
        return Rounding.Money(Math.Max(0m, rate));
    }

    /// <summary>
    /// A human-readable name for a tier — its minimum quantity and the resulting rate, e.g.
    /// "20+ → ₹2750.00" — evaluated against the item's wholesale/base rate.
    /// </summary>
    public static string Describe(WholesalePriceTier tier, decimal baseRate)
    {
        // Uses the same formulas as SuggestedRate but without clamping Value. Only the shown rate
        // is floored at zero, and it is formatted to two decimals rather than money-rounded. For
        // example, MinQuantity 20 with 45% off a base of 5000 gives "20+ → ₹2750.00".
        decimal rate = tier.Mode switch
        {
            WholesaleTierMode.Percentage => baseRate * (100m - tier.Value) / 100m,
            WholesaleTierMode.Amount => baseRate - tier.Value,
            _ => tier.Value,
        };
        return $"{tier.MinQuantity:0.###}+ → ₹{Math.Max(0m, rate):0.00}";
    }

    /// <summary>
    /// The per-unit price the customer pays, derived from the stored seller rate by applying the
    /// item's tax mode: a Net rate (already net of tax) or GST not charged means no tax is added;
    /// an Exclusive rate has GST added on top, as a percentage of the *seller* rate (not recalculated
    /// during on-screen editing — only at save/print time).
    ///
    /// <paramref name="chargeGst"/> false means the bill is NON-GST (<c>Invoice.GstStatus == NonGst</c>):
    /// the printed customer rate is the plain retail rate no matter the item's taxability, so the whole
    /// GST component is skipped up front.
    /// </summary>
    public static decimal CustomerPaysPerUnit(
        decimal sellerRate,
        SalePriceTaxMode taxMode,
        TaxSlab slab,
        bool chargeGst = true)
    {
        // Net rates and non-GST bills return the seller rate with rounding only.
        if (!chargeGst || taxMode == SalePriceTaxMode.Inclusive)
        {
            return Rounding.Money(sellerRate);
        }
        // Adds the IGST and cess percentages together; for example, a seller rate of 100 with 18
        // IGST and 0 cess gives 118.
        return Rounding.Money(sellerRate * (100m + slab.IgstRate + slab.CessRate) / 100m);
    }

    /// <summary>
    /// True when the current price is blank, nothing was suggested yet, or it is still the wholesale
    /// rate we suggested — i.e. the user has not typed their own rate for it.
    /// </summary>
    public static bool CanReplaceWithSuggestion(decimal currentRate, decimal? lastSuggestedRate)
        => currentRate <= 0
            || lastSuggestedRate is null
            || Math.Abs(currentRate - lastSuggestedRate.Value) <= 0.005m;

    /// <summary>
    /// Reprice a line after its unit changes. Returns the new rate, or null to leave the rate alone.
    ///
    /// • Not typed → the new rate as given.
    /// • Typed, but nothing was suggested → null.
    /// • Typed, with a suggestion → the suggestion re-mapped onto the new unit
    ///   (<c>lastSuggested ÷ oldFactor × newFactor</c>).
    /// </summary>
    public static decimal? SuggestionAfterUnitSwitch(
        bool typed,
        decimal? lastSuggested,
        decimal newRate,
        decimal oldFactor,
        decimal newFactor)
    {
        // An untyped line always takes the new rate, whatever was suggested before. A typed line
        // with no suggestion keeps its rate.
        if (!typed || lastSuggested is null)
        {
            return typed ? null : newRate;
        }

        // Converts the suggestion to a per-base-unit rate, then scales it to the new unit,
        // rounding at both steps. For example, 120 per box with a factor of 12 switched to a
        // factor of 1 gives 10. An oldFactor of zero throws DivideByZeroException.
        return PackUnitService.RoundRate(PackUnitService.RoundRate(lastSuggested.Value / oldFactor) * newFactor);
    }
}
