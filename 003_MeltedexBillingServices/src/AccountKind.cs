/*
 * What an account is to the shopkeeper, worked out from its party type, name, group and nature by
 * AccountsService.KindOf. The kind decides which way the balance grows, the column headings and
 * the words the accounts screen shows for it.
 */
namespace Meltedex.Billing.Services;

public enum AccountKind
{
    Customer,
    Supplier,
    Cash,
    Bank,
    Tax,
    Sales,
    Purchases,
    Capital,
    ProfitKept,
    Expense,
    Income,
    OtherLiability,
    OtherAsset
}
