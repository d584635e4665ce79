/*
 * Builds one document-level row set for the day close by streaming bills, receipts, payments,
 * expenses and cash-ledger balances from their own datasets, each tagged with a Kind. Every
 * measure sums only the rows of its Kind and scores zero for the rest, so one pass serves them
 * all. Rows and CountRows use the same static source datasets, so the count matches what is
 * streamed. Cash balances are read from the earliest date up to the period end, while the other
 * sources use only the period.
 */
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

/// <summary>The day’s Z-report: sales by tender, receipts, payments, expenses and the running cash
/// ledger offset. Grain is the document (id-prefixed, so lines never collide), which also gives the
/// “bills” count.</summary>
public sealed class DayCloseRow
{
    /// <summary>Normalized payment mode; sales report their tender.</summary>
    public string Mode { get; init; }
    public DateTime Date { get; init; }
    public decimal Amount { get; init; }
    public string Kind { get; init; } = "";   // sale | receipt | payment | expense | cash
    /// <summary>
    /// Prefixes keep ids from different sources apart, e.g. sale 42 becomes "sb:42" and receipt 42
    /// becomes "rv:42".
    /// </summary>
    public string Document { get; init; } = "";
    public bool Cancelled { get; init; }
}

public sealed class DayCloseDataset : AskDataset<DayCloseRow>
{
    public override string Name => "dayClose";
    public override IReadOnlyList<string> DefaultMeasures { get; } = ["salesByTender", "receipts", "payments", "expenses", "cashExpected"];
    public override string Headline => "salesByTender";
    // Cancelled documents are summarized by their bill count and sales total.
    public override (string Count, string Value)? CancelledSummary => ("billCount", "salesByTender");

    public DayCloseDataset()
    {
        Sum("salesByTender", static r => r.Kind == "sale" ? r.Amount : 0);   // all bills incl. split
        // Counts one per sale row, and each sale row is one document, so this gives the number of
        // bills.
        Sum("billCount", static r => r.Kind == "sale" ? 1 : 0);
        Sum("receipts", static r => r.Kind == "receipt" ? r.Amount : 0);
        Sum("payments", static r => r.Kind == "payment" ? r.Amount : 0);
        Sum("expenses", static r => r.Kind == "expense" ? r.Amount : 0);
        // Sums one balance row per cash-group ledger, dated to the period's last day.
        Sum("cashExpected", static r => r.Kind == "cash" ? r.Amount : 0);
        Dimension("mode", static r => r.Mode);
    }

    public override string Grain => "document";
    public override IReadOnlyList<string> DefaultGroupBy { get; } = ["mode"];

    protected override DateTime DateOf(DayCloseRow row) => row.Date;
    protected override bool IsCancelled(DayCloseRow row) => row.Cancelled;
    /// <summary>
    /// The prefixed Document is the grain key, so rows from different sources never merge.
    /// </summary>
    protected override string GrainOf(DayCloseRow row) => row.Document;

    // Unfiltered so the count tallies with the rows; every branch calls the same
    // CountOf its Rows branch streams from.
    protected override async Task<long> CountRows(BillingDbContext db, DateTime from, DateTime to, CancellationToken ct) =>
        await Sales.CountOf(db, from, to, ct) + await Receipts.CountOf(db, from, to, ct)
        + await Payments.CountOf(db, from, to, ct) + await Expenses.CountOf(db, from, to, ct)
        + await Cash.CountOf(db, DateTime.MinValue, to, ct);

    /// <summary>
    /// Labels come from the tender keys alone, with no database lookup.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Anchors)> EntityLabels(
            BillingDbContext db, string dimension, IReadOnlyCollection<string> keys) =>
        AskLabels.Choices(keys);   // tender keys at label time

    /// <summary>
    /// One shared instance per source is used by both Rows and CountRows.
    /// </summary>
    private static readonly SalesDataset Sales = new();
    private static readonly ReceiptsDataset Receipts = new();
    private static readonly PaymentsDataset Payments = new();
    private static readonly ExpensesDataset Expenses = new();
    private static readonly CashBankDataset Cash = new();

    /// <summary>
    /// Sources are streamed in a fixed order: sales, receipts, payments, expenses, then cash.
    /// </summary>
    protected override async IAsyncEnumerable<DayCloseRow> Rows(BillingDbContext db, DateTime from, DateTime to, AskScan scan,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The caller's grouping, filters and needs name dayClose measures and dimensions, so each
        // source gets empty ones and a fresh ordinal Needs set.
        scan = scan with { GroupBy = [], Filters = [], Needs = new HashSet<string>(StringComparer.Ordinal) };   // series are read unfiltered
        await foreach (var d in Sales.RowsOf(db, from, to, scan, ct))
        {
            if (d.IsReturn) continue;   // returns are left out
            // The tender is resolved from the credit flag and the part modes, so split and credit
            // bills get their own mode.
            yield return new DayCloseRow { Kind = "sale", Mode = DocumentRules.Tender(d.IsCredit, d.PartModes, d.PartMode, d.Mode),
                Date = d.Date, Amount = d.Total, Cancelled = Sales.CancelledRow(d), Document = "sb:" + d.DocumentId };
        }
        await foreach (var v in Receipts.RowsOf(db, from, to, scan, ct))
            yield return new DayCloseRow { Kind = "receipt", Mode = DocumentRules.Mode(v.Mode), Date = v.Date, Amount = v.Amount, Cancelled = Receipts.CancelledRow(v), Document = "rv:" + v.DocumentId };
        // Vouchers and payment bills may share ids, so they get different prefixes.
        await foreach (var p in Payments.RowsOf(db, from, to, scan, ct))
            yield return new DayCloseRow { Kind = "payment", Mode = DocumentRules.Mode(p.Mode), Date = p.Date, Amount = p.Amount, Cancelled = Payments.CancelledRow(p), Document = (p.IsVoucher ? "pv:" : "pb:") + p.DocumentId };
        // Mode is never set here, so expense rows have a null mode when grouped.
        await foreach (var e in Expenses.RowsOf(db, from, to, scan, ct))
            yield return new DayCloseRow { Kind = "expense", Date = e.Date, Amount = e.Total, Cancelled = Expenses.CancelledRow(e), Document = "e:" + e.Id };
        // The running cash balance as of the end of the period, pinned to its last day so the query
        // period can't drop or shift it. Only the cash group counts.
        await foreach (var b in Cash.RowsOf(db, DateTime.MinValue, to, scan, ct))
        {
            if (b.Group != "cash") continue;
            // The date is the day of to with its time dropped, e.g. 18:30 on the last day becomes
            // midnight of that day. Cancelled stays false for balances.
            yield return new DayCloseRow { Kind = "cash", Date = to.Date, Amount = b.Amount, Document = "a:" + b.LedgerId };
        }
    }
}
