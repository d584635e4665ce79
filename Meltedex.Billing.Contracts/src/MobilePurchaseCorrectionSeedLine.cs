/*
 * Declares one corrected purchase line as a positional record that links to the item, unit and
 * batch by sync GUIDs and holds its amounts as DecimalText values.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Each parameter becomes an init-only property, so a changed line is made with a with-expression,
/// and two lines are equal only when every value matches. The batch, discount and display values
/// may be null, but the string fields are non-nullable.
/// </summary>
public sealed record MobilePurchaseCorrectionSeedLine(
    int LineNumber,
    Guid ItemSyncId,
    string ItemName,
    Guid UnitSyncId,
    string UnitName,
    Guid? BatchSyncId,
    string BatchNumber,
    DateOnly? BatchExpiry,
    DecimalText? BatchMrp,
    string HsnCode,
    DecimalText Quantity,
    DecimalText Rate,
    DecimalText? DiscountPercent,
    DecimalText? DiscountAmount,
    DecimalText? DisplayQuantity,
    string DisplayUnit,
    DecimalText? DisplayRate,
    DecimalText? DisplayMrp,
    DecimalText? BaseUnitsPerDisplayUnit,
    DecimalText Taxable,
    DecimalText CgstRate,
    DecimalText SgstRate,
    DecimalText IgstRate,
    DecimalText CessRate,
    DecimalText CgstAmount,
    DecimalText SgstAmount,
    DecimalText IgstAmount,
    DecimalText CessAmount,
    DecimalText LineTotal,
    bool TracksBatches);
