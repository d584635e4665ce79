/*
 * Which stock removals take back the GST credit claimed on the goods (CGST Act section 17(5):
 * goods lost, stolen, destroyed, written off or given away as free samples), and the labels the
 * reversal register shows for a reason, a status and an availed state.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

public static class ItcReversalRules
{
    /// <summary>
    /// A removal by breakage, expiry, theft or write-off always needs a reversal. A sample or gift
    /// needs one unless it is billed as a taxable supply under Schedule I, where GST is paid on
    /// the supply instead. A count, a correction or any other reason needs none.
    /// </summary>
    public static bool RequiresReversal(StockAdjustmentReason reason, bool treatedAsScheduleISupply) => reason switch
    {
        StockAdjustmentReason.Breakage or StockAdjustmentReason.Expiry
            or StockAdjustmentReason.Theft or StockAdjustmentReason.WriteOff => true,
        StockAdjustmentReason.SampleOrGift => !treatedAsScheduleISupply,
        _ => false
    };

    public static string Label(StockAdjustmentReason reason) => reason switch
    {
        StockAdjustmentReason.PhysicalCount => "Physical count",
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
        ItcReversalStatus.Pending => "Pending",
        ItcReversalStatus.Posted => "Posted",
        ItcReversalStatus.Rejected => "Rejected",
        ItcReversalStatus.Reversed => "Reversed",
        _ => status.ToString()
    };

    public static string Label(ItcAvailedStatus status) => status switch
    {
        ItcAvailedStatus.FullyAvailed => "Fully availed",
        ItcAvailedStatus.PartiallyAvailed => "Partially availed",
        _ => status.ToString()
    };
}
