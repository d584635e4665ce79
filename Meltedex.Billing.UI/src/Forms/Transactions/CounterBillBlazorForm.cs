/*
 * Hosts the counter sales bill page in a BlazorWebView and carries out the page's requests on the
 * desktop side. The page and this form share one BlazorHostBridge, passed in as the component's
 * "Host" parameter. The page raises bridge events carrying an invoice id. The form loads that
 * sales invoice and the current company, then previews, prints, sends, corrects or returns it, and
 * reports print outcomes or reloads back through the bridge's Raise calls. Handlers are attached
 * in the constructor and detached in Dispose. Most of them are deferred through AfterWebCallback
 * so dialogs open only after the page's callback has returned.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Masters;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>Blazor-backed sales bill (counter bill). Operations are driven through the bridge; print/preview/correct/return run here.</summary>
public sealed class CounterBillBlazorForm : Form, IDirtyAware
{
    /// <summary>
    /// Each form creates its own bridge and hands it to its own page, so events from one window
    /// never reach another window's handlers.
    /// </summary>
    private readonly BlazorHostBridge _bridge = new();
    private readonly InvoiceService _invoices;
    private readonly AppSession _session;
    private readonly TransactionMessageSender _messageSender;

    /// <summary>
    /// The dirty state is whatever the page has reported to the bridge; the form keeps no edit
    /// state of its own.
    /// </summary>
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    public CounterBillBlazorForm(IServiceProvider services, InvoiceService invoices, AppSession session, TransactionMessageSender messageSender)
    {
        _invoices = invoices;
        _session = session;
        _messageSender = messageSender;
        Text = "POS";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        // The "Host" key must match the component's parameter name, because BlazorWebView assigns
        // root component parameters by name.
        web.RootComponents.Add<CounterBill>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(web);

        // Every event attached here has a matching detach in Dispose; the bridge holds references
        // to this form's handlers until then.
        _bridge.ViewRequested += OnView;
        _bridge.TestPrintRequested += OnPrintSetup;
        _bridge.PrintA4Requested += OnPrintA4;
        _bridge.PrintA4OnceRequested += OnPrintA4Once;
        _bridge.PrintThermalRequested += OnThermal;
        _bridge.PrintThermalOnceRequested += OnThermalOnce;
        _bridge.TransactionMessageRequested += OnTransactionMessage;
        _bridge.WhatsAppAfterSaveRequested += OnWhatsApp;
        _bridge.CorrectRequested += OnCorrect;
        _bridge.SalesReturnRequested += OnSalesReturn;
        _bridge.NavigateRequested += OnNavigate;
        // "+" from the item search: open the Item Master as a modal, seeded with
        // the typed text; on close, hand control back to the page.
        _bridge.OpenNewItemEntry = (name, afterClose) => BeginInvoke(() =>
        {
            // The dialog comes from the container and is disposed when the lambda ends; afterClose
            // runs once ShowDialog returns, whether or not an item was saved.
            using var dlg = services.GetRequiredService<ItemMasterBlazorForm>();
            dlg.EnableModalEscapeClose();
            dlg.StartNewItem(name);
            dlg.ShowDialog(this);
            afterClose();
        });
    }

    /// <summary>
    /// This is posted with BeginInvoke, so the form may already be closed by the time it runs,
    /// hence the IsDisposed check. The page always receives the outcome, but the toast appears only
    /// on success.
    /// </summary>
    private void OnPrintSetup(TestPrintRequest request) => BeginInvoke(() =>
    {
        if (IsDisposed) return;
        var outcome = TestPrintWorkflow.Setup(request.Kind, request.Company, this);
        _bridge.RaiseTestPrintCompleted(request.Kind, outcome.Success, outcome.Message);
        if (outcome.Success)
            UiKit.Toast(this, outcome.Message);
    });

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ViewRequested -= OnView;
            _bridge.TestPrintRequested -= OnPrintSetup;
            _bridge.PrintA4Requested -= OnPrintA4;
            _bridge.PrintA4OnceRequested -= OnPrintA4Once;
            _bridge.PrintThermalRequested -= OnThermal;
            _bridge.PrintThermalOnceRequested -= OnThermalOnce;
            _bridge.TransactionMessageRequested -= OnTransactionMessage;
            _bridge.WhatsAppAfterSaveRequested -= OnWhatsApp;
            _bridge.CorrectRequested -= OnCorrect;
            _bridge.SalesReturnRequested -= OnSalesReturn;
            _bridge.NavigateRequested -= OnNavigate;
            // Clearing the delegate releases the lambda, which captures both this form and the
            // service provider.
            _bridge.OpenNewItemEntry = null;
        }
        base.Dispose(disposing);
    }

    /// Assigned by the host to jump to another screen.
    public Action<string>? Navigate { get; set; }
    /// <summary>
    /// Deferred so that the host switches screens only after the page's callback has finished.
    /// </summary>
    private void OnNavigate(string key) => AfterWebCallback(() => Navigate?.Invoke(key));

    /// <summary>
    /// Runs inline when already on the UI thread and posts otherwise; unlike AfterWebCallback, it
    /// has no disposed or handle check.
    /// </summary>
    private void Ui(Action a) { if (InvokeRequired) BeginInvoke(a); else a(); }
    /// Posts the action to run after the web callback has returned, unless the form is gone.
    private void AfterWebCallback(Action action)
    {
        // BeginInvoke needs a window handle, so nothing is posted before the handle exists. The
        // second IsDisposed check covers the form closing between posting and running.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() => { if (!IsDisposed) action(); }));
    }

    /// <summary>
    /// Success means a non-null feedback string, so the same string serves as both flag and
    /// message. If the invoice or the company is missing, it returns without raising any outcome.
    /// </summary>
    private void OnThermal(int id) => Ui(() =>
    {
        var inv = _invoices.GetSalesInvoice(id);
        if (inv == null || _session.CurrentCompany == null) return;
        var feedback = ReceiptPrinter.PrintThermalWithFeedback(inv, _session.CurrentCompany, this, false);
        _bridge.RaisePrintOutcome(id, feedback != null, feedback);
    });
    /// <summary>
    /// Identical to OnThermal except for the final true argument, which matches the "Once" request.
    /// </summary>
    private void OnThermalOnce(int id) => Ui(() =>
    {
        var inv = _invoices.GetSalesInvoice(id);
        if (inv == null || _session.CurrentCompany == null) return;
        var feedback = ReceiptPrinter.PrintThermalWithFeedback(inv, _session.CurrentCompany, this, true);
        _bridge.RaisePrintOutcome(id, feedback != null, feedback);
    });
    private void OnWhatsApp(int id) => AfterWebCallback(() => SalesBillActions.WhatsApp(this, _invoices, _session, id));
    /// <summary>
    /// The page reloads only when Correct returns true; a return below always triggers a reload.
    /// </summary>
    private void OnCorrect(int id) => AfterWebCallback(() => { if (SalesBillActions.Correct(this, _invoices, _session, id)) _bridge.RaiseReload(); });
    private void OnSalesReturn(int id) => AfterWebCallback(() => { SalesBillActions.Return(this, id); _bridge.RaiseReload(); });
    private void OnPrintA4(int id) => AfterWebCallback(() => PrintA4(id, false));
    private void OnPrintA4Once(int id) => AfterWebCallback(() => PrintA4(id, true));

    /// <summary>
    /// chooseOnce is forwarded unchanged and the first out value is discarded; only ok and err go
    /// back to the page.
    /// </summary>
    private void PrintA4(int id, bool chooseOnce)
    {
        var inv = _invoices.GetSalesInvoice(id);
        if (inv == null || _session.CurrentCompany == null) return;
        var ok = InvoicePdf.GenerateAndPrint(inv, _session.CurrentCompany, chooseOnce, out _, out var err);
        _bridge.RaisePrintOutcome(id, ok, err);
    }

    private void OnView(int id) => AfterWebCallback(() => ShowPreview(id));

    /// <summary>
    /// The async lambda becomes an async void Action, so AfterWebCallback's posted call returns at
    /// the first await and the result toast shows once SendAsync completes.
    /// </summary>
    private void OnTransactionMessage(WhatsAppDocumentType type, int id) => AfterWebCallback(async () =>
    {
        var result = await _messageSender.SendAsync(type, id, onSending: () => UiKit.TransactionSendingToast(this));
        UiKit.TransactionToast(this, result);
    });

    /// <summary>
    /// The title is "Bill", then the number, then " · " and the party name; if Party is null, the
    /// name adds nothing. The print callback passes null as the owner. Any failure while building
    /// or showing the dialog is reported instead of being thrown.
    /// </summary>
    private void ShowPreview(int id)
    {
        var inv = _invoices.GetSalesInvoice(id);
        if (inv == null || _session.CurrentCompany == null) return;
        try
        {
            using var dlg = BillPreviewDialog.ForSales("Bill " + inv.InvoiceNumber + " · " + inv.Party?.Name, inv, _session.CurrentCompany,
                () => ReceiptPrinter.PrintThermalWithFeedback(inv, _session.CurrentCompany, null, false));
            dlg.ShowDialog(this);
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not show the bill")); }
    }
}
