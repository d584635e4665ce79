/*
 * Holds one HSN code's grouped GST amounts.
 */
namespace Meltedex.Billing.Services;

/// <summary>
/// One grouped GST row: an HSN code and the taxable/tax amounts in that group.
/// </summary>
public record GstSummaryRow(string Hsn, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess)
{
    /// <summary>
    /// Taxable value plus every tax head.
    /// </summary>
    public decimal Total => Taxable + Cgst + Sgst + Igst + Cess;
}
