/*
 * Holds one purchase-return line as an immutable positional record. It pairs the base quantity and
 * rate with their display-unit versions and splits tax into CGST, SGST, IGST and cess rates and
 * amounts. Batch id and expiry may be null.
 */
using System;

namespace Meltedex.Billing.Contracts
{
    /// <summary>
    /// Records give value equality, so two lines are equal when every field is equal.
    /// </summary>
    public sealed record PurchaseReturnLineV1(
        int LineNumber,
        Guid ItemSyncId,
        Guid UnitSyncId,
        Guid? BatchSyncId,
        int OriginalInvoiceLineNumber,
        string BatchNumber,
        DateOnly? BatchExpiry,
        string HsnCode,
        DecimalText Quantity,
        DecimalText Rate,

        DecimalText DisplayQuantity,
        string DisplayUnit,
        DecimalText DisplayRate,
        DecimalText DisplayMrp,
        DecimalText BaseUnitsPerDisplayUnit,

        DecimalText Taxable,
        DecimalText CgstRate,
        DecimalText SgstRate,
        DecimalText IgstRate,
        DecimalText CessRate,
        DecimalText CgstAmount,
        DecimalText SgstAmount,
        DecimalText IgstAmount,
        DecimalText CessAmount,
        DecimalText LineTotal);
}
