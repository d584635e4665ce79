/*
 * Hosts the ProfitLoss Blazor component in a maximized window and turns its export request into a
 * profit-and-loss Excel export on the UI thread. The component receives the bridge as its Host
 * parameter. The single export handler is subscribed in the constructor and removed in Dispose.
 */
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>Profit &amp; loss for any period (Blazor).</summary>
public sealed class ProfitLossBlazorForm : Form
{
    private readonly ReportService _reports;
    private readonly BlazorHostBridge _bridge = new();

    public ProfitLossBlazorForm(IServiceProvider services, ReportService reports)
    {
        _reports       = reports;
        Text           = "Profit & Loss";
        StartPosition  = FormStartPosition.CenterScreen;
        WindowState    = FormWindowState.Maximized;

        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        web.RootComponents.Add<ProfitLoss>("#app", new Dictionary<string, object?> { { "Host", _bridge } });
        Controls.Add(web);

        _bridge.ExportRequested += OnExport;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bridge.ExportRequested -= OnExport;
        base.Dispose(disposing);
    }

    /// <summary>
    /// Only the request's To date is passed to the export; no other request field is read here.
    /// </summary>
    private void OnExport(SalesExportRequest req) => Ui(() => FinancialReportExcel.ProfitLoss(this, _reports, req.To));

    private void Ui(Action action)
    {
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }
}
