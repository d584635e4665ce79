/*
 * Hosts the Backup & Tools page (ToolsHub) in a maximized window. Every card on the page runs
 * through the one ToolsActions instance handed to the page, which this form binds to the window it
 * sits in, so the actions' dialogs open over the shell. NavigationPreferenceChanged passes the
 * shell's refresh on to those actions.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms;

public sealed class ToolsBlazorForm : Form
{
    private readonly ToolsActions _actions;

    public Action? NavigationPreferenceChanged
    {
        get => _actions.NavigationPreferenceChanged;
        set => _actions.NavigationPreferenceChanged = value;
    }

    public ToolsBlazorForm(IServiceProvider services, ToolsActions actions)
    {
        _actions = actions;
        Text = "Backup & Tools"; StartPosition = FormStartPosition.CenterParent; WindowState = FormWindowState.Maximized;
        // Embedded in the shell, the window that owns the dialogs is the shell itself.
        _actions.Bind(() => IsDisposed ? null : TopLevelControl as Form ?? this);
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        web.RootComponents.Add<ToolsHub>("#app", new Dictionary<string, object?> { ["Actions"] = _actions });
        Controls.Add(web);
    }
}
