/*
 * Hosts the bulk item entry view and lets it open two desktop dialogs: the item entry lists screen
 * and the opening stock count. The view reports unsaved edits through the bridge, and this form
 * exposes them through IDirtyAware.
 */
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using System.Collections.Generic;
using System;
using System.Windows.Forms;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Common;

namespace Meltedex.Billing.UI.Forms.Masters;

public sealed class BulkItemEntryBlazorForm : Form, IDirtyAware
{
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    private readonly BlazorHostBridge _bridge = new();

    public BulkItemEntryBlazorForm(IServiceProvider services)
    {
        Text = "Bulk Item Entry";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BlazorWebView host = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        host.RootComponents.Add<BulkItemEntry>(
            "#app",
            new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(host);

        // The view supplies afterClose, and it is called only once the lists dialog has closed, so
        // the view resumes after that screen is done.
        _bridge.OpenItemEntryLists = afterClose => BeginInvoke(new Action(() =>
        {
            using ItemEntryListsBlazorForm form =
                services.GetRequiredService<
                    ItemEntryListsBlazorForm>();
            form.ShowDialog(this);
            afterClose();
        }));
        _bridge.NavigateRequested += key =>
        {
            // Only the opening stock count key is handled; every other navigation key is ignored.
            if (!key.Equals("stockcount-opening",
                StringComparison.OrdinalIgnoreCase))
            { return; }
            // Queued with BeginInvoke so the bridge callback returns before the modal dialog
            // blocks.
            BeginInvoke(new Action(() =>
            {
                using Transactions.StockCountBlazorForm form =
                    services.GetRequiredService<
                        Transactions.StockCountBlazorForm>();
                form.StartOpeningStock();
                form.ShowDialog(this);
            }));
        };
    }
}
