/*
 * Defines immutable record contracts for the mobile opening and dashboard calls; they carry data
 * only, hold no behavior and compare by value.
 */
using System;

namespace Meltedex.Billing.Contracts;

public sealed record MobileStartFreshRequest(bool ConfirmEmptyBooks);

public sealed record MobileOpeningResponse(string OpeningState, string OpeningSource, string? Message);

/// <summary>
/// GrossMarginMonth alone has a default, so callers may omit it and get null; C# requires it to
/// stay after the required parameters.
/// </summary>
public sealed record MobileDashboardResponse(
    DateOnly BusinessDate,
    DecimalText TodaySales,
    int TodayInvoiceCount,
    DecimalText MonthSales,
    int MonthInvoiceCount,
    DecimalText Receivables,
    DecimalText Payables,
    int LowStockItemCount,
    int ExpiringBatchCount,
    int OverdueInvoiceCount,
    DecimalText GrossMarginToday,
    DecimalText StockValue,
    DecimalText SalesToThisTimeYesterday,
    int? SalesChangePercent,
    int PartiesOwingCount,
    int SuppliersOwedCount,
    DecimalText? GrossMarginMonth = null);
