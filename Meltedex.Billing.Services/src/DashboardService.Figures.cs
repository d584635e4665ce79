/*
 * Builds the home-screen figures from the billing database. Each public method opens its own
 * short-lived BillingDbContext from the factory and loads only the columns it needs. It then
 * groups, sums and zero-fills in memory, rounding money with Rounding.Money. Private helpers for
 * gross profit and ledger balances take the caller's context, so Get and HomeSummary share one
 * context across several queries. Stock figures come from StockService, unsettled-invoice figures
 * from SettlementService, and "today" always comes from IBusinessClock rather than the system
 * clock.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Aggregates for the Home dashboard (GST-exclusive basis where noted).</summary>
public class DashboardService
{
    /// <summary>
    /// Source of per-call contexts; no context is held between calls.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Supplies stock value, low-stock count and the stock summary rows.
    /// </summary>
    private readonly StockService _stock;
    /// <summary>
    /// Supplies the outstanding sales and purchase rows used for attention counts and aging.
    /// </summary>
    private readonly SettlementService _settlement;
    /// <summary>
    /// Defines "today" for every date window here, so tests or another time zone can move it.
    /// </summary>
    private readonly IBusinessClock _clock;

    public DashboardService(IDbContextFactory<BillingDbContext> factory, StockService stock, SettlementService settlement, IBusinessClock clock)
    {
        _factory = factory;
        _stock = stock;
        _settlement = settlement;
        _clock = clock;
    }

    /// <summary>Headline figures: today / this month sales, this month
    /// purchases, receivable + payable balances from the ledger, stock
    /// value, low-stock count, bill count this month, and gross profit today.</summary>
    public DashboardStats Get()
    {
        // The context is disposed when Get returns; GrossProfitBetween and PartyBalances reuse it
        // rather than opening their own.
        using var db = _factory.CreateDbContext();
        var today = _clock.Today;
        // First day of the current month; the month-to-date filters below have no upper bound, so
        // they include everything dated from this day on.
        var monthStart = new DateTime(today.Year, today.Month, 1);

        // Only active invoices dated exactly today count. Totals are loaded and then summed in
        // memory, and an empty day sums to 0.
        decimal salesGrand = db.SalesInvoices.Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate == today).Select(i => i.GrandTotal).ToList().Sum();
        decimal salesMonth = db.SalesInvoices.Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= monthStart).Select(i => i.GrandTotal).ToList().Sum();
        decimal purMonth = db.PurchaseInvoices.Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= monthStart).Select(i => i.GrandTotal).ToList().Sum();
        // Counts active invoices from the first of the month onward, matching the month-to-date
        // window of salesMonth.
        int billsToday = db.SalesInvoices.Count(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= monthStart);

        var (receivable, payable) = PartyBalances(db);
        decimal stockValue = _stock.TotalStockValue();
        int lowStock = _stock.LowStockCount();
        // Passing today for both ends gives a single-day window, because GrossProfitBetween treats
        // both bounds as inclusive.
        decimal grossProfit = GrossProfitBetween(db, today, today);

        return new DashboardStats(salesGrand, salesMonth, purMonth, receivable, payable, stockValue, lowStock, billsToday, grossProfit);
    }

    /// <summary>Sales per day for the trailing 7 days (zero-filled), oldest first.</summary>
    public List<DaySales> LastSevenDays() => LastNDays(7);

    /// <summary>Sales per day for the trailing N days (incl. today), zero-filled, oldest first.</summary>
    public List<DaySales> LastNDays(int n)
    {
        // Non-positive n is clamped so the result always holds at least today.
        if (n < 1) n = 1;
        using var db = _factory.CreateDbContext();
        // For n = 7, from is six days before today, and the range from..today covers seven days.
        var from = _clock.Today.AddDays(-(n - 1));
        var rows = db.SalesInvoices
            .Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= from && i.InvoiceDate <= _clock.Today)
            .Select(i => new { i.InvoiceDate, i.GrandTotal })
            .ToList();
        // Days with no invoices have no key here; GetValueOrDefault below fills them with 0, so
        // the list always has exactly n entries.
        var byDay = rows.GroupBy(i => i.InvoiceDate).ToDictionary(g => g.Key, g => g.Sum(x => x.GrandTotal));
        return Enumerable.Range(0, n).Select(d =>
        {
            var day = from.AddDays(d);
            return new DaySales(day, byDay.GetValueOrDefault(day));
        }).ToList();
    }

    /// <summary>Top items this month by taxable value.</summary>
    public List<TopItem> TopItemsThisMonth(int take = 5)
    {
        var t = _clock.Today;
        return TopItems(new DateTime(t.Year, t.Month, 1), t, take);
    }

    /// <summary>Top items over a date range by taxable value.</summary>
    public List<TopItem> TopItems(DateTime from, DateTime to, int take = 5)
    {
        using var db = _factory.CreateDbContext();
        // Filtering runs in the database. Grouping happens after ToList, by item name, so two
        // items sharing a name merge into one row. Each amount is rounded only after summing.
        return db.SalesInvoiceItems
            .Where(l => l.SalesInvoice.Status == InvoiceStatus.Active && l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate <= to)
            .Select(l => new { Name = l.Item.ItemName, l.Quantity, l.Taxable })
            .ToList()
            .GroupBy(l => l.Name)
            .Select(g => new { Name = g.Key, Qty = g.Sum(x => x.Quantity), Amount = g.Sum(x => x.Taxable) })
            .OrderByDescending(x => x.Amount)
            .Take(take)
            .AsEnumerable()
            .Select(x => new TopItem(x.Name, x.Qty, Rounding.Money(x.Amount)))
            .ToList();
    }

    /// <summary>Most recent bills, cancelled ones included and flagged.</summary>
    public List<RecentBill> RecentBills(int take = 5)
    {
        using var db = _factory.CreateDbContext();
        // Ordering is by Id descending, not by date, and cancelled bills are not filtered out. A
        // missing party yields an empty name and IsSystem false.
        return db.SalesInvoices
            .Include(i => i.Party)
            .OrderByDescending(i => i.Id)
            .Take(take)
            .AsEnumerable()
            .Select(i => new RecentBill(
                i.InvoiceNumber, i.Party?.Name ?? "", i.GrandTotal, i.InvoiceDate,
                i.Status == InvoiceStatus.Cancelled,
                i.Party?.IsSystem ?? false))
            .ToList();
    }

    /// <summary>Low-stock items (quantity below reorder level), worst first.</summary>
    public List<LowStockRow> LowStock(int take = 6) =>
        _stock.Summary(30)
            .Where(r => r.BelowReorder)
            .OrderBy(r => r.Quantity - r.ReorderLevel)
            .Take(take)
            .Select(r => new LowStockRow(r.ItemName, r.Quantity, r.ReorderLevel))
            .ToList();

    /// <summary>Getting-started facts: company, items, item opening stock,
    /// whether only services are listed, and whether anything has been billed.</summary>
    public FirstDayFacts FirstDayProgress()
    {
        // Only active items are considered. Services need no stock, so they are kept out of the
        // stock-tracked id list.
        using var db = _factory.CreateDbContext();
        bool company = db.Companies.Any();
        var itemRows = db.Items.Where(i => i.IsActive).Select(i => new { i.Id, i.IsService }).ToList();
        var stockItemIds = itemRows.Where(i => !i.IsService).Select(i => i.Id).ToList(); // stock-tracked only
        int items = itemRows.Count;
        // True only when at least one active item exists and none of them is stock-tracked. With
        // no items at all, this is false.
        bool servicesOnly = items > 0 && stockItemIds.Count == 0;
        // Because && binds tighter than ||, this reads "services only, or else some stock-tracked
        // item has an inward stock movement". With no items, hasStock is false.
        bool hasStock = servicesOnly
            || stockItemIds.Count > 0 && db.StockTransactions.Any(t => stockItemIds.Contains(t.ItemId) && t.QtyIn > 0);
        bool billed = db.SalesInvoices.Any(i => i.Status == InvoiceStatus.Active);

        return new FirstDayFacts(company, items, stockItemIds.Count, hasStock, servicesOnly, billed);
    }


    /// <summary>Gross profit (taxable sales − cost at latest purchase rate) per
    /// day for the trailing N days, zero-filled, oldest first. Sales returns
    /// subtract. Feeds the home profit sparkline.</summary>
    public List<DaySales> ProfitLastNDays(int n)
    {
        // Clamped like LastNDays, so at least today's point is returned.
        if (n < 1) n = 1;
        using var db = _factory.CreateDbContext();
        var from = _clock.Today.AddDays(-(n - 1));
        var to = _clock.Today;
        // Services count their full taxable value as profit. Goods subtract quantity times the
        // item's current PurchaseRate, not the rate at the time of sale: taxable 500, quantity 2,
        // rate 180 gives 140.
        decimal Profit(decimal taxable, decimal qty, decimal cost, bool service) => taxable - (service ? 0m : qty * cost);
        var sold = db.SalesInvoiceItems
            .Where(l => l.SalesInvoice.Status == InvoiceStatus.Active && l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate <= to)
            .Select(l => new { Date = l.SalesInvoice.InvoiceDate, l.Taxable, l.Quantity, l.Item.PurchaseRate, IsService = l.Item.IsService })
            .ToList();
        // Sales returns come from active credit notes and are grouped by note date, not by the
        // date of the original bill.
        var returned = db.CreditNoteItems
            .Where(l => l.CreditNote.Status == InvoiceStatus.Active && l.CreditNote.NoteDate >= from && l.CreditNote.NoteDate <= to)
            .Select(l => new { Date = l.CreditNote.NoteDate, l.Taxable, l.Quantity, l.Item.PurchaseRate, IsService = l.Item.IsService })
            .ToList();
        var byDay = new Dictionary<DateTime, decimal>();
        // Keys use .Date so any time of day is dropped before the lookup by from.AddDays(d).
        foreach (var s in sold)
            byDay[s.Date.Date] = byDay.GetValueOrDefault(s.Date.Date) + Profit(s.Taxable, s.Quantity, s.PurchaseRate, s.IsService);
        // A return reverses its profit on its own day. Returning the 500/2/180 line above takes
        // 140 off that day's figure, which can push the day below zero.
        foreach (var r in returned)
            byDay[r.Date.Date] = byDay.GetValueOrDefault(r.Date.Date) - Profit(r.Taxable, r.Quantity, r.PurchaseRate, r.IsService);
        return Enumerable.Range(0, n).Select(d =>
        {
            var day = from.AddDays(d);
            // Rounding is applied once per day, after sales and returns are netted.
            return new DaySales(day, Rounding.Money(byDay.GetValueOrDefault(day)));
        }).ToList();
    }

    // ---------- shared (private) helpers ----------

    /// <summary>Gross profit (taxable − lines × cost at latest purchase rate) for
    /// active bills minus active sales returns in a date range.</summary>
    private static decimal GrossProfitBetween(BillingDbContext db, DateTime from, DateTime to)
    {
        // Both bounds are inclusive on invoice date. Only active invoices and active credit notes
        // contribute.
        var sold = db.SalesInvoiceItems
            .Where(l => l.SalesInvoice.Status == InvoiceStatus.Active
                     && l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate <= to)
            .Select(l => new { l.Taxable, l.Quantity, l.Item.PurchaseRate, IsService = l.Item.IsService })
            .ToList();
        var returned = db.CreditNoteItems
            .Where(l => l.CreditNote.Status == InvoiceStatus.Active
                     && l.CreditNote.NoteDate >= from && l.CreditNote.NoteDate <= to)
            .Select(l => new { l.Taxable, l.Quantity, l.Item.PurchaseRate, IsService = l.Item.IsService })
            .ToList();
        decimal Profit(decimal taxable, decimal qty, decimal cost, bool service) => taxable - (service ? 0m : qty * cost);
        // Gross equals the profit on sales minus the profit on returns. With 1,000 profit sold and
        // a 140 return, the result is 860. Rounding happens once, on the net figure.
        var gross = sold.Sum(l => Profit(l.Taxable, l.Quantity, l.PurchaseRate, l.IsService)) -
                    returned.Sum(l => Profit(l.Taxable, l.Quantity, l.PurchaseRate, l.IsService));
        return Rounding.Money(gross);
    }

    /// <summary>Receivable / payable totals from the ledger snapshot (debtors /
    /// creditors groups). Debit balance counts as a receivable, credit as a payable.</summary>
    private static (decimal receivable, decimal payable) PartyBalances(BillingDbContext db)
    {
        // Both groups are looked up by their exact names. A null id leaves the matching side of
        // the filter below without a concrete group to match.
        var debtorGroup = db.LedgerGroups.FirstOrDefault(g => g.Name == "Sundry Debtors")?.Id;
        var creditorGroup = db.LedgerGroups.FirstOrDefault(g => g.Name == "Sundry Creditors")?.Id;
        var ledgers = db.Ledgers.Where(l => l.LedgerGroupId == debtorGroup || l.LedgerGroupId == creditorGroup).ToList();
        // The ledger ids are sent to the database as a list filter. The movement totals cover
        // every transaction with no date bound, each counted as debit minus credit.
        var byLedger = db.LedgerTransactions
            .Where(t => ledgers.Select(l => l.Id).Contains(t.LedgerId))
            .ToList()
            .GroupBy(t => t.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.DebitAmount - x.CreditAmount));

        decimal receivable = 0, payable = 0;
        foreach (var l in ledgers)
        {
            // The opening balance is signed so that debit is positive, the same convention as the
            // movement sums.
            decimal opening = l.OpeningBalanceType == BalanceType.Debit ? l.OpeningBalance : -l.OpeningBalance;
            // A ledger with no transactions leaves mov at 0, so net equals the opening balance.
            byLedger.TryGetValue(l.Id, out var mov);
            decimal net = opening + mov; // positive = debit balance
            // Only debit balances on debtor ledgers count as receivable, so a customer in credit
            // (an advance) adds nothing. A creditor ledger adds the size of its credit balance:
            // opening 1,000 credit, plus a 500 purchase credit, minus an 800 payment debit gives
            // net −700, which is a payable of 700.
            if (l.LedgerGroupId == debtorGroup && net > 0) receivable += net;
            if (l.LedgerGroupId == creditorGroup && net < 0) payable += -net;
        }
        return (Rounding.Money(receivable), Rounding.Money(payable));
    }

    /// <summary>Collections: customer receipts booked within the range vs the
    /// receivable owed by customers at the start of the range.</summary>
    public CollectionProgress Collections(DateTime from, DateTime to)
    {
        using var db = _factory.CreateDbContext();
        var debtorGroup = db.LedgerGroups.FirstOrDefault(g => g.Name == "Sundry Debtors")?.Id;
        var debtorLedgers = db.Ledgers.Where(l => l.LedgerGroupId == debtorGroup)
                              .Select(l => new { l.Id, l.OpeningBalance, l.OpeningBalanceType }).ToList();
        var ids = debtorLedgers.Select(l => l.Id).ToList();
        // One query loads every debtor transaction up to the end of the range. It is then split in
        // memory into "before from" for the opening receivable and "from..to" for receipts.
        var txs = db.LedgerTransactions.Where(t => ids.Contains(t.LedgerId) && t.TransactionDate <= to)
            .Select(t => new { t.LedgerId, t.TransactionDate, t.VoucherType, t.DebitAmount, t.CreditAmount }).ToList();
        // Strictly before from, so a transaction dated on from counts as collected in the range
        // and not as owed at its start.
        var byLedger = txs.Where(r => r.TransactionDate < from).GroupBy(r => r.LedgerId)
                          .ToDictionary(g => g.Key, g => g.Sum(r => r.DebitAmount - r.CreditAmount));
        decimal receivableBefore = 0m;
        foreach (var dr in debtorLedgers)
        {
            var net = (dr.OpeningBalanceType == BalanceType.Debit ? dr.OpeningBalance : -dr.OpeningBalance)
                      + byLedger.GetValueOrDefault(dr.Id);
            // As in PartyBalances, only customers with a debit balance add to the opening
            // receivable. Opening 0 plus a 1,000 sale before from gives 1,000.
            if (net > 0) receivableBefore += net;
        }
        // Receipts credit the customer, so credit minus debit is positive for money in. A 600
        // receipt inside the range gives 600. Other voucher types in the range are ignored.
        var receiptsCollected = txs.Where(r => r.TransactionDate >= from && r.VoucherType == VoucherType.Receipt)
                                   .Sum(r => r.CreditAmount - r.DebitAmount);
        return new CollectionProgress(
            Rounding.Money(Math.Max(0m, receiptsCollected)),
            Rounding.Money(receivableBefore));
    }

    /// <summary>Owner "Home" overview for a date range: period KPIs
    /// with prior-period figures, point-in-time snapshot facts, and attention
    /// items.</summary>
    public HomeKpis HomeSummary(DateTime from, DateTime to, DateTime prevFrom, DateTime prevTo)
    {
        using var db = _factory.CreateDbContext();

        // One local query used for three windows. Each call loads the matching totals and sums
        // them in memory, both bounds inclusive.
        decimal Sales(DateTime a, DateTime b) => db.SalesInvoices.Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= a && i.InvoiceDate <= b).Select(i => i.GrandTotal).ToList().Sum();
        decimal sales = Sales(from, to);
        decimal salesPrev = Sales(prevFrom, prevTo);
        var today = _clock.Today;
        // Today's sales follow the clock and are independent of the from/to range being viewed.
        decimal salesToday = Sales(today, today);

        int bills = db.SalesInvoices.Count(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= from && i.InvoiceDate <= to);

        decimal gross = GrossProfitBetween(db, from, to);
        // The prior period uses the same profit rule, so the two figures can be compared directly.
        decimal grossPrev = GrossProfitBetween(db, prevFrom, prevTo);

        // These balances and the stock figures are current snapshots and ignore the requested
        // ranges.
        var (recv, pay) = PartyBalances(db);
        decimal stockValue = _stock.TotalStockValue();
        int lowStock = _stock.LowStockCount();

        // Attention: unsettled invoices as of today.
        var recvRows = _settlement.OutstandingSales();
        // Counts distinct Party values among unsettled sales, not the number of invoices.
        int recvCustomers = recvRows.Select(o => o.Party).Distinct().Count();
        // Only rows flagged IsOverdue add their remaining balance, which is rounded once after
        // summing.
        decimal overdueRecv = Rounding.Money(recvRows.Where(o => o.IsOverdue).Sum(o => o.Balance));
        var payRows = _settlement.OutstandingPurchases();
        int payCustomers = payRows.Select(o => o.Party).Distinct().Count();
        decimal overduePay = Rounding.Money(payRows.Where(o => o.IsOverdue).Sum(o => o.Balance));

        return new HomeKpis(salesToday, sales, salesPrev, bills, gross, grossPrev,
            recv, recvCustomers, overdueRecv, pay, payCustomers,
            stockValue, lowStock, overduePay);
    }

    /// <summary>Sales value by how it was collected (cash / UPI / card / other)
    /// over a date range, including the uncollected remainder on bills with an
    /// outstanding balance. Part-payments are apportioned across their listed
    /// modes via InvoicePaymentParts; legacy bills fall back to PaidNowAmount.</summary>
    public PaymentBreakdown PaymentMix(DateTime from, DateTime to)
    {
        using var db = _factory.CreateDbContext();
        var invs = db.SalesInvoices.Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= from && i.InvoiceDate <= to)
                     .Select(i => new { i.Id, i.PaymentMode, i.PaidNowAmount, i.GrandTotal }).ToList();
        var ids = invs.Select(i => i.Id).ToList();
        // Payment parts are loaded only for the invoices in range and grouped by invoice id, so
        // each invoice finds its own parts with one lookup.
        var partsBy = db.InvoicePaymentParts.Where(p => p.SalesInvoiceId != null && ids.Contains(p.SalesInvoiceId.Value))
            .Select(p => new { p.SalesInvoiceId, p.PaymentMode, p.Amount }).ToList()
            .GroupBy(p => p.SalesInvoiceId!.Value).ToDictionary(g => g.Key, g => g.ToList());

        decimal cash = 0m, upi = 0m, card = 0m, other = 0m, uncollected = 0m;
        // Any mode other than cash, UPI or card is counted under other.
        void Add(PaymentMode mode, decimal amt)
        {
            switch (mode)
            {
                case PaymentMode.Cash: cash += amt; break;
                case PaymentMode.Upi: upi += amt; break;
                case PaymentMode.Card: card += amt; break;
                default: other += amt; break;
            }
        }
        foreach (var inv in invs)
        {
            // When an invoice has payment parts, those parts alone decide the modes. PaidNowAmount
            // is used only for invoices that have no parts.
            if (partsBy.TryGetValue(inv.Id, out var parts) && parts.Count > 0)
            {
                foreach (var p in parts) Add(p.PaymentMode, p.Amount);
            }
            else if (inv.PaidNowAmount > 0) Add(inv.PaymentMode, inv.PaidNowAmount);  // legacy single-mode bills

            // The uncollected amount always comes from GrandTotal minus PaidNowAmount, whether or
            // not parts exist. A bill of 1,000 with 600 paid now adds 400, and an overpaid bill
            // adds nothing.
            var due = inv.GrandTotal - inv.PaidNowAmount;
            if (due > 0) uncollected += due;
        }
        return new PaymentBreakdown(Rounding.Money(cash), Rounding.Money(upi), Rounding.Money(card), Rounding.Money(other), Rounding.Money(uncollected));
    }

    /// <summary>Monthly money flow (sales vs purchases) for the trailing
    /// <paramref name="months"/> calendar months, zero-filled, oldest first.</summary>
    public List<MonthFlow> MoneyInOut(int months = 6)
    {
        if (months < 1) months = 1;
        using var db = _factory.CreateDbContext();
        var today = _clock.Today;
        // With months = 6, this is the first of the month five months back, and the loop ends with
        // the current month.
        var firstMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-(months - 1));

        // Only a lower bound is applied, so invoices dated after today land in no bucket unless
        // they fall in the current month.
        var sales = db.SalesInvoices.Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= firstMonth)
            .Select(i => new { i.InvoiceDate, i.GrandTotal }).ToList();
        var purchases = db.PurchaseInvoices.Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= firstMonth)
            .Select(i => new { i.InvoiceDate, i.GrandTotal }).ToList();

        var result = new List<MonthFlow>();
        for (int i = 0; i < months; i++)
        {
            var ms = firstMonth.AddMonths(i);
            // Month bounds are half-open, from the first of the month up to but not including the
            // first of the next, so each invoice falls in exactly one month.
            var me = ms.AddMonths(1);
            decimal s = sales.Where(x => x.InvoiceDate >= ms && x.InvoiceDate < me).Sum(x => x.GrandTotal);
            decimal p = purchases.Where(x => x.InvoiceDate >= ms && x.InvoiceDate < me).Sum(x => x.GrandTotal);
            // The label is the abbreviated month name in the current culture, with no year shown.
            result.Add(new MonthFlow(ms.ToString("MMM"), Rounding.Money(s), Rounding.Money(p)));
        }
        return result;
    }

    /// <summary>Sales (taxable) by item category for a date range, as a
    /// donut-ready distribution: category names are taken from item_categories
    /// so company-specific ones render as-is; items with no (or an unknown)
    /// category roll up under one "Uncategorised" bucket; the
    /// smallest slices collapse into "Other" past <paramref name="take"/>
    /// entries.</summary>
    public List<CategorySales> SalesByCategory(DateTime from, DateTime to, int take = 6)
    {
        using var db = _factory.CreateDbContext();
        // Id-to-name map loaded once. A CategoryId missing from it, or one with a blank name,
        // falls into "Uncategorised".
        var categories = db.ItemCategories.Select(c => new { c.Id, c.Name }).ToDictionary(c => c.Id, c => c.Name);
        var lines = db.SalesInvoiceItems
            .Where(l => l.SalesInvoice.Status == InvoiceStatus.Active
                     && l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate <= to)
            .Select(l => new { l.Item.CategoryId, l.Taxable })
            .ToList();
        var grouped = lines
            .GroupBy(r => r.CategoryId.HasValue && categories.TryGetValue(r.CategoryId.Value, out var n) && !string.IsNullOrWhiteSpace(n)
                ? n
                : "Uncategorised")
            .Select(g => new CategorySales(g.Key, Rounding.Money(g.Sum(x => x.Taxable))))
            .OrderByDescending(c => c.Amount)
            .ToList();
        // When there are more categories than take, the largest take − 1 are kept and the rest are
        // summed into "Other". With take = 6 and eight categories, five named slices plus "Other"
        // are returned.
        if (grouped.Count <= take) return grouped;
        var head = grouped.Take(take - 1).ToList();
        // "Other" sums amounts that were already rounded per category.
        head.Add(new CategorySales("Other", Rounding.Money(grouped.Skip(take - 1).Sum(c => c.Amount))));
        return head;
    }

    /// <summary>Current receivables split by how old each unsettled invoice
    /// is, oldest bucket last. A point-in-time snapshot — shown once, not per
    /// period.</summary>
    public List<AgingBucket> ReceivablesAging()
    {
        // Fixed order so the chart always shows all four buckets, youngest first.
        string[] order = { "0-30", "31-60", "61-90", "90+" };
        var byBucket = _settlement.OutstandingSales()
            .GroupBy(o => o.DaysOld <= 30 ? "0-30" : o.DaysOld <= 60 ? "31-60" : o.DaysOld <= 90 ? "61-90" : "90+")
            .ToDictionary(g => g.Key, g => Rounding.Money(g.Sum(o => o.Balance)));
        // A bucket with no unsettled invoices is returned with 0 rather than being left out.
        return order.Select(k => new AgingBucket(k, byBucket.GetValueOrDefault(k))).ToList();
    }
}
