/*
 * Hosts the stock expiry Blazor component, exports expiring batches to Excel, and opens a stock
 * adjustment dialog for a batch the component picks. Both bridge events are hooked in the
 * constructor and unhooked on dispose. After the dialog closes, the component is told to reload so
 * the list reflects the adjustment.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Forms.Reports;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.UI.Forms.Reports;

public sealed class ExpiryReportBlazorForm : Form
{
    private readonly BatchService _batches;
    private readonly BlazorHostBridge _bridge = new();

    public ExpiryReportBlazorForm(IServiceProvider services, BatchService batches)
    {
        _batches = batches;
        Text = "Expiry Report"; StartPosition = FormStartPosition.CenterScreen; WindowState = FormWindowState.Maximized;
        BlazorWebView view = new() { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        view.RootComponents.Add<ExpiryReport>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(view);
        _bridge.ExportRequested += OnExport;
        _bridge.StockAdjustmentRequested += OnStockAdjustment;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _bridge.ExportRequested -= OnExport; _bridge.StockAdjustmentRequested -= OnStockAdjustment; }
        base.Dispose(disposing);
    }

    private void OnExport(SalesExportRequest request)
    {
        Ui(() =>
        {
            // The request's Text holds the look-ahead in days. "30" gives 30, "1000" is clamped to
            // 365, "0" rises to 1, and non-numeric text uses 90.
            int days = int.TryParse(request.Text, out int parsed) ? Math.Clamp(parsed, 1, 365) : 90;
            OperationalReportExcel.Expiry(this, _batches, days);
        });
    }

    private void OnStockAdjustment(StockAdjustmentPrefill request)
    {
        BeginInvoke(new Action(() =>
        {
            using Meltedex.Billing.UI.Forms.Transactions.StockAdjustBlazorForm form = Program.Services.GetRequiredService<Meltedex.Billing.UI.Forms.Transactions.StockAdjustBlazorForm>();
            form.StartFor(request);
            form.ShowDialog(this);
            // Runs after ShowDialog returns whatever its result, so the list reloads even when the
            // adjustment is cancelled.
            _bridge.RaiseReload();
        }));
    }

    private void Ui(Action action) { if (InvokeRequired) BeginInvoke(action); else action(); }
}
