namespace Meltedex.Billing.Contracts;

/// <summary>
/// Mobile-specific sales order detail with order info, lines, and conversion status.
/// </summary>
public sealed record MobileSalesOrderDetail(
    Guid SyncId,
    string? OrderNumber,
    DateOnly Date,
    string CustomerName,
    Guid PartySyncId,
    string? CustomerPhone,
    string? CustomerAddress,
    DecimalText TotalTaxable,
    DecimalText TotalTax,
    DecimalText GrandTotal,
    string Status,
    string? Narration,
    Guid? ConvertedInvoiceSyncId,
    string? ConvertedInvoiceNumber,
    DecimalText OrderedQuantity,
    DecimalText FulfilledQuantity,
    DecimalText PendingQuantity,
    IReadOnlyList<MobileSalesOrderLine> Lines,
    long SyncRevision = 1,
    Guid? FinancialYearSyncId = null,
    string? QuotedAs = null,
    bool IsTaxEstimated = true);
