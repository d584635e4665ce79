/*
 * Gives each composition category a combined rate and a display label, decides how much of a
 * discounted line value counts as taxable turnover, and turns turnover into a total levy split
 * into two shares. Unrecognised categories get a zero rate and zero turnover.
 */
using System;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public static class CompositionTaxPolicy
{
    /// <summary>
    /// Rates are whole percentages, and Levy divides them by 100.
    /// </summary>
    public static decimal CombinedRate(CompositionCategory category) => category switch
    {
        CompositionCategory.Trader => 1m,
        CompositionCategory.Manufacturer => 1m,
        CompositionCategory.RestaurantCaterer => 5m,
        CompositionCategory.ServiceProvider => 6m,
        _ => 0m
    };

    public static string Label(CompositionCategory category) => category switch
    {
        CompositionCategory.Trader => "Trader / retailer · suggested 1%",
        CompositionCategory.Manufacturer => "Manufacturer · suggested 1%",
        CompositionCategory.RestaurantCaterer => "Restaurant / caterer · suggested 5%",
        CompositionCategory.ServiceProvider => "Eligible service supplier under section 10(2A) · suggested 6%",
        _ => "Choose the category on the GST registration"
    };

    public static decimal IncludedTurnover(CompositionCategory category, Item item, decimal postDiscountValue)
    {
        // Lines discounted to zero or below add no turnover.
        if (postDiscountValue <= 0) return 0m;
        return category switch
        {
            CompositionCategory.Trader when HasPositiveGstSlab(item.TaxSlab) => Rounding.Money(postDiscountValue),
            CompositionCategory.Manufacturer => Rounding.Money(postDiscountValue),
            CompositionCategory.RestaurantCaterer or CompositionCategory.ServiceProvider => Rounding.Money(postDiscountValue),
            _ => 0m
        };
    }

    public static (decimal total, decimal Cgst, decimal Sgst) Levy(decimal turnover, CompositionCategory category)
    {
        // Negative turnover is clamped to zero; 1000 at rate 6 gives 60, split 30 and 30.
        var total = Rounding.Money(Math.Max(0m, turnover) * CombinedRate(category) / 100m);
        var half = Rounding.Money(total / 2m);
        // The second share is total minus half, so any odd unit left by halving falls to it.
        return (total, half, Rounding.Money(total - half));
    }

    private static bool HasPositiveGstSlab(TaxSlab? slab)
        => slab is not null && slab.CgstRate + slab.SgstRate + slab.IgstRate + slab.CessRate > 0m;
}
