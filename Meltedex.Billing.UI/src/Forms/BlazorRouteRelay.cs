/*
 * Relays a screen page's request for another screen to the shell. A page posts an object message
 * whose "type" names the screen: "quote" opens the sales order and quotation screen (on the order
 * its "id" names, when given) and "compare-prices" the stock ledger of the item its "itemCode"
 * names, where the item's rates can be compared bill by bill. Each opens as a dialog over the page's
 * window and is closed before the relay returns; a message of any other type is left alone.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Meltedex.Billing.UI.Forms.Reports;
using Meltedex.Billing.UI.Forms.Transactions;

namespace Meltedex.Billing.UI.Forms;

internal static class BlazorRouteRelay
{
    public static Task<bool> TryHandleQuoteMessageAsync(IServiceProvider services, Form owner, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!TryRead(e, "quote", out var message)) return Task.FromResult(false);
        using var screen = services.GetRequiredService<SalesOrderBlazorForm>();
        if (message.TryGetProperty("id", out var id) && id.TryGetInt32(out var orderId)) screen.StartAt(orderId);
        ShowOver(owner, screen);
        return Task.FromResult(true);
    }

    public static Task<bool> TryHandleComparePricesAsync(IServiceProvider services, Form owner, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!TryRead(e, "compare-prices", out var message)) return Task.FromResult(false);
        using var screen = services.GetRequiredService<StockLedgerBlazorForm>();
        if (message.TryGetProperty("itemCode", out var code) && code.ValueKind == JsonValueKind.String
            && code.GetString() is { Length: > 0 } itemCode)
            screen.SelectItem(itemCode);
        ShowOver(owner, screen);
        return Task.FromResult(true);
    }

    /// <summary>True for an object message whose "type" is the given one; the message is cloned out.</summary>
    private static bool TryRead(CoreWebView2WebMessageReceivedEventArgs e, string type, out JsonElement message)
    {
        message = default;
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("type", out var kind)
            || kind.ValueKind != JsonValueKind.String
            || kind.GetString() != type)
            return false;
        message = doc.RootElement.Clone();
        return true;
    }

    private static void ShowOver(Form owner, Form screen)
    {
        screen.StartPosition = FormStartPosition.CenterParent;
        screen.WindowState = FormWindowState.Normal;
        screen.Size = new Size(1100, 720);
        screen.ShowDialog(owner.TopLevelControl as Form ?? owner);
    }
}
