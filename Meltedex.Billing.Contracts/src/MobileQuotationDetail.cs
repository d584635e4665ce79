using System.Text.Json.Serialization;

namespace Meltedex.Billing.Contracts;

/// <summary>Full quotation snapshot — header, line items, and tax breakdown.</summary>
public sealed record MobileQuotationDetail(
    Guid SyncId,
    string QuotationNumber,
    DateOnly Date,
    DateOnly? ValidUntil,
    string? CustomerName,
    Guid PartySyncId,
    string? CustomerPhone,
    string? CustomerAddress,
    DecimalText TotalTaxable,
    DecimalText TotalTax,
    DecimalText GrandTotal,
    string Status,
    string? Narration,
    Guid? ConvertedInvoiceSyncId,
    bool IsExpired,
    IReadOnlyList<MobileQuotationLine> Lines,
    long SyncRevision = 1,
    Guid? FinancialYearSyncId = null,
    string? QuotedAs = null);
