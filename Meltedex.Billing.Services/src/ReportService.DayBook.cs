/*
 * Turns posted events into day book entries and collects settlement totals. BuildDayBookEntry
 * picks each entry's name, amount and lines from ledger facts (the LedgerInfo map plus the cash
 * and bank id sets) and from document facts in EntryFacts. CountsFor and SignedTotal decide which
 * events add to a voucher type's total, and with what sign. DocumentIdsOf and SettledAmounts
 * gather the distinct ids of one document type and sum their settlements with a single query.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    // === Day Book ===

    /// <summary>What the day book needs to know about a ledger.</summary>
    sealed record LedgerInfo(int Id, string Name, bool IsBankCash, bool IsPartyLedger, string Group, decimal Opening, BalanceType OpeningType);

    /// <summary>
    /// The cash id set splits IsBankCash ledgers in two: any such ledger not in it counts as bank.
    /// </summary>
    static bool IsBankLedger(LedgerInfo l, HashSet<int> cash) => l.IsBankCash && !cash.Contains(l.Id);

    /// <summary>
    /// The key is the id plus one letter, checked in order cash, bank, party, other. For example,
    /// ledger 12 in the bank set gives "12b", and a ledger in both sets gets 'c'.
    /// </summary>
    static string LedgerKey(LedgerInfo l, HashSet<int> cash, HashSet<int> bank) =>
        $"{l.Id}{(cash.Contains(l.Id) ? 'c' : bank.Contains(l.Id) ? 'b' : l.IsPartyLedger ? 'p' : 'o')}";

    /// <summary>One day book entry from a posted event: a group of opening-stock events becomes one parent row,
    /// a stock-only event its own row, and any other event is named after its document or its largest party
    /// (else non-cash, non-bank) line.</summary>
    static DayBookEntry BuildDayBookEntry(Event e, EntryFacts known, Dictionary<int, LedgerInfo> ledgers, HashSet<int> cash, HashSet<int> bank)
    {
        var members = e.Members;
        // A non-null Members list marks a group of opening-stock events. It becomes a parent with
        // no document, zero amounts and no lines, and each member becomes a child through
        // StockOnlyEntry. Three members read "3 items", and an empty list still gives "0 items".
        if (members != null)
        {
            return new DayBookEntry(default, 0, "", e.Date, $"{members.Count} items", 0m, 0m, 0m, DayBookStatus.Posted, null, null, Array.Empty<DayBookLine>())
            {
                StockOnly = true,
                Note = "Opening stock",
                Children = members.Select(m => StockOnlyEntry(m, known)).ToList(),
            };
        }

        // Stock-only events return here, so the row handling below only runs for other events.
        if (e.StockOnly)
            return StockOnlyEntry(e, known);

        var rows = e.Rows;
        // The first row supplies the document type, id and number for the whole entry.
        var first = rows[0];
        // When the document is not in the known facts, fact stays null and the name, total and
        // OpenId fall back to ledger data.
        known.Documents.TryGetValue((first.Type, first.DocumentId), out var fact);

        // The lead line is the largest party line by debit plus credit. Failing that, it is the
        // largest line outside the cash and bank sets, and failing that, the first row. Ledgers
        // missing from the map never count as party.
        var lead = rows
            .Where(r => ledgers.TryGetValue(r.LedgerId, out var l) && l.IsPartyLedger)
            .OrderByDescending(r => r.Debit + r.Credit)
            .FirstOrDefault()
            ?? rows
                .Where(r => !cash.Contains(r.LedgerId) && !bank.Contains(r.LedgerId))
                .OrderByDescending(r => r.Debit + r.Credit)
                .FirstOrDefault()
            ?? first;

        // The name falls back from the document's name to the lead ledger's name, then to empty.
        // The amount is the document total, or else the sum of debits, rounded.
        var name = fact?.Name;
        var entry = new DayBookEntry(
            first.Type,
            first.DocumentId,
            first.Number,
            e.Date,
            !string.IsNullOrEmpty(name) ? name : ledgers.TryGetValue(lead.LedgerId, out var leadLedger) ? leadLedger.Name : "",
            Rounding.Money(fact != null ? fact.Total : rows.Sum(r => r.Debit)),
            e.MoneyIn,
            e.MoneyOut,
            e.Status,
            e.LinkNumber,
            e.LinkDate,
            rows.Select(r => new DayBookLine(ledgers.TryGetValue(r.LedgerId, out var l) ? l.Name : "", r.Debit, r.Credit, r.Narration)).ToList());
        return entry with
        {
            // OpenId falls back to the document id when there is no fact.
            OpenId = fact?.OpenId ?? first.DocumentId,
            // The document note is kept only when the status's integer value is 0 or 1; otherwise
            // it is cleared.
            Note = (int)e.Status <= 1 ? fact?.Note : null,
        };
    }

    // === Settlements ===

    /// <summary>Whether an event counts towards the totals of its voucher type; a cancellation always does.</summary>
    static bool CountsFor(Event e, VoucherType type) =>
        e.Type == type && (e.Counts || e.Status == DayBookStatus.Cancellation);

    /// <summary>The document's total, negated for a cancellation.</summary>
    static decimal SignedTotal(Event e, Dictionary<int, decimal> totals) =>
        (e.Status == DayBookStatus.Cancellation ? -1 : 1) * totals.GetValueOrDefault(e.DocumentId);

    static List<int> DocumentIdsOf(IReadOnlyCollection<(VoucherType, int)> documents, VoucherType type, CancellationToken cancel)
    {
        // Cancellation is checked once, before the in-memory filtering.
        cancel.ThrowIfCancellationRequested();
        // Ids come out distinct, in order of first appearance, as a list suited to the Contains
        // filter in SettledAmounts.
        return documents.Where(d => d.Item1 == type).Select(d => d.Item2).Distinct().ToList();
    }

    /// <summary>The settled amount per invoice of one type.</summary>
    static Dictionary<int, decimal> SettledAmounts(BillingDbContext db, VoucherType invoiceType, List<int> ids) =>
        db.InvoiceSettlements.AsNoTracking()
            .Where(s => s.InvoiceType == invoiceType && ids.Contains(s.InvoiceId))
            .Select(s => new { s.InvoiceId, s.Amount })
            .ToList()
            .GroupBy(s => s.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(s => s.Amount));
}
