/*
 * Holds one invoice line's return data as a single immutable value. Nothing here computes or
 * checks the quantities, tax amounts or totals, so keeping them consistent is up to whoever builds
 * it.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// As a positional record, its constructor and Deconstruct follow this parameter order, so
/// inserting or reordering parameters breaks positional callers. The batch and HSN fields accept
/// null, and equality compares every component.
/// </summary>
public sealed record MobileSalesReturnSeedLine(
    int OriginalInvoiceLineNumber,
    Guid ItemSyncId,
    string ItemName,
    Guid UnitSyncId,
    string UnitName,
    Guid? BatchSyncId,
    string? BatchNumber,
    DateOnly? BatchExpiry,
    string? HsnCode,
    DecimalText Quantity,
    DecimalText ReturnedQuantity,
    DecimalText RemainingQuantity,
    DecimalText Rate,
    int SalePriceTaxMode,
    DecimalText AllocatedBillDiscount,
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
    DecimalText CompositionTurnover,
    DecimalText LineTotal,
    DecimalText ReturnedTaxable,
    DecimalText ReturnedCgstAmount,
    DecimalText ReturnedSgstAmount,
    DecimalText ReturnedIgstAmount,
    DecimalText ReturnedCessAmount,
    DecimalText ReturnedCompositionTurnover,
    DecimalText ReturnedAllocatedBillDiscount);
