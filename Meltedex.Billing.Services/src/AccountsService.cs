/*
 * Builds the Accounts screen data from the database and turns balances into headings and
 * plain-word labels. Snapshot loads active ledgers, each ledger's party type and every transaction
 * up to today. KindOf classifies each ledger, and IsForThisYear picks either this year's movement
 * or the opening balance plus all movement. Natural then signs the debit-minus-credit total so the
 * account's usual side is positive, and the overview totals those lines. Columns, Words and Rupees
 * are stateless helpers that the screen calls per line, and Words relies on Natural's sign
 * convention.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Domain.Accounting;

namespace Meltedex.Billing.Services;

/// <summary>
/// The ledgers on Accounts — customers, suppliers, cash, banks, your tax, and the accounts you
/// opened yourself.
/// </summary>
public sealed class AccountsService
{
    /// <summary>
    /// Each GroupName is the group name a new account is filed under. Bank Accounts, Cash-in-Hand
    /// and Capital Account match KindOf's group names directly, while the other placements are
    /// classified through the group's nature. Only bank and cash take an opening balance.
    /// </summary>
    public static readonly IReadOnlyList<NewAccountKind> NewKinds =
    [
        new("bank", "Bank account", "Bank Accounts", true),
        new("cash", "Cash", "Cash-in-Hand", true),
        new("expense", "Expense", "Indirect Expenses", false),
        new("income", "Income", "Indirect Incomes", false),
        new("capital", "Owner's capital", "Capital Account", false),
        new("loan-taken", "Loan taken", "Current Liabilities", false),
        new("loan-given", "Loan given", "Current Assets", false),
        new("asset", "Asset", "Current Assets", false),
    ];

    /// <summary>
    /// Each Snapshot call creates its own short-lived context from this factory and disposes it, so
    /// no context is held between calls.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _dbFactory;

    public AccountsService(IDbContextFactory<BillingDbContext> factory) => _dbFactory = factory;

    public AccountsSnapshot Snapshot(DateTime today, DateTime yearStart)
    {
        // All reads use AsNoTracking because nothing loaded here is saved back.
        using var db = _dbFactory.CreateDbContext();

        var ledgers = db.Ledgers.AsNoTracking().Include(l => l.LedgerGroup)
            .Where(l => l.IsActive).ToList();
        // Several parties on one ledger collapse to one entry, and the party type used is that of
        // the first row returned for the ledger.
        var parties = db.Parties.AsNoTracking().Select(p => new { p.LedgerId, p.PartyType })
            .ToList().GroupBy(p => p.LedgerId).ToDictionary(g => g.Key, g => g.First().PartyType);

        // Midnight after today, so with the strict less-than below, every entry dated today is
        // included whatever its time of day.
        var end = today.Date.AddDays(1);
        var entries = db.LedgerTransactions.AsNoTracking()
            .Where(t => t.TransactionDate < end)
            .Select(t => new { t.LedgerId, t.TransactionDate, t.DebitAmount, t.CreditAmount })
            .ToList();
        // Sums run in memory over the loaded entries, and a sum is debit minus credit, so a
        // positive value leans to the debit side.
        var movementAll = entries.GroupBy(t => t.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.DebitAmount - t.CreditAmount));
        // The lower bound is inclusive, so an entry dated exactly on yearStart counts as this
        // year.
        var movementYear = entries.Where(t => t.TransactionDate >= yearStart.Date).GroupBy(t => t.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(t => t.DebitAmount - t.CreditAmount));

        var all = new List<AccountLine>(ledgers.Count);
        foreach (var l in ledgers)
        {
            // With no group, both the name and the nature are null, which makes KindOf fall back
            // to OtherAsset unless a party or the retained earnings name decides first.
            var kind = KindOf(l.Name, l.LedgerGroup?.Name, l.LedgerGroup?.Nature,
                parties.TryGetValue(l.Id, out var pt) ? pt : null);
            var thisYear = IsForThisYear(kind);
            // A debit opening balance adds and a credit one subtracts, matching
            // debit-minus-credit. Year-based kinds skip the opening balance entirely. Example: a
            // supplier with a 5000 credit opening plus 2000 debit and 1000 credit entries gives
            // -5000 + 1000 = -4000, which Natural turns into 4000.
            var opening = thisYear ? 0
                : (l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance);
            // A ledger with no entries in range gets a movement of 0.
            var movement = (thisYear ? movementYear : movementAll).GetValueOrDefault(l.Id);
            var natural = Natural(kind, opening + movement);
            all.Add(new AccountLine(l.Id, l.SyncId, l.Name, kind, natural,
                l.LedgerGroup?.Name ?? "", l.IsSystem, l.IsPartyLedger || parties.ContainsKey(l.Id), thisYear));
        }

        // Only positive balances count, so a customer advance or a supplier paid ahead adds
        // nothing to the totals or the counts.
        var owed = all.Where(a => a.Kind == AccountKind.Customer && a.Balance > 0).ToList();
        var due = all.Where(a => a.Kind == AccountKind.Supplier && a.Balance > 0).ToList();
        var overview = new AccountsOverview(
            owed.Sum(a => a.Balance), owed.Count,
            due.Sum(a => a.Balance), due.Count,
            all.Where(a => a.Kind == AccountKind.Cash).Sum(a => a.Balance),
            all.Where(a => a.Kind == AccountKind.Bank).Sum(a => a.Balance),
            all.Where(a => a.Kind == AccountKind.Expense && !a.IsSystem).Sum(a => a.Balance));
        return new AccountsSnapshot(all, overview);
    }

    /// <summary>
    /// The party on the ledger decides first, then the retained earnings ledger, then the ledger's
    /// group, and last the group's nature.
    /// </summary>
    public static AccountKind KindOf(string ledgerName, string? groupName, LedgerNature? nature,
        PartyType? party) => party == PartyType.Supplier ? AccountKind.Supplier
        : party is not null ? AccountKind.Customer :
        ledgerName == "Retained Earnings" ? AccountKind.ProfitKept :
        groupName switch
        {
            "Sundry Debtors" => AccountKind.Customer,
            "Sundry Creditors" => AccountKind.Supplier,
            "Cash-in-Hand" => AccountKind.Cash,
            "Bank Accounts" => AccountKind.Bank,
            "Duties & Taxes" => AccountKind.Tax,
            "Sales Accounts" => AccountKind.Sales,
            "Purchase Accounts" => AccountKind.Purchases,
            "Capital Account" => AccountKind.Capital,
            _ => nature switch
            {
                LedgerNature.Expense => AccountKind.Expense,
                LedgerNature.Income => AccountKind.Income,
                LedgerNature.Equity => AccountKind.Capital,
                LedgerNature.Liability => AccountKind.OtherLiability,
                _ => AccountKind.OtherAsset,
            },
        };

    /// <summary>
    /// Expense / Income / Sales / Purchases work on what happens within your year, so they read only
    /// this year's movement. The rest are what sits on the balance sheet right now, which is everything
    /// since the beginning, then your opening figure.
    /// </summary>
    public static bool IsForThisYear(AccountKind kind) => kind is AccountKind.Expense
        or AccountKind.Income or AccountKind.Sales or AccountKind.Purchases;

    /// <summary>
    /// True for the accounts whose balance grows with a debit; Natural() flips the others.
    /// </summary>
    public static bool GrowsOnDebit(AccountKind kind) => kind is AccountKind.Customer or AccountKind.Cash
        or AccountKind.Bank or AccountKind.Expense or AccountKind.Purchases or AccountKind.OtherAsset;

    /// <summary>The balance signed so that the account's usual side reads positive.</summary>
    public static decimal Natural(AccountKind kind, decimal debitMinusCredit)
        => GrowsOnDebit(kind) ? debitMinusCredit : -debitMinusCredit;

    /// <summary>
    /// Headings for an account's statement: what raises it, what lowers it, and the balance.
    /// </summary>
    public static (string First, string Second, string Balance) Columns(AccountKind kind) => kind switch
    {
        AccountKind.Customer => ("Billed", "Received", "To collect"),
        AccountKind.Supplier => ("Bought", "Paid", "To pay"),
        AccountKind.Cash or AccountKind.Bank => ("In", "Out", "Balance"),
        AccountKind.Expense => ("Spent", "Reversed", "Total"),
        AccountKind.Purchases => ("Bought", "Returned", "Total"),
        AccountKind.Income => ("Earned", "Reversed", "Total"),
        AccountKind.Sales => ("Sold", "Returned", "Total"),
        AccountKind.Capital => ("Put in", "Taken out", "Balance"),
        _ => ("Added", "Reduced", "Balance"),
    };

    /// <summary>
    /// What on Accounts says where a balance stands, in plain words. A customer or supplier at zero
    /// reads "settled"; a negative cash or bank balance is a warning; any negative balance is unusual.
    /// </summary>
    public static string Words(AccountKind kind, decimal natural, out bool warning, out bool unusual)
    {
        // Both flags are always assigned before any return, as out parameters require.
        warning = false;
        unusual = natural < 0;
        // The amount is always shown unsigned; the label text and the unusual flag carry the sign
        // instead.
        var v = Rupees(Math.Abs(natural));

        // Zero is handled first, so the switch below only ever sees nonzero values.
        if (natural == 0)
            return kind is AccountKind.Customer or AccountKind.Supplier ? "settled" : "₹0";

        // The or pattern binds inside the is, so this reads as natural < 0 and the kind being Cash
        // or Bank. Example: a bank at -2500 sets warning and unusual and reads "₹2,500 overdrawn".
        if (natural < 0 && kind is AccountKind.Cash or AccountKind.Bank)
            warning = true;

        // Expense, Purchases, Income and Sales get the same words whatever the sign, and a
        // negative OtherLiability or any other kind shows the bare amount.
        return kind switch
        {
            AccountKind.Customer when natural > 0 => $"{v} to collect",
            AccountKind.Customer => $"{v} advance",
            AccountKind.Supplier when natural > 0 => $"{v} to pay",
            AccountKind.Supplier => $"{v} paid ahead",
            AccountKind.Cash when natural > 0 => $"{v} in hand",
            AccountKind.Cash => $"{v} below zero",
            AccountKind.Bank when natural > 0 => $"{v} in bank",
            AccountKind.Bank => $"{v} overdrawn",
            AccountKind.Capital when natural > 0 => $"{v} put in",
            AccountKind.Capital => $"{v} taken out",
            AccountKind.ProfitKept when natural > 0 => $"{v} profit kept",
            AccountKind.ProfitKept => $"{v} loss carried",
            AccountKind.OtherLiability when natural > 0 => $"{v} we owe",
            AccountKind.OtherLiability => v,
            AccountKind.Expense => $"{v} spent",
            AccountKind.Purchases => $"{v} bought",
            AccountKind.Income => $"{v} earned",
            AccountKind.Sales => $"{v} sold",
            _ => v,
        };
    }

    /// <summary>Indian commas; whole rupees drop the .00.</summary>
    public static string Rupees(decimal amount) =>
        "₹" + amount.ToString(amount == decimal.Truncate(amount) ? "#,##0" : "#,##0.00", IndianCulture);

    /// <summary>
    /// The en-IN culture groups digits as three and then twos, so 123456.5 becomes "₹1,23,456.50"
    /// and 1500 becomes "₹1,500".
    /// </summary>
    private static readonly System.Globalization.CultureInfo IndianCulture =
        System.Globalization.CultureInfo.GetCultureInfo("en-IN");
}
