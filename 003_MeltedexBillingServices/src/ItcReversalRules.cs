/*
 * Which stock removals take back input tax credit, and the words the ITC reversal register shows.
 * Section 17(5)(h) of the CGST Act blocks credit on goods lost, stolen, destroyed, written off or
 * given away as gifts or free samples, so such a removal reverses the credit its purchase carried.
 * A gift billed as a taxable supply (Schedule I) pays output tax instead and keeps its credit; a
 * correction of a wrong entry or a removal of no stated kind moves no goods out of the business.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public static class ItcReversalRules
{
    /// <summary>True when a stock removal for this reason reverses the credit taken on the goods.</summary>
    public static bool RequiresReversal(StockAdjustmentReason reason, bool treatedAsScheduleISupply = false) => reason switch
    {
        // A shortage found on counting is goods lost.
        StockAdjustmentReason.PhysicalCount => true,
        StockAdjustmentReason.Breakage => true,
        StockAdjustmentReason.Expiry => true,
        StockAdjustmentReason.Theft => true,
        StockAdjustmentReason.WriteOff => true,
        StockAdjustmentReason.SampleOrGift => !treatedAsScheduleISupply,
        _ => false
    };

    public static string Label(StockAdjustmentReason reason) => reason switch
    {
        StockAdjustmentReason.PhysicalCount => "Shortage on count",
        StockAdjustmentReason.Breakage => "Breakage / damage",
        StockAdjustmentReason.Expiry => "Expired",
        StockAdjustmentReason.Theft => "Theft / loss",
        StockAdjustmentReason.WriteOff => "Written off",
        StockAdjustmentReason.SampleOrGift => "Sample / gift",
        StockAdjustmentReason.Correction => "Correction",
        _ => "Other"
    };

    public static string Label(ItcReversalStatus status) => status switch
    {
        ItcReversalStatus.Pending => "Awaiting review",
        ItcReversalStatus.Posted => "Reversed in return",
        ItcReversalStatus.Rejected => "Not reversed",
        ItcReversalStatus.Reversed => "Undone",
        _ => status.ToString()
    };

    public static string Label(ItcAvailedStatus status) => status switch
    {
        ItcAvailedStatus.FullyAvailed => "Credit taken",
        ItcAvailedStatus.PartiallyAvailed => "Credit partly taken",
        _ => status.ToString()
    };
}
