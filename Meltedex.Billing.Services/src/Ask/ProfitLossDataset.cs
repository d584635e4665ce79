/*
 * Builds profit-and-loss rows for a date window. It loads the income and expense ledgers with
 * their group names into a lookup and collects the ids of the year-end closing journals. It then
 * streams the window's transactions on those ledgers, skips the closing journals, and signs each
 * amount by the ledger's nature. When the window starts the scan's period or ends at its as-of
 * date, it adds stock rows whose values come from StockValues, which walks stock quantities per
 * item and prices them at purchase rate. The constructor registers the measures summed over these
 * rows.
 */
namespace Meltedex.Billing.Services.Ask;

using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

/// <summary>
/// Where the money and the stock went over a period. There is one row per ledger transaction on an income or expense account, carrying the
/// account's head of accounts. The year-end closing journals are left out, because they only move the result from one account to another
/// and are not trading activity. Opening- and closing-stock rows are added at the scanned period's boundaries. The headline is the period's
/// profit (net of expenses); <c>grossProfit</c> is the trading part of it: sales, purchases, direct expenses and stock. The grain is the
/// head of accounts.
/// </summary>
public sealed class ProfitLossDataset : AskDataset<ProfitLossRow>
{
    /// <summary>
    /// These names become the Group of the stock rows, so they share the group key space with the
    /// chart's heads of accounts.
    /// </summary>
    private const string OpeningStock = "Opening stock";
    private const string ClosingStock = "Closing stock";

    /// <summary>The heads of accounts that make up the trading part of the profit.</summary>
    private static readonly HashSet<string> TradingGroups = new(StringComparer.Ordinal) { "Sales Accounts", "Purchase Accounts", "Direct Expenses" };

    public ProfitLossDataset()
    {
        // Amount is signed by the ledger's nature, while Contribution is signed for profit. For
        // example, an income credit of 500 gives Amount 500 and Contribution 500, and an expense
        // debit of 200 gives Amount 200 and Contribution -200, so netProfit is 300.
        Sum("amount", r => r.Amount);
        Sum("grossProfit", r => r.Trading ? r.Contribution : 0m);
        Sum("netProfit", r => r.Contribution);

        Dimension("group", r => r.Group, keyIsName: true);
    }

    public override string Name => "profitLoss";
    public override IReadOnlyList<string> DefaultMeasures => ["grossProfit", "netProfit"];
    public override string Headline => "netProfit";
    public override string Grain => "group";

    protected override DateTime DateOf(ProfitLossRow row) => row.Date;
    protected override string GrainOf(ProfitLossRow row) => "g:" + row.Group;

    protected override async Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct)
    {
        // Counted: the P&L-account transactions in the period, the stock transactions up to its end, and the items.
        var transactions = await db.LedgerTransactions.LongCountAsync(
            t => t.TransactionDate >= from && t.TransactionDate < DocumentRules.End(to)
                 && (t.Ledger.LedgerGroup.Nature == LedgerNature.Expense || t.Ledger.LedgerGroup.Nature == LedgerNature.Income), ct);
        // Stock is counted from the earliest movement, not from the start of the window, because
        // the stock walk reads every movement before the end.
        var stock = await db.StockTransactions.LongCountAsync(t => t.TransactionDate < DocumentRules.End(to), ct);
        var items = await db.Items.LongCountAsync(ct);
        return transactions + stock + items;
    }

    /// <summary>The opening and closing stock values of the span from <paramref name="from"/> to <paramref name="end"/>.</summary>
    /// <remarks>The stock transactions before the end, plus every opening-stock entry, are pulled once. Each item's quantity is walked in C#,
    /// and the stocked items (services excluded) are valued at their purchase rate, rounded per item.</remarks>
    private static async Task<(decimal Opening, decimal Closing)> StockValues(BillingDbContext db, DateTime from, DateTime end, AskScan scan, CancellationToken ct)
    {
        // These hold quantities per item id: closings is the net movement before the end, and
        // openings is the part that feeds the opening value. openingOnly holds the items that have
        // any opening-stock transaction, whatever its date.
        var closings = new Dictionary<int, decimal>();
        var openings = new Dictionary<int, decimal>();
        var openingOnly = new HashSet<int>();
        // Opening-stock transactions dated after the end are still pulled so they can mark the
        // item in openingOnly; the date check below then drops their quantities.
        var transactions = Supporting(
            db.StockTransactions.AsNoTracking().Where(t => t.TransactionDate < end || t.TransactionType == 0)
                .Select(t => new { t.ItemId, t.TransactionDate, In = t.QtyIn, Out = t.QtyOut, t.TransactionType }),
            scan, ct);
        await foreach (var t in transactions)
        {
            var opening = t.TransactionType == VoucherType.OpeningStock;
            if (opening) openingOnly.Add(t.ItemId);
            if (t.TransactionDate >= end) continue;                    // A movement after the end carries no part of the closing …
            var qty = t.In - t.Out;
            closings[t.ItemId] = closings.GetValueOrDefault(t.ItemId) + qty;
            // For example, an opening entry of 10 dated inside the period, a purchase of 5 before
            // from, and a sale of 3 inside the period give an opening of 15 and a closing of 12.
            if (t.TransactionDate < from || opening) openings[t.ItemId] = openings.GetValueOrDefault(t.ItemId) + qty;   // … and only opening entries and movements before the start feed the opening.
        }
        decimal opening0 = 0, closing = 0;
        var items = Supporting(
            db.Items.AsNoTracking().Where(i => !i.IsService).Select(i => new { i.Id, i.OpeningStockQty, i.PurchaseRate }), scan, ct);
        await foreach (var item in items)
        {
            // The result is added to both the opening and the closing quantity, so an item's
            // recorded opening quantity counts on both sides.
            var unrecorded = StockService.UnrecordedOpening(item.OpeningStockQty, openingOnly.Contains(item.Id));
            // Each item's value is rounded before it is summed, so the total can differ from
            // rounding the sum once.
            opening0 += Rounding.Money((unrecorded + openings.GetValueOrDefault(item.Id)) * item.PurchaseRate);
            closing += Rounding.Money((unrecorded + closings.GetValueOrDefault(item.Id)) * item.PurchaseRate);
        }
        return (opening0, closing);
    }

    /// <summary>One ledger row per transaction on a P&amp;L account in the period, the head of accounts from the chart; the year-end closing
    /// journals excluded; and an opening-stock row when the window starts the scanned period, a closing-stock row when it ends it.</summary>
    protected override async IAsyncEnumerable<ProfitLossRow> Rows(BillingDbContext db, DateTime from, DateTime to, AskScan scan, [EnumeratorCancellation] CancellationToken ct)
    {
        var end = DocumentRules.End(to);
        var ledgers = new Dictionary<int, (string Group, bool Credit)>();
        var pulls = Supporting(
            db.Ledgers.AsNoTracking().Where(l => l.LedgerGroup.Nature == LedgerNature.Expense || l.LedgerGroup.Nature == LedgerNature.Income)
                .Select(l => new { l.Id, Group = l.LedgerGroup.Name, l.LedgerGroup.Nature }), scan, ct);
        // Credit is true only for income ledgers; it decides the signs of Amount and Contribution
        // below.
        await foreach (var page in pulls) ledgers[page.Id] = (page.Group, page.Nature == LedgerNature.Income);

        var closing = new HashSet<int>();                          // The year-end closing journals, which only shuffle the result between accounts.
        var pullsClosing = Supporting(
            db.JournalVouchers.AsNoTracking().Where(j => j.Narration != null && j.Narration.StartsWith("Year-end closing"))
                .Select(j => j.Id), scan, ct);
        // Only narrations beginning with that exact text are excluded.
        await foreach (var page in pullsClosing) closing.Add(page);

        // The ids are materialized so the Contains call below can be translated into the query.
        var ids = ledgers.Keys.ToList();
        var txs = db.LedgerTransactions.AsNoTracking()
            .Where(t => t.TransactionDate >= from && t.TransactionDate < end && ids.Contains(t.LedgerId))
            .Select(t => new { t.LedgerId, t.TransactionDate, t.DebitAmount, t.CreditAmount, t.VoucherType, t.VoucherId })
            .AsAsyncEnumerable();
        await foreach (var t in txs.WithCancellation(ct))
        {
            // The closing set holds journal voucher ids, so the id is only tested for journal
            // transactions.
            if (t.VoucherType == VoucherType.Journal && closing.Contains(t.VoucherId)) continue;   // not the year-end closing
            var (group, credit) = ledgers[t.LedgerId];
            // An income ledger counts credits as positive and an expense ledger counts debits as
            // positive, so a refund or reversal yields a negative amount.
            var amount = credit ? t.CreditAmount - t.DebitAmount : t.DebitAmount - t.CreditAmount;
            yield return new ProfitLossRow { Date = t.TransactionDate, Group = group, Trading = TradingGroups.Contains(group), Amount = amount, Contribution = credit ? amount : -amount };
        }

        // The stock rows: cost of sales is the opening stock plus the purchases less the closing stock.
        var opens = from.Date == scan.PeriodFrom.Date;
        // Stock rows are tied to the scanned period, not to the window, so when the scan is split
        // into windows only the first gets the opening row and only the last gets the closing row.
        var closes = to.Date == scan.AsOf.Date;
        if (!opens && !closes) yield break;

        // Opening stock is then treated like a purchase, with a negative contribution, and closing
        // stock like a sale, with a positive one. Both count towards grossProfit.
        var boundaries = await StockValues(db, scan.PeriodFrom.Date, DocumentRules.End(scan.AsOf), scan, ct);   // one pull for both boundaries of the scanned period
        if (opens)
            yield return new ProfitLossRow { Date = scan.PeriodFrom.Date, Group = OpeningStock, Trading = true, Amount = boundaries.Opening, Contribution = -boundaries.Opening };
        if (closes)
            yield return new ProfitLossRow { Date = scan.AsOf.Date, Group = ClosingStock, Trading = true, Amount = boundaries.Closing, Contribution = boundaries.Closing };
    }

    /// <summary>
    /// No lookup is needed, since every group key is already a display name.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(BillingDbContext db, string dimension, IReadOnlyCollection<string> keys)
        => AskLabels.AsIs(keys);   // the head-of-accounts name is the key
}
