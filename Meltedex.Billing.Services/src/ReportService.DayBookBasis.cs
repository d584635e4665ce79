/*
 * Builds one period's day-book basis in three passes over the ledger and stock rows dated from the
 * basis start up to, but not including, the end date. First, ledger rows are grouped per document,
 * reversal flag and day into money events, with a status derived from reversal dates and bill
 * links. Second, cancellation events are made from reversal groups. Third, stock-only events are
 * added, and the cash balance before the period is summed. The first pass fills adjustedDocs, and
 * the second pass reads it, so the order of the loops matters. GroupOpeningStock is a separate
 * step that folds same-day opening-stock events into one.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    /// <summary>
    /// When shortRange is set, only rows for ledgers in allLedgers and stock rows for items that
    /// still exist are read.
    /// </summary>
    private static Basis ReadBasis(BillingDbContext db, BasisKey basisKey, DateTime end, bool shortRange, List<int> allLedgers, HashSet<int> cash, HashSet<int> bank, List<int> cashIds)
    {
        var from = basisKey.From;

        var ledgerQ = db.LedgerTransactions.AsNoTracking()
            .Where(t => t.TransactionDate >= from && t.TransactionDate < end);
        if (shortRange)
        {
            ledgerQ = ledgerQ.Where(t => allLedgers.Contains(t.LedgerId));
        }

        var rows = ledgerQ
            .Select(t => new Row(t.Id, t.LedgerId, t.VoucherType, t.VoucherId, t.VoucherNumber, t.TransactionDate, t.DebitAmount, t.CreditAmount, t.Narration, t.CreatedAt))
            .ToList();
        // Each distinct (type, document) pair is looked up once for its reversal date and its bill
        // link.
        var docs = rows.Select(r => (r.Type, r.DocumentId)).Distinct().ToList();
        var reversed = ReversalDates(db, docs);
        var billLink = BillLinks(db, docs);

        var events = new List<Event>();
        // Documents reversed on the same day as their posting; their reversal rows are
        // not shown again as a separate cancellation below.
        var adjustedDocs = new HashSet<(VoucherType, int, DateTime)>();

        // This loop handles only the non-reversal groups. A document with rows on two calendar
        // days yields two events.
        foreach (var g in rows.GroupBy(r => (r.Type, r.DocumentId, IsReversal(r), r.Date.Date)).Where(e => !e.Key.Item3))
        {
            var (vt, id, _, txnDate) = g.Key;
            var members = g.OrderBy(r => r.Id).ToList();

            // A voucher replaced by a new bill is "Replaced" – not "Cancelled" – and names
            // the voucher that took its place.
            var (kind, successor) = billLink.TryGetValue((vt, id), out var link)
                ? link
                : default;
            DayBookStatus status;
            string? relatedLabel = null;
            DateTime? adjustedFrom = null;
            // Reversed on the posting day: Cancelled, or ReplacedBy for a replaced voucher. Reversed
            // on a later day: CancelledLater or ReplacedLater, and adjustedFrom holds that reversal
            // date.
            if (reversed.TryGetValue((vt, id), out var reverseDate))
            {
                var same = reverseDate == txnDate;
                if (kind == BillLinkKind.ReplacedBy)
                {
                    status = same ? DayBookStatus.ReplacedBy : DayBookStatus.ReplacedLater;
                    relatedLabel = successor;
                }
                else
                {
                    status = same ? DayBookStatus.Cancelled : DayBookStatus.CancelledLater;
                }
                if (!same)
                {
                    adjustedFrom = reverseDate;
                }
                else
                {
                    // The key uses the posting day, so the reversal group for the same document
                    // and day is found and skipped in the next loop.
                    adjustedDocs.Add((vt, id, txnDate));
                }
            }
            else if (kind == BillLinkKind.Replaces)
            {
                // A voucher that replaced another shows as "Replaces", naming the related voucher.
                status = DayBookStatus.Replaces;
                relatedLabel = successor;
            }
            else
            {
                status = DayBookStatus.Posted;
            }

            events.Add(Event.ForMoney(members, status, relatedLabel, adjustedFrom, cash, bank));
        }

        foreach (var g in rows.GroupBy(r => (r.Type, r.DocumentId, IsReversal(r), r.Date.Date)).Where(e => e.Key.Item3))
        {
            var (vt, id, _, txnDate) = g.Key;
            var members = g.OrderBy(r => r.Id).ToList();
            // This relies on the first loop having already filled adjustedDocs.
            if (adjustedDocs.Contains((vt, id, txnDate))) continue;

            // A reversal with no same-day posting becomes a Cancellation. It is linked back
            // through FirstPostingDate, looked up from db and the rows already read.
            events.Add(Event.ForMoney(members, DayBookStatus.Cancellation, null, FirstPostingDate(db, vt, id, rows), cash, bank));
        }

        // Stock-only vouchers never carry a ledger row, so the pairs above never see them.
        var stockQ = db.StockTransactions.AsNoTracking()
            .Where(t => t.TransactionDate >= from && t.TransactionDate < end
                && StockOnlyTypes.Contains(t.TransactionType));
        if (shortRange)
        {
            // A short range keeps only rows whose item still exists.
            var itemIds = db.Items.AsNoTracking().Select(i => i.Id).ToList();
            stockQ = stockQ.Where(t => itemIds.Contains(t.ItemId));
        }

        var st = stockQ.Select(t => new StockRow(t.Id, t.ItemId, t.TransactionType, t.ReferenceNumber, t.TransactionDate,
            t.QtyIn, t.QtyOut, t.Rate, t.ValueIn, t.ValueOut, t.CreatedAt)).ToList();
        // Production rows sharing a reference and day form one event. Rows with no
        // reference on the same day are grouped together.
        foreach (var g in st.Where(r => r.Type == VoucherType.Production)
                     .GroupBy(r => (r.Reference ?? "", r.Date.Date)))
        {
            events.Add(Event.ForStock(g.OrderBy(r => r.Id).ToList()));
        }

        // All other stock-only rows give one event per row.
        foreach (var r in st.Where(r => r.Type != VoucherType.Production))
        {
            events.Add(Event.ForStock(new List<StockRow> { r }));
        }

        // The rows are loaded before Sum, so the subtraction runs in memory. For example, debits
        // of 500 and credits of 200 give 300, and no rows give 0.
        var opening = db.LedgerTransactions.AsNoTracking()
            .Where(t => cashIds.Contains(t.LedgerId) && t.TransactionDate < from)
            .Select(t => new { t.DebitAmount, t.CreditAmount })
            .ToList()
            .Sum(t => t.DebitAmount - t.CreditAmount);

        return new Basis(basisKey, rows, events, opening);
    }

    /// <summary>
    /// One day, one opening-stock posting. When several stock-only opening rows fall on
    /// the same day, they are shown once, as a single event carrying all their stock
    /// lines. A lone opening row is unchanged.
    /// </summary>
    private static List<Event> GroupOpeningStock(List<Event> events)
    {
        // Only days with two or more stock-only opening events are collected. A lone opening event
        // never reaches byDay, so it passes through unchanged.
        var byDay = events
            .Where(e => e.StockOnly && e.Type == VoucherType.OpeningStock)
            .GroupBy(e => e.Date)
            .Where(g => g.Count() >= 2)
            .ToDictionary(g => g.Key, g => g.ToList());

        if (byDay.Count == 0)
        {
            // The same list instance is returned when there is nothing to merge.
            return events;
        }

        var result = new List<Event>(events.Count);
        var summed = new HashSet<DateTime>();
        foreach (var e in events)
        {
            if (e.StockOnly && e.Type == VoucherType.OpeningStock && byDay.TryGetValue(e.Date, out var members))
            {
                // The day's rows merge into one event at the first of them.
                if (!summed.Add(e.Date))
                {
                    continue;
                }

                // The merged event uses the first member's OrderAt and Tie and has DocumentId 0.
                // Its status is Posted, whatever the members' own statuses were.
                result.Add(new Event
                {
                    Type = VoucherType.OpeningStock,
                    DocumentId = 0,
                    Date = e.Date,
                    OrderAt = e.OrderAt,
                    Tie = e.Tie,
                    Stock = members.SelectMany(m => m.Stock).ToList(),
                    Members = members,
                    Status = DayBookStatus.Posted,
                });
                continue;
            }

            result.Add(e);
        }

        return result;
    }
}
