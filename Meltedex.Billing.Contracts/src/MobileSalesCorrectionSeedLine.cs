/*
 * Holds one corrected sales line as a positional record: every value is set through the
 * constructor and is read-only afterwards, so a changed copy needs a with expression.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Two lines are equal only when every member matches under its type's default equality, so equal
/// LineNumber values alone do not make two lines equal.
/// </summary>
public sealed record MobileSalesCorrectionSeedLine(
    int LineNumber,
    Guid ItemSyncId,
    string ItemName,
    Guid UnitSyncId,
    string UnitName,
    Guid? BatchSyncId,
    string BatchNumber,
    DateOnly? BatchExpiry,
    string HsnCode,
    DecimalText Quantity,
    DecimalText Rate,
    int SalePriceTaxMode,
    DecimalText DiscountPercent,
    DecimalText DiscountAmount,
    DecimalText AllocatedBillDiscount,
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
    DecimalText CompositionTurnover,
    DecimalText LineTotal);
