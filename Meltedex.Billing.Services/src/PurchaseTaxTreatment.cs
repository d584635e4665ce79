/*
 * Stateless GST helpers for purchase documents: credit eligibility from the scheme, jurisdiction
 * from the supplier's state and the place of supply, per-line rates from a slab or an override,
 * and each line's tax and goods-account cost. The TaxType that Jurisdiction returns is the kind
 * Rates takes to choose between a CGST/SGST split and IGST. The cost methods pair with
 * IsInputTaxCreditEligible, whose result decides whether tax is left in cost.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// States whether an Indian GST document's input-tax credit can be claimed.
/// ITC is available to the regular GST scheme only; composition supply is
/// excluded.
///
/// This changes only whether the tax element may be credited. It never
/// changes the tax amounts stored in the purchase document or GST returns.
///
/// Reference: CGST Act, sections 16 and 17.
/// </summary>
public static class PurchaseTaxTreatment
{
    /// <summary>ITC is available to the regular GST scheme only.</summary>
    public static bool IsInputTaxCreditEligible(GstScheme scheme) => scheme == GstScheme.Regular;

    /// <summary>
    /// GST jurisdiction is evaluated against the supplier's principal place of
    /// business. A destination on a bill cannot override the seller's
    /// registered-state jurisdiction. If a supplier has no state code, the
    /// buying business' own state is assumed only as a data-quality fallback
    /// for legacy/manual entries.
    /// </summary>
    public static (string PlaceOfSupply, TaxType TaxType) Jurisdiction(Company company, Party supplier, string? requestedPlaceOfSupply)
    {
        // The place of supply is the requested value trimmed, else the company's state code, else
        // an empty string.
        var placeOfSupply = !string.IsNullOrWhiteSpace(requestedPlaceOfSupply)
            ? requestedPlaceOfSupply.Trim()
            : company.StateCode?.Trim() ?? string.Empty;

        // The supplier's state comes from the GSTIN only when its format is valid. Otherwise the
        // supplier's StateCode is used, and then the company's.
        var supplierGstState = Gstin.IsValidFormat(supplier.Gstin) ? Gstin.StateCodeOf(supplier.Gstin) : null;
        var supplierState = !string.IsNullOrWhiteSpace(supplierGstState)
            ? supplierGstState
            : !string.IsNullOrWhiteSpace(supplier.StateCode)
                ? supplier.StateCode.Trim()
                : company.StateCode?.Trim() ?? string.Empty;

        // Both strings can be empty when neither the supplier nor the company has a state, and
        // they are passed to Determine unchanged.
        return (placeOfSupply, TaxRules.Determine(supplierState, placeOfSupply));
    }

    /// <summary>
    /// The tax rates a purchase line must attract. Every caller that
    /// builds a purchase line reads its rates from here.
    ///
    /// <para><b>A non-GST supplier charges nothing, and therefore cannot let
    /// the books credit anything.</b> Set <paramref name="combinedGstOverride"/>
    /// to 0 for any purchase from an unregistered or composition supplier.
    /// Without an override, the slab's own rates apply.</para>
    /// </summary>
    public static (decimal Cgst, decimal Sgst, decimal Igst, decimal Cess) Rates(
        TaxSlab slab, TaxType taxType, decimal? combinedGstOverride)
    {
        // With no override, every slab rate is used as it is, cess included.
        if (combinedGstOverride is not { } combinedGst)
            return (slab.CgstRate, slab.SgstRate, slab.IgstRate, slab.CessRate);

        // An override of 0 also clears cess, so a non-GST purchase carries no tax at all. Any
        // other override keeps the slab's cess.
        var cess = combinedGst == 0 ? 0m : slab.CessRate;

        // Example: an override of 18 gives 9, 9, 0 for CGST_SGST and 0, 0, 18 for any other tax
        // type.
        return taxType == TaxType.IntraState
            ? (combinedGst / 2, combinedGst / 2, 0m, cess)
            : (0m, 0m, combinedGst, cess);
    }

    /// <summary>Total GST carried by a purchase line, including cess.</summary>
    public static decimal Tax(PurchaseInvoiceItem line)
        => line.CgstAmount + line.SgstAmount + line.IgstAmount + line.CessAmount;

    /// <summary>Total GST carried by a debit note line, including cess.</summary>
    public static decimal Tax(DebitNoteItem line)
        => line.CgstAmount + line.SgstAmount + line.IgstAmount + line.CessAmount;

    /// <summary>
    /// Cost charged to the goods account. When eligible, the GST ledgers carry
    /// the tax. This single clearing rule is applied across the chain:
    /// credited tax is charged to GST Input instead of cost; ineligible tax
    /// remains in the goods account and therefore flows into stock accounting.
    /// </summary>
    public static decimal AccountingCost(PurchaseInvoiceItem line, bool itcEligible)
        => Rounding.Money(line.Taxable + (itcEligible ? 0m : Tax(line)));

    /// <summary>
    /// Same rule for debit note lines: taxable 1000 with tax 180 costs 1180 when not eligible and
    /// 1000 when eligible, each passed through Rounding.Money.
    /// </summary>
    public static decimal AccountingCost(DebitNoteItem line, bool itcEligible)
        => Rounding.Money(line.Taxable + (itcEligible ? 0m : Tax(line)));
}
