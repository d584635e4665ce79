/*
 * Shows the Permissions web page in a maximized form, with a bridge passed as its Host. No bridge
 * callbacks are set here, so the form only reports the unsaved-changes state that the bridge
 * holds.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Masters;

public sealed class PermissionsBlazorForm : Form, IDirtyAware
{
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;
    private readonly BlazorHostBridge _bridge = new();

    public PermissionsBlazorForm(IServiceProvider services)
    {
        Text = "Permissions";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var view = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        view.RootComponents.Add<Permissions>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(view);
    }
}
