/*
 * Builds a per-account balance snapshot for bank and cash ledgers by yielding signed rows that the
 * base dataset sums into a balance. The constructor registers the summed measure and the account,
 * mode and group dimensions. Rows loads the bank and cash ledgers first, so every later row can
 * look up its mode and group. It then yields each non-zero opening balance, but only for a range
 * that starts at DateTime.MinValue, followed by every ledger movement before the end bound.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Bank &amp; cash — a SNAPSHOT of balance money, not a period of activity. Opening balances plus every movement up to
/// the end of the asked day, measured at balance.
/// </summary>
public sealed class CashBankDataset : AskDataset<BalanceRow>
{
    /// <summary>
    /// The one group name that makes an account's group "cash"; it also sets the mode of any
    /// account not matched by exact name.
    /// </summary>
    private const string CashGroup = "Cash-in-Hand";

    public override string Name => "cashBank";
    public override bool IsSnapshot => true;

    /// <summary>The default measure is the balance.</summary>
    public override IReadOnlyList<string> DefaultMeasures => ["balance"];

    public override string Headline => "balance";

    /// <summary>
    /// By account — each bank and cash account's balance as of the asked date.
    /// </summary>
    public override string Grain => "account";

    public CashBankDataset()
    {
        // Each row's Amount is already signed, debit positive and credit negative, so the sum is
        // the net debit balance.
        Sum("balance", r => r.Amount);
        // The account key is the ledger id, surfaced as a token so the detail is openable.
        Dimension("account", r => Id(r.LedgerId), AskEntityKind.Account);
        // How the money is kept: `cash` is the Cash-in-Hand account; anything else in Bank & Cash is bank,
        // apart from the UPI and card collection accounts.
        Dimension("mode", r => r.Mode);
        // Takes only two values, "cash" for Cash-in-Hand and "bank" for everything else, whatever
        // the account's mode.
        Dimension("accountGroup", r => r.Group);
    }

    protected override DateTime DateOf(BalanceRow row) => row.Date;
    /// <summary>
    /// No balance row is ever excluded as cancelled.
    /// </summary>
    protected override bool IsCancelled(BalanceRow row) => false;
    /// <summary>
    /// One grain per ledger, so an opening and all of that ledger's movements share a key.
    /// </summary>
    protected override string GrainOf(BalanceRow row) => "a:" + row.LedgerId;

    // The movements up to the end of the asked day plus one opening per bank and cash ledger.
    protected override async Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        var end = DocumentRules.End(to);
        var movements = await db.LedgerTransactions
            .Where(t => t.Ledger.IsBankCash && t.TransactionDate >= from && t.TransactionDate < end)
            .LongCountAsync(ct);
        // Adds one for every bank and cash ledger, whatever its opening amount and whatever `from`
        // is.
        var joining = await db.Ledgers.Where(l => l.IsBankCash).LongCountAsync(ct);
        return movements + joining;
    }

    /// <summary>
    /// The opening balance of every bank &amp; cash account (when the range starts at the beginning of time) followed by
    /// each movement up to the end of the asked day.
    /// </summary>
    protected override async IAsyncEnumerable<BalanceRow> Rows(BillingDbContext db, DateTime from, DateTime to,
        AskScan scan, [EnumeratorCancellation] CancellationToken ct)
    {
        var end = DocumentRules.End(to);
        // Ledgers are fully read before any row is yielded, so the lookup below is complete when
        // movements stream.
        var stamped = new List<(int id, string name, string group, decimal opening, BalanceType type)>();
        await foreach (var l in Supporting(db.Ledgers.AsNoTracking()
            .Where(l => l.IsBankCash)
            .Select(l => new { l.Id, l.Name, Group = l.LedgerGroup.Name,
                l.OpeningBalance, l.OpeningBalanceType }), scan, ct))
            stamped.Add((l.Id, l.Name, l.Group, l.OpeningBalance, l.OpeningBalanceType));
        // Exact names come first: an account named "Cash" in a bank group gets mode "cash" and
        // group "bank", while an unnamed-match account in Cash-in-Hand gets "cash" for both.
        var group = stamped.ToDictionary(a => a.id, a => (m: a.name switch
        {
            "Cash" => "cash",
            "UPI Collection · यूपीआई" => "upi",
            "Card Collection · कार्ड" => "card",
            _ => a.group == CashGroup ? "cash" : "bank"
        }, g: a.group == CashGroup ? "cash" : "bank"));
        // Openings are dated at `from` and belong only to a range with no lower limit.
        if (from == DateTime.MinValue)
        {
            // A 500 Credit opening yields -500 and a 500 Debit opening yields +500; zero openings
            // add nothing and are skipped.
            foreach (var l in stamped.Where(a => a.opening != 0))
                yield return new BalanceRow { LedgerId = l.id, Date = from,
                    Amount = l.type == BalanceType.Debit ? l.opening : -l.opening, Mode = group[l.id].m, Group = group[l.id].g };
        }
        // The upper bound is exclusive; each movement yields debit minus credit, so a 200 credit
        // becomes -200.
        await foreach (var row in db.LedgerTransactions.AsNoTracking()
            .Where(t => t.Ledger.IsBankCash && t.TransactionDate >= from && t.TransactionDate < end)
                .Select(t => new { t.LedgerId, t.TransactionDate, t.DebitAmount, t.CreditAmount })
                .AsAsyncEnumerable().WithCancellation(ct))
            yield return new BalanceRow { LedgerId = row.LedgerId, Date = row.TransactionDate,
                Amount = row.DebitAmount - row.CreditAmount, Mode = group[row.LedgerId].m, Group = group[row.LedgerId].g };
    }

    /// <summary>
    /// Account keys are named from the ledger table; the other dimensions label their own values.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string, IReadOnlyList<string>)> EntityLabels(BillingDbContext db,
        string dimension, IReadOnlyCollection<string> keys) =>
        dimension == "account" ? AskLabels.Ledgers(db, keys) : AskLabels.Choices(keys);
}
