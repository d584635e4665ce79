/*
 * Pairs a slab name with four rates, each held as DecimalText.
 */
namespace Meltedex.Billing.Contracts;

public sealed record MobileTaxSlabSummary(
    string Name,
    DecimalText CgstRate,
    DecimalText SgstRate,
    DecimalText IgstRate,
    DecimalText CessRate);
