/*
 * Hosts the PurchasePlan Blazor component in a maximized window with BlazorDialogEscape enabled,
 * and serves two bridge requests: the order-list export and bulk purchase entry. Export runs
 * through Ui. Bulk purchase is queued with BeginInvoke, shows the entry window modally, and then
 * tells the component through the bridge to reload. Both handlers are removed in Dispose.
 */
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Transactions;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>Order list (Blazor). The Reports tab's text box is the look-ahead
/// window in days (1–365, default 30) for the PO export.</summary>
public sealed class PurchasePlanBlazorForm : Form
{
    private readonly PurchasePlanningService _planning;
    private readonly BlazorHostBridge _bridge = new();

    public PurchasePlanBlazorForm(IServiceProvider services, PurchasePlanningService planning)
    {
        _planning      = planning;
        Text           = "Order List";
        StartPosition  = FormStartPosition.CenterScreen;
        WindowState    = FormWindowState.Maximized;

        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        web.RootComponents.Add<PurchasePlan>("#app", new Dictionary<string, object?> { { "Host", _bridge } });
        Controls.Add(web);
        BlazorDialogEscape.Enable(web, this);
        _bridge.ExportRequested      += OnExport;
        _bridge.BulkPurchaseRequested += OnBulkPurchase;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ExportRequested        -= OnExport;
            _bridge.BulkPurchaseRequested  -= OnBulkPurchase;
        }
        base.Dispose(disposing);
    }

    private void OnExport(SalesExportRequest request) => Ui(() =>
    {
        // Example: "90" gives 90 days, "0" is clamped to 1, "500" is clamped to 365, and empty or
        // non-numeric text falls back to 30.
        var days = int.TryParse(request.Text, out var d) ? Math.Clamp(d, 1, 365) : 30;
        OperationalReportExcel.OrderList(this, _planning, days);
    });

    /// <summary>A vendor group's "Create purchase" — open the bulk purchase entry
    /// (several lines, one submission), then refresh the queue.</summary>
    private void OnBulkPurchase(BulkPurchasePrefill request) => BeginInvoke(new Action(() =>
    {
        using var f = Program.Services.GetRequiredService<BulkPurchaseEntryBlazorForm>();
        f.StartFor(request);
        f.ShowDialog(this);
        // RaiseReload runs only after ShowDialog returns, so the queue refreshes once the entry
        // window closes, whether or not anything was saved.
        _bridge.RaiseReload();
    }));

    private void Ui(Action action)
    {
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }
}
