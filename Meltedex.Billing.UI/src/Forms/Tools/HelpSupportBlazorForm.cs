/*
 * Hosts the help and support page in a maximized window.
 */
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms.Tools;

using Microsoft.AspNetCore.Components.WebView.WindowsForms;

public sealed class HelpSupportBlazorForm : Form
{
    public HelpSupportBlazorForm(IServiceProvider services)
    {
        Text = "Help & Support"; StartPosition = FormStartPosition.CenterParent; WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        // The page is added with no parameters.
        web.RootComponents.Add<HelpSupport>("#app", null);
        Controls.Add(web);
    }
}
