/*
 * Declares immutable positional records for dashboard figures, daily sales points, top items,
 * recent bills, low-stock rows and first-day setup flags; being records, they compare by value.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

public record DashboardStats(decimal SalesToday, decimal SalesThisMonth, decimal PurchasesThisMonth,
    decimal Receivables, decimal Payables, decimal StockValue, int LowStockCount, int InvoicesThisMonth,
    decimal GrossProfitToday);
public record DaySales(DateTime Date, decimal Total);
public record TopItem(string Name, decimal Qty, decimal Amount);
public record RecentBill(string Number, string Party, decimal Total, DateTime Date, bool Cancelled, bool IsSystemParty);
public record LowStockRow(string Name, decimal Qty, decimal Reorder);

/// <summary>
/// Item counts travel beside the readiness flags, so a caller gets both the raw numbers and the
/// yes-or-no states in one value.
/// </summary>
public record FirstDayFacts(bool CompanyReady, int ActiveItemCount, int StockItemCount, bool StockReady,
    bool StockNotRequired, bool FirstBillCreated);
