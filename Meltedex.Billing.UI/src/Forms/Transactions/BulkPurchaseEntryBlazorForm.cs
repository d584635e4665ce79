/*
 * Hosts the bulk purchase Razor component in a maximized window, with a shared bridge object as
 * its only link to the form. The form reads unsaved-change state through the bridge and starts
 * entries through it. The bridge calls back into the form to open the item master dialog.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Masters;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>BulkPurchaseEntry.razor hosted in a maximized WinForms shell.</summary>
public sealed class BulkPurchaseEntryBlazorForm : Form, IDirtyAware
{
    private readonly BlazorHostBridge _bridge = new();

    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public BulkPurchaseEntryBlazorForm(IServiceProvider services)
    {
        Text = "Bulk Purchase Entry";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var web = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };

        // The same bridge instance is passed as the component's Host parameter.
        web.RootComponents.Add<BulkPurchaseEntry>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(web);

        // "Add New Item" opens the Item Master window modally over this entry screen, started with
        // the given name; the callback runs once it closes.
        _bridge.OpenNewItemEntry = (name, afterClose) =>
        {
            // BeginInvoke defers the modal dialog to the UI message loop instead of opening it
            // inside the component's callback.
            BeginInvoke(new Action(() =>
            {
                using var form = services.GetRequiredService<ItemMasterBlazorForm>();
                form.EnableModalEscapeClose();
                form.StartNewItem(name);
                form.ShowDialog(this);
                // This runs only after the item dialog closes, so the caller can react to any
                // newly created item.
                afterClose();
            }));
        };
    }

    /// <summary>Starts the bulk purchase entry with the given prefill.</summary>
    public void StartFor(BulkPurchasePrefill request)
    {
        // StartFor only forwards the request to the bridge for the component to act on.
        _bridge.StartBulkPurchase(request);
    }

    protected override void Dispose(bool disposing)
    {
        // Don't let the bridge's action keep referencing this disposed form.
        if (disposing) _bridge.OpenNewItemEntry = null;
        base.Dispose(disposing);
    }
}
