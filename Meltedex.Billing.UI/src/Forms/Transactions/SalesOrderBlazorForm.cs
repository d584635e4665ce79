/*
 * Hosts the web-based sales order and quotation entry in a maximized window. Its only desktop
 * action is sending a document as a message. The page raises the request on the shared bridge, and
 * the form runs the send and shows the outcome as toasts. The handler is hooked in the constructor
 * and removed in Dispose, and StartAt asks the page to open at a given record.
 */
namespace Meltedex.Billing.UI.Forms.Transactions;

using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Core;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

/// <summary>
/// Small wrapper the Sales Order / Quotation maintenance entry opens in.
/// </summary>
public sealed class SalesOrderBlazorForm : Form, IDirtyAware
{
    private readonly TransactionMessageSender _messageSender;
    private readonly BlazorHostBridge _bridge = new();

    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public SalesOrderBlazorForm(IServiceProvider services, TransactionMessageSender messageSender)
    {
        _messageSender = messageSender;
        Text = "Sales Order / Quotation";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var blazor = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services,
        };
        blazor.RootComponents.Add<OrderEntry>("#app", new Dictionary<string, object?>
        {
            ["Host"] = _bridge,
        });
        Controls.Add(blazor);
        BlazorDialogEscape.Enable(blazor, this);
        _bridge.TransactionMessageRequested += SendMessage;
    }

    public void StartAt(int id) => _bridge.StartAtRecord(id);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.TransactionMessageRequested -= SendMessage;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// The send is queued on the UI thread and awaited there. A sending toast shows while it runs,
    /// followed by a toast with the result, both on this form.
    /// </summary>
    private void SendMessage(WhatsAppDocumentType type, int id) => BeginInvoke(async () =>
    {
        var result = await _messageSender.SendAsync(
            type,
            id,
            onSending: () => UiKit.TransactionSendingToast(this));
        UiKit.TransactionToast(this, result);
    });
}
