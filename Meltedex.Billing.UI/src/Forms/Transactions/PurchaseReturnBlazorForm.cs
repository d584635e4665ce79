/*
 * Hosts the web-based return entry in purchase mode inside a maximized window and turns the page's
 * requests into desktop actions. The page talks to the form only through the shared bridge. It
 * raises print and message events carrying a debit note id, and the form answers by building the
 * debit note PDF or by sending the document through the message sender. Handlers are hooked in the
 * constructor and unhooked in Dispose. StartFor passes a purchase invoice id to the bridge so the
 * entry opens against that bill.
 */
namespace Meltedex.Billing.UI.Forms.Transactions;

using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

/// <summary>
/// Small wrapper form for purchase return.
/// </summary>
public sealed class PurchaseReturnBlazorForm : Form, IDirtyAware
{
    private readonly DebitNoteService _notes;
    private readonly AppSession _session;
    private readonly TransactionMessageSender _messageSender;
    /// <summary>
    /// One bridge per form instance. The same object is passed to the page as its Host parameter,
    /// so events raised there reach only this window.
    /// </summary>
    private readonly BlazorHostBridge _bridge = new();

    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public PurchaseReturnBlazorForm(IServiceProvider services, DebitNoteService notes, AppSession session, TransactionMessageSender messageSender)
    {
        _notes = notes; _session = session; _messageSender = messageSender;
        Text = "Purchase Return";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var blazor = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services,
        };
        // Purchase = true selects the purchase-return side of the shared return entry; the sales
        // return form passes false to the same component.
        blazor.RootComponents.Add<ReturnEntry>("#app", new Dictionary<string, object?>
        {
            ["Host"] = _bridge,
            ["Purchase"] = true,
        });
        Controls.Add(blazor);
        _bridge.PrintA4Requested += Print;
        BlazorDialogEscape.Enable(blazor, this);
        _bridge.TransactionMessageRequested += SendMessage;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.PrintA4Requested -= Print;
            _bridge.TransactionMessageRequested -= SendMessage;
        }

        base.Dispose(disposing);
    }

    public void StartFor(int purchaseInvoiceId) => _bridge.StartReturnFor(purchaseInvoiceId);

    /// <summary>
    /// Bridge events may fire off the UI thread: BeginInvoke queues the work on the form's thread,
    /// while a call already on that thread runs at once.
    /// </summary>
    private void Ui(Action action)
    {
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    private void Print(int id) => Ui(() =>
    {
        var note = _notes.Get(id);
        if (note is null || _session.CurrentCompany is null) return;
        // When the note is tied to a bill, its number and day-month-year date go into the header
        // line. When it is not, against stays null and the line is left out.
        var agst = _notes.AgainstBillOf(id);
        var against = agst is null ? null : $"Against Invoice: {agst.Value.InvoiceNumber} dt {agst.Value.InvoiceDate:dd-MM-yyyy}";
        // The note is already stored when it is printed, so a PDF failure is reported as an
        // after-save error and the form stays open.
        try { InvoicePdf.GenerateDebitNoteAndOpen(note, _session.CurrentCompany, against); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportAfterSave(ex, "Purchase return printing failed")); }
    });

    /// <summary>
    /// The async lambda runs on the UI thread and awaits the send, showing a sending toast through
    /// the callback. The result toast appears on this form.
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
