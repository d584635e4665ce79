/*
 * Builds profit and loss and balance sheet figures from per-ledger net balances, where a debit is
 * positive and a credit negative. Each public method opens its own context and computes the
 * balances once. For the balance sheet, the same context and balances are passed to the private
 * profit and loss overload, so net profit agrees with the listed ledgers.
 */
using Microsoft.EntityFrameworkCore;

using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    public ProfitLossResult ProfitAndLoss(DateTime? upto = null)
    {
        using var db = _factory.CreateDbContext();
        return ProfitAndLoss(db, LedgerNetBalances(db, upto));
    }

    private ProfitLossResult ProfitAndLoss(BillingDbContext db, Dictionary<int, decimal> balances)
    {
        var ledgers = db.Ledgers.Include(l => l.LedgerGroup).ToDictionary(l => l.Id);
        var result = new ProfitLossResult { ClosingStock = UnbookedStock(db, balances) };
        foreach (var kv in balances)
        {
            var ledger = ledgers[kv.Key];
            var nature = ledger.LedgerGroup?.Nature;
            // Rounded before the zero test, so residues that round to zero are left out.
            var amount = Rounding.Money(kv.Value);
            if (amount == 0) continue;
            var groupName = ledger.LedgerGroup?.Name;
            if (nature == LedgerNature.Income)
            {
                // Income carries a credit balance, stored negative, so it is negated: a balance of
                // -1500 is listed as 1500.
                result.Incomes.Add(new NameAmount(ledger.Name, -amount));
                // Trading figures depend on the exact group name; a ledger with no group has no
                // nature and is skipped entirely.
                if (groupName == "Sales Accounts") result.TradingIncome += -amount;
            }
            else if (nature == LedgerNature.Expense)
            {
                result.Expenses.Add(new NameAmount(ledger.Name, amount));
                if (groupName is "Purchase Accounts" or "Direct Expenses") result.TradingExpense += amount;
            }
        }
        return result;
    }

    public BalanceSheetResult BalanceSheet(DateTime? upto = null)
    {
        using var db = _factory.CreateDbContext();
        var balances = LedgerNetBalances(db, upto);
        var ledgers = db.Ledgers.Include(l => l.LedgerGroup).ToDictionary(l => l.Id);
        var profitLoss = ProfitAndLoss(db, balances);
        var result = new BalanceSheetResult
        {
            ClosingStock = UnbookedStock(db, balances),
            NetProfit = profitLoss.NetProfit
        };

        foreach (var kv in balances)
        {
            var ledger = ledgers[kv.Key];
            var nature = ledger.LedgerGroup?.Nature;
            var amount = Rounding.Money(kv.Value);
            // Income and expense ledgers match no case here; they reach the sheet only through
            // NetProfit.
            if (amount == 0 || nature is null) continue;
            switch (nature)
            {
                case LedgerNature.Asset:
                    // A credit balance on an asset, such as -200, is listed as a liability of 200.
                    if (amount > 0) result.Assets.Add(new NameAmount(ledger.Name, amount));
                    else result.Liabilities.Add(new NameAmount(ledger.Name, -amount));
                    break;
                case LedgerNature.Liability:
                case LedgerNature.Equity:
                    // Stored as a signed balance (debit positive): a credit balance shows under
                    // Liabilities, a debit balance — e.g. a supplier advance — shows under Assets
                    // rather than folding a negative into Liabilities.
                    if (amount < 0) result.Liabilities.Add(new NameAmount(ledger.Name, -amount));
                    else result.Assets.Add(new NameAmount(ledger.Name, amount));
                    break;
            }
        }
        return result;
    }
}
