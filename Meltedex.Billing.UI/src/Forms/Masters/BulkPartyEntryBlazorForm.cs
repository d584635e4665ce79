/*
 * Hosts the bulk party entry view in a maximised window, with no desktop-side requests connected.
 * The view's only link is the bridge, whose unsaved-changes flag is exposed through IDirtyAware.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Common;

namespace Meltedex.Billing.UI.Forms.Masters;

public sealed class BulkPartyEntryBlazorForm : Form, IDirtyAware
{
    /// <summary>
    /// Read from the bridge on each access, so it always reflects the view's current state.
    /// </summary>
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    private readonly BlazorHostBridge _bridge = new();

    public BulkPartyEntryBlazorForm(IServiceProvider services)
    {
        Text = "Bulk Party Entry";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BlazorWebView host = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        host.RootComponents.Add<BulkPartyEntry>(
            "#app",
            new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(host);
    }
}
