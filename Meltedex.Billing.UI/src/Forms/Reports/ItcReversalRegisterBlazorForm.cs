/*
 * Shows the ITC Reversal Register Blazor component maximised in a WebView using the app's
 * services; unlike the GST summary form, it passes no parameters and handles no exports.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms.Reports;

public sealed class ItcReversalRegisterBlazorForm : Form
{
    public ItcReversalRegisterBlazorForm(IServiceProvider services)
    {
        Text = "ITC Reversal Register";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var webView = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        webView.RootComponents.Add<ItcReversalRegister>("#app");
        Controls.Add(webView);
    }
}
