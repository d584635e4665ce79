namespace Meltedex.Billing.Contracts;

/// <summary>
/// One priced item line returned by a mobile billing or sales/purchase return
/// response, with its computed amounts. <paramref name="ItemSyncId"/> is the
/// catalog capture's item-master sync identifier — retained so a later session
/// (the reprint/audit and correction slices) can show the bill again against
/// stable master identities without another catalog round trip. Product-agnostic:
/// this is the same shape every vertical's capture flow returns.
/// </summary>
public sealed record MobileDocumentLine(
    int LineNumber,
    Guid? ItemSyncId,
    string ItemName,
    string BatchNumber,
    DateOnly? ExpiryDate,
    string UnitName,
    DecimalText Quantity,
    DecimalText Rate,
    DecimalText DiscountAmount,
    DecimalText TaxableValue,
    DecimalText GstRate,
    DecimalText TaxAmount,
    DecimalText LineTotal,
    string? HsnCode = null);
