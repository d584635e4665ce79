/*
 * Hosts the day book Blazor component and serves three requests it raises through the bridge:
 * Excel export, opening a record and printing a sale as an A4 invoice. The handlers are subscribed
 * in the constructor and removed on dispose. Opening and printing are posted to the UI thread and
 * passed to the settable OpenRecord and PrintSale actions, so the owner decides how records open
 * and can replace how sales print.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>Blazor Day Book.</summary>
public sealed class DayBookBlazorForm : Form
{
    private readonly ReportService _reports;
    private readonly InvoiceService _invoices;
    private readonly AppSession _session;

    /// <summary>
    /// Set by the owner; while it is null, open-record requests do nothing.
    /// </summary>
    public Action<string, DocumentTarget>? OpenRecord { get; set; }
    public Action<int> PrintSale { get; set; }
    private readonly BlazorHostBridge _bridge = new();

    public DayBookBlazorForm(IServiceProvider services, ReportService reports, InvoiceService invoices, AppSession session)
    {
        _reports = reports;
        _invoices = invoices;
        _session = session;
        // The default print action builds and opens the invoice PDF locally; assigning PrintSale
        // later replaces it for every print request.
        PrintSale = PrintA4;
        Text = "Day Book"; StartPosition = FormStartPosition.CenterScreen; WindowState = FormWindowState.Maximized;
        BlazorWebView view = new() { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        view.RootComponents.Add<DayBook>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(view);
        _bridge.ExportRequested += OnExport;
        _bridge.OpenRecordRequested += OnOpenRecord;
        _bridge.PrintA4Requested += OnPrint;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ExportRequested -= OnExport;
            _bridge.OpenRecordRequested -= OnOpenRecord;
            _bridge.PrintA4Requested -= OnPrint;
        }
        base.Dispose(disposing);
    }

    private void OnOpenRecord(string key, DocumentTarget target)
    {
        BeginInvoke(new Action(() => OpenRecord?.Invoke(key, target)));
    }

    private void OnPrint(int saleId)
    {
        BeginInvoke(new Action(() => PrintSale.Invoke(saleId)));
    }

    private void PrintA4(int saleId)
    {
        SalesInvoice? invoice = _invoices.GetSalesInvoice(saleId);
        // Returns quietly, with no message, when the sale is not found or no company is selected.
        if (invoice is null || _session.CurrentCompany is null) return;
        try { InvoicePdf.GenerateAndOpen(invoice, _session.CurrentCompany, false); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Invoice printing failed"), "Problem"); }
    }

    private void OnExport(SalesExportRequest request)
    {
        Ui(() =>
        {
            // An empty or unrecognised filter name exports with DayBookFilter.All instead of
            // failing. The parse is case-sensitive and also accepts numeric text.
            DayBookFilter filter = Enum.TryParse(request.Filter, out DayBookFilter parsed) ? parsed : DayBookFilter.All;
            OperationalReportExcel.DayBook(this, _reports, request.From, request.To, filter, request.Text);
        });
    }
    private void Ui(Action action) { if (InvokeRequired) BeginInvoke(action); else action(); }
}
