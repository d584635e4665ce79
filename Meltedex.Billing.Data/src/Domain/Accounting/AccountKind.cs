/*
 * The plain-words kind of account the ledger screens group and label a ledger under.
 */
namespace Meltedex.Billing.Domain.Accounting;

/// <summary>What an account is to the owner, read from its group, nature and name.</summary>
public enum AccountKind
{
    Customer = 0,
    Supplier = 1,
    Cash = 2,
    Bank = 3,
    Tax = 4,
    Sales = 5,
    Purchases = 6,
    Expense = 7,
    Income = 8,
    Capital = 9,
    ProfitKept = 10,
    OtherLiability = 11,
    OtherAsset = 12
}
