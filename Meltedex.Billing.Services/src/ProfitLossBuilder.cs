/*
 * Holds the assembled Profit and Loss and Balance Sheet figures as named leaf amounts plus
 * separately set scalars, and derives every total on read rather than storing it. Each total
 * re-sums its list on every access, so an empty list contributes zero and later edits to a list
 * show up at once.
 */
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>One named leaf's total on a statement's side (an income/expense or asset/liability leaf).</summary>
public record NameAmount(string Name, decimal Amount);

/// <summary>
/// The assembled Profit &amp; Loss Account. Profit = income side − expense side, so a negative
/// <see cref="NetProfit"/> is a net LOSS.
/// </summary>
public class ProfitLossResult
{
    public List<NameAmount> Incomes { get; set; } = new();
    public List<NameAmount> Expenses { get; set; } = new();

    /// <summary>Closing-stock value, counted on the income side.</summary>
    public decimal ClosingStock { get; set; }

    public decimal TotalIncome => Incomes.Sum(x => x.Amount) + ClosingStock;
    public decimal TotalExpense => Expenses.Sum(x => x.Amount);
    public decimal NetProfit => TotalIncome - TotalExpense;

    /// <summary>
    /// Set by the caller apart from Incomes and Expenses, so GrossProfit is not derived from the
    /// same figures as NetProfit.
    /// </summary>
    public decimal TradingIncome { get; set; }
    public decimal TradingExpense { get; set; }

    /// <summary>Gross Profit = trading income plus closing stock less trading expense.</summary>
    public decimal GrossProfit => TradingIncome + ClosingStock - TradingExpense;
}

/// <summary>
/// The assembled Balance Sheet. A profit lands on the liabilities side, a loss on the assets side;
/// <see cref="NetLoss"/>/<see cref="ReportedNetProfit"/> split the signed <see cref="NetProfit"/> accordingly.
/// </summary>
public class BalanceSheetResult
{
    public List<NameAmount> Assets { get; set; } = new();
    public List<NameAmount> Liabilities { get; set; } = new();
    public decimal ClosingStock { get; set; }
    public decimal NetProfit { get; set; }

    /// <summary>Loss only (≥ 0); zero when there is a profit. Counted on the Assets side.</summary>
    public decimal NetLoss => Math.Max(0, -NetProfit);

    /// <summary>Profit only (≥ 0); zero when there is a loss — see <see cref="NetLoss"/>.</summary>
    public decimal ReportedNetProfit => Math.Max(0, NetProfit);

    /// <summary>
    /// With NetProfit −300, asset leaves of 1,000 and stock of 200, NetLoss is 300 and assets total
    /// 1,500, while liabilities gain nothing; a +300 profit instead adds 300 to liabilities.
    /// </summary>
    public decimal TotalAssets => Assets.Sum(x => x.Amount) + ClosingStock + NetLoss;
    public decimal TotalLiabilities => Liabilities.Sum(x => x.Amount) + ReportedNetProfit;
}
