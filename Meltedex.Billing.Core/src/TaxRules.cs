/*
 * Decides how GST applies to a supply: within the firm's state it is split into CGST and SGST,
 * to another state it is charged whole as IGST.
 */
namespace Meltedex.Billing.Core;

public static class TaxRules
{
    /// <summary>
    /// IntraState when the place of supply is the firm's own state, or when either code is blank
    /// (nothing says the goods leave the state); InterState otherwise.
    /// </summary>
    public static TaxType Determine(string? firmStateCode, string? placeOfSupplyStateCode)
    {
        var firm = firmStateCode?.Trim() ?? "";
        var supply = placeOfSupplyStateCode?.Trim() ?? "";
        if (firm.Length == 0 || supply.Length == 0) return TaxType.IntraState;
        return string.Equals(firm, supply, StringComparison.Ordinal) ? TaxType.IntraState : TaxType.InterState;
    }
}
