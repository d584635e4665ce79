/*
 * Hosts the preferences page maximized. NavigationPreferenceChanged reads and writes the Saved
 * entry of the parameter dictionary given to that page.
 */
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms.Tools;

using Microsoft.AspNetCore.Components.WebView.WindowsForms;

public sealed class ApplicationPreferencesBlazorForm : Form
{
    private readonly Dictionary<string, object?> _parameters;
    public Action? NavigationPreferenceChanged { get => (Action?)_parameters["Saved"]; set => _parameters["Saved"] = value; }
    public ApplicationPreferencesBlazorForm(IServiceProvider services)
    {
        Text = "Application Preferences"; StartPosition = FormStartPosition.CenterParent; WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        // The Saved key is created up front, so the getter's indexer finds it before any handler
        // is set.
        _parameters = new Dictionary<string, object?> { ["Saved"] = null };
        web.RootComponents.Add<ApplicationPreferences>("#app", _parameters);
        Controls.Add(web);
    }
}
