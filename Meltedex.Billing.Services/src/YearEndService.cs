/*
 * Runs the financial year-end in two ways. One is a date-driven close of the year before the
 * current one. The other closes the year flagged current: it nets every income and expense balance
 * and the stock revaluation into retained earnings, then opens the next year. Read-only helpers
 * preview the figures, list pre-close checks and phrase the year's status, and an undo removes the
 * closing journal and unlocks the closed year. Every public method creates its own context from
 * the factory, and each writing method first passes the cloud write check, then works inside one
 * transaction that it commits before writing an audit entry.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public class YearEndService
{
    /// <summary>
    /// Ledger names are looked up, and created if missing, by exact name; in CloseYear the
    /// OpeningStock text is also used as the name of the group the stock ledger is created under.
    /// </summary>
    private const string RetainedEarnings = "Retained Earnings";
    private const string OpeningStock = "Stock-in-Hand";

    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly NumberSeriesService _numbers;
    private readonly IExecutionContext _context;
    /// <summary>
    /// Its Today and Now decide which year is owed a close, whether the new year has begun for an
    /// undo, and the timestamps on everything written.
    /// </summary>
    private readonly IBusinessClock _clock;
    private readonly AuditService _audit;

    public YearEndService(IDbContextFactory<BillingDbContext> factory,
        NumberSeriesService numbers, IExecutionContext context, AuditService audit,
        IBusinessClock clock)
    {
        _factory = factory;
        _numbers = numbers;
        _context = context;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>Preview of what year-end will do.</summary>
    public YearEndPreview? Preview()
    {
        using var db = _factory.CreateDbContext();
        // Only an unlocked year flagged current can be previewed; with none, null is returned
        // rather than an empty preview.
        var year = db.FinancialYears.FirstOrDefault(f => f.IsCurrent && !f.IsLocked);
        if (year == null) return null;

        var (lines, stock) = ComputeClose(db);
        // The sum of the signs is what closing the income and expense ledgers adds to retained
        // earnings, and the stock difference is added on top, mirroring the retainedNet that
        // CloseYear posts.
        var closingValue = Rounding.Money(lines.Sum(l => l.Sign) + stock);
        // The next year starts the day after this one ends and runs one year less a day; its label
        // joins the four-digit start year with the two-digit year of its end date.
        var next = year.EndDate.AddDays(1);
        return new YearEndPreview(year.Label, year.EndDate, closingValue,
            $"{next:yyyy}-{next.AddYears(1).AddDays(-1):yy}",
            next, next.AddYears(1).AddDays(-1));
    }

    public record ChecklistItem(string Name, bool Ok, string Detail);

    /// <summary>Plain-language checks to run before closing the year.</summary>
    public List<ChecklistItem> PreCloseChecklist()
    {
        using var db = _factory.CreateDbContext();
        var list = new List<ChecklistItem>();

        // Every posting is pulled into memory and summed there; opening balances are added with
        // debit as positive and credit as negative, so a tallied book nets to zero.
        var trialTotals = (from t in db.LedgerTransactions.AsNoTracking()
                           select new { t.DebitAmount, t.CreditAmount }).ToList();
        var trial = trialTotals.Sum(t => t.DebitAmount - t.CreditAmount)
                    + db.Ledgers.AsEnumerable().Sum(l =>
                        l.OpeningBalanceType == BalanceType.Debit
                            ? l.OpeningBalance : -l.OpeningBalance);
        // A difference below 0.01 either way still counts as tallied, so rounding leftovers do not
        // fail the check.
        var ok = System.Math.Abs(trial) < new decimal(0.01);
        list.Add(new ChecklistItem("Trial Balance tallied · तुलन सही", ok,
            ok ? "Dr = Cr" : $"difference ₹{System.Math.Abs(trial):N2}"));

        // Only goods count, not services, and at most three names are taken so the detail stays
        // short; the check passes only when none are found.
        var negStock = db.Items
            .Where(i => !i.IsService && i.CurrentStockQty < 0)
            .Select(i => i.ItemName).Take(3).ToList();
        list.Add(new ChecklistItem("No negative stock · स्टॉक माइनस नहीं",
            negStock.Count == 0,
            negStock.Count == 0 ? "ok" : string.Join(", ", negStock)));
        return list;
    }

    /// <summary>
    /// The year that should be closed right now, or <c>null</c> if nothing is
    /// owed: the year before the current one, once it has ended.
    /// </summary>
    public FinancialYear? YearToClose()
    {
        using var db = _factory.CreateDbContext();
        return YearToClose(db.FinancialYears.AsNoTracking().ToList(), _clock.Today);
    }

    /// <summary>
    /// Takes a plain list and date, with no context, so both the public overload and CloseLastYear
    /// can decide the year from the same rule.
    /// </summary>
    internal static FinancialYear? YearToClose(IReadOnlyList<FinancialYear> years, DateTime today)
    {
        // Without an unlocked current year nothing is owed.
        var current = years.FirstOrDefault(y => y.IsCurrent && !y.IsLocked);
        if (current is null) return null;

        // The predecessor is whichever year PostingYear.OpenPrevious finds
        // for the current one; it is owed a close only once it has ended.
        var predecessor = PostingYear.OpenPrevious(years, current);
        // The test is on dates only and strict: on the last day of the year it is not yet due, and
        // it becomes due the following day.
        return predecessor is not null && predecessor.EndDate.Date < today.Date
            ? predecessor
            : null;
    }

    /// <summary>
    /// The one line the parties should understand, in plain language.
    /// </summary>
    public string YearStatusLine()
    {
        using var db = _factory.CreateDbContext();
        var years = db.FinancialYears.AsNoTracking().ToList();
        // A year owed a close takes priority in the message; otherwise the line describes the year
        // flagged current, whether locked or not.
        var due = YearToClose(years, _clock.Today);
        if (due is not null)
            return $"{due.Label} is open for late entries.";

        var current = years.FirstOrDefault(y => y.IsCurrent);
        return current is null
            ? "No financial year yet."
            : $"Nothing to close yet. {current.Label} becomes last year after"
              + $" {current.EndDate:dd-MM-yyyy}.";
    }

    public record LastYearPreview(string Label, DateTime EndDate, decimal Profit);

    /// <summary>What closing last year will look like, in words.</summary>
    public LastYearPreview? PreviewLastYear()
    {
        using var db = _factory.CreateDbContext();
        var year = YearToClose(db.FinancialYears.AsNoTracking().ToList(), _clock.Today);
        if (year is null) return null;

        // When the ledger does not exist yet, FirstOrDefault on an id yields 0, because the
        // preview never creates ledgers; that 0 is passed on to YearEndClosing.Compute as is.
        var retained = db.Ledgers.Where(l => l.Name == RetainedEarnings)
            .Select(l => l.Id).FirstOrDefault();
        var openingStock = db.Ledgers.Where(l => l.Name == OpeningStock)
            .Select(l => l.Id).FirstOrDefault();

        // Only the total is kept; the closing lines are discarded because the preview writes
        // nothing.
        var (_, totalPl) = YearEndClosing.Compute(db, year, retained, openingStock);
        return new LastYearPreview(year.Label, year.EndDate, totalPl);
    }

    public Result<FinancialYear> CloseLastYear()
    {
        using var db = _factory.CreateDbContext();
        // Year-end writes are refused up front when the cloud check does not support them, before
        // any transaction is opened.
        var supported = CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.YearEnd);
        if (!supported.Success) return Result<FinancialYear>.Fail(supported.Error!);

        // Everything from ledger creation to locking shares one transaction; an early return
        // without Commit leaves it uncommitted, so disposal rolls it back.
        using var tx = db.Database.BeginTransaction();
        try
        {
            // Which year gets closed is decided by the DATE, never by the
            // year someone happens to have flagged "current".
            var source = YearToClose(db.FinancialYears.AsNoTracking().ToList(), _clock.Today);
            if (source is null)
                return Result<FinancialYear>.Fail(
                    "There is no year to close yet. Last year can be closed once"
                    + " it has ended and the new year has started.");
            // The year from YearToClose was read untracked, so it is loaded again by id to let the
            // IsLocked change be saved.
            var year = db.FinancialYears.Single(x => x.Id == source.Id);

            // Ledgers are created on demand, never assumed.
            var now = _clock.Now;
            var retained = YearEndClosing.SystemLedger(db, RetainedEarnings,
                YearEndClosing.SystemGroupOf(RetainedEarnings), now);
            var openingStock = YearEndClosing.SystemLedger(db, OpeningStock,
                YearEndClosing.SystemGroupOf(OpeningStock), now);

            // Compute receives the ids just ensured, so the closing lines point at system ledgers
            // that exist within this transaction.
            var (lines, closingValue) = YearEndClosing.Compute(db, year, retained.Id, openingStock.Id);

            // Nothing to close ⇒ no entries, not a wall of 0.00 noise.
            if (lines.Count > 0)
            {
                // A voucher number is drawn from the closed year's journal series only when there
                // is something to post, so an empty close consumes no number.
                var num = _numbers.Next(db, year.Id, VoucherType.Journal, "JV");
                YearEndClosing.Post(db, year, num, null, lines, now, _context.CurrentUser?.Username);
            }

            // The year is locked whether or not lines were posted; IsCurrent is left alone because
            // this path closes the year before the current one.
            year.IsLocked = true;
            year.ModifiedAt = now;
            db.SaveChanges();
            tx.Commit();
            // The audit entry is written only after Commit, so a failed close leaves no log; a
            // negative total is worded as a loss with its absolute value.
            _audit.Log("YearEnd", "FinancialYear", year.Label,
                $"closed last year, {(closingValue >= 0 ? "profit" : "loss")} {System.Math.Abs(closingValue):N2}");
            return Result<FinancialYear>.Ok(year);
        }
        catch (Exception ex)
        {
            // Any exception, from ledger creation through saving, undoes all writes and comes back
            // as a failed result instead of being thrown.
            tx.Rollback();
            return Result<FinancialYear>.Fail("Closing the year failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Closes whichever year is flagged current, regardless of date, and opens the following year
    /// in the same transaction; it builds the journal itself through LedgerPoster instead of
    /// YearEndClosing.
    /// </summary>
    public Result<FinancialYear> CloseYear()
    {
        using var db = _factory.CreateDbContext();
        var supported = CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.YearEnd);
        if (!supported.Success) return Result<FinancialYear>.Fail(supported.Error!);

        using var tx = db.Database.BeginTransaction();
        try
        {
            // A locked current year is refused separately so the message says it is already
            // closed.
            var current = db.FinancialYears.FirstOrDefault(f => f.IsCurrent);
            if (current == null) return Result<FinancialYear>.Fail("No active financial year.");
            if (current.IsLocked) return Result<FinancialYear>.Fail("This year is already closed.");

            // Missing system ledgers are created and saved inside this transaction, so a later
            // failure rolls their creation back too.
            var retained = EnsureSystemLedger(db, RetainedEarnings, "Capital Account");
            var stockLedger = EnsureSystemLedger(db, OpeningStock, "Stock-in-Hand");

            // ComputeClose reads every ledger transaction and opening balance in the book, and
            // values stock through a second context of its own.
            var (balances, closingValue) = ComputeClose(db);

            var jv = new JournalVoucher
            {
                VoucherDate = current.EndDate,
                FinancialYearId = current.Id,
                Narration = $"Year-end closing {current.Label}",
                CreatedAt = _clock.Now,
                CreatedBy = _context.CurrentUser?.Username
            };
            jv.VoucherNumber = _numbers.Next(db, current.Id, VoucherType.Journal, "JV");
            db.JournalVouchers.Add(jv);
            // Saved here so the voucher gets its Id, which LedgerPoster needs to tie each posting
            // to it.
            db.SaveChanges();

            var poster = new LedgerPoster(db, VoucherType.Journal, jv.Id, jv.VoucherNumber, current.EndDate, current.Id);

            // Each call both posts to the ledger and records a voucher line with the same rounded
            // amounts; a zero side is not posted but is stored as 0 on the line.
            void Line(int ledgerId, decimal dr, decimal cr)
            {
                if (dr > 0) poster.Debit(ledgerId, Rounding.Money(dr), "Year close");
                if (cr > 0) poster.Credit(ledgerId, Rounding.Money(cr), "Year close");
                jv.Lines.Add(new JournalVoucherLine
                {
                    LedgerId = ledgerId, DebitAmount = Rounding.Money(dr),
                    CreditAmount = Rounding.Money(cr), Narration = "Year close",
                    CreatedAt = _clock.Now
                });
            }

            // Net each P&L ledger into retained earnings
            decimal retainedNet = 0;
            // Worked: an income ledger at -5000 is debited 5000 and adds +5000; an expense at 3000
            // is credited 3000 and adds -3000; retainedNet ends at 2000, credited to retained
            // earnings as profit.
            foreach (var (ledgerId, run, sign) in balances)
            {
                if (run < 0) Line(ledgerId, -run, 0);
                else if (run > 0) Line(ledgerId, 0, run);
                retainedNet += sign;
            }

            // Bring the stock ledger to the value of the stock on hand.
            if (closingValue > 0) Line(stockLedger.Id, closingValue, 0);
            else if (closingValue < 0) Line(stockLedger.Id, 0, -closingValue);
            // A positive stock difference debits the stock ledger and raises retainedNet by the
            // same amount, so the matching credit lands in retained earnings and the entry stays
            // balanced.
            retainedNet += closingValue;
            retainedNet = Rounding.Money(retainedNet);

            // Balance entry into retained earnings
            if (retainedNet > 0) Line(retained.Id, 0, retainedNet);
            else if (retainedNet < 0) Line(retained.Id, -retainedNet, 0);

            // Checked after every line and before any year flag changes; if it throws, the catch
            // rolls back the voucher and all its postings.
            poster.AssertBalanced();

            // The closed year stops being current and is locked before the new year is added,
            // leaving the new year as the only one current and unlocked.
            current.IsCurrent = false;
            current.IsLocked = true;

            var nextStart = current.EndDate.AddDays(1);
            // The new year runs from the day after the old end for one year less a day; its label
            // pairs the start's four-digit year with the two-digit year one year on.
            var next = new FinancialYear
            {
                CompanyId = current.CompanyId,
                StartDate = nextStart,
                EndDate = nextStart.AddYears(1).AddDays(-1),
                Label = $"{nextStart:yyyy}-{nextStart.AddYears(1):yy}",
                IsCurrent = true,
                CreatedAt = _clock.Now
            };
            db.FinancialYears.Add(next);
            db.SaveChanges();
            tx.Commit();
            _audit.Log("YearEnd", "FinancialYear", next.Label, "closed previous year, opened next");
            return Result<FinancialYear>.Ok(next);
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return Result<FinancialYear>.Fail("Year-end close failed: " + ex.Message);
        }
    }

    // ------------------------------------------------------------
    // Undo - reopen the year that was just closed
    // ------------------------------------------------------------

    /// <summary>
    /// Whether the last close can still be undone, and why not if it can't.
    /// </summary>
    public Result CanReopen()
    {
        using var db = _factory.CreateDbContext();
        // Undo needs an unlocked current year; the closed year is taken to be the locked one
        // ending latest before that year starts.
        var current = db.FinancialYears.FirstOrDefault(f => f.IsCurrent && !f.IsLocked);
        if (current == null) return Result.Fail("No open year to undo.");

        var previous = db.FinancialYears
            .Where(f => f.IsLocked && f.EndDate < current.StartDate)
            .OrderByDescending(f => f.EndDate).FirstOrDefault();
        if (previous == null) return Result.Fail("There is no closed year to reopen.");

        // While the new year has not started yet, undoing removes it, so it
        // must not hold any bills or entries.
        if (_clock.Today.Date <= previous.EndDate.Date && HasActivity(db, current.Id))
        {
            // HasActivity is queried only while the new year has not started, because the new year
            // is then deleted; once the old end date has passed, activity no longer blocks the
            // undo, since the new year is kept.
            return Result.Fail(
                "The new year already has bills or entries — it cannot be undone.\n"
                + "नए साल में बिल बन चुके हैं — वापस नहीं कर सकते।\n\n"
                + "To go back, use Tools → Restore Backup from before the year-end.");
        }
        return Result.Ok();
    }

    /// <summary>
    /// Reopen the last closed year: its closing entry is deleted and it is
    /// unlocked. If the new year has not started yet, the new year is removed
    /// and the reopened year becomes current again.
    /// </summary>
    public Result<FinancialYear> ReopenLastYear()
    {
        // CanReopen runs on its own context before the transaction; the years are looked up again
        // below with First, which throws, and so fails the undo, if they are gone by then.
        var check = CanReopen();
        if (!check.Success) return Result<FinancialYear>.Fail(check.Error!);

        using var db = _factory.CreateDbContext();
        var supported = CloudWriteSafety.EnsureSupported(db, CloudUnsupportedWrite.YearEnd);
        if (!supported.Success) return Result<FinancialYear>.Fail(supported.Error!);

        using var tx = db.Database.BeginTransaction();
        try
        {
            var current = db.FinancialYears.First(f => f.IsCurrent && !f.IsLocked);
            var previous = db.FinancialYears
                .Where(f => f.IsLocked && f.EndDate < current.StartDate)
                .OrderByDescending(f => f.EndDate).First();

            // The closing voucher is matched by the narration prefix CloseYear writes, within the
            // closed year, taking the highest Id when several match; if none matches, the year is
            // still unlocked with no entries removed.
            var closingJv = db.JournalVouchers
                .Where(j => j.FinancialYearId == previous.Id && j.Narration.StartsWith("Year-end closing"))
                .OrderByDescending(j => j.Id).FirstOrDefault();
            if (closingJv != null)
            {
                // Its ledger postings are matched by voucher type and id and removed with the
                // voucher, taking the closing amounts back out of every ledger.
                var closingPostings = db.LedgerTransactions
                    .Where(t => t.VoucherType == VoucherType.Journal && t.VoucherId == closingJv.Id);
                db.LedgerTransactions.RemoveRange(closingPostings);
                db.JournalVouchers.Remove(closingJv);
            }

            // Same date test as CanReopen: only on or before the closed year's end is the new year
            // deleted with its number series and the old year made current again; later, the new
            // year stays current.
            if (_clock.Today.Date <= previous.EndDate.Date)
            {
                // Nothing has happened in the new year yet - remove it outright.
                var nsOfNew = db.NumberSeries.Where(n => n.FinancialYearId == current.Id);
                db.NumberSeries.RemoveRange(nsOfNew);
                db.FinancialYears.Remove(current);
                previous.IsCurrent = true;
            }

            // In both cases the old year is unlocked, and the removals and flag changes are saved
            // and committed together.
            previous.IsLocked = false;
            previous.ModifiedAt = _clock.Now;
            db.SaveChanges();
            tx.Commit();
            _audit.Log("YearEndUndo", "FinancialYear", previous.Label, "reopened previous year");
            return Result<FinancialYear>.Ok(previous);
        }
        catch (Exception ex)
        {
            tx.Rollback();
            return Result<FinancialYear>.Fail("Undo failed: " + ex.Message);
        }
    }

    /// <summary>Any financial document recorded in the given year.</summary>
    private static bool HasActivity(BillingDbContext db, int fyId)
    {
        // Each check is a separate existence query, and the chain stops at the first table holding
        // a row for the year.
        return db.LedgerTransactions.Any(t => t.FinancialYearId == fyId)
               || db.SalesInvoices.Any(i => i.FinancialYearId == fyId)
               || db.PurchaseInvoices.Any(i => i.FinancialYearId == fyId)
               || db.CreditNotes.Any(n => n.FinancialYearId == fyId)
               || db.PaymentVouchers.Any(v => v.FinancialYearId == fyId)
               || db.ReceiptVouchers.Any(v => v.FinancialYearId == fyId)
               || db.JournalVouchers.Any(v => v.FinancialYearId == fyId)
               || db.ProductionVouchers.Any(v => v.FinancialYearId == fyId)
               || db.SalesOrders.Any(o => o.FinancialYearId == fyId);
    }

    /// <summary>
    /// Running balance of every income and expense ledger, with the amount it
    /// adds to retained earnings, and the difference between the valued stock
    /// on hand and the stock ledger's balance.
    /// </summary>
    private (List<(int LedgerId, decimal Run, decimal Sign)> Lines, decimal ClosingValue) ComputeClose(BillingDbContext db)
    {
        // All ledgers with their groups, and all postings, are loaded; postings are grouped in
        // memory into one debit-minus-credit total per ledger.
        var ledgers = db.Ledgers.Include(l => l.LedgerGroup).ToList();
        var movements = db.LedgerTransactions
            .Select(t => new { t.LedgerId, t.DebitAmount, t.CreditAmount })
            .ToList()
            .GroupBy(t => t.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.DebitAmount - x.CreditAmount));

        var lines = new List<(int LedgerId, decimal Run, decimal Sign)>();
        decimal bookedStock = 0;
        foreach (var ledger in ledgers)
        {
            // Debit openings count positive and credit openings negative, matching the movement
            // sign, so run is the ledger's closing balance with debit positive.
            var opening = ledger.OpeningBalanceType == BalanceType.Debit
                ? ledger.OpeningBalance : -ledger.OpeningBalance;
            // A ledger with no postings leaves moved at 0, so its run is its opening balance
            // alone.
            movements.TryGetValue(ledger.Id, out var moved);
            var run = Rounding.Money(opening + moved);

            // The stock ledger is matched by name and never becomes a closing line; its balance is
            // kept only to compare with the valued stock.
            if (ledger.Name == OpeningStock)
            {
                bookedStock = run;
            }
            else if (run != 0)
            {
                // Ledgers with a zero balance, no group, or a nature other than Income or Expense
                // are skipped; both branches store Sign as -run, the amount that closing the
                // ledger adds to retained earnings.
                var nature = ledger.LedgerGroup?.Nature;
                if (nature == LedgerNature.Income)
                    lines.Add((ledger.Id, run, -run));
                else if (nature == LedgerNature.Expense)
                    lines.Add((ledger.Id, run, -run));
            }
        }

        using var stockDb = _factory.CreateDbContext();
        // Each non-service item is valued at quantity times purchase rate, rounded per item before
        // summing, so negative quantities reduce the total.
        var stockValue = stockDb.Items.Where(i => !i.IsService).AsEnumerable()
            .Sum(i => Rounding.Money(i.CurrentStockQty * i.PurchaseRate));
        // Worked: items valued at 12000 against a stock ledger debit of 10000 give 2000, which
        // CloseYear debits to the stock ledger.
        return (lines, Rounding.Money(stockValue - bookedStock));
    }

    /// <summary>
    /// Returns the ledger with this exact name if one exists, otherwise creates it under the group
    /// with the given name; First throws when that group is missing, which the callers' catch turns
    /// into a failed close.
    /// </summary>
    private Ledger EnsureSystemLedger(BillingDbContext db, string name, string groupName)
    {
        var existing = db.Ledgers.FirstOrDefault(l => l.Name == name);
        if (existing != null) return existing;

        var group = db.LedgerGroups.First(g => g.Name == groupName);
        var ledger = new Ledger
        {
            Name = name,
            LedgerGroupId = group.Id,
            IsSystem = true,
            OpeningBalanceType = BalanceType.Debit,
            CreatedAt = _clock.Now
        };
        db.Ledgers.Add(ledger);
        // Saved at once so the new ledger has an Id before any posting refers to it.
        db.SaveChanges();
        return ledger;
    }
}
