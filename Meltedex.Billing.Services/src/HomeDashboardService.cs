/*
 * Immutable records carry the home dashboard's figures from whatever computes them to the screen,
 * with positional values and no shared state. HomeKpis gives PayablesOverdue a default of zero, so
 * callers may leave it out. Only two values are derived in the records themselves:
 * PaymentBreakdown totals what was actually taken in, and CollectionProgress turns collected money
 * into a whole percent that is held to 100 and is 0 when nothing was owed.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Metrics shown on the app Home screen.</summary>
public record HomeKpis(decimal SalesToday, decimal SalesMonth, decimal SalesLastMonth,
    int InvoicesThisMonth, decimal GrossProfitMonth, decimal GrossProfitLastMonth,
    decimal Receivables, int ReceivableParties, decimal ReceivablesOverdue,
    decimal Payables, int PayableParties, decimal StockValue, int LowStockCount,
    decimal PayablesOverdue = 0m);

/// <summary>How the sales of a period were collected, by payment mode.</summary>
public record PaymentBreakdown(decimal Cash, decimal Upi, decimal Card, decimal Other, decimal CreditUnpaid)
{
    /// <summary>
    /// Recomputed on every read and leaves CreditUnpaid out, so Cash 500, Upi 300, Card 0, Other 0
    /// and CreditUnpaid 200 gives 800, not 1000.
    /// </summary>
    public decimal Collected => Cash + Upi + Card + Other;
}

/// <summary>Sales coming in and purchases going out for one month.</summary>
public record MonthFlow(string Label, decimal SalesIn, decimal PurchasesOut);

/// <summary>Sales grouped by category for a period.</summary>
public record CategorySales(string Category, decimal Amount);

/// <summary>One age band of money owed TO the user (receivables) or BY them (payables).</summary>
public record AgingBucket(string Label, decimal Amount);

/// <summary>How much of what was owed at the start of the period has come in since.</summary>
public record CollectionProgress(decimal Collected, decimal OwedAtStart)
{
    /// <summary>0–100 of the original balance that has been collected back.</summary>
    public int Percent => OwedAtStart <= 0 ? 0
        : (int)Math.Min(100, Math.Round(Collected / OwedAtStart * 100));
}
