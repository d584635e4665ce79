/*
 * Hosts the Blazor production entry component in a maximized window, with a BlazorHostBridge as
 * its only link to the host. Nothing is wired on the bridge here; the form only passes the
 * bridge's unsaved-changes flag on to its owner.
 */
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Transactions;
/// <summary>Daily production form, under Transactions. Pure host —
/// uses no services of its own.</summary>
public sealed class ProductionBlazorForm : Form, IDirtyAware
{
    private readonly BlazorHostBridge _bridge = new();
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public ProductionBlazorForm(IServiceProvider services)
    {
        Text = "Production";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var web = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services,
        };
        // The dictionary key must equal the component's Host parameter name.
        web.RootComponents.Add<ProductionEntry>("#app", new Dictionary<string, object?> { [nameof(ProductionEntry.Host)] = _bridge });
        Controls.Add(web);
    }
}
