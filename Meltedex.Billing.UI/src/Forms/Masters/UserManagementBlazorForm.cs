/*
 * Shows the UserManagement web page in a maximized form. Navigation keys from the page are passed
 * on to whatever the owner assigns to Navigate.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Masters;

public sealed class UserManagementBlazorForm : Form, IDirtyAware
{
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public Action<string>? Navigate { get; set; }

    private readonly BlazorHostBridge _bridge = new();

    public UserManagementBlazorForm(IServiceProvider services)
    {
        // The lambda reads Navigate each time it runs, so a handler set after construction still
        // works; with none set, keys are ignored.
        _bridge.NavigateRequested += key => Navigate?.Invoke(key);

        Text = "Users";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var view = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        view.RootComponents.Add<UserManagement>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(view);
    }
}
