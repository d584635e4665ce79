/*
 * The gross margin an item's sale rate leaves per unit, for the item editor's price preview: the
 * rate without GST less the purchase cost, in rupees and as a percentage of the rate without GST.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public static class ItemMarginPreview
{
    /// <summary>
    /// A rate that includes GST has it taken out first: 118 at 18% leaves 100, and with a purchase
    /// cost of 80 the margin is 20.00, or 20%. Null when no rate is left to judge.
    /// </summary>
    public static (decimal gross, decimal pct)? Calculate(decimal baseRate, decimal purchaseRate, decimal gstPercent, bool rateIncludesGst)
    {
        var net = rateIncludesGst && gstPercent > 0m ? baseRate * 100m / (100m + gstPercent) : baseRate;
        if (net <= 0m) return null;
        var gross = Rounding.Money(net - purchaseRate);
        return (gross, Math.Round(gross * 100m / net, 1, MidpointRounding.AwayFromZero));
    }
}
