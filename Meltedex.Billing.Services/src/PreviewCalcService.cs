/*
 * Immutable records describe a purchase bill preview: a line record holds each item's quantities,
 * rates and tax splits, and an outer record wraps those lines with bill totals, a success flag and
 * an optional error.
 */
using Meltedex.Billing.Core;

namespace Meltedex.Billing.Services;

/// <summary>
/// Per-line shape of a purchase preview.
/// </summary>
public record PurchasePreviewLine(
    int      ItemId,
    string   ItemName,
    string?  BatchNumber,
    DateTime? BatchExpiry,
    decimal  Qty,
    decimal  DisplayQty,
    string   DisplayUnit,
    decimal  DisplayRate,
    decimal  Rate,
    decimal  Mrp,
    decimal  Taxable,
    decimal  Cgst,
    decimal  Sgst,
    decimal  Igst,
    decimal  Cess,
    decimal  LineTotal
);

/// <summary>
/// Result of a purchase preview: the lines plus the bill totals.
/// </summary>
public record PurchasePreview(
    bool                            Success,
    string?                         Error,
    List<PurchasePreviewLine>       Lines,
    decimal                         TotalTaxable,
    decimal                         TotalCgst,
    decimal                         TotalSgst,
    decimal                         TotalIgst,
    decimal                         TotalCess,
    decimal                         RoundOff,
    decimal                         GrandTotal,
    bool                            IsInputTaxCreditEligible,
    Meltedex.Billing.Core.TaxType      TaxType
)
{
    /// <summary>
    /// Gives callers a uniform failure result: a fresh empty line list so Lines is not null, every
    /// amount zero, credit eligibility false and TaxType at its enum default.
    /// </summary>
    public static PurchasePreview Fail(string error) =>
        new(false, error, new(), 0, 0, 0, 0, 0, 0, 0, false, default);
}
