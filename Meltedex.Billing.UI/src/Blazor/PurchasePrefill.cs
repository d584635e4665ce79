/*
 * Immutable records carry a supplier with prefilled purchase lines: draft lines for a bulk
 * purchase, or an order's pending quantities and ordered rates for a bill.
 */
namespace Meltedex.Billing.UI.Blazor;

public sealed record BulkPurchasePrefill(
    int SupplierId,
    string SupplierName,
    IReadOnlyList<PurchaseDraftLine> Lines);

/// <summary>
/// Quantity and rate are stored as given, with no check on sign or range.
/// </summary>
public sealed record PurchaseBillPrefillLine(int ItemId, decimal PendingQuantity, decimal OrderedRate);

public sealed record PurchaseBillPrefill(
    int PurchaseOrderId,
    string OrderNumber,
    int SupplierId,
    string SupplierName,
    IReadOnlyList<PurchaseBillPrefillLine> Lines);
