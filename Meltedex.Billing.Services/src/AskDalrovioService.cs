/*
 * Answers a fixed set of read-only business questions for the session's open firm and financial
 * year. Execute checks the firm and year, then permission, then the Limit and Days ranges, and
 * then hands the query to one handler per question. Handlers tied to a period get their date
 * window from Period and query the database through a short-lived context. The outstanding, stock
 * and GST handlers draw on the settlement, stock and report services instead. Every handler ends
 * in Answer, which adds the title and navigation keys from the static Definitions table, so each
 * intent there must appear exactly once.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Ask DALROVIO — the assistant.
///
/// Answers a small, fixed set of business questions using the existing settlement, stock and
/// report services. It writes nothing. Every parameter is validated before any query runs.
/// </summary>
public sealed class AskDalrovioService
{
    /// <summary>
    /// There is one entry per intent. Answer finds the entry with Single, so a missing or repeated
    /// intent throws when the answer is built. SupportedQuestions also drops the GstSummary entry
    /// for firms outside the Regular and Composition schemes.
    /// </summary>
    private static readonly AskDalrovioIntentDefinition[] Definitions =
    [
        new(AskDalrovioIntent.SalesSummary, "AskDalrovio_SalesSummary", "AskDalrovio_Subtitle",
            AcceptsDateRange: true, AcceptsLimit: false, "sales"),
        new(AskDalrovioIntent.PurchaseSummary, "AskDalrovio_PurchaseSummary", "AskDalrovio_Subtitle",
            AcceptsDateRange: true, AcceptsLimit: false, "purchases"),
        new(AskDalrovioIntent.ExpenseSummary, "Nav_Expense", "AskDalrovio_Subtitle",
            AcceptsDateRange: true, AcceptsLimit: false, "expenses"),
        new(AskDalrovioIntent.CustomerOutstanding, "Dashboard_ToCollect", "AskDalrovio_Subtitle",
            AcceptsDateRange: false, AcceptsLimit: true, "outstanding"),
        new(AskDalrovioIntent.SupplierOutstanding, "Dashboard_ToPay", "AskDalrovio_Subtitle",
            AcceptsDateRange: false, AcceptsLimit: true, "outstanding"),
        new(AskDalrovioIntent.LowStock, "Dashboard_LowStock", "AskDalrovio_Subtitle",
            AcceptsDateRange: false, AcceptsLimit: true, "stock"),
        new(AskDalrovioIntent.ExpiringBatches, "Nav_Expiry", "AskDalrovio_Subtitle",
            AcceptsDateRange: false, AcceptsLimit: true, "expiry"),
        new(AskDalrovioIntent.GstSummary, "Nav_GstSummary", "AskDalrovio_Subtitle",
            AcceptsDateRange: true, AcceptsLimit: false, "gstsummary"),
    ];

    /// <summary>
    /// A fresh context is created for each question and disposed when that handler returns.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Supplies the open firm, the financial year and the permission check, which Execute and the
    /// handlers read again on every call instead of keeping their own copy.
    /// </summary>
    private readonly IExecutionContext _session;
    private readonly SettlementService _settlements;
    private readonly StockService _stock;
    private readonly ReportService _reports;

    public AskDalrovioService(
        IDbContextFactory<BillingDbContext> factory,
        IExecutionContext session,
        SettlementService settlements,
        StockService stock,
        ReportService reports)
    {
        _factory = factory;
        _session = session;
        _settlements = settlements;
        _stock = stock;
        _reports = reports;
    }

    /// <summary>The questions this build can answer, limited to those the open firm supports.</summary>
    public IReadOnlyList<AskDalrovioIntentDefinition> SupportedQuestions() =>
        Definitions
            .Where(d => d.Intent != AskDalrovioIntent.GstSummary ||
                        _session.CurrentCompany?.GstScheme is GstScheme.Regular or GstScheme.Composition)
            .ToList();

    // ---- the eight bounded questions -----------------------------------------------------

    public AskDalrovioAnswer Execute(AskDalrovioQuery query)
    {
        // Both must be set before anything else runs, because Period and the handlers later
        // dereference them with the null-forgiving operator.
        if (_session.CurrentCompany is null || _session.CurrentFinancialYear is null)
            return AskDalrovioAnswer.Fail("no_active_firm_or_year");

        // Every question here works off saved bills and stock rows — nothing that changes them.
        if (!_session.Can("Reports", PermissionAction.View))
            return AskDalrovioAnswer.Fail("permission_denied");

        // Limit and Days are checked for every intent, including those that ignore them, so an
        // out-of-range query fails before dispatch whatever it asks. Limit may be 1 to 50 and Days
        // 1 to 365.
        if (query.Limit is < 1 or > 50)
            return AskDalrovioAnswer.Fail("invalid_parameters");
        if (query.Days is < 1 or > 365)
            return AskDalrovioAnswer.Fail("invalid_parameters");

        // An unregistered firm has no GST summary to give.
        if (query.Intent == AskDalrovioIntent.GstSummary &&
            _session.CurrentCompany.GstScheme == GstScheme.Unregistered)
            return AskDalrovioAnswer.Fail("gst_not_applicable_for_scheme");

        // The default arm catches any intent value outside the eight named ones, such as an
        // undefined number cast to the enum.
        return query.Intent switch
        {
            AskDalrovioIntent.SalesSummary => SalesSummary(query),
            AskDalrovioIntent.PurchaseSummary => PurchaseSummary(query),
            AskDalrovioIntent.ExpenseSummary => ExpenseSummary(query),
            AskDalrovioIntent.CustomerOutstanding => Outstanding(query, customer: true),
            AskDalrovioIntent.SupplierOutstanding => Outstanding(query, customer: false),
            AskDalrovioIntent.LowStock => LowStock(query),
            AskDalrovioIntent.ExpiringBatches => ExpiringBatches(query),
            AskDalrovioIntent.GstSummary => GstSummary(query),
            _ => AskDalrovioAnswer.Fail("unsupported_question"),
        };
    }

    /// <summary>
    /// The reporting window. Defaults to the month to date, and is held inside the open
    /// financial year.
    /// </summary>
    private (DateTime From, DateTime To)? Period(AskDalrovioQuery query)
    {
        // Execute has already returned when no year is open, so the null-forgiving read here
        // cannot see null.
        var fy = _session.CurrentFinancialYear!;
        var today = DateTime.Today;

        // Missing bounds default to the first of the current month through today, and times are
        // stripped so the comparisons below work on whole days. If today is the 14th and neither
        // bound is given, the window runs from the 1st to the 14th.
        var from = (query.From ?? new DateTime(today.Year, today.Month, 1)).Date;
        var to = (query.To ?? today).Date;

        // A reversed range, or either end outside the year, gives null, which every caller turns
        // into date_outside_active_financial_year. The default window can fail too, when the year
        // starts after the 1st of this month or today lies outside the year.
        if (from > to || from < fy.StartDate.Date || to > fy.EndDate.Date)
            return null;

        return (from, to);
    }

    private AskDalrovioAnswer SalesSummary(AskDalrovioQuery query)
    {
        var period = Period(query);
        if (period is null) return AskDalrovioAnswer.Fail("date_outside_active_financial_year");
        var (from, to) = period.Value;

        using var db = _factory.CreateDbContext();
        var fyId = _session.CurrentFinancialYear!.Id;

        // This deferred query runs twice below: one round trip fetches the totals and sums them in
        // memory, and a second counts the rows. Both ends of the window are inclusive.
        var invoices = db.SalesInvoices
            .Where(i => i.FinancialYearId == fyId
                        && i.Status == InvoiceStatus.Active
                        && i.InvoiceDate >= from && i.InvoiceDate <= to);

        // An empty window sums to zero, so gross, returns and net all come out as 0.
        var gross = invoices.Select(i => i.GrandTotal).ToList().Sum();
        var count = invoices.Count();

        // Credit notes are matched on active status and the same inclusive date window.
        var returns = db.CreditNotes
            .Where(n => n.Status == InvoiceStatus.Active
                        && n.NoteDate >= from && n.NoteDate <= to)
            .Select(n => n.GrandTotal).ToList().Sum();

        // Net is computed from the unrounded gross and returns and is then rounded on its own. The
        // end date is carried in the Date of its own fact.
        return Answer(AskDalrovioIntent.SalesSummary,
            new AskDalrovioFact("AskDalrovio_PeriodStart", Date: from),
            new AskDalrovioFact("AskDalrovio_PeriodEnd", Date: to),
            new AskDalrovioFact("AskDalrovio_BillCount", Count: count),
            new AskDalrovioFact("AskDalrovio_GrossSales", Amount: Rounding.Money(gross)),
            new AskDalrovioFact("AskDalrovio_SalesReturns", Amount: Rounding.Money(returns)),
            new AskDalrovioFact("AskDalrovio_NetSales", Amount: Rounding.Money(gross - returns)));
    }

    private AskDalrovioAnswer PurchaseSummary(AskDalrovioQuery query)
    {
        var period = Period(query);
        if (period is null) return AskDalrovioAnswer.Fail("date_outside_active_financial_year");
        var (from, to) = period.Value;

        using var db = _factory.CreateDbContext();
        var fyId = _session.CurrentFinancialYear!.Id;

        // Mirrors the sales summary on purchase invoices and debit notes, with the same inclusive
        // window and the same pair of queries.
        var invoices = db.PurchaseInvoices
            .Where(i => i.FinancialYearId == fyId
                        && i.Status == InvoiceStatus.Active
                        && i.InvoiceDate >= from && i.InvoiceDate <= to);

        var gross = invoices.Select(i => i.GrandTotal).ToList().Sum();
        var count = invoices.Count();

        var returns = db.DebitNotes
            .Where(n => n.Status == InvoiceStatus.Active
                        && n.NoteDate >= from && n.NoteDate <= to)
            .Select(n => n.GrandTotal).ToList().Sum();

        return Answer(AskDalrovioIntent.PurchaseSummary,
            new AskDalrovioFact("AskDalrovio_PeriodStart", Date: from),
            new AskDalrovioFact("AskDalrovio_PeriodEnd", Date: to),
            new AskDalrovioFact("AskDalrovio_BillCount", Count: count),
            new AskDalrovioFact("AskDalrovio_GrossPurchases", Amount: Rounding.Money(gross)),
            new AskDalrovioFact("AskDalrovio_PurchaseReturns", Amount: Rounding.Money(returns)),
            new AskDalrovioFact("AskDalrovio_NetPurchases", Amount: Rounding.Money(gross - returns)));
    }

    private AskDalrovioAnswer ExpenseSummary(AskDalrovioQuery query)
    {
        var period = Period(query);
        if (period is null) return AskDalrovioAnswer.Fail("date_outside_active_financial_year");
        var (from, to) = period.Value;

        using var db = _factory.CreateDbContext();
        var fyId = _session.CurrentFinancialYear!.Id;

        // Only active entries of the open year inside the window count, and the total and the
        // count come from two separate queries.
        var expenses = db.ExpenseEntries
            .Where(e => e.FinancialYearId == fyId
                        && e.Status == InvoiceStatus.Active
                        && e.ExpenseDate >= from && e.ExpenseDate <= to);

        var total = expenses.Select(e => e.TotalAmount).ToList().Sum();
        var count = expenses.Count();

        return Answer(AskDalrovioIntent.ExpenseSummary,
            new AskDalrovioFact("AskDalrovio_PeriodStart", Date: from),
            new AskDalrovioFact("AskDalrovio_PeriodEnd", Date: to),
            new AskDalrovioFact("AskDalrovio_ExpenseCount", Count: count),
            new AskDalrovioFact("AskDalrovio_TotalExpenses", Amount: Rounding.Money(total)));
    }

    private AskDalrovioAnswer Outstanding(AskDalrovioQuery query, bool customer)
    {
        // receivable and payable are different sides of the ledger.
        var all = (customer ? _settlements.OutstandingSales() : _settlements.OutstandingPurchases())
            .OrderByDescending(r => r.Balance)
            .ToList();

        // The count and total cover every open bill, while only the first Limit rows are listed.
        // With 80 open bills and Limit 10, the answer reports 80 and the sum of all 80 balances,
        // then lists the 10 largest.
        var shown = all.Take(query.Limit).ToList();

        var facts = new List<AskDalrovioFact>
        {
            new("AskDalrovio_OpenBillCount", Count: all.Count),
            new(customer ? "AskDalrovio_TotalReceivable" : "AskDalrovio_TotalPayable",
                Amount: Rounding.Money(all.Sum(r => r.Balance))),
        };

        // Each listed row carries the party and bill number in its Text and its due date in its
        // Date.
        facts.AddRange(shown.Select(r => new AskDalrovioFact(
            "AskDalrovio_OutstandingParty",
            Amount: Rounding.Money(r.Balance),
            Text: $"{r.Party} · {r.Number}",
            Date: r.DueDate)));

        return Answer(customer ? AskDalrovioIntent.CustomerOutstanding : AskDalrovioIntent.SupplierOutstanding,
            [.. facts]);
    }

    private AskDalrovioAnswer LowStock(AskDalrovioQuery query)
    {
        // Rows are sorted by quantity minus reorder level, smallest first, so the deepest
        // shortfall leads. For example, quantity 2 against level 10 (-8) comes before quantity 5
        // against level 6 (-1).
        var rows = _stock.Summary(lookbackDays: 30)
            .Where(r => r.BelowReorder)
            .OrderBy(r => r.Quantity - r.ReorderLevel)
            .Take(query.Limit)
            .ToList();

        // The count is taken after Take, so it is the number of rows listed and never exceeds
        // Limit.
        var facts = new List<AskDalrovioFact>
        {
            new("AskDalrovio_LowStockCount", Count: rows.Count),
        };

        facts.AddRange(rows.Select(r => new AskDalrovioFact(
            "AskDalrovio_LowStockItem",
            Amount: r.Quantity,
            Text: $"{r.ItemName} · {r.Unit}")));

        return Answer(AskDalrovioIntent.LowStock, [.. facts]);
    }

    private AskDalrovioAnswer ExpiringBatches(AskDalrovioQuery query)
    {
        // expiry tracking only exists for a drug business.
        if (_session.CurrentCompany!.BusinessType != BusinessType.Pharmacy)
            return AskDalrovioAnswer.Fail("question_not_available_for_business_type");

        using var db = _factory.CreateDbContext();

        // The cutoff is today plus Days, and there is no lower bound, so batches already past
        // expiry are included too, earliest first. With Days 30, everything expiring up to 30 days
        // from today qualifies.
        var upto = DateTime.Today.AddDays(query.Days);

        // Include loads each batch's item so its name can go into the Text. Only batches with stock
        // on hand and a set expiry date qualify.
        var batches = db.ItemBatches.Include(b => b.Item)
            .Where(b => b.Quantity > 0
                        && b.ExpiryDate != null
                        && b.ExpiryDate <= upto)
            .OrderBy(b => b.ExpiryDate)
            .Take(query.Limit)
            .ToList();

        // As with low stock, the count is of the batches listed, so it is capped at Limit.
        var facts = new List<AskDalrovioFact>
        {
            new("AskDalrovio_ExpiringBatchCount", Count: batches.Count),
        };

        // If a batch has no item loaded, the interpolation leaves an empty name before the
        // separator.
        facts.AddRange(batches.Select(b => new AskDalrovioFact(
            "AskDalrovio_ExpiringBatch",
            Amount: b.Quantity,
            Text: $"{b.Item?.ItemName} · {b.BatchNumber}",
            Date: b.ExpiryDate)));

        return Answer(AskDalrovioIntent.ExpiringBatches, [.. facts]);
    }

    private AskDalrovioAnswer GstSummary(AskDalrovioQuery query)
    {
        var period = Period(query);
        if (period is null) return AskDalrovioAnswer.Fail("date_outside_active_financial_year");
        var (from, to) = period.Value;

        // Execute has already rejected unregistered firms, so the branch after this block serves
        // every other scheme that passed that check.
        if (_session.CurrentCompany?.GstScheme == GstScheme.Composition)
        {
            // For composition firms, the turnover and levy are summed across the report rows, and
            // only these two amounts follow the period.
            var rows = _reports.CompositionSummary(from, to);

            return Answer(AskDalrovioIntent.GstSummary,
                new AskDalrovioFact("AskDalrovio_PeriodStart", Date: from),
                new AskDalrovioFact("AskDalrovio_PeriodEnd", Date: to),
                new AskDalrovioFact("AskDalrovio_OutwardTaxable", Amount: rows.Sum(x => x.NetTurnover)),
                new AskDalrovioFact("AskDalrovio_GstPayable", Amount: rows.Sum(x => x.TotalLevy)));
        }

        // For other schemes, the four amounts are taken from the result exactly as it returns
        // them.
        var result = _reports.Gstr3B(from, to);

        return Answer(AskDalrovioIntent.GstSummary,
            [
                new AskDalrovioFact("AskDalrovio_PeriodStart", Date: from),
                new AskDalrovioFact("AskDalrovio_PeriodEnd", Date: to),
                new AskDalrovioFact("AskDalrovio_OutwardTaxable", Amount: result.OutwardTaxable),
                new AskDalrovioFact("AskDalrovio_InwardTaxable", Amount: result.InwardTaxable),
                new AskDalrovioFact("AskDalrovio_GstPayable", Amount: result.TotalPayable),
                new AskDalrovioFact("AskDalrovio_ItcCarryForward", Amount: result.TotalCarryForward),
            ]);
    }

    /// <summary>
    /// Builds every successful answer with status ok. The intent must match exactly one Definitions
    /// entry, or Single throws.
    /// </summary>
    private static AskDalrovioAnswer Answer(AskDalrovioIntent intent, params AskDalrovioFact[] facts)
    {
        var def = Definitions.Single(d => d.Intent == intent);
        return new AskDalrovioAnswer(true, "ok", def.TitleKey, facts, def.NavigationKey);
    }
}
