/*
 * Produces statement rows for party ledgers and defines how they add up to opening, debit, credit
 * and closing measures. Rows streams in two passes. The first pass reads the selected parties,
 * maps each ledger to its party and emits opening-balance rows. The second pass reads postings of
 * exactly those ledgers, so it relies on the map being filled first.
 */
namespace Meltedex.Billing.Services.Ask;

using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

/// <summary>
/// A party's statement history: one opening balance row per party and one
/// row per posting, with the closing as opening plus debit less credit. A
/// SNAPSHOT dataset: postings dated before the period start count toward
/// the opening, the rest are listed up to the as-of date.
/// </summary>
public sealed class PartyStatementDataset : AskDataset<StatementRow>
{
    public PartyStatementDataset()
    {
        // Opening rows feed only the opening measure and are ignored by debit and credit, so a
        // pre-period posting is never counted twice.
        Sum("opening", r => r.IsOpening ? r.Debit - r.Credit : 0m);
        Sum("debit", r => r.IsOpening ? 0m : r.Debit);
        Sum("credit", r => r.IsOpening ? 0m : r.Credit);
        Derived("closing", v =>
        {
            var open = v("opening");
            var debit = v("debit");
            var credit = v("credit");
            // Any missing component gives no closing; otherwise opening 100, debit 30 and credit
            // 50 give 80.
            return open is null || debit is null || credit is null
                ? null
                : open + debit - credit;
        });

        Dimension("party", r => Id(r.PartyId), AskEntityKind.Party);
        Dimension("document", r => r.Document);
    }

    public override string Name => "partyStatement";
    public override IReadOnlyList<string> DefaultMeasures => ["opening", "debit", "credit", "closing"];
    public override string Headline => "closing";
    public override string Grain => "document";
    public override bool IsSnapshot => true;
    public override bool Chronological => true;

    public override IReadOnlyList<string> DefaultGroupBy => ["document"];

    protected override DateTime DateOf(StatementRow row) => row.Date;

    /// <summary>
    /// Rows without a document are opening rows, and they all share the single grain key "opening".
    /// </summary>
    protected override string GrainOf(StatementRow row) => row.Document ?? "opening";

    protected override Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to,
        CancellationToken ct)
    {
        // Exclusive upper bound: the day after the last date.
        var end = to.Date.AddDays(1);
        // Counts every party-ledger posting up to the last date, with no lower bound, because
        // pre-period postings also become rows.
        return db.LedgerTransactions.LongCountAsync(
            t => t.Ledger.IsPartyLedger && t.TransactionDate < end, ct);
    }

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)>
        EntityLabels(BillingDbContext db, string dimension, IReadOnlyCollection<string> keys) => dimension switch
        {
            "party" => AskLabels.Parties(db, keys),
            "document" => AskLabels.Postings(db, keys),
            _ => AskLabels.AsIs(keys),
        };

    /// <summary>
    /// Each party's opening balance (when non-zero, one row at the period
    /// start), then the postings of those parties' ledgers up to the as-of
    /// date; postings before the period start are marked as opening.
    /// </summary>
    protected override async IAsyncEnumerable<StatementRow> Rows(
        BillingDbContext db, DateTime from, DateTime to, AskScan scan,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var start = scan.PeriodFrom.Date;
        // This exclusive bound is one day past the as-of date, so postings at any time on that day
        // are included.
        var end = scan.AsOf.Date.AddDays(1);
        // A null selection means the Where below reads every party.
        var parties = scan.IdsOf("party");
        var ledgerParty = new Dictionary<int, int>();
        await foreach (var row in Supporting(
            db.Parties.AsNoTracking().Where(p => parties == null || parties.Contains(p.Id)).Select(p => new
            {
                p.Id,
                p.LedgerId,
                p.Ledger!.OpeningBalance,
                p.Ledger.OpeningBalanceType,
            }),
            scan, ct))
        {
            // Every party is mapped, even one with a zero opening, so its postings still appear; a
            // later party sharing a ledger replaces the earlier one.
            ledgerParty[row.LedgerId] = row.Id;
            if (row.OpeningBalance == 0)
                continue;
            yield return new StatementRow
            {
                PartyId = row.Id,
                IsOpening = true,
                Date = start,
                Debit = row.OpeningBalanceType == BalanceType.Debit ? row.OpeningBalance : 0,
                Credit = row.OpeningBalanceType == BalanceType.Credit ? row.OpeningBalance : 0,
            };
        }

        // Only ledgers of the parties read above are queried, so the dictionary lookup below
        // always finds the posting's ledger.
        var ids = ledgerParty.Keys.ToList();
        var posting = db.LedgerTransactions.AsNoTracking().Where(
            t => ids.Contains(t.LedgerId) && t.TransactionDate < end);
        await foreach (var row in posting.Select(t => new
        {
            t.LedgerId,
            t.TransactionDate,
            t.VoucherType,
            t.VoucherId,
            t.DebitAmount,
            t.CreditAmount,
        }).AsAsyncEnumerable().WithCancellation(ct))
        {
            // A posting dated before the period becomes an opening row at the period start with no
            // document; with start 1 April, a 15 March debit of 40 adds 40 to opening, not to
            // debit.
            var range = row.TransactionDate.Date < start;
            yield return new StatementRow
            {
                PartyId = ledgerParty[row.LedgerId],
                IsOpening = range,
                Date = range ? start : row.TransactionDate.Date,
                Document = range ? null : $"{(int)row.VoucherType}:{row.VoucherId}",
                Debit = row.DebitAmount,
                Credit = row.CreditAmount,
            };
        }
    }
}
