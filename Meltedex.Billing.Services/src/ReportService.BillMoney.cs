/*
 * Gathers the money facts for one bill's day book entry, for sales or purchase bills. Settlement
 * rows for a bill are named by the voucher or return that paid them. The same lookup runs for each
 * bill in the chain of amended bills that replaced it. The bill's entry then combines those lists
 * with the counter payments into detail rows and the amount still due. All reads are no-tracking,
 * so nothing here changes the context, and the discount text is only formatted from the numbers
 * given.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{

/// <summary>
/// Returns an empty list when the bill has no settlement rows.
/// </summary>
private static List<(string How, decimal Amount, DateTime Date)> AllocatedTo(
        BillingDbContext db, VoucherType billType, int billId)
    {
        // Who paid this bill, by naming their voucher. Each voucher kind
        // is read from its own table, and the name carries the kind, its
        // number and date, next to the amount it settled, so a bill traces
        // to the money that marked it paid.
        var rows = db.InvoiceSettlements.AsNoTracking()
            .Where(s => s.InvoiceType == billType && s.InvoiceId == billId)
            .Select(s => new { By = s.SettledByType, Id = s.SettledById, s.Amount })
            .ToList();
        var named = new List<(string How, decimal Amount, DateTime Date)>();
        // Each settlement row makes one more lookup, in the table that matches its kind. A kind
        // other than the four voucher kinds gives null.
        foreach (var s in rows)
        {
            (string How, string No, DateTime Date)? voucher = s.By switch
            {
                VoucherType.Receipt => db.ReceiptVouchers.AsNoTracking()
                    .Where(v => v.Id == s.Id)
                    .Select(v => new { v.VoucherNumber, v.VoucherDate })
                    .AsEnumerable()
                    .Select(v => ("Money In", v.VoucherNumber, v.VoucherDate))
                    .Cast<(string How, string No, DateTime Date)?>().FirstOrDefault(),
                VoucherType.Payment => db.PaymentVouchers.AsNoTracking()
                    .Where(v => v.Id == s.Id)
                    .Select(v => new { v.VoucherNumber, v.VoucherDate })
                    .AsEnumerable()
                    .Select(v => ("Money Out", v.VoucherNumber, v.VoucherDate))
                    .Cast<(string How, string No, DateTime Date)?>().FirstOrDefault(),
                VoucherType.CreditNote => db.CreditNotes.AsNoTracking()
                    .Where(v => v.Id == s.Id)
                    .Select(v => new { v.NoteNumber, v.NoteDate })
                    .AsEnumerable()
                    .Select(v => ("Sales return", v.NoteNumber, v.NoteDate))
                    .Cast<(string How, string No, DateTime Date)?>().FirstOrDefault(),
                VoucherType.DebitNote => db.DebitNotes.AsNoTracking()
                    .Where(v => v.Id == s.Id)
                    .Select(v => new { v.NoteNumber, v.NoteDate })
                    .AsEnumerable()
                    .Select(v => ("Purchase return", v.NoteNumber, v.NoteDate))
                    .Cast<(string How, string No, DateTime Date)?>().FirstOrDefault(),
                _ => null
            };
                        // Rows whose voucher is not found, or is of another kind, are left out, so
                        // these amounts can sum to less than what was settled.
                        if (voucher != null)
                named.Add(($"{voucher.Value.How} · {voucher.Value.No} · {Short(voucher.Value.Date)}", s.Amount, voucher.Value.Date.Date));
        }
        // Sorted by calendar day only. Rows on the same day keep their settlement order, since
        // OrderBy is stable.
        return named.OrderBy(r => r.Item3).ToList();
    }

    /// <summary>
    /// A percent takes the place of a fixed amount, never both. Amounts of half a cent or less
    /// count as none. For percent 10 and billShare 25 the text is "10% + ", then 25 as money, then
    /// " of the bill discount". With nothing given it returns null.
    /// </summary>
    private static string? DiscountText(decimal percent, decimal amount, decimal billShare)
    {
        var mine = percent > 0 ? $"{percent:0.##}%" : amount > 0.005m ? Money(amount) : null;
        var theBill = billShare > 0.005m ? $"{Money(billShare)} of the bill discount" : null;
        if (mine != null && theBill != null)
        {
            return $"{mine} + {theBill}";
        }

        return mine ?? theBill;
    }

    // The money part of one bill's entry on the day it happened: what was paid
    // for it, and what was still open at the end of that day. Taken from the bill's own
    // day, not the day the page is printed for, so yesterday's own story
    // doesn't change in a later day's view — what was paid after that day shows
    // as money that came in after the day, below.
    private static (List<DayBookDetailRow> Rows, decimal Due) BillMoney(
        DayBookEntry entry, string counterLabel,
        List<(PaymentMode Mode, decimal Amount)> counter,
        List<(string How, decimal Amount, DateTime Date)> later, decimal total,
        decimal paidNow, bool live, string dueWord,
        IReadOnlyList<(string How, decimal Amount, DateTime Date)> movedOn)
    {
        // A cancellation is judged on the day of the bill it links to, when that date is known.
        var day = entry.Status == DayBookStatus.Cancellation ? entry.LinkDate ?? entry.Date : entry.Date;
        var rows = new List<DayBookDetailRow>
        {
            new(counterLabel, counter.Count == 0 ? Money(0m) : Parts(counter), false)
        };
        rows.AddRange(later.Select<(string How, decimal Amount, DateTime Date), DayBookDetailRow>(l => new(l.How, Money(l.Amount), false)));

        // Only money dated on or before that day counts here, including money booked on
        // replacement bills. For total 1000, paidNow 300, later 200 on the day and 100 after,
        // dueThen is 500 and dueNow is 400.
        var dueThen = Rounding.Money(total - paidNow - later.Where(l => l.Date <= day).Concat(movedOn.Where(l => l.Date <= day)).Sum(l => l.Amount));
        // Money booked on replacement bills is not taken off here, only the bill's own later
        // money.
        var dueNow = Rounding.Money(total - paidNow - later.Sum(l => l.Amount));

        // A bill that is not live adds at most its closing figure for its own day, and reports
        // zero as Due.
        if (!live)
        {
            if (entry.Status is DayBookStatus.Cancellation or DayBookStatus.ReplacedLater)
            {
                rows.Add(new($"{dueWord} at the end of {Short(day)}", Money(Math.Max(0m, dueThen)), true, "due"));
            }

            return (rows, 0m);
        }

        // The end-of-day figure shows only when it differs from the figure now.
        if (dueThen != dueNow)
        {
            rows.Add(new($"{dueWord} at the end of {Short(day)}", Money(Math.Max(0m, dueThen)), false));
        }

        // Anything at or below half a cent, including a negative amount, reads as fully paid.
        rows.Add(dueNow > 0.005m
            ? new DayBookDetailRow($"{dueWord} now", Money(dueNow), true, "due")
            : new("Fully paid now", "", true));
        return (rows, dueNow);
    }

    // Money booked against every bill that replaced this one, walked down the
    // chain, so money booked against a bill that was since amended still shows up here.
    private static List<(string How, decimal Amount, DateTime Date)> MovedToReplacements(
        BillingDbContext db, VoucherType type, int? replacedBy)
    {
        var allocated = new List<(string, decimal, DateTime)>();
        var seen = new HashSet<int>();
        // The walk starts at the replacing bill, not this one. It ends when a bill has no
        // replacement or is not found. The seen set stops it if the chain loops back, and the
        // count check stops it after 20 bills.
        while (replacedBy.HasValue && seen.Add(replacedBy.Value) && seen.Count <= 20)
        {
            var next = replacedBy.Value;
            allocated.AddRange(AllocatedTo(db, type, next));
            replacedBy = type == VoucherType.SalesInvoice
                ? db.SalesInvoices.AsNoTracking().Where(i => i.Id == next).Select(i => i.ReplacedByInvoiceId).FirstOrDefault()
                : db.PurchaseInvoices.AsNoTracking().Where(i => i.Id == next).Select(i => i.ReplacedByPurchaseInvoiceId).FirstOrDefault();
        }

        return allocated;
    }
}
