/*
 * Hosts the GST Summary Blazor component full-screen and routes its export requests to the shared
 * GST file writers. The component receives a bridge as its Host parameter, and the bridge's export
 * callback is set before the component is added. OnExport then reports back whether a file was
 * saved.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms.Reports;

public sealed class GstSummaryBlazorForm : Form
{
    private readonly ReportService _reports;
    private readonly BlazorHostBridge _bridge = new();

    public GstSummaryBlazorForm(IServiceProvider services, ReportService reports)
    {
        _reports = reports;
        Text = "GST Summary";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var webView = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };

        _bridge.ExportWithResult = OnExport;
        webView.RootComponents.Add<GstSummary>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(webView);
    }

    /// <summary>
    /// Unknown filter keys return false without opening any dialog.
    /// </summary>
    private bool OnExport(SalesExportRequest request) => request.Filter switch
    {
        "gst-summary-xlsx" => GstReportFiles.SaveSummary(this, _reports, request.From, request.To),
        "gst-summary-json" => GstReportFiles.SaveGstr1Json(this, _reports, request.From, request.To),
        _ => false
    };
}
