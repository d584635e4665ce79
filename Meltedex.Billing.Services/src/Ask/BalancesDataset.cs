/*
 * Builds each ledger's closing balance for a snapshot cube: it loads every ledger's opening
 * balance, signed debit-positive, folds in each posting dated before the window's end, then rounds
 * each total and yields the nonzero ones as rows dated at the window's end. The constructor
 * registers measures and dimensions over those rows, and the overrides tell the base dataset how
 * to name, date and key them. The window's start is never used, because a balance carries every
 * earlier posting.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>One ledger with its closing balance at the window's end.</summary>
public sealed class LedgerBalanceRow
{
    public int LedgerId { get; init; }
    public string Group { get; init; } = "";
    public decimal Net { get; init; } // signed: debit − credit
    public DateTime Date { get; init; }
}

/// <summary>
/// The unified ledger balance as a cube. Different from the other datasets in one respect: it's a
/// SNAPSHOT, not a movement. Every ledger gets its OWN total — opening balance plus every movement up
/// to the window's end, rounded per ledger — and that ledger is the grain. Group-level totals are the
/// sum of those already-rounded ledger figures.
/// </summary>
public sealed class BalancesDataset : AskDataset<LedgerBalanceRow>
{
    public BalancesDataset()
    {
        // Debit and credit split the signed net so each row lands in only one column; for example,
        // Net −40 gives debit 0, credit 40 and balance −40.
        Sum("debit", r => r.Net > 0 ? r.Net : 0);   // balance as debit-positive
        Sum("credit", r => r.Net < 0 ? -r.Net : 0);
        Sum("balance", r => r.Net);
        Dimension("ledger", r => Id(r.LedgerId), AskEntityKind.Ledger, false);
        Dimension("group", r => r.Group);
    }

    public override string Name => "balances";
    public override bool IsSnapshot => true;
    public override IReadOnlyList<string> DefaultMeasures => ["debit", "credit"];
    public override string Headline => "balance";
    public override string Grain => "ledger";
    public override IReadOnlyList<string> DefaultGroupBy => ["ledger"];

    protected override DateTime DateOf(LedgerBalanceRow row) => row.Date;
    /// <summary>
    /// Keys each row by ledger id, so the grain is the same unit that gets rounded.
    /// </summary>
    protected override string GrainOf(LedgerBalanceRow row) => $"l:{row.LedgerId}";

    /// <summary>
    /// Counts postings before the end plus all ledgers, which are the two sources Rows reads; the
    /// start date is ignored.
    /// </summary>
    protected override async Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
        => await db.LedgerTransactions.LongCountAsync(t => t.TransactionDate < DocumentRules.End(to), ct)
         + await db.Ledgers.LongCountAsync(ct);

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
        BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
    {
        if (dimension != "ledger") return AskLabels.AsIs(keys);
        return AskLabels.Ledgers(db, keys);
    }

    protected override async IAsyncEnumerable<LedgerBalanceRow> Rows(BillingDbContext db, DateTime from, DateTime to,
        AskScan scan, [EnumeratorCancellation] CancellationToken ct)
    {
        // Closing balance = opening + movements up to the window's end. No date range on the ledger query.
        var end = DocumentRules.End(to);
        // Keyed by ledger id, it holds the opening balance and is updated in place until it holds
        // the closing balance.
        var openings = new Dictionary<int, (string Group, decimal Balance)>();
        await foreach (var l in Supporting(db.Ledgers.AsNoTracking()
                                  .Select(l => new { Id = l.Id, Group = l.LedgerGroup.Name,
                                                     l.OpeningBalance, l.OpeningBalanceType }), scan, ct))
            openings[l.Id] = (l.Group, l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance);

        // Movement before the window's end, folded per ledger.
        var ledgerScan = scan.IdsOf("ledger") is { } want ? want.ToHashSet() : (HashSet<int>?)null;
        await foreach (var movement in Supporting(db.LedgerTransactions.AsNoTracking()
                                         .Where(t => t.TransactionDate < end)
                                         .Select(t => new { t.LedgerId, t.DebitAmount, t.CreditAmount }),
                                         scan, ct))
        {
            if (ledgerScan is not null && !ledgerScan.Contains(movement.LedgerId)) continue; // re-check the scope
            // Postings whose ledger wasn't loaded by the first query are dropped, so only loaded
            // ledgers can produce rows.
            if (!openings.TryGetValue(movement.LedgerId, out var o)) continue;
            openings[movement.LedgerId] = (o.Group, o.Balance + movement.DebitAmount - movement.CreditAmount);
        }

        foreach (var (ledgerId, (group, balance)) in openings)
        {
            var net = Rounding.Money(balance); // rounded per ledger
            if (net == 0) continue;            // a zeroed ledger isn't a balance row
            // The opening map isn't filtered by the ledger scope while it is filled, so
            // out-of-scope ledgers are removed here before yielding.
            if (ledgerScan is not null && !ledgerScan.Contains(ledgerId)) continue;
            // Date is the raw window end, not the value DocumentRules.End returns, so every row
            // sits on the same reporting date.
            yield return new() { LedgerId = ledgerId, Group = group, Net = net, Date = to };
        }
    }
}
