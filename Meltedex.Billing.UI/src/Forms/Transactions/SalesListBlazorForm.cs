/*
 * Hosts the web-based sales list and carries out the actions its rows ask for: view, correct, A4
 * and receipt printing, cancel, Excel export and sales return. Every action arrives as a bridge
 * event with a bill id or an export request, and it is moved onto the form's UI thread before any
 * service is used. Correct, cancel and return end by calling RaiseReload on the same bridge so the
 * page refreshes its rows. All seven handlers are hooked in the constructor and unhooked in
 * Dispose.
 */
namespace Meltedex.Billing.UI.Forms.Transactions;

using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;

/// <summary>Sales-side records and their management actions.</summary>
public sealed class SalesListBlazorForm : Form
{
    private readonly InvoiceService _invoices;
    private readonly CreditNoteService _creditNotes;
    private readonly AppSession _session;
    /// <summary>
    /// SalesBillActions resolves the correction form from the service container by this type.
    /// </summary>
    public static Type CorrectionTargetType => typeof(DetailedSaleBlazorForm);

    /// <summary>
    /// Passed to the page as Host. The page raises requests through it, and the form pushes reloads
    /// and start positions back through it.
    /// </summary>
    private readonly BlazorHostBridge _bridge = new();

    public SalesListBlazorForm(IServiceProvider services, InvoiceService invoices,
        CreditNoteService creditNotes, AppSession session)
    {
        _invoices = invoices; _creditNotes = creditNotes; _session = session;
        Text = "Sales List";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var blazor = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        blazor.RootComponents.Add<SalesList>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(blazor);

        _bridge.ViewRequested += OnView;
        _bridge.CorrectRequested += OnCorrect;
        _bridge.PrintA4Requested += OnPrintA4;
        _bridge.PrintThermalRequested += OnThermal;
        _bridge.CancelRequested += OnCancel;
        _bridge.ExportRequested += OnExport;
        _bridge.SalesReturnRequested += OnSalesReturn;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ViewRequested -= OnView;
            _bridge.CorrectRequested -= OnCorrect;
            _bridge.PrintA4Requested -= OnPrintA4;
            _bridge.PrintThermalRequested -= OnThermal;
            _bridge.CancelRequested -= OnCancel;
            _bridge.ExportRequested -= OnExport;
            _bridge.SalesReturnRequested -= OnSalesReturn;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs at once when already on the UI thread and queues otherwise, unlike AfterWebCallback,
    /// which always queues.
    /// </summary>
    private void Ui(Action a) { if (InvokeRequired) BeginInvoke(a); else a(); }

    /// <summary>
    /// Always defers the action to a later message-loop turn, so the web callback returns before a
    /// modal dialog or PDF opens. It skips when the form is disposed or has no handle, because
    /// BeginInvoke needs one, and it checks disposal again when the queued action runs.
    /// </summary>
    private void AfterWebCallback(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(() => { if (!IsDisposed) action(); });
    }

    private void OnView(int id) => AfterWebCallback(() =>
    {
        var inv = _invoices.GetSalesInvoice(id);
        if (inv is null || _session.CurrentCompany is null) return;
        try
        {
            // Builds a dialog title such as "Bill 105 · <party name>". If the bill replaced an
            // earlier bill 98, "— ✏ corrects 98" is appended. A missing party leaves the name
            // empty.
            var company = "Bill " + inv.InvoiceNumber + " · " + inv.Party?.Name;
            var edited = _invoices.CorrectionSourceOf(inv.Id);
            if (edited is not null) company += "  —  ✏ corrects " + edited.InvoiceNumber;
            using var dlg = BillPreviewDialog.ForSales(
                company, inv, _session.CurrentCompany,
                () => PrintThermal(inv));
            dlg.ShowDialog(this);
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not show the bill")); }
    });

    /// <summary>
    /// Reloads only when Correct reports that a dialog was shown; refusals leave the list as it is.
    /// </summary>
    private void OnCorrect(int id) => BeginInvoke(() =>
    {
        if (SalesBillActions.Correct(this, _invoices, _session, id))
            _bridge.RaiseReload();
    });

    private void OnPrintA4(int id) => AfterWebCallback(() =>
    {
        var inv = _invoices.GetSalesInvoice(id);
        if (inv is null || _session.CurrentCompany is null) return;
        try { InvoicePdf.GenerateAndOpen(inv, _session.CurrentCompany); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Invoice printing failed")); }
    });

    private void OnThermal(int id) => Ui(() =>
    {
        var inv = _invoices.GetSalesInvoice(id);
        if (inv is not null) PrintThermal(inv);
    });

    /// <summary>
    /// Prints nothing when no company is open. Feedback on the print result is shown against this
    /// form.
    /// </summary>
    private void PrintThermal(Meltedex.Billing.Domain.SalesInvoice inv)
    {
        if (_session.CurrentCompany is null) return;
        ReceiptPrinter.PrintThermalWithFeedback(inv, _session.CurrentCompany, this);
    }

    /// <summary>
    /// Needs Delete permission, and a null reason means the user backed out of the prompt. On a
    /// failed cancel the service's error text is shown and no reload happens.
    /// </summary>
    private void OnCancel(int id) => Ui(() =>
    {
        if (!_session.Can("SalesInvoice", PermissionAction.Delete))
        {
            UiKit.Error("You do not have permission to cancel bills.\nबिल रद्द करने की अनुमति नहीं है।");
            return;
        }
        var reason = UiKit.AskCancelReason(this, "Cancel this bill? Stock and accounts are corrected automatically.\nयह बिल रद्द करें? स्टॉक और हिसाब अपने आप ठीक हो जाएगा।");
        if (reason is null) return;
        var r = _invoices.CancelSalesInvoice(id, reason);
        if (!r.Success) { UiKit.Error(r.Error!); return; }
        UiKit.Info("Bill cancelled.  बिल रद्द हो गया।");
        _bridge.RaiseReload();
    });

    private void OnExport(SalesExportRequest req) => Ui(() =>
    {
        // Unknown filter values fall back to All. For example, "pending" exports every bill in the
        // date range.
        var scope = req.Filter switch
        {
            "credit" => SalesListScope.Credit,
            "returned" => SalesListScope.Returned,
            "cancelled" => SalesListScope.Cancelled,
            _ => SalesListScope.All
        };
        // The file name is built from the date range. The sheet builder runs with the same range,
        // search text and scope.
        ExcelReport.Export(this, ReportSheets.SalesListFile(req.From, req.To),
            report => ReportSheets.SalesList(report, req.From, req.To, req.Text, scope));
    });

    /// <summary>Opens the Sales Return maintenance with this bill pre-filled.</summary>
    private void OnSalesReturn(int invoiceId) => BeginInvoke(() =>
    {
        // Reloads after the modal return form closes, whether or not a return was saved.
        SalesBillActions.Return(this, invoiceId);
        _bridge.RaiseReload();
    });

    /// <summary>
    /// Asks the page to open positioned at the given bill id.
    /// </summary>
    public void StartAt(int id) => _bridge.StartAtRecord(id);
}
