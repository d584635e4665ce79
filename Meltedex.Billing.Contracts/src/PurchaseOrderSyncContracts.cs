/*
 * Immutable records hold one purchase order as a value: header fields plus read-only lists of item
 * line and receipt records.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// Record equality compares Lines and Receipts by list reference, not by content.
/// </summary>
public sealed record PurchaseOrderSnapshotV1(
    Guid OrderSyncId,
    Guid CloudFirmId,
    Guid DeviceId,
    Guid? SeriesAssignmentId,
    long ExpectedRevision,
    long Revision,
    string OrderNumber,
    DateOnly OrderDate,
    Guid FinancialYearSyncId,
    Guid SupplierSyncId,
    DateOnly? ExpectedDate,
    int Status,
    Guid? ConvertedPurchaseInvoiceSyncId,
    string? Narration,
    IReadOnlyList<PurchaseOrderLineV1> Lines,
    IReadOnlyList<PurchaseOrderReceiptV1> Receipts);

/// <summary>
/// Quantities and rates are DecimalText values, not decimal.
/// </summary>
public sealed record PurchaseOrderLineV1(
    Guid ItemSyncId,
    DecimalText Quantity,
    DecimalText ReceivedQuantity,
    DecimalText Rate,
    DecimalText DisplayQuantity,
    string DisplayUnit,
    DecimalText DisplayRate,
    DecimalText DisplayMrp,
    DecimalText BaseUnitsPerDisplayUnit);

/// <summary>
/// Links a received quantity to a purchase invoice by its sync id.
/// </summary>
public sealed record PurchaseOrderReceiptV1(
    Guid PurchaseInvoiceSyncId,
    DateOnly ReceivedOn,
    DecimalText Quantity);
