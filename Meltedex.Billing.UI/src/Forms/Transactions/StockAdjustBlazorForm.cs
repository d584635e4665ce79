/*
 * Hosts the web-based stock adjustment entry in a maximized window and has no desktop actions of
 * its own. StartFor takes the item, batch, reason and clear-stock choice from a prefill request
 * and passes them to the bridge, so the entry opens pre-filled.
 */
namespace Meltedex.Billing.UI.Forms.Transactions;

using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

/// <summary>Small wrapper the Stock Adjustment entry opens in.</summary>
public sealed class StockAdjustBlazorForm : Form, IDirtyAware
{
    /// <summary>
    /// Shared with the page as its Host parameter; the prefill in StartFor and the unsaved-edit
    /// state both travel through it.
    /// </summary>
    private readonly BlazorHostBridge _bridge = new();

    /// <summary>
    /// Callers that check IDirtyAware read the page's unsaved-edit flag through the bridge.
    /// </summary>
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public StockAdjustBlazorForm(IServiceProvider services)
    {
        Text = "Stock Adjustment";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var blazor = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services,
        };
        blazor.RootComponents.Add<StockAdjust>("#app", new Dictionary<string, object?>
        {
            ["Host"] = _bridge,
        });
        Controls.Add(blazor);
        BlazorDialogEscape.Enable(blazor, this);
    }

    /// <summary>Pre-fills Reason/direction (and optionally Qty) for a stock
    /// correction launched from a stock report. Remains fully editable.</summary>
    public void StartFor(StockAdjustmentPrefill request)
        => _bridge.StartStockAdjustment(request.ItemId, request.BatchId, request.Reason, request.ClearStock);
}
