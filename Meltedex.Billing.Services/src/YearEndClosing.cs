/*
 * Builds and posts the year-end closing journal that moves each income and expense ledger's
 * balance, plus the change in stock value, into retained earnings. Compute reads ledger balances
 * and stock movement up to the year's end and returns the journal lines together with the net
 * profit. Post takes those lines, saves a journal voucher dated the last day of the year, and
 * posts every line through a LedgerPoster. SystemLedger supplies the retained-earnings and stock
 * ledgers whose ids Compute needs, creating them if they do not exist yet.
 */
namespace Meltedex.Billing.Services;

using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

/// <summary>
/// Year-end closing: the closing picture of a financial year and its closing journal.
/// </summary>
internal static class YearEndClosing
{
    /// <summary>Narration prefix that marks the year-end closing voucher.</summary>
    public const string NarrationPrefix = "Year-end closing";

    /// Year-close picture: every income / expense ledger and its balance for the year (debit is positive,
    /// credit negative) plus the resulting net profit — all in ONE grouped query instead of one per
    /// ledger. Also returns the posted closing amount = −Σ(opening + movement), except Stock-in-Hand:
    /// its balance carries the stock VALUE, not a P&amp;L leg — it is replaced by the closing stock.
    public static (List<Line> Lines, decimal Net) Compute(BillingDbContext db, FinancialYear year,
        int retainedEarningsLedgerId, int stockInHandLedgerId)
    {
        // The cut-off is exclusive, so entries at any time on the last day still count; with no
        // lower bound, the movement is cumulative across all earlier years.
        var dayAfter = year.EndDate.Date.AddDays(1);
        // Loading the groups here lets the Nature filter below run without a query per ledger.
        var ledgers = db.Ledgers.AsNoTracking().Include(x => x.LedgerGroup).ToList();
        // Rows are fetched first and then grouped and summed in memory, giving a
        // debit-minus-credit figure per ledger.
        var movement = db.LedgerTransactions.AsNoTracking()
            .Where(x => x.TransactionDate < dayAfter)
            .Select(x => new { x.LedgerId, x.DebitAmount, x.CreditAmount })
            .ToList()
            .GroupBy(x => x.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.DebitAmount) - g.Sum(x => x.CreditAmount));

        var lines = new List<Line>();
        decimal net = 0, stockBalance = 0;
        foreach (var l in ledgers)
        {
            // The opening balance is signed the same way, debit positive and credit negative.
            var signed = l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance;
            // A ledger with no transactions keeps mv at 0.
            movement.TryGetValue(l.Id, out var mv);
            var balance = Rounding.Money(signed + mv);
            // The stock ledger is captured before the nature filter, so its balance never enters
            // the lines or the net as a P&L leg.
            if (l.Id == stockInHandLedgerId) { stockBalance = balance; continue; }
            if (balance == 0 || l.LedgerGroup?.Nature is not (LedgerNature.Income or LedgerNature.Expense)) continue;
            // Each balance is reversed to zero the ledger; an income balance of −1000 becomes a
            // 1000 debit and an expense balance of 400 becomes a 400 credit, which makes net 600.
            lines.Add(balance < 0 ? new Line(l.Id, -balance, 0) : new Line(l.Id, 0, balance));
            net -= balance;   // net = −Σ P&L balances (income is credit-negative, expense debit-positive)
        }

        // Stock-in-Hand closes onto the recomputed closing value (and that value into the net profit).
        var closingStock = Rounding.Money(StockValueAt(db, dayAfter) - stockBalance);
        // If stock is valued at 250 and the ledger holds 0, closingStock is 250, which is debited
        // to stock and added to net.
        if (closingStock > 0) lines.Add(new Line(stockInHandLedgerId, closingStock, 0));
        else if (closingStock < 0) lines.Add(new Line(stockInHandLedgerId, 0, -closingStock));
        net = Rounding.Money(net + closingStock);

        // Retained earnings takes the balancing leg. In the example above, net is 850 and is
        // credited here, so debits of 1000+250 equal credits of 400+850.
        if (net > 0) lines.Add(new Line(retainedEarningsLedgerId, 0, net));
        else if (net < 0) lines.Add(new Line(retainedEarningsLedgerId, -net, 0));
        return (lines, net);
    }

    /// Inventory value (qty × purchase rate) as of a cut-off (exclusive): opening unrecorded stock +
    /// stock IN − stock OUT, one grouped query.
    private static decimal StockValueAt(BillingDbContext db, DateTime dayAfter)
    {
        // This uses the same exclusive cut-off as the ledger movement.
        var movement = db.StockTransactions.AsNoTracking().Where(x => x.TransactionDate < dayAfter)
            .Select(x => new { x.ItemId, x.QtyIn, x.QtyOut }).ToList()
            .GroupBy(x => x.ItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.QtyIn) - g.Sum(x => x.QtyOut));
        // This set has no date filter; it only marks the items that have any OpeningStock
        // transaction, and StockService.UnrecordedOpening uses that flag for each item.
        var recordedOpening = db.StockTransactions.AsNoTracking()
            .Where(x => x.TransactionType == VoucherType.OpeningStock)
            .Select(x => x.ItemId).Distinct().ToHashSet();
        // Service items carry no stock, and goods are valued at their current PurchaseRate.
        var items = db.Items.AsNoTracking().Where(x => !x.IsService)
            .Select(x => new { x.Id, x.OpeningStockQty, x.PurchaseRate }).ToList();
        // Each item's value is rounded before the values are summed.
        return items.Sum(x => Rounding.Money(
            (StockService.UnrecordedOpening(x.OpeningStockQty, recordedOpening.Contains(x.Id))
             + movement.GetValueOrDefault(x.Id)) * x.PurchaseRate));
    }

    /// Build the year-close journal on the year's last day, add its lines and post them with a
    /// <see cref="LedgerPoster"/>; the caller saves the lines. Returns null when there is nothing to close.
    public static JournalVoucher? Post(BillingDbContext db, FinancialYear year, string number,
        Guid? journalSyncId, IReadOnlyList<Line> lines, DateTime createdAt, string createdBy)
    {
        // With no lines, nothing is added or saved.
        if (lines.Count == 0) return null;
        var date = year.EndDate.Date;
        var voucher = new JournalVoucher
        {
            CloudDocumentSyncId = journalSyncId, VoucherNumber = number, VoucherDate = date,
            FinancialYearId = year.Id, Narration = $"{NarrationPrefix} {year.Label}",
            CreatedAt = createdAt, CreatedBy = createdBy
        };
        db.JournalVouchers.Add(voucher);
        // This save assigns voucher.Id, which the poster needs before any line is posted.
        db.SaveChanges();
        var poster = new LedgerPoster(db, VoucherType.Journal, voucher.Id, number, date, year.Id);
        foreach (var line in lines)
        {
            // Both sides are called for every line; one of the two amounts is always zero.
            poster.Debit(line.LedgerId, Rounding.Money(line.Debit), "Year close");
            poster.Credit(line.LedgerId, Rounding.Money(line.Credit), "Year close");
            voucher.Lines.Add(new JournalVoucherLine
            {
                LedgerId = line.LedgerId, DebitAmount = Rounding.Money(line.Debit), CreditAmount = Rounding.Money(line.Credit),
                Narration = "Year close", CreatedAt = createdAt
            });
        }
        poster.AssertBalanced();
        return voucher;
    }

    /// <summary>The hidden system ledgers (Retained Earnings / Stock-in-Hand), created on demand with
    /// the right account group.</summary>
    public static Ledger SystemLedger(BillingDbContext db, string name, string groupName, DateTime createdAt)
    {
        // The lookup is by name only, so an existing ledger is returned whatever group it sits in.
        var existing = db.Ledgers.FirstOrDefault(x => x.Name == name);
        if (existing is not null) return existing;
        // First throws if the named group is missing.
        var group = db.LedgerGroups.First(x => x.Name == groupName);
        var ledger = new Ledger { Name = name, LedgerGroupId = group.Id, IsSystem = true,
            OpeningBalanceType = BalanceType.Debit, CreatedAt = createdAt };
        db.Ledgers.Add(ledger);
        // Saving here gives the ledger its Id right away for Compute and Post.
        db.SaveChanges();
        return ledger;
    }

    /// The account group a system ledger lives under, or <see langword="null"/> for an ordinary ledger.
    public static string? SystemGroupOf(string name) => name switch
    {
        "Retained Earnings" => "Capital Account",
        "Stock-in-Hand" => "Stock-in-Hand",
        _ => null
    };

    /// <summary>One line of the closing journal — a debit-or-credit for a ledger.</summary>
    public sealed record Line(int LedgerId, decimal Debit, decimal Credit);
}
