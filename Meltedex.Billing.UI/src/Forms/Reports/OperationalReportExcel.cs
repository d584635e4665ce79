/*
 * Builds Excel workbooks for the shop's operational reports. Each report has two methods: an entry
 * method that picks a file name and passes a callback to ExcelReport.Export, and a Write method
 * that reads rows from a service and fills the workbook. Each Write method calls Sheet first, then
 * optionally Figures, then Table, then any Notes. The account statement can add up to three
 * sheets: the statement itself, the ledger as in the books for a party, and the party's pending
 * bills. Small shared helpers detect the opening-balance row, pick the Dr/Cr side, choose a due
 * date and format a period.
 */
using System.Globalization;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>
/// Excel exports of the operational reports: audit log, day book, the statement of account,
/// outstanding receivables and payables, outstanding expenses, the order list and expiry report.
/// Each <c>Write*</c> method reads its rows from the same service the screen uses and hands them
/// to the workbook.
/// </summary>
internal static class OperationalReportExcel
{
    /// <summary>
    /// The file name carries the filter's date range; the callback writes the single audit sheet.
    /// </summary>
    internal static void AuditLog(IWin32Window owner, AuditService audit, AuditSearchFilter filter)
    {
        ExcelReport.Export(owner, $"Audit Log - {filter.From:dd-MMM-yyyy} to {filter.To:dd-MMM-yyyy}.xlsx", report => WriteAuditLog(report, audit, filter));
    }

    internal static void WriteAuditLog(ExcelReport report, AuditService audit, AuditSearchFilter filter)
    {
        // The header's Entries count is the number of rows this search returned, so it matches the
        // table below it rather than every audit record in the period.
        var rows = audit.Search(filter, 2000);
        // The 7 passed here equals the table's seven columns, as the number passed to Sheet does
        // in every report here, so change both together when a column is added or removed.
        var sheet = report.Sheet("Audit Log", "Audit Log", Period(filter.From, filter.To), 7, new (string Label, string? Value)[] { ("Entries", rows.Count.ToString(CultureInfo.InvariantCulture)) });
        report.Table(sheet, new[]
        {
            new ExcelReport.Column("When", ExcelReport.Kind.DateTime), new ExcelReport.Column("User", ExcelReport.Kind.Text),
            new ExcelReport.Column("Action", ExcelReport.Kind.Text), new ExcelReport.Column("What", ExcelReport.Kind.Text),
            new ExcelReport.Column("Reference", ExcelReport.Kind.Text), new ExcelReport.Column("Detail", ExcelReport.Kind.Text, Width: 46),
            new ExcelReport.Column("Computer", ExcelReport.Kind.Text)
        }, rows.Select(item => new object?[] { item.At, item.Username, Labels.Action(item.Action), Labels.Entity(item.Entity), item.Reference, item.Detail, item.Machine }), "Total");
    }

    /// <summary>
    /// Gathers the day book's filter and search and passes them unchanged to WriteDayBook inside
    /// the export callback.
    /// </summary>
    internal static void DayBook(IWin32Window owner, ReportService reports, DateTime from, DateTime to, DayBookFilter filter, string? search)
    {
        ExcelReport.Export(owner, $"Day Book - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx", report => WriteDayBook(report, reports, from, to, filter, search));
    }

    internal static void WriteDayBook(ExcelReport report, ReportService reports, DateTime from, DateTime to, DayBookFilter filter, string? search)
    {
        // Every line in the period, not one page of it.
        var result = reports.DayBook(from, to, filter, search, 0, int.MaxValue, CancellationToken.None);
        // The switch gives null for any filter value not listed, the same value a blank search
        // gives for the Search line.
        var sheet = report.Sheet("Day Book", "Day Book", Period(from, to), 10,
            new (string Label, string? Value)[] { ("Showing", filter switch
            {
                DayBookFilter.Sales => "Sales", DayBookFilter.Purchases => "Purchases",
                DayBookFilter.MoneyIn => "Money In receipts", DayBookFilter.MoneyOut => "Money Out payments",
                DayBookFilter.Expenses => "Expenses", DayBookFilter.Returns => "Returns",
                DayBookFilter.Journals => "Journals", DayBookFilter.StockOnly => "Stock-only entries",
                _ => null
            }),
            ("Search", string.IsNullOrWhiteSpace(search) ? null : search) });
        // Sales billed and the money figures come from one result object, so they describe the
        // same period and filter as the rows below.
        var figures = result.Figures;
        report.Figures(sheet,
            new ExcelReport.Figure("Sales billed", figures.SalesBilled, $"{figures.SalesBills} bills"),
            new ExcelReport.Figure("Money received", figures.Received, $"cash {figures.ReceivedCash:N2} · UPI/bank {figures.ReceivedBank:N2}"),
            new ExcelReport.Figure("Money paid", figures.Paid, $"cash {figures.PaidCash:N2} · UPI/bank {figures.PaidBank:N2}"),
            new ExcelReport.Figure("Cash balance (books)", result.BookCashClosing, "Cash in hand at the end of the period", Highlight: true));
        // Entries that have Children are replaced by their children, and the rest are written as
        // themselves. The row test at the end matches rows whose amount is a decimal zero and
        // whose status column holds text, which are the entries that do not count. Stock-only rows
        // have a null amount and never match it.
        report.Table(sheet, new[]
        {
            new ExcelReport.Column("Date", ExcelReport.Kind.Date), new ExcelReport.Column("Type", ExcelReport.Kind.Text, Width: 16),
            new ExcelReport.Column("No.", ExcelReport.Kind.Text), new ExcelReport.Column("Party / account", ExcelReport.Kind.Text, Width: 30),
            new ExcelReport.Column("Amount (₹)", ExcelReport.Kind.Money), new ExcelReport.Column("Stock quantity", ExcelReport.Kind.Text, Width: 14),
            new ExcelReport.Column("Money in (₹)", ExcelReport.Kind.Money, true), new ExcelReport.Column("Money out (₹)", ExcelReport.Kind.Money, true),
            new ExcelReport.Column("Status / note", ExcelReport.Kind.Text, Width: 34), new ExcelReport.Column("Accounts", ExcelReport.Kind.Text, Width: 40)
        }, result.Entries.SelectMany(e => e.Children ?? [e]).Select(e =>
        {
            // A cancellation is shown with a negative amount.
            var sign = e.Status == DayBookStatus.Cancellation ? -1m : 1m;
            // Example: a cancellation entry of 500 writes -500, and an entry
            // that does not count writes 0 in all three money columns. A stock-only row leaves the
            // amount blank and shows its quantity instead. A link replaces the note, and a
            // stock-only row without a link gets its note plus "no money entry". Accounts lists
            // each distinct account of the entry's lines once.
            return new object?[] { e.Date, Labels.Voucher(e.Type), e.Number, e.Name, e.StockOnly ? null : (e.Counts ? sign * e.Amount : 0m), e.StockOnly ? e.Quantity : null, e.Counts ? e.MoneyIn : 0m, e.Counts ? e.MoneyOut : 0m, e.Link ?? (e.StockOnly ? $"{e.Note} · no money entry" : e.Note), string.Join(", ", e.Lines.Select(l => l.Account).Distinct()) };
        }), "Total",
            values => values[4] is decimal amount && amount == 0 && values[8] is string);
        report.Note(sheet, "Money received / paid is cash, UPI, card and bank, from bills and Money In / Out alike; Sales billed counts bills, paid or not - never add the two. An entry cancelled or corrected on the same day is listed at zero and is in no total; one cancelled on a later day counts on its own day, and its cancellation is a separate row. Stock-only entries move goods, never money. Cash balance (books) equals Cash Book's cash in hand.");
    }

    /// <summary>
    /// Invariant culture keeps English month names whatever the machine's culture is.
    /// </summary>
    private static string Period(DateTime from, DateTime to) => from.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) + " to " + to.ToString("dd MMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Works out the kind of statement before exporting. If the ledger id is not among the ledgers
    /// returned, it shows an error and writes no file.
    /// </summary>
    internal static void AccountStatement(IWin32Window owner, ReportService reports, MasterDataService data, int ledgerId, DateTime from, DateTime to, bool includeCancelled)
    {
        var ledger = data.Ledgers(true).FirstOrDefault(item => item.Id == ledgerId);
        if (ledger == null) { UiKit.Error("Account not found · खाता नहीं मिला।", "Problem"); return; }
        var party = data.PartyOfLedger(ledgerId);
        // A party gets its party statement; any other account its ledger rows.
        var cashBook = party == null && ledger.IsBankCash;
        // Only the party statement takes includeCancelled; the ledger statement is read without
        // it.
        var rows = party == null ? reports.LedgerStatement(ledgerId, from, to) : reports.PartyStatement(ledgerId, from, to, includeCancelled);
        var title = cashBook ? "Cash & Bank Book" : "Statement of Account";
        // The cash-book decision also picks the file name prefix.
        ExcelReport.Export(owner, $"{(cashBook ? "Cash Book" : "Statement")} - {ledger.Name} - {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}.xlsx",
            report =>
            {
                // First sheet: the party statement, the cash book, or the plain ledger, depending
                // on the checks above.
                WriteAccountStatement(report, ledger.Name, party, rows, from, to, cashBook, title);
                // An account that is not a party gets only one sheet.
                if (party == null) return;
                // A party also gets its raw ledger rows on a sheet named "Ledger (books)".
                // Worksheet names must be unique in a workbook, and this name differs from
                // "Statement". Passing a null party here keeps this call from adding the party
                // details or a second pending-bills sheet.
                var bookRows = reports.LedgerStatement(ledgerId, from, to);
                WriteAccountStatement(report, ledger.Name, null, bookRows, from, to, false,
                    "Ledger as in the books", "Ledger (books)",
                    "Money paid at the counter is posted to Cash or Bank, so here a bill shows only what was left due. Balances are the same as on the Statement sheet.");
            });
    }

    /// <summary>
    /// Writes a statement sheet: the opening balance, the period's debits and credits, the closing
    /// balance and one row per entry; for a party, a second sheet lists its pending bills by age.
    ///
    /// Debits and credits are the period's gross movement: the opening balance is excluded and
    /// listed above the total instead of being summed with it.
    /// </summary>
    internal static void WriteAccountStatement(ExcelReport report, string accountName, Party? party,
        IReadOnlyList<LedgerStatementRow> rows, DateTime from, DateTime to, bool cashBook, string title,
        string? sheetName = null, string? note = null)
    {
        // The opening balance is the Balance of the opening row, or 0 when there is none.
        var opening = rows.FirstOrDefault(IsOpeningBalance)?.Balance ?? 0m;
        // Debit and credit sum every row except the opening one.
        var flow = rows.Where(r => !IsOpeningBalance(r)).ToList();
        var debit = flow.Sum(r => r.Debit);
        var credit = flow.Sum(r => r.Credit);
        // Closing is the last row's running balance, so rows must arrive in date order with
        // Balance already accumulated. With no rows it falls back to the opening balance. Example:
        // opening 1,000 Dr, a bill debit of 500 and a payment credit of 300 give debit 500, credit
        // 300 and closing 1,200.
        var closing = rows.Count > 0 ? rows[^1].Balance : opening;

        // The party's name is preferred over the ledger name for the header.
        var details = new List<(string Label, string? Value)> { (cashBook ? "Account" : "Account of", party?.Name ?? accountName) };
        if (party != null)
        {
            // Blank address parts are skipped, and an address with no parts at all becomes null.
            var address = string.Join(", ", new[] { party.Address, party.City, party.Pincode }.Where(s => !string.IsNullOrWhiteSpace(s)));
            details.Add(("Address", address.Length > 0 ? address : null));
            details.Add(("GSTIN", party.Gstin));
            details.Add(("Phone", string.Join(" · ", new[] { party.ContactPerson, party.Phone }.Where(s => !string.IsNullOrWhiteSpace(s)))));
            // Credit terms appear only when days or limit is positive. The en-IN culture groups
            // the limit in lakhs, so 150000 shows as 1,50,000.
            if (party.CreditDays > 0 || party.CreditLimit > 0)
                details.Add(("Credit terms", string.Join(" · ", new[]
                {
                    party.CreditDays > 0 ? $"{party.CreditDays} days" : null,
                    party.CreditLimit > 0 ? "limit ₹" + party.CreditLimit.ToString("N0", CultureInfo.GetCultureInfo("en-IN")) : null
                }.Where(s => s != null))));
        }
        var sheet = report.Sheet(sheetName ?? (cashBook ? "Cash Book" : "Statement"), title,
            $"{from:dd MMM yyyy} to {to:dd MMM yyyy}", 8, details);
        // A cash book reads zero as balance in hand. Other accounts use the same ±0.005 band as
        // Side, so a residue like 0.004 reads Settled.
        var caption = cashBook
                    ? (closing >= 0 ? "Balance in hand" : "Overdrawn")
                    : closing > 0.005m ? "Dr · receivable from party" : closing < -0.005m ? "Cr · payable to party" : "Settled";
        // Figures show absolute amounts and put the side in the caption. The opening caption reads
        // "Nil" when Side returns an empty string.
        report.Figures(sheet,
            new ExcelReport.Figure("Opening balance", Math.Abs(opening), Side(opening) is var openSide && openSide.Length > 0 ? openSide + " as on " + from.ToString("dd MMM yyyy", CultureInfo.InvariantCulture) : "Nil"),
            new ExcelReport.Figure(cashBook ? "Money in" : "Total debits", debit, cashBook ? "Receipts in this period" : "Bills & charges"),
            new ExcelReport.Figure(cashBook ? "Money out" : "Total credits", credit, cashBook ? "Payments in this period" : "Payments & returns"),
            new ExcelReport.Figure("Closing balance", Math.Abs(closing), caption, Highlight: true));
        // Rows are recorded by reference as Table enumerates them. The row test only finds a
        // superseded row if Table gives it back the same array and asks about it after producing
        // it. Opening rows are matched by their Particulars text, so that label and the test must
        // change together. The dictionary supplies the total row's debit, credit and closing
        // figures.
        var superseded = new HashSet<object[]>(ReferenceEqualityComparer.Instance);
        // One row per activity: the movement and the balance after it. The total row carries the
        // period's debit and credit, the same the figures above state, and the closing balance.
        report.Table(sheet, new[]
        {
            new ExcelReport.Column("Date", ExcelReport.Kind.Date), new ExcelReport.Column("Particulars", ExcelReport.Kind.Text),
            new ExcelReport.Column("Voucher No.", ExcelReport.Kind.Text), new ExcelReport.Column("Narration", ExcelReport.Kind.Text, Width: 34),
            new ExcelReport.Column("Debit (₹)", ExcelReport.Kind.Money), new ExcelReport.Column("Credit (₹)", ExcelReport.Kind.Money),
            new ExcelReport.Column("Balance (₹)", ExcelReport.Kind.Money), new ExcelReport.Column("Dr/Cr", ExcelReport.Kind.Text, Width: 7)
        }, rows.Select(r =>
        {
            // The opening row shows "Brought forward" with no voucher number. Other rows join link
            // and narration. Zero debits and credits are left as blank cells.
            var row = new object?[] { r.Date, IsOpeningBalance(r) ? "Opening balance" : Labels.Voucher(r.VoucherType), IsOpeningBalance(r) ? "" : r.VoucherNumber,
                IsOpeningBalance(r) ? "Brought forward" : r.Link == null ? r.Narration : string.IsNullOrWhiteSpace(r.Narration) ? r.Link : r.Link + " · " + r.Narration,
                r.Debit == 0 ? null : r.Debit, r.Credit == 0 ? null : r.Credit, Math.Abs(r.Balance), Side(r.Balance) };
            if (r.Superseded) superseded.Add(row);
            return row;
        }), "Total for the period",
            values => values[1] as string == "Opening balance" || superseded.Contains(values),
            new Dictionary<int, object?> { [4] = debit, [5] = credit, [6] = Math.Abs(closing), [7] = Side(closing) });
        if (!cashBook) report.Note(sheet, "Dr (debit) balance: the party owes us.  Cr (credit) balance: we owe the party.");
        if (note != null) report.Note(sheet, note);
        report.Note(sheet, "This is a computer-generated statement. Please report any difference within 7 days.");
        // Only a real party statement goes on to the pending-bills sheet.
        if (party == null) return;
        // The credit-period schedule on its own sheet — the statement shows what happened; this is
        // what a follow-up needs, how much of it is not yet due and how far overdue the rest is.
        var settlements = Program.Services.GetRequiredService<SettlementService>();
        var due = new List<(string Kind, OutstandingRow Row)>();
        // Customers and parties of other types get their open sales; suppliers are skipped here.
        if (party.PartyType != PartyType.Supplier) due.AddRange(settlements.OutstandingOfParty(party.Id).Select(r => ("Sale", r)));
        // Suppliers and parties of other types get their open purchases, so a party that is
        // neither lists both kinds.
        if (party.PartyType != PartyType.Customer) due.AddRange(settlements.OutstandingPurchasesOfParty(party.Id).Select(r => ("Purchase", r)));
        // No open bills means no pending-bills sheet.
        if (due.Count == 0) return;
        // Today is read once so every bill is aged against the same day.
        var today = DateTime.Today;
        // Days run from the due date, or the bill date when there is none, to today, and are
        // clamped at 0. A bill due 10 days ago gives 10, and one due next week gives 0.
        int DaysOverdue(OutstandingRow r) => Math.Max(0, (int)(today - DueOf(r).Date).TotalDays);
        // Ranges are inclusive and sum the bills' open Balance. The four buckets 0, 1–30, 31–90
        // and 91+ cover every clamped value, so they add up to the sheet's total pending.
        decimal Over(int fromDays, int toDays) => due.Where(d => DaysOverdue(d.Row) >= fromDays && DaysOverdue(d.Row) <= toDays).Sum(d => d.Row.Balance);
        var pending = report.Sheet("Pending Bills", "Pending Bills", "Open on " + today.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), 8, new (string Label, string? Value)[] { ("Party", party.Name), ("Bills open", due.Count.ToString(CultureInfo.InvariantCulture)) });
        // The over-90 figure is emphasised only when it is above zero.
        report.Figures(pending,
            new ExcelReport.Figure("Not yet due", Over(0, 0), "Within credit days"),
            new ExcelReport.Figure("1–30 days overdue", Over(1, 30)),
            new ExcelReport.Figure("31–90 days overdue", Over(31, 90)),
            new ExcelReport.Figure("Over 90 days", Over(91, int.MaxValue), "Follow up first", Over(91, int.MaxValue) > 0));
        // Bills are sorted oldest first by bill date, and a missing due date is shown as the bill
        // date.
        report.Table(pending, new[]
        {
            new ExcelReport.Column("Bill No.", ExcelReport.Kind.Text), new ExcelReport.Column("Type", ExcelReport.Kind.Text),
            new ExcelReport.Column("Bill date", ExcelReport.Kind.Date), new ExcelReport.Column("Due date", ExcelReport.Kind.Date),
            new ExcelReport.Column("Days overdue", ExcelReport.Kind.Integer), new ExcelReport.Column("Bill amount (₹)", ExcelReport.Kind.Money, true),
            new ExcelReport.Column("Paid (₹)", ExcelReport.Kind.Money, true), new ExcelReport.Column("Balance (₹)", ExcelReport.Kind.Money, true)
        }, due.OrderBy(d => d.Row.Date).Select(d => new object?[] { d.Row.Number, d.Kind, d.Row.Date, DueOf(d.Row), DaysOverdue(d.Row), d.Row.Total, d.Row.Paid, d.Row.Balance }), "Total pending");
        report.Note(pending, "Sale = the party owes this bill to us. Purchase = we owe this bill to the party.");
    }

    internal static void Outstanding(IWin32Window owner, SettlementService settlements, bool receivable)
    {
        ExcelReport.Export(owner, OutstandingFile(receivable), report => WriteOutstanding(report, settlements, receivable));
    }

    /// <summary>
    /// The name uses the export day.
    /// </summary>
    internal static string OutstandingFile(bool receivable) => $"{(receivable ? "Outstanding Receivables" : "Outstanding Payables")} - {DateTime.Today:dd-MMM-yyyy}.xlsx";

    internal static void WriteOutstanding(ExcelReport report, SettlementService settlements, bool receivable)
    {
        // Receivables read open sales; payables read open purchases.
        var rows = receivable ? settlements.OutstandingSales() : settlements.OutstandingPurchases();
        var heading = receivable ? "Outstanding Receivables" : "Outstanding Payables";
        // Parties counts distinct party values among the open bills.
        var sheet = report.Sheet(receivable ? "Receivables" : "Payables", heading, "As on " + DateTime.Today.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), 9,
            new (string Label, string? Value)[] { ("Parties", rows.Select(r => r.Party).Distinct().Count().ToString(CultureInfo.InvariantCulture)), ("Open bills", rows.Count.ToString(CultureInfo.InvariantCulture)) });
        // Uses each row's own DaysOverdue, which is not clamped here. Starting the first bucket at
        // int.MinValue takes in any value of 0 or below, so the three buckets cover every integer
        // and add up to the total.
        decimal Over(int from, int to) => rows.Where(r => r.DaysOverdue >= from && r.DaysOverdue <= to).Sum(r => r.Balance);
        report.Figures(sheet,
            new ExcelReport.Figure(receivable ? "Total to collect" : "Total to pay", rows.Sum(r => r.Balance), Highlight: true),
            new ExcelReport.Figure("Not yet due", Over(int.MinValue, 0)),
            new ExcelReport.Figure("1–30 days overdue", Over(1, 30)),
            new ExcelReport.Figure("Over 30 days", Over(31, int.MaxValue), "Follow up first"));
        report.Table(sheet, new[]
        {
            new ExcelReport.Column("Bill No.", ExcelReport.Kind.Text), new ExcelReport.Column("Party", ExcelReport.Kind.Text),
            new ExcelReport.Column("Bill date", ExcelReport.Kind.Date), new ExcelReport.Column("Due date", ExcelReport.Kind.Date),
            new ExcelReport.Column("Bill amount (₹)", ExcelReport.Kind.Money, true), new ExcelReport.Column("Paid (₹)", ExcelReport.Kind.Money, true), new ExcelReport.Column("Balance (₹)", ExcelReport.Kind.Money, true),
            new ExcelReport.Column("Days overdue", ExcelReport.Kind.Integer), new ExcelReport.Column("Ageing", ExcelReport.Kind.Text)
        }, rows.Select(item => new object?[] { item.Number, item.Party, item.Date, item.DueDate, item.Total, item.Paid, item.Balance, item.DaysOverdue, item.Bucket }), "Total");
    }

    internal static void ExpenseOutstanding(IWin32Window owner, ExpenseService expenses)
    {
        ExcelReport.Export(owner, $"Outstanding Expenses - {DateTime.Today:dd-MMM-yyyy}.xlsx", report => WriteExpenseOutstanding(report, expenses));
    }

    internal static void WriteExpenseOutstanding(ExcelReport report, ExpenseService expenses)
    {
        // One row per expense that is not fully paid, written in the order the service returns
        // them.
        var rows = expenses.Outstanding();
        var sheet = report.Sheet("Expense Payables", "Outstanding Expenses", "As on " + DateTime.Today.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), 10);
        // The fifth argument true is passed for figures that are counts, as in the expiry report.
        report.Figures(sheet,
            new ExcelReport.Figure("Total to pay", rows.Sum(r => r.Balance), Highlight: true),
            new ExcelReport.Figure("Open expenses", rows.Count, "Not fully paid", false, true));
        // The GST credit column turns the ClaimInputTax flag into Yes or No.
        report.Table(sheet, new[]
        {
            new ExcelReport.Column("Expense No.", ExcelReport.Kind.Text), new ExcelReport.Column("Expense type", ExcelReport.Kind.Text), new ExcelReport.Column("Supplier", ExcelReport.Kind.Text),
            new ExcelReport.Column("Bill date", ExcelReport.Kind.Date), new ExcelReport.Column("Supplier bill", ExcelReport.Kind.Text), new ExcelReport.Column("Due date", ExcelReport.Kind.Date),
            new ExcelReport.Column("Total (₹)", ExcelReport.Kind.Money, true), new ExcelReport.Column("Paid (₹)", ExcelReport.Kind.Money, true), new ExcelReport.Column("Balance (₹)", ExcelReport.Kind.Money, true), new ExcelReport.Column("GST credit", ExcelReport.Kind.Text)
        }, rows.Select(item => new object?[] { item.Number, item.ExpenseType, item.Vendor, item.Date, item.BillNumber, item.DueDate, item.Total, item.Paid, item.Balance, item.ClaimInputTax ? "Yes" : "No" }), "Total");
    }

    internal static void OrderList(IWin32Window owner, PurchasePlanningService planning, int days)
    {
        ExcelReport.Export(owner, $"Order List - {days} days - {DateTime.Today:dd-MMM-yyyy}.xlsx", report => WriteOrderList(report, planning, days));
    }

    internal static void WriteOrderList(ExcelReport report, PurchasePlanningService planning, int days)
    {
        // days sets the sales window the suggestions are based on, and it also appears in the
        // title and a column heading.
        var rows = planning.Suggestions(days);
        var sheet = report.Sheet("Order List", "Order List", $"Based on sales in the last {days} days", 9,
            new (string Label, string? Value)[] { ("Items to order", rows.Count.ToString(CultureInfo.InvariantCulture)) });
        report.Table(sheet, new[]
        {
            new ExcelReport.Column("Item", ExcelReport.Kind.Text, Width: 34), new ExcelReport.Column("Stock", ExcelReport.Kind.Text), new ExcelReport.Column("Unit", ExcelReport.Kind.Text),
            new ExcelReport.Column("Reorder level", ExcelReport.Kind.Text), new ExcelReport.Column($"Sold ({days} days)", ExcelReport.Kind.Text), new ExcelReport.Column("Days left", ExcelReport.Kind.Integer),
            new ExcelReport.Column("Suggested order", ExcelReport.Kind.Text), new ExcelReport.Column("Last supplier", ExcelReport.Kind.Text), new ExcelReport.Column("Last rate (₹)", ExcelReport.Kind.Money)
        }, rows.Select(item => new object?[] { item.Item, item.StockText, item.OrderUnit, item.ReorderText, item.SoldText, item.DaysLeft < 999 ? item.DaysLeft : null, item.SuggestedText, item.Supplier, item.DisplayLastRate }), "Total");
    }

    internal static void Expiry(IWin32Window owner, BatchService batches, int days)
    {
        ExcelReport.Export(owner, $"Expiry Report - {days} days - {DateTime.Today:dd-MMM-yyyy}.xlsx", report => WriteExpiry(report, batches, days));
    }

    internal static void WriteExpiry(ExcelReport report, BatchService batches, int days)
    {
        // Rows cover batches already expired and those expiring within days.
        var rows = batches.ExpiryReport(days);
        var sheet = report.Sheet("Expiry Report", "Expiry Report", $"Expired, or expiring within {days} days", 7);
        // The expired count is emphasised only when at least one batch has expired.
        report.Figures(sheet,
            new ExcelReport.Figure("Expired batches", rows.Count(r => r.Expired), "Remove from sale", rows.Any(r => r.Expired), true),
            new ExcelReport.Figure("Expiring soon", rows.Count(r => !r.Expired), "Batches", false, true));
        report.Table(sheet, new[]
        {
            new ExcelReport.Column("Item", ExcelReport.Kind.Text, Width: 34), new ExcelReport.Column("Batch", ExcelReport.Kind.Text), new ExcelReport.Column("Expiry", ExcelReport.Kind.Date),
            new ExcelReport.Column("Days left", ExcelReport.Kind.Integer), new ExcelReport.Column("Quantity", ExcelReport.Kind.Text), new ExcelReport.Column("MRP (₹)", ExcelReport.Kind.Money),
            new ExcelReport.Column("Status", ExcelReport.Kind.Text)
        }, rows.Select(item => new object?[] { item.Item, item.BatchNumber, item.Expiry, item.DaysLeft, item.QuantityText, item.DisplayMrp, item.Expired ? "Expired" : "Expiring" }),
            "Total", values => values[6] as string == "Expired");
    }

    /// <summary>
    /// An opening row has no voucher type and the fixed voucher number text "Opening Balance".
    /// WriteAccountStatement uses this test to find the opening balance and to label that row.
    /// </summary>
    internal static bool IsOpeningBalance(LedgerStatementRow r) =>
        string.IsNullOrEmpty(r.VoucherType) && r.VoucherNumber == "Opening Balance";

    /// <summary>
    /// Positive balances are Dr and negative ones Cr. Anything within half a paisa of zero, such as
    /// -0.003, gives an empty string, which callers show as Nil or a blank side.
    /// </summary>
    internal static string Side(decimal v) => v > 0.005m ? "Dr" : v < -0.005m ? "Cr" : "";

    /// <summary>
    /// An unset due date (the default DateTime) falls back to the bill date, so such a bill is due
    /// on the day it was raised and ages from then.
    /// </summary>
    internal static DateTime DueOf(OutstandingRow r) => r.DueDate == default ? r.Date : r.DueDate;
}
