using Meltedex.Billing.Domain.Accounting;

namespace Meltedex.Billing.Services;

// One row of the chart of accounts for the ledger UI: a single account (leaf) row.
public sealed record AccountLine(
    int LedgerId,
    Guid SyncId,
    string Name,
    AccountKind Kind,
    decimal Balance,
    string GroupName,
    bool IsSystem,
    bool IsParty,
    bool ForThisYear);

// Headline figures for the accounts home page.
public sealed record AccountsOverview(
    decimal ToCollect,
    int CustomersOwing,
    decimal ToPay,
    int SuppliersOwed,
    decimal Cash,
    decimal Bank,
    decimal ExpensesThisYear);

// What the accounts home page renders: the chart of accounts plus the headline figures.
public sealed record AccountsSnapshot(IReadOnlyList<AccountLine> Accounts, AccountsOverview Overview);

// One kind of account an owner can create, with its label, the group it belongs to,
// and whether it is a bank or cash account.
public sealed record NewAccountKind(string Key, string Label, string GroupName, bool BankOrCash);
