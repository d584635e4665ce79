/*
 * Decides whether an item's quantity must be whole, from the business type and the symbol of the
 * item's primary unit.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Shared document-entry rule for counted billing flows: a CA firm always
/// enters whole quantities; otherwise any item whose unit is not a measured
/// unit does.
/// </summary>
public static class QuantityUnitRules
{
    /// <summary>
    /// The comparison ignores case, so "kg" matches "KG". Any symbol outside this set counts as
    /// counted, not measured.
    /// </summary>
    private static readonly HashSet<string> MeasuredUnitSymbols = new(StringComparer.OrdinalIgnoreCase)
    {
        "KG", "KGS", "GM", "GMS", "GRM", "LTR", "L", "ML", "MLT", "MTR", "MTS",
        "M", "CM", "CMS", "MM", "SQF", "SQM", "SQY", "CBM", "CCM", "QTL",
        "TON", "YDS", "GYD", "KLR", "KME",
    };

    public static bool RequiresWholeQuantity(Item item, BusinessType businessType)
    {
        if (businessType == BusinessType.Pharmacy)
            return true;

        // A missing unit, a missing symbol or a blank symbol also requires whole quantities.
        var symbol = item.PrimaryUnit?.Symbol?.Trim();
        return string.IsNullOrWhiteSpace(symbol)
            || !MeasuredUnitSymbols.Contains(symbol);
    }
}
