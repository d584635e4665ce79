/*
 * Holds one sales order line as an immutable positional record with value equality. Amounts are
 * DecimalText, and the display-unit values stay null unless the caller supplies them.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Every parameter after LineTotal defaults to null, so a caller can stop positional construction
/// there and leave the rest unset.
/// </summary>
public sealed record MobileSalesOrderLine(
    Guid ItemSyncId,
    string ItemName,
    string UnitName,
    DecimalText Quantity,
    DecimalText FulfilledQuantity,
    DecimalText PendingQuantity,
    DecimalText Rate,
    DecimalText DiscountAmount,
    DecimalText Taxable,
    DecimalText TaxAmount,
    DecimalText LineTotal,
    DecimalText? DisplayQuantity = null,
    DecimalText? DisplayFulfilledQuantity = null,
    DecimalText? DisplayPendingQuantity = null,
    string? DisplayUnit = null,
    DecimalText? DisplayRate = null,
    DecimalText? DisplayMrp = null,
    DecimalText? BaseUnitsPerDisplayUnit = null,
    DecimalText? DiscountPercent = null);
