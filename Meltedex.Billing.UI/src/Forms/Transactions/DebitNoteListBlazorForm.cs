/*
 * Lists purchase returns (debit notes) the same way the sales return list does, but through
 * DebitNoteService and the debit note renderers. Page events for view, print, cancel and export
 * arrive through a shared BlazorHostBridge and run on the UI thread via Ui. Previews and PDFs
 * carry the reference line to the bill the return was made against.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>
/// Purchase returns (debit notes) list hosted in Blazor. Mirror of
/// <see cref="CreditNoteListBlazorForm"/>.
/// </summary>
public sealed class DebitNoteListBlazorForm : Form
{
    private readonly BlazorHostBridge _bridge = new();
    private readonly DebitNoteService _notes;
    private readonly AppSession _session;

    /// <summary>
    /// Lets the page open positioned on a given note and date; the middle argument is always null.
    /// </summary>
    public void StartAt(int id, DateTime? date = null) => _bridge.StartAtRecord(id, null, date);

    public DebitNoteListBlazorForm(IServiceProvider services, DebitNoteService notes, AppSession session)
    {
        _notes = notes;
        _session = session;
        Text = "Purchase Returns";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        web.RootComponents.Add<DebitNoteList>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(web);

        _bridge.ViewRequested += OnView;
        _bridge.PrintA4Requested += OnPrintA4;
        _bridge.CancelRequested += OnCancel;
        _bridge.ExportRequested += OnExport;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ViewRequested -= OnView;
            _bridge.PrintA4Requested -= OnPrintA4;
            _bridge.CancelRequested -= OnCancel;
            _bridge.ExportRequested -= OnExport;
        }
        base.Dispose(disposing);
    }

    private void Ui(Action a) { if (InvokeRequired) BeginInvoke(a); else a(); }

    /// <summary>
    /// Yields null when no linked bill is found, and the line is then left off. The date format
    /// gives day, month and four-digit year joined by hyphens.
    /// </summary>
    private string? AgainstRef(int id)
    {
        var against = _notes.AgainstBillOf(id);
        return against is { } a ? $"Against Invoice: {a.InvoiceNumber} dt {a.InvoiceDate:dd-MM-yyyy}" : null;
    }

    /// <summary>
    /// The reference line is computed once and shared by the preview pages and the dialog's print
    /// action, so both show the same text.
    /// </summary>
    private void OnView(int id) => Ui(() =>
    {
        var note = _notes.Get(id);
        if (note == null || _session.CurrentCompany == null) return;
        try
        {
            var againstLine = AgainstRef(id);
            var pages = InvoicePdf.RenderDebitNotePreview(note, _session.CurrentCompany, againstLine);
            using var dlg = new BillPreviewDialog("Purchase Return " + note.NoteNumber + " · " + note.Party?.Name, pages,
                () => InvoicePdf.GenerateDebitNoteAndOpen(note, _session.CurrentCompany, againstLine));
            dlg.ShowDialog(this);
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not show the purchase return")); }
    });

    /// <summary>
    /// Returns silently when the note or company is missing; rendering errors are reported to the
    /// user.
    /// </summary>
    private void OnPrintA4(int id) => Ui(() =>
    {
        var note = _notes.Get(id);
        if (note == null || _session.CurrentCompany == null) return;
        try { InvoicePdf.GenerateDebitNoteAndOpen(note, _session.CurrentCompany, AgainstRef(id)); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Purchase return printing failed")); }
    });

    /// <summary>
    /// Cancelling a purchase return requires the "PurchaseInvoice" cancel permission. A null reason
    /// means the prompt was dismissed. A failed service cancel shows its error and skips the
    /// reload.
    /// </summary>
    private void OnCancel(int id) => Ui(() =>
    {
        if (!_session.Can("PurchaseInvoice", PermissionAction.Delete))
        {
            UiKit.Error("You do not have permission to cancel returns.\nवापसी रद्द करने की अनुमति नहीं है।");
            return;
        }
        var reason = UiKit.AskCancelReason(this, "Cancel this purchase return? The goods come back into stock and the supplier adjustment is undone.\nयह खरीद वापसी रद्द करें? माल फिर स्टॉक में आएगा और सप्लायर का समायोजन हट जाएगा।");
        if (reason == null) return;
        var r = _notes.Cancel(id, reason);
        if (!r.Success) { UiKit.Error(r.Error); return; }
        UiKit.Info("Purchase return cancelled.  खरीद वापसी रद्द हो गई।");
        _bridge.RaiseReload();
    });

    /// <summary>
    /// This reuses SalesExportRequest for its range and text; the file name depends on the range
    /// only, and the sheet also applies the text filter.
    /// </summary>
    private void OnExport(SalesExportRequest req) => Ui(() =>
        ExcelReport.Export(this, ReportSheets.PurchaseReturnsFile(req.From, req.To),
            report => ReportSheets.PurchaseReturns(report, req.From, req.To, req.Text)));
}
