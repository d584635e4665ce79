/*
 * Lists sales returns (credit notes) in a BlazorWebView page that shares a BlazorHostBridge with
 * this form. When the page raises view, print, cancel or export requests, the form loads the note
 * through CreditNoteService along with the current company, then renders a preview, opens a PDF,
 * cancels the note or writes an Excel file. Preview and PDF both carry a reference line to the
 * bill the return was made against. Every handler runs on the UI thread through Ui, and a
 * successful cancel asks the page to reload.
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
/// Sales returns (credit notes) list hosted in Blazor: preview, A4 print,
/// cancel and Excel export run here; previews carry the original bill's
/// reference line.
/// </summary>
public sealed class CreditNoteListBlazorForm : Form
{
    private readonly BlazorHostBridge _bridge = new();
    private readonly CreditNoteService _notes;
    private readonly AppSession _session;

    /// <summary>
    /// The page can open positioned on a given note and date; the middle argument is always null
    /// here.
    /// </summary>
    public void StartAt(int id, DateTime? date = null) => _bridge.StartAtRecord(id, null, date);

    public CreditNoteListBlazorForm(IServiceProvider services, CreditNoteService notes, AppSession session)
    {
        _notes = notes;
        _session = session;
        Text = "Return List";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        web.RootComponents.Add<CreditNoteList>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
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
    /// Returns null when the note has no linked bill, so the printout then has no reference line.
    /// The date prints as two-digit day, two-digit month and four-digit year, separated by hyphens.
    /// </summary>
    private string? AgainstRef(int id)
    {
        var against = _notes.AgainstBillOf(id);
        return against is { } a ? $"Against Invoice: {a.InvoiceNumber} dt {a.InvoiceDate:dd-MM-yyyy}" : null;
    }

    /// <summary>
    /// The reference line is computed once and reused by both the rendered pages and the dialog's
    /// print action, so the preview and the printed PDF carry the same text.
    /// </summary>
    private void OnView(int id) => Ui(() =>
    {
        var note = _notes.Get(id);
        if (note == null || _session.CurrentCompany == null) return;
        try
        {
            var againstLine = AgainstRef(id);
            var pages = InvoicePdf.RenderCreditNotePreview(note, _session.CurrentCompany, againstLine);
            using var dlg = new BillPreviewDialog("Return " + note.NoteNumber + " · " + note.Party?.Name, pages,
                () => InvoicePdf.GenerateCreditNoteAndOpen(note, _session.CurrentCompany, againstLine));
            dlg.ShowDialog(this);
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not show the sales return")); }
    });

    /// <summary>
    /// Missing note or company ends the call silently; PDF failures are shown as an error rather
    /// than thrown back to the page.
    /// </summary>
    private void OnPrintA4(int id) => Ui(() =>
    {
        var note = _notes.Get(id);
        if (note == null || _session.CurrentCompany == null) return;
        try { InvoicePdf.GenerateCreditNoteAndOpen(note, _session.CurrentCompany, AgainstRef(id)); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Sales return printing failed")); }
    });

    /// <summary>
    /// Cancelling a return is gated by the "SalesInvoice" cancel permission. The steps run in
    /// order: permission check, reason prompt (null means the user backed out), service cancel, and
    /// a reload only after a successful cancel.
    /// </summary>
    private void OnCancel(int id) => Ui(() =>
    {
        if (!_session.Can("SalesInvoice", PermissionAction.Delete))
        {
            UiKit.Error("You do not have permission to cancel returns.\nवापसी रद्द करने की अनुमति नहीं है।");
            return;
        }
        var reason = UiKit.AskCancelReason(this, "Cancel this return? The goods leave stock again and the customer's bill adjustment is undone.\nयह वापसी रद्द करें? माल फिर स्टॉक से निकलेगा और बिल का समायोजन हट जाएगा।");
        if (reason == null) return;
        var r = _notes.Cancel(id, reason);
        if (!r.Success) { UiKit.Error(r.Error); return; }
        UiKit.Info("Return cancelled.  वापसी रद्द हो गई।");
        _bridge.RaiseReload();
    });

    /// <summary>
    /// The file name is built from the date range alone, while the sheet content also filters by
    /// the page's search text.
    /// </summary>
    private void OnExport(SalesExportRequest req) => Ui(() =>
        ExcelReport.Export(this, ReportSheets.SalesReturnsFile(req.From, req.To),
            report => ReportSheets.SalesReturns(report, req.From, req.To, req.Text)));
}
