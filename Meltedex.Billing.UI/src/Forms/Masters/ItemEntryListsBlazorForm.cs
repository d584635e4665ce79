/*
 * Opens a maximized window whose whole client area is a BlazorWebView. It renders the
 * ItemEntryLists component into the "#app" element of the bundled index.html page and resolves the
 * component's dependencies from the supplied service provider.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Masters;

/// <summary>
/// Host for the item entry lists screen.
/// </summary>
public sealed class ItemEntryListsBlazorForm : System.Windows.Forms.Form
{
    public ItemEntryListsBlazorForm(IServiceProvider services)
    {
        Text = "Item Entry Lists";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        BlazorWebView web = new()
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            HostPage = @"wwwroot\index.html",
            Services = services
        };
        web.RootComponents.Add<ItemEntryLists>("#app");
        Controls.Add(web);
        BlazorDialogEscape.Enable(web, this);
    }
}
