/*
 * Choices stored on the masters: the nature of a ledger group, how an item's sale price is worked
 * out and how a wholesale tier lowers it. The numbers are stored, so a member keeps its number.
 */
namespace Meltedex.Billing.Domain;

/// <summary>What a ledger group holds, which decides the side its balances sit on.</summary>
public enum LedgerNature
{
    Asset = 0,
    Liability = 1,
    Income = 2,
    Expense = 3,
    Equity = 4
}


/// <summary>How an item's sale price is set.</summary>
public enum SalePriceMethod
{
    Fixed = 0,
    MrpDiscount = 1,
    MarkupOnCost = 2
}

/// <summary>How a wholesale tier's value lowers the rate.</summary>
public enum WholesaleTierMode
{
    Percentage = 0,
    Amount = 1
}


