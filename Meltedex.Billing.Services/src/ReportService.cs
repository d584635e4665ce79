/*
 * Builds accounting reports from each ledger's opening balance and its posted transactions, and
 * each public report opens its own short-lived context from the factory. Every balance is one
 * signed figure, debit positive and credit negative, with the opening balance signed by its
 * balance type before postings are added. The trial balance splits each ledger's signed net into a
 * debit or a credit column. The position and statement methods rebuild one ledger's balance the
 * same way, for a cutoff date or for a period.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
namespace Meltedex.Billing.Services;

/// <summary>Trial balance, ledger statements and stock valuation.</summary>
public partial class ReportService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly StockService _stock;
    private readonly IExecutionContext _session;
    private const string CancellationNarration = "Cancellation of ";
    public const int DayBookPageSize = 150;
    private Basis _dayBookBasis;
    private const string NoMoneyText = "No money changed hands - this is not an accounting entry.";
    private readonly object _dayBookGate = new object();
    public ReportService(IDbContextFactory<BillingDbContext> factory, StockService stock, IExecutionContext session)
    { _factory = factory; _stock = stock; _session = session; }

    /// <summary>Stock value not yet on the books: total stock value minus the balance booked on the Stock-in-Hand ledger.</summary>
    private decimal UnbookedStock(BillingDbContext db, Dictionary<int, decimal> balances)
    {
        // If no ledger has this name, the lookup key becomes 0, which normally misses, so
        // bookedStock stays zero and the whole stock value counts as unbooked.
        var sih = db.Ledgers.FirstOrDefault(l => l.Name == "Stock-in-Hand");
        balances.TryGetValue(sih?.Id ?? 0, out var bookedStock); // net Dr of SIH = current stock value booked
        // For example, a total stock value of 12,500 with a net debit of 10,000 booked on
        // Stock-in-Hand gives 2,500.
        return Rounding.Money(_stock.TotalStockValue() - bookedStock);
    }

    /// <summary>Net Dr−Cr balance of every ledger (opening applied with its own sign), as at a date.</summary>
    private Dictionary<int, decimal> LedgerNetBalances(BillingDbContext db, DateTime? upto = null)
    {
        // Every ledger is seeded with its signed opening balance, so ledgers with no postings
        // still appear; a credit opening of 500 becomes -500.
        var bal = new Dictionary<int, decimal>();
        foreach (var l in db.Ledgers.ToList())
            bal[l.Id] = l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance;
        var tq = db.LedgerTransactions.AsQueryable();
        // The cutoff compares the full timestamp and is inclusive, whereas LedgerPosition takes in
        // the whole of its day.
        if (upto != null) tq = tq.Where(t => t.TransactionDate <= upto.Value);
        foreach (var t in tq.AsNoTracking().Select(t => new { t.LedgerId, t.DebitAmount, t.CreditAmount }).ToList())
            bal[t.LedgerId] = (bal.TryGetValue(t.LedgerId, out var b) ? b : 0) + t.DebitAmount - t.CreditAmount;
        return bal;
    }

    /// <summary>Trial balance: one row per ledger with a non-zero balance as at a date, ordered by group and then ledger.</summary>
    public List<TrialBalanceRow> TrialBalance(DateTime? upto = null)
    {
        using var db = _factory.CreateDbContext();
        var bal = LedgerNetBalances(db, upto);
        var dict = db.Ledgers.Include(l => l.LedgerGroup).ToDictionary(l => l.Id);
        var rows = new List<TrialBalanceRow>();
        foreach (var (id, raw) in bal)
        {
            // The zero test uses the same Money() value that the row shows.
            if (Rounding.Money(raw) == 0) continue; // zero Dr / zero Cr line is noise
            var l = dict[id];
            var b = Rounding.Money(raw);
            // A net of -300 becomes Debit 0 and Credit 300, so each row fills exactly one column.
            rows.Add(new TrialBalanceRow(l.Name, l.LedgerGroup?.Name ?? "", b > 0 ? b : 0, b < 0 ? -b : 0));
        }
        // Ledgers with no group get an empty group name, and an empty string sorts before any
        // other group.
        return rows.OrderBy(r => r.Group).ThenBy(r => r.Ledger).ToList();
    }
    /// <summary>
    /// The sums come from the filtered rows, so ledgers that net to zero add nothing.
    /// </summary>
    public (decimal Debit, decimal Credit) TrialBalanceTotals(DateTime? upto = null)
    { var rows = TrialBalance(upto); return (rows.Sum(r => r.Debit), rows.Sum(r => r.Credit)); }

    /// <summary>Running ledger balance as at 23:59:59 on the date + when that balance last changed.</summary>
    public (decimal balance, DateTime? changedOn) LedgerPosition(int ledgerId, DateTime upto)
    {
        using var db = _factory.CreateDbContext();
        var l = db.Ledgers.AsNoTracking().FirstOrDefault(x => x.Id == ledgerId);
        // An unknown ledger gives a zero balance and no change date.
        if (l is null) return (0, null);
        var opening = l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance;
        // Cutting off at the next midnight takes in the whole date; 10 Mar 15:00 becomes a bound
        // of 11 Mar 00:00.
        var day = upto.Date.AddDays(1);
        var txns = db.LedgerTransactions.AsNoTracking()
            .Where(t => t.LedgerId == ledgerId && t.TransactionDate < day)
            .Select(t => new { t.DebitAmount, t.CreditAmount, t.TransactionDate })
            .ToList();
        var balance = opening + txns.Sum(t => t.DebitAmount - t.CreditAmount);
        // The date is null when nothing was posted by the cutoff, even if the opening balance is
        // non-zero.
        return (balance, txns.Count == 0 ? null : txns.Max(t => t.TransactionDate));
    }

    /// <summary>Ledger statement: opening balance row, every posting in the period, running balance (Dr +, Cr −).</summary>
    public List<LedgerStatementRow> LedgerStatement(int ledgerId, DateTime from, DateTime to)
    {
        using var db = _factory.CreateDbContext();
        var l = db.Ledgers.Find(ledgerId);
        // A missing ledger starts from zero, but its postings are still summed.
        var opening = l is null ? 0 : l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance;
        // Postings strictly before from are rolled into the opening figure, so none is counted
        // twice in the period rows.
        opening += db.LedgerTransactions.AsNoTracking().Where(t => t.LedgerId == ledgerId && t.TransactionDate < from)
            .Select(t => new { t.DebitAmount, t.CreditAmount })
            .ToList()
            .Sum(t => t.DebitAmount - t.CreditAmount);
        // Ordering by Id after date makes the order of postings that share a timestamp, and so the
        // running balance, repeatable.
        var periodTxns = (from t in db.LedgerTransactions
                          where t.LedgerId == ledgerId && t.TransactionDate >= @from && t.TransactionDate <= to
                          orderby t.TransactionDate, t.Id select t).ToList();
        var bills = BillLinks(db, periodTxns.Select(t => (t.VoucherType, t.VoucherId)));
        var rows = new List<LedgerStatementRow>();
        var running = opening;
        rows.Add(new LedgerStatementRow(
            from, "", "Opening Balance", null,
            opening > 0 ? opening : 0, opening < 0 ? -opening : 0, running, BillLinkKind.None, null, 0));
        foreach (var t in periodTxns)
        {
            // Opening 100, then Dr 50 gives 150, then Cr 70 gives 80.
            running += t.DebitAmount - t.CreditAmount;
            // A posting whose voucher pair is absent from the bill links gets no link kind and no
            // reference.
            var link = bills.TryGetValue((t.VoucherType, t.VoucherId), out var b) ? b : (BillLinkKind.None, (string?)null);
            rows.Add(new LedgerStatementRow(t.TransactionDate, t.VoucherType.ToString(), t.VoucherNumber, t.Narration,
                t.DebitAmount, t.CreditAmount, running, link.Item1, link.Item2, t.VoucherId));
        }
        return rows;
    }
}
