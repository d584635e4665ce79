/*
 * Hosts a web-based voucher list in a maximized window and turns the page's export requests into a
 * totalled spreadsheet. One bridge object is handed to the page as its Host parameter and also
 * raises ExportRequested back to this form. OnExport takes the request's filter, date range and
 * search text and runs on the UI thread. It queries the matching vouchers and writes a workbook
 * with headline figures, a table with a total row and an optional note. StartAt lets callers open
 * the list at a given record through the same bridge, and Dispose detaches the export handler.
 */
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.UI.Forms.Transactions;

public sealed class VoucherListBlazorForm : Form
{
    private readonly VoucherService _vouchers;
    /// <summary>
    /// Shared with the page: the same instance is passed as the Host parameter, so page actions and
    /// StartAt calls meet here.
    /// </summary>
    private readonly BlazorHostBridge _bridge = new();
    public VoucherListBlazorForm(IServiceProvider services, VoucherService vouchers)
    {
        _vouchers = vouchers;
        Text = "Voucher List";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        web.RootComponents.Add<VoucherList>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(web);
        // Removed again in Dispose so the bridge holds no reference to a disposed form.
        _bridge.ExportRequested += OnExport;
    }

    /// <summary>
    /// Passes the record id, its kind and an optional date to the bridge for the page to act on.
    /// </summary>
    public void StartAt(int id, string kind, DateTime? date = null) => _bridge.StartAtRecord(id, kind, date);

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bridge.ExportRequested -= OnExport;
        base.Dispose(disposing);
    }

    /// <summary>Saves the list for the open page's filter, search and range as a totalled workbook.</summary>
    private void OnExport(SalesExportRequest req) => Ui(() =>
    {
        // Any filter other than All, Payment or Journal falls back to receipts, and every query is
        // capped at 100000 rows.
        var rows = req.Filter switch
        {
            "All" => _vouchers.SearchAll(req.From, req.To, req.Text, 100000),
            "Payment" => _vouchers.SearchPayments(req.From, req.To, req.Text, 100000),
            "Journal" => _vouchers.SearchJournals(req.From, req.To, req.Text, 100000),
            _ => _vouchers.SearchReceipts(req.From, req.To, req.Text, 100000)
        };
        // The title switch uses the same fallback as the query, so the file name, sheet heading
        // and data always describe the same voucher set.
        string title = req.Filter switch { "All" => "Vouchers", "Payment" => "Payments (Money Out)", "Journal" => "Journal Vouchers", _ => "Receipts (Money In)" };
        ExcelReport.Export(this, $"{title} - {req.From:dd-MMM-yyyy} to {req.To:dd-MMM-yyyy}.xlsx", report =>
        {
            bool allFilter = req.Filter == "All";
            // The Search line is given only when the search text is not blank; otherwise null is
            // passed for its value.
            var sheet = report.Sheet("Vouchers", title, $"{req.From:dd MMM yyyy} to {req.To:dd MMM yyyy}", allFilter ? 10 : 8, new[] { ("Search", string.IsNullOrWhiteSpace(req.Text) ? null : req.Text) });
            // Cancelled vouchers are counted across all types, but in the All view that count is
            // attached only to the Journals figure.
            int cancelled = rows.Count(v => v.Status == "Cancelled");
            // Totals skip cancelled rows; for example, receipts of 500 and 300 with the 300
            // cancelled give Money in 500 and a receipt count of 1.
            decimal Sum(string type) => rows.Where(v => v.Type == type && v.Status != "Cancelled").Sum(v => v.Amount);
            int Count(string type) => rows.Count(v => v.Type == type && v.Status != "Cancelled");
            if (allFilter)
            {
                // Net is receipts minus payments only, with journals kept out. For example,
                // receipts 800 and payments 300 give Net 500 whatever the journal total is.
                report.Figures(sheet,
                    new ExcelReport.Figure("Money in", Sum("Receipt"), ExcelReport.BillCountNote(Count("Receipt"), 0, "receipt"), false),
                    new ExcelReport.Figure("Money out", Sum("Payment"), ExcelReport.BillCountNote(Count("Payment"), 0, "payment"), false),
                    new ExcelReport.Figure("Net", Sum("Receipt") - Sum("Payment"), "Money in less money out", true),
                    new ExcelReport.Figure("Journals", Sum("Journal"), ExcelReport.BillCountNote(Count("Journal"), cancelled, "journal"), false));
                // The cancelled-row test below reads index 9, which is Status in this 10-column
                // layout, so reordering columns means updating that index.
                report.Table(sheet, new[]
                    {
                    new ExcelReport.Column("Type", ExcelReport.Kind.Text),
                    new ExcelReport.Column("No.", ExcelReport.Kind.Text),
                    new ExcelReport.Column("Date", ExcelReport.Kind.Date),
                    new ExcelReport.Column("Cash / bank account", ExcelReport.Kind.Text, Width: 26),
                    new ExcelReport.Column("Party / account", ExcelReport.Kind.Text, Width: 30),
                    new ExcelReport.Column("Money in (₹)", ExcelReport.Kind.Money, Total: true),
                    new ExcelReport.Column("Money out (₹)", ExcelReport.Kind.Money, Total: true),
                    new ExcelReport.Column("Journal (₹)", ExcelReport.Kind.Money, Total: true),
                    new ExcelReport.Column("Note", ExcelReport.Kind.Text, Width: 30),
                    new ExcelReport.Column("Status", ExcelReport.Kind.Text),
                    },
                    rows.Select(v =>
                    {
                        // A cancelled row shows 0 and every other row shows its amount. The two
                        // columns that don't match the row's type get null, so each row fills only
                        // its own money column.
                        decimal? live = v.Status != "Cancelled" ? v.Amount : 0;
                        return new object?[] { v.Type, v.Number, v.Date, v.Account, v.Against, v.Type == "Receipt" ? live : null, v.Type == "Payment" ? live : null, v.Type == "Journal" ? live : null, v.Note, v.Status };
                    }),
                    "Total", line => line[9] as string == "Cancelled");
            }
            else
            {
                // Figures use only uncancelled rows, while the table below still lists every row.
                var live = rows.Where(v => v.Status != "Cancelled").ToList();
                // DefaultIfEmpty(0) and the count check keep an empty list at 0 instead of
                // throwing. Amounts of 100, 50 and 25 give Largest 100 and Average 58.33.
                report.Figures(sheet,
                    new ExcelReport.Figure("Total", live.Sum(v => v.Amount), ExcelReport.BillCountNote(live.Count, cancelled, "voucher"), true),
                    new ExcelReport.Figure("Largest", live.Select(v => v.Amount).DefaultIfEmpty(0).Max()),
                    new ExcelReport.Figure("Average", live.Count == 0 ? 0 : Math.Round(live.Average(v => v.Amount), 2)));
                // For journals the third column is headed Lines, and the cancelled-row test reads
                // index 6, the Status column here.
                report.Table(sheet, new[]
                    {
                    new ExcelReport.Column("No.", ExcelReport.Kind.Text),
                    new ExcelReport.Column("Date", ExcelReport.Kind.Date),
                    new ExcelReport.Column(req.Filter == "Journal" ? "Lines" : "Cash / bank account", ExcelReport.Kind.Text, Width: 26),
                    new ExcelReport.Column("Party / account", ExcelReport.Kind.Text, Width: 30),
                    new ExcelReport.Column("Amount (₹)", ExcelReport.Kind.Money, Total: true),
                    new ExcelReport.Column("Note", ExcelReport.Kind.Text, Width: 34),
                    new ExcelReport.Column("Status", ExcelReport.Kind.Text),
                    },
                    rows.Select(v => new object?[] { v.Number, v.Date, v.Account, v.Against, v.Status != "Cancelled" ? v.Amount : 0, v.Note, v.Status }),
                    "Total", line => line[6] as string == "Cancelled");
            }
            // Added only when at least one cancelled voucher is in the range.
            if (cancelled > 0) report.Note(sheet, "Cancelled vouchers are listed at zero and are not in any total.");
        });
    });

    private void Ui(Action action)
    {
        // Runs the action directly on the UI thread; from any other thread it is queued with
        // BeginInvoke and the caller does not wait.
        if (InvokeRequired) BeginInvoke(action); else action();
    }
}
