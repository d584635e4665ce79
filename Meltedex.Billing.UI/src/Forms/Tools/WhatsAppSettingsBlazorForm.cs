/*
 * Hosts the transaction-message settings component in a maximized window and keeps the host bridge
 * it shares with that component.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.UI;
using Meltedex.Billing.UI.Blazor;

namespace Meltedex.Billing.UI.Forms.Tools;

public sealed class WhatsAppSettingsBlazorForm : Form
{
    private readonly BlazorHostBridge _bridge;

    public WhatsAppSettingsBlazorForm(IServiceProvider services)
    {
        Text = "Transaction Messages";
        WindowState = FormWindowState.Maximized;
        _bridge = new BlazorHostBridge();
        BlazorWebView web = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        web.RootComponents.Add<WhatsAppSettings>("#app", new Dictionary<string, object?>
        {
            ["Host"] = _bridge
        });
        Controls.Add(web);
    }

    /// <summary>
    /// Reaches the component only through the bridge handed to it at construction, asking it to
    /// start the message history.
    /// </summary>
    public void OpenHistory()
    {
        _bridge.StartTransactionMessageHistory();
    }
}
