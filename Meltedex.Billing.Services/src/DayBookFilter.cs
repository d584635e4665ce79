/*
 * Which entries the day book shows: everything, or one kind of entry - sales, purchases, money
 * received, money paid out, expenses, returns, journals, or entries that only move stock.
 */
namespace Meltedex.Billing.Services;

public enum DayBookFilter
{
    All,
    Sales,
    Purchases,
    MoneyIn,
    MoneyOut,
    Expenses,
    Returns,
    Journals,
    StockOnly
}
