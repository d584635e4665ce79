/*
 * Hosts the web-based opening stock entry and physical stock count in a maximized window. Three
 * start methods pick opening stock, physical count or a guided plan through the shared bridge.
 * Besides the bridge, the form listens for raw WebView2 messages and closes itself when the page
 * sends a set message while the form is shown modally.
 */
namespace Meltedex.Billing.UI.Forms.Transactions;

using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Web.WebView2.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

/// <summary>
/// Small WinForms host for the Blazor stock entry and physical stock count.
/// </summary>
public sealed class StockCountBlazorForm : Form, IDirtyAware
{
    private readonly BlazorHostBridge _bridge = new();

    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public StockCountBlazorForm(IServiceProvider services)
    {
        Text = "Stock Entry & Count";
        WindowState = System.Windows.Forms.FormWindowState.Maximized;

        var blazor = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services,
        };
        blazor.RootComponents.Add<StockCountEntry>(
            "#app",
            new Dictionary<string, object?> { ["Host"] = _bridge });

        Controls.Add(blazor);
        // The core WebView exists only after initialization completes, so the message handler is
        // attached there. If initialization fails, no handler is added and the page cannot close
        // the form.
        blazor.WebView.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) return;
            blazor.WebView.CoreWebView2.WebMessageReceived += (_, m) =>
            {
                // Only this exact string closes the form, and only when it was opened with
                // ShowDialog. Close is queued so it runs after the message handler returns.
                if (m.TryGetWebMessageAsString() == "dalrovio:exit-fullwindow"
                    && Modal)
                    BeginInvoke(Close);
            };
        };
    }

    public void StartOpeningStock() => _bridge.StartStockEntry(StockEntryMode.OpeningStock);

    public void StartPhysicalCount() => _bridge.StartStockEntry(StockEntryMode.PhysicalStockCount);

    public void StartGuided(StockUpdateGuidePlan plan) => _bridge.StartStockGuide(plan);
}
