/*
 * Immutable record shapes carry stock, party and open-document data; they hold no logic, and being
 * records they compare by value, so two rows with equal fields are equal.
 */
using System;
namespace Meltedex.Billing.Contracts
{
    /// <summary>
    /// Low-stock status and earliest expiry arrive precomputed: nothing here compares Quantity with
    /// ReorderLevel, and EarliestExpiry is nullable for items without an expiry.
    /// </summary>
    public sealed record MobileStockRow(
    Guid ItemSyncId,
    string ItemCode,
    string ItemName,
    string UnitName,
    DecimalText Quantity,
    DecimalText ReorderLevel,
    bool IsLowStock,
    bool TracksBatches,
    DateOnly? EarliestExpiry);
    /// <summary>
    /// The trailing parameters are optional, so passing only the first twelve leaves
    /// SyncChangeSequence and CreditDays at zero, Address and Email null, and LedgerSyncId and
    /// CreditLimit at their type defaults.
    /// </summary>
    public sealed record MobilePartySummary(
    Guid SyncId,
    long SyncRevision,
    bool IsActive,
    string Name,
    string PartyType,
    string? Phone,
    string? City,
    string? Gstin,
    DecimalText Balance,
    string? StateCode,
    bool IsWholesale,
    bool IsSystem,
    long SyncChangeSequence = 0,
    Guid LedgerSyncId = default,
    string? Address = null,
    string? Email = null,
    DecimalText CreditLimit = default,
    int CreditDays = 0);
    /// <summary>
    /// One open receivable/payable for a party - an invoice whose settlement
    /// has not yet covered its grand total.
    /// </summary>
    public sealed record MobileOutstandingRow(
    Guid DocumentSyncId,
    string DocumentType,
    string DocumentNumber,
    DateOnly DocumentDate,
    DateOnly? DueDate,
    DecimalText GrandTotal,
    DecimalText SettledAmount,
    DecimalText OutstandingAmount,
    int DaysOverdue);
}
