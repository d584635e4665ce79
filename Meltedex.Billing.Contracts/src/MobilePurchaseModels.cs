/*
 * Immutable records describe one purchase order: a detail record carries header, supplier, totals
 * and quantity figures, and nests its lines and receipts.
 */
namespace Meltedex.Billing.Contracts;

/// <summary>
/// PurchaseInvoiceSyncId may be null, while InvoiceNumber is still required.
/// </summary>
public sealed record MobilePurchaseOrderReceipt(
    Guid? PurchaseInvoiceSyncId,
    string InvoiceNumber,
    DateOnly ReceivedOn,
    DecimalText Quantity);

/// <summary>
/// Callers that omit the trailing parameters get SyncRevision 1, no financial year and
/// IsTaxEstimated true.
/// </summary>
public sealed record MobilePurchaseOrderDetail(
    Guid SyncId,
    string OrderNumber,
    DateOnly Date,
    DateOnly? ExpectedDate,
    string SupplierName,
    Guid SupplierSyncId,
    string? SupplierPhone,
    string? SupplierAddress,
    string? SupplierGstin,
    DecimalText TotalTaxable,
    DecimalText TotalTax,
    DecimalText GrandTotal,
    string Status,
    string? Narration,
    Guid? LatestPurchaseInvoiceSyncId,
    string? LatestPurchaseInvoiceNumber,
    DecimalText OrderedQuantity,
    DecimalText ReceivedQuantity,
    DecimalText PendingQuantity,
    IReadOnlyList<MobilePurchaseOrderLine> Lines,
    IReadOnlyList<MobilePurchaseOrderReceipt> Receipts,
    long SyncRevision = 1,
    Guid? FinancialYearSyncId = null,
    bool IsTaxEstimated = true);
