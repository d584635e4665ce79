/*
 * Hosts the balance sheet Blazor component in a maximized form and exports the sheet to Excel when
 * the component asks. The bridge is passed to the component as its Host. Its ExportRequested event
 * is wired in the constructor and unwired on dispose.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>Blazor Balance Sheet.</summary>
public sealed class BalanceSheetBlazorForm : Form
{
    private readonly ReportService _reports;
    private readonly BlazorHostBridge _bridge = new();

    public BalanceSheetBlazorForm(IServiceProvider services, ReportService reports)
    {
        _reports = reports;
        Text = "Balance Sheet"; StartPosition = FormStartPosition.CenterScreen; WindowState = FormWindowState.Maximized;
        BlazorWebView view = new() { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        view.RootComponents.Add<BalanceSheet>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(view);
        _bridge.ExportRequested += OnExport;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bridge.ExportRequested -= OnExport; base.Dispose(disposing);
    }
    /// <summary>
    /// Only the request's To date is used, as the as-on date of the sheet; From and the other
    /// request fields are ignored.
    /// </summary>
    private void OnExport(SalesExportRequest req) =>
        Ui(() => FinancialReportExcel.BalanceSheet(this, _reports, req.To));
    private void Ui(Action action) { if (InvokeRequired) BeginInvoke(action); else action(); }
}
