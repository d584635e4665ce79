/*
 * Fills a maximized window with the message-history Blazor component and gives it a fresh host
 * bridge. The form keeps no reference to the bridge, so nothing on the desktop side drives it
 * afterwards.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms.Tools;

public sealed class WhatsAppOutboxBlazorForm : Form
{
    public WhatsAppOutboxBlazorForm(IServiceProvider services)
    {
        Text = "Message History";
        WindowState = FormWindowState.Maximized;
        BlazorHostBridge bridge = new();
        BlazorWebView web = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        web.RootComponents.Add<WhatsAppOutbox>("#app", new Dictionary<string, object?>
        {
            ["Host"] = bridge
        });
        Controls.Add(web);
    }
}
