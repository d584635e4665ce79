/*
 * Builds the report inputs from matched events: Facts looks up document details for events backed
 * by a document and item names with unit symbols for stock-only ones, and Figures totals vouchers,
 * cash and bank flows, and entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    private static EntryFacts Facts(BillingDbContext db, IReadOnlyCollection<Event> events, CancellationToken cancel = default)
    {
        // Stock-only events have no document to look up, and Distinct makes one lookup per type
        // and id pair.
        var docs = DocumentFacts(db, events.Where(e => !e.StockOnly).Select(e => (e.Type, e.DocumentId)).Distinct().ToList(), cancel);
        cancel.ThrowIfCancellationRequested();
        // Project which Item columns to fetch rather than pulling the whole entities.
        var itemIds    = events.Where(e => e.StockOnly).SelectMany(e => e.Stock).Select(r => r.ItemId).Distinct().ToList();
        // When there are no stock-only events, no query runs and the map stays empty.
        var stockItems = itemIds.Count == 0
            ? new Dictionary<int, ItemFact>()
            : db.Items.AsNoTracking().Where(i => itemIds.Contains(i.Id))
                .Select(i => new { i.Id, i.ItemName, Unit = i.PrimaryUnit != null ? i.PrimaryUnit.Symbol : "" })
                .ToList()
                .ToDictionary(i => i.Id, i => new ItemFact(i.ItemName, i.Unit));
        return new EntryFacts(docs, stockItems);
    }

    private static DayBookFigures Figures(BillingDbContext db, IReadOnlyCollection<Event> matched)
    {
        var sales       = DocumentTotal(VoucherType.SalesInvoice, out var salesCount, matched, db);
        var purchases   = DocumentTotal(VoucherType.Purchase, out var purchasesCount, matched, db);
        var counts      = matched.Where(e => e.Counts).ToList();
        // Sales events with Counts set to false are tallied here and are left out of the cash and
        // bank sums below.
        var contraCount = matched.Count(e => e.Type == VoucherType.SalesInvoice && !e.Counts);
        var cashIn      = Rounding.Money(counts.Sum(e => e.CashIn));
        var bankIn      = Rounding.Money(counts.Sum(e => e.BankIn));
        var cashOut     = Rounding.Money(counts.Sum(e => e.CashOut));
        var bankOut     = Rounding.Money(counts.Sum(e => e.BankOut));
        // When Members is null, a stock-only event adds one and any other event adds zero; for
        // example, an event with 3 members, a stock-only event and another event give 4.
        var entries     = matched.Sum(e => e.Members?.Count ?? (e.StockOnly ? 1 : 0));
        return new DayBookFigures(sales, salesCount, contraCount, purchases, purchasesCount,
            cashIn, bankIn, cashOut, bankOut, entries);
    }
}
