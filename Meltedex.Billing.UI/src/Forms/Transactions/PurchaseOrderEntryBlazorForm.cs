/*
 * Hosts the purchase order page in a maximized window. The page reports unsaved work through the
 * shared bridge, and StartAt points it at an order to change before it opens.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>PurchaseOrderEntry hosted in a maximized WinForms shell.</summary>
public sealed class PurchaseOrderEntryBlazorForm : Form, IDirtyAware
{
    private readonly BlazorHostBridge _bridge = new();

    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public PurchaseOrderEntryBlazorForm(IServiceProvider services)
    {
        Text = "Purchase Order";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        web.RootComponents.Add<PurchaseOrderEntry>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(web);
    }

    /// <summary>Opens on this order for editing; 0 opens a new order.</summary>
    public void StartAt(int id) => _bridge.StartAtRecord(id);
}
