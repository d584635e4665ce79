/*
 * Lists one row per party with its contact details, credit days and standing as of the scan's
 * date. The reader first yields one row per party carrying the opening balance. Only when the scan
 * needs those measures does it add rows for ledger movements, open bills and final invoices. Every
 * row carries the party id and the as-of date, so the Sum, Maximum and Latest measures fold them
 * into one row per party. The first pass also fills the ledger-to-party map that the transaction
 * pass depends on, so it must run first.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// The party card not as totals but as rows: one row a party, its contact and standing.
/// A listing, nothing to total.
/// </summary>
public sealed class PartyCardDataset : AskDataset<CardRow>
{
    public PartyCardDataset() : base()
    {
        // Net adds up the opening row and every transaction row, with debits positive and credits
        // negative.
        Sum("netBalance", r => r.Net);
        // Shows the size of the net without its sign, so a net of -1200 gives a balance of 1200,
        // and direction reports payable.
        Derived("balance", v =>
        {
            var net = v("netBalance");
            return net is null ? null : Math.Abs(net.Value);
        });
        DerivedAttribute("direction", v =>
        {
            var net = v("netBalance");
            // Nets within half a hundredth of zero count as settled, so a net of 0.004 reads as
            // settled rather than receivable.
            return net is > 0.005m ? "receivable"
                 : net is < -0.005m ? "payable"
                 : "settled";
        });
        Sum("openBills", r => r.OpenBills);
        Sum("overdueAmount", r => r.Overdue);
        Maximum("creditDays", r => r.CreditDays);
        Attribute("phone", r => r.Phone);
        Attribute("city", r => r.City);
        Attribute("gstin", r => r.Gstin);
        Latest("lastBill", r => r.LastBill);
        // Needing the standing is what tells the reader to make that extra pass.
        ComputedOnlyFor(["balance", "netBalance", "direction"],
                        ["balance", "netBalance", "direction"]);
        ComputedOnlyFor(["openBills", "overdueAmount"], ["openBills", "overdueAmount"]);
        ComputedOnlyFor(["lastBill"], ["lastBill"]);
        // The party dimension is keyed by the party id.
        Dimension("party", r => Id(r.Id), AskEntityKind.Party);
    }

    public override string Name => "party";
    public override IReadOnlyList<string> DefaultMeasures =>
        ["phone", "city", "gstin", "creditDays", "balance", "openBills", "lastBill"];
    public override string Headline => "balance";
    public override string Grain => "party";
    /// <summary>
    /// Rows hold the standing at one moment, and every row is dated with the as-of date.
    /// </summary>
    public override bool IsSnapshot => true;

    protected override DateTime DateOf(CardRow row) => row.Date;
    protected override string GrainOf(CardRow row) => Id(row.Id);

    /// <summary>
    /// Counts every party, whatever the from and to dates are.
    /// </summary>
    protected override Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to,
        CancellationToken ct) => db.Parties.LongCountAsync(ct);

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)>
        EntityLabels(BillingDbContext db, string dimension, IReadOnlyCollection<string> keys) =>
        dimension switch
        {
            "party" => AskLabels.Parties(db, keys),
            "bill" => AskLabels.Bills(db, keys),
            _ => AskLabels.AsIs(keys),
        };

    /// <summary>
    /// The standing is the party's net against every transaction up to <c>AsOf</c> - opening
    /// included, as the statement has it, and as far back as the party has any.
    /// </summary>
    protected override async IAsyncEnumerable<CardRow> Rows(BillingDbContext db, DateTime from,
        DateTime to, AskScan scan, [EnumeratorCancellation] CancellationToken ct)
    {
        var asOf = scan.AsOf.Date;
        // Filters use less-than on the next midnight, so anything dated any time on the as-of day
        // still counts.
        var end = asOf.AddDays(1);
        // A null set means no party filter, and every party is read.
        var parties = scan.IdsOf("party");
        var owner = new Dictionary<int, int>(); // ledger -> party

        await foreach (var r in db.Parties.AsNoTracking()
            .Where(p => parties == null || parties.Contains(p.Id))
            .Select(p => new
            {
                p.Id, p.Phone, p.City, p.Gstin,
                p.CreditDays, p.LedgerId,
                p.Ledger.OpeningBalance, p.Ledger.OpeningBalanceType,
            })
            .AsAsyncEnumerable().WithCancellation(ct))
        {
            // Records which party owns each ledger, so the transaction pass can send ledger rows
            // to their party.
            owner[r.LedgerId] = r.Id;
            yield return new CardRow
            {
                Id = r.Id, Date = asOf,
                Phone = r.Phone, City = r.City, Gstin = r.Gstin, CreditDays = r.CreditDays,
                Net = r.OpeningBalanceType == BalanceType.Debit ? r.OpeningBalance : -r.OpeningBalance,
            };
        }
        var ids = owner.Keys.ToList();
        // Reads only the ledgers of the parties listed above, so the lookup in owner always finds
        // its party.
        if (scan.Needs.Contains("balance") || scan.Needs.Contains("netBalance")
            || scan.Needs.Contains("direction"))
            await foreach (var r in Supporting(
                db.LedgerTransactions.AsNoTracking()
                    .Where(t => ids.Contains(t.LedgerId) && t.TransactionDate < end)
                    .Select(t => new { t.LedgerId, t.DebitAmount, t.CreditAmount }), scan, ct))
                yield return new CardRow { Id = owner[r.LedgerId], Date = asOf,
                                           Net = r.DebitAmount - r.CreditAmount };

        // Reads sales bills, then purchase bills. Each open bill adds one to the count. Its
        // balance counts as overdue only if its due date is before the as-of date, so a bill due
        // on that day is not overdue.
        if (scan.Needs.Contains("openBills") || scan.Needs.Contains("overdueAmount"))
            foreach (var sales in (bool[])[true, false])
                await foreach (var b in OpenBills.Read(db, scan, sales, parties, ct))
                    yield return new CardRow { Id = b.PartyId, Date = asOf,
                                              OpenBills = 1, Overdue = b.Due < asOf ? b.Balance : 0 };

        // Every final invoice up to the as-of day yields a fact, and the Latest measure keeps the
        // most recent one per party.
        if (scan.Needs.Contains("lastBill"))
        {
            await foreach (var i in Supporting(
                db.SalesInvoices.AsNoTracking()
                    .Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate < end
                             && (parties == null || parties.Contains(i.PartyId)))
                    .Select(i => new { i.Id, i.PartyId, i.InvoiceDate, i.GrandTotal }),
                scan, ct))
                yield return new CardRow { Id = i.PartyId, Date = asOf,
                    LastBill = new AskLatestFact(i.InvoiceDate.Date, i.Id, i.GrandTotal,
                        new Dictionary<string, string> { ["bill"] = "sb:" + i.Id }) };
            // Purchase bills get a "pb:" prefix and sales bills an "sb:" prefix, so the bill
            // labels can tell the two apart even when the ids are the same.
            await foreach (var i in Supporting(
                db.PurchaseInvoices.AsNoTracking()
                    .Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate < end
                             && (parties == null || parties.Contains(i.PartyId)))
                    .Select(i => new { i.Id, i.PartyId, i.InvoiceDate, i.GrandTotal }),
                scan, ct))
                yield return new CardRow { Id = i.PartyId, Date = asOf,
                    LastBill = new AskLatestFact(i.InvoiceDate.Date, i.Id, i.GrandTotal,
                        new Dictionary<string, string> { ["bill"] = "pb:" + i.Id }) };
        }
    }
}
