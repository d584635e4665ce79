/*
 * Builds a Day Book for a date span. It normalises the span and loads every ledger, then reuses
 * one shared basis of rows and events, kept in _dayBookBasis under _dayBookGate, for as long as
 * its key still matches. Each call then filters, orders and optionally searches the basis events
 * and returns one page of them. Money in and out come from the matched events. Running and closing
 * balances come from the basis rows selected by inCashFlow, starting from the ledger openings plus
 * CashBefore.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    /// <summary>Day Book: the span's entries, filtered and optionally searched, one page at a time,
    /// with day subtotals and running balances from the opening balance.
    /// <paramref name="search"/> finds entries within the already captured span.
    ///
    /// The basis is read at most once per database, span, ledger selection and data version,
    /// however many filters, pages or searches follow; those just select from the captured rows.
    /// The opening, the per-day totals and the closing are computed from the basis.</summary>
    public DayBookResult DayBook(DateTime from, DateTime to, DayBookFilter filter = DayBookFilter.All,
        string? search = null, int offset = 0, int pageSize = 150, CancellationToken cancel = default)
    {
        // Times are dropped and a reversed span is swapped, so 10 Mar to 1 Mar runs as 1 Mar to 10
        // Mar; end is the exclusive bound, the day after to.
        from = from.Date;
        to = to.Date;
        if (to < from) (from, to) = (to, from);
        var end = to.AddDays(1);
        var oneDay = (to - from).TotalDays <= 62;
        using var db = _factory.CreateDbContext();
        var ledgers = db.Ledgers.AsNoTracking().Select(l => new
            { l.Id, l.Name, l.IsBankCash, l.IsPartyLedger, Group = l.LedgerGroup.Name,
              l.OpeningBalance, l.OpeningBalanceType })
            .ToList().ToDictionary(l => l.Id);
        // cash holds only ledgers in the "Cash-in-Hand" group, while bank holds every other ledger
        // flagged IsBankCash.
        var cash = ledgers.Values.Where(l => l.Group == "Cash-in-Hand").Select(l => l.Id).ToHashSet();
        var infos = ledgers.Values.ToDictionary(l => l.Id, l => new LedgerInfo(l.Id, l.Name, l.IsBankCash, l.IsPartyLedger, l.Group, l.OpeningBalance, l.OpeningBalanceType));
        var bank = infos.Values.Where(l => IsBankLedger(l, cash)).Select(l => l.Id).ToHashSet();

        // Key the basis by what it reads: the database, the span, the ledger selection and the
        // newest row id and row count of both transaction tables. When any of these changes
        // the cached basis no longer matches and is read again.
        var maxTx = db.LedgerTransactions.OrderByDescending(t => t.Id).Select(t => t.Id).FirstOrDefault();
        var maxStock = db.StockTransactions.OrderByDescending(t => t.Id).Select(t => t.Id).FirstOrDefault();
        var dbc = db.Database.GetDbConnection();
        // Row counts sit beside the newest ids because deleting an older row lowers the count
        // while the newest id stays the same.
        var key = new BasisKey($"{dbc.DataSource}|{dbc.Database}", from, to,
            string.Join(",", ledgers.Values.OrderBy(l => l.Id).Select(ledgerToken)),
            maxTx, db.LedgerTransactions.Count(), maxStock, db.StockTransactions.Count());
        Basis? basis;
        // Only the lookup and the store of the shared slot are locked, and ReadBasis runs between
        // them outside the lock.
        lock (_dayBookGate) basis = _dayBookBasis is { } b && b.Key == key ? b : null;
        if (basis is null)
        {
            basis = ReadBasis(db, key, end, oneDay, ledgers.Keys.ToList(), cash, bank, cash.ToList());
            lock (_dayBookGate) _dayBookBasis = basis;
        }
        var rows = basis.Rows;
        var all = basis.Events;
        cancel.ThrowIfCancellationRequested();
        // The three sort keys give a fixed order, so the same offset selects the same entries on
        // repeated calls.
        var filtered = all.Where(inFilter).OrderBy(e => e.Date).ThenBy(e => e.OrderAt).ThenBy(e => e.Tie).ToList();
        List<Event> matches;
        if (string.IsNullOrWhiteSpace(search)) matches = GroupOpeningStock(filtered);
        else
        {
            var searchFacts = Facts(db, filtered, cancel);
            matches = [];
            for (var i = 0; i < filtered.Count; i++)
            {
                // Cancellation is checked on every 2000th event (i = 0, 2000, 4000 and so on) and
                // not on every event.
                if (i % 2000 == 0) cancel.ThrowIfCancellationRequested();
                if (Searched(toEntry(filtered[i], searchFacts), search!)) matches.Add(filtered[i]);
            }
        }

        // Debit openings add and credit openings subtract, so a debit of 500 and a credit of 200
        // give 300 before CashBefore is added.
        var opening = ledgers.Values.Where(inOpening)
            .Sum(l => l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance);
        opening += basis.CashBefore;
        var dayDelta = rows.Where(inCashFlow).GroupBy(r => r.Date.Date).ToDictionary(g => g.Key, g => g.Sum(r => r.Debit - r.Credit));
        var dayEvents = matches.GroupBy(e => e.Date).ToDictionary(g => g.Key, g => g.ToList());
        var days = new List<DayBookDay>();
        decimal run = opening;
        // Days with cash movement but no matched events still advance run, yet only days with
        // matched events are listed.
        foreach (var day in dayDelta.Keys.Concat(dayEvents.Keys).Distinct().OrderBy(d => d))
        {
            run += dayDelta.GetValueOrDefault(day);
            if (dayEvents.TryGetValue(day, out var evs)) days.Add(new(day, evs.Count,
                Rounding.Money(evs.Where(e => e.Counts).Sum(e => e.MoneyIn)),
                Rounding.Money(evs.Where(e => e.Counts).Sum(e => e.MoneyOut)),
                Rounding.Money(run)));
        }
        // The closing balance uses every day delta, so filter and search never change it.
        var closing = opening + dayDelta.Values.Sum();
        // Clamp after the search, before the page fetch: a stale offset past a filtered-down or
        // searched list folds back into range.
        offset = Math.Clamp(offset, 0, Math.Max(0, matches.Count - 1));
        cancel.ThrowIfCancellationRequested();
        // A pageSize of zero or less still takes one entry.
        var page = matches.Skip(offset).Take(Math.Max(1, pageSize)).ToList();
        var facts = Facts(db, page, default);
        return new(page.Select(pageEntry).ToList(), matches.Count, offset, days,
            Rounding.Money(matches.Where(e => e.Counts).Sum(e => e.MoneyIn)),
            Rounding.Money(matches.Where(e => e.Counts).Sum(e => e.MoneyOut)),
            Rounding.Money(opening), Rounding.Money(closing), Figures(db, matches));

        // A ledger's part of the basis key: its id, and the group and flags that decide whether it
        // is cash or bank.
        string ledgerToken(dynamic l) => $"{l.Id}:{l.Group}:{l.IsBankCash}:{l.IsPartyLedger}";
        bool inFilter(Event e) => Matches(e, filter);
        // Book cash is the cash-in-hand ledgers: their openings, and their rows.
        bool inOpening(dynamic l) => cash.Contains((int)l.Id);
        bool inCashFlow(Row r) => cash.Contains(r.LedgerId);
        DayBookEntry toEntry(Event e, EntryFacts known) => BuildDayBookEntry(e, known, infos, cash, bank);
        DayBookEntry pageEntry(Event e) => toEntry(e, facts);
    }
}
