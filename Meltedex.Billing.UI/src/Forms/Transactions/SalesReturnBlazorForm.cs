/*
 * Hosts the web-based return entry in sales mode and answers its print and message requests. The
 * page raises events on the shared bridge with a credit note id. Print builds and opens a credit
 * note PDF with an optional against-bill line, and SendMessage sends the document and shows the
 * outcome as toasts. The sales list calls StartFor before showing the form so the entry opens
 * against a chosen bill. Handlers are hooked in the constructor and unhooked in Dispose.
 */
namespace Meltedex.Billing.UI.Forms.Transactions;

using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

/// <summary>
/// Small wrapper the Blazor sales-return maintenance entry opens in.
/// </summary>
public sealed class SalesReturnBlazorForm : Form, IDirtyAware
{
    private readonly CreditNoteService _notes;
    private readonly AppSession _session;
    private readonly TransactionMessageSender _messageSender;
    private readonly BlazorHostBridge _bridge = new();

    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public SalesReturnBlazorForm(IServiceProvider services, CreditNoteService notes, AppSession session, TransactionMessageSender messageSender)
    {
        _notes = notes; _session = session; _messageSender = messageSender;
        Text = "Sales Return";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        var blazor = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services,
        };
        // This is the same component the purchase return form uses; Purchase = false selects the
        // sales-return side.
        blazor.RootComponents.Add<ReturnEntry>("#app", new Dictionary<string, object?>
        {
            ["Host"] = _bridge,
            ["Purchase"] = false,
        });
        Controls.Add(blazor);
        BlazorDialogEscape.Enable(blazor, this);
        _bridge.PrintA4Requested += Print;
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

    /// <summary>Opens the return maintenance pre-filled against a bill, optionally
    /// with the matching line piece checked.</summary>
    public void StartFor(int invoiceId, string? piece = null) => _bridge.StartReturnFor(invoiceId, piece);

    /// <summary>
    /// Runs the action at once on the UI thread, or queues it there when called from another
    /// thread.
    /// </summary>
    private void Ui(Action action)
    {
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }

    private void Print(int id) => Ui(() =>
    {
        var note = _notes.Get(id);
        // Stops without a message when the note cannot be loaded or no company is open, so no PDF
        // is built without its company header.
        if (note is null || _session.CurrentCompany is null) return;
        // The bill that was returned against, when the credit note is tied
        // to one: "Against Invoice: <no> dt <date>".
        var agst = _notes.AgainstBillOf(id);
        var against = agst is null ? null
            : $"Against Invoice: {agst.Value.InvoiceNumber} dt {agst.Value.InvoiceDate:dd-MM-yyyy}";
        // The note is already stored when it is printed, so failures are reported as after-save
        // errors and the entry stays open.
        try { InvoicePdf.GenerateCreditNoteAndOpen(note, _session.CurrentCompany, against); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportAfterSave(ex, "Sales return printing failed")); }
    });

    /// <summary>
    /// Always queued with BeginInvoke, so the await resumes on the UI thread and both toasts appear
    /// on this form.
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
