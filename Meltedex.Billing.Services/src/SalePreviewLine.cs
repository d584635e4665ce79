using System;

namespace Meltedex.Billing.Services;

/// <summary>
/// One calculated line in a sale preview.
/// </summary>
public record SalePreviewLine(
    int? ClientLineId,
    int ItemId,
    string ItemName,
    string BatchNumber,
    DateTime? BatchExpiry,
    decimal Qty,
    decimal DisplayQty,
    string DisplayUnit,
    decimal DisplayRate,
    decimal Rate,
    decimal Mrp,
    decimal Taxable,
    decimal Cgst,
    decimal Sgst,
    decimal Igst,
    decimal Cess,
    decimal LineTotal
);
