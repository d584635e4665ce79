/*
 * How fast an item's stock moves, from how many days the stock in hand lasts at the average daily
 * sale: Zero when stock is held but nothing sells, Unknown when nothing is held or sold.
 */
namespace Meltedex.Billing.Services;

public enum StockTurnover
{
    Unknown,
    Zero,
    Slow,
    Medium,
    Fast
}
