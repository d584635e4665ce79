/*
 * Hosts the purchase list and carries out the actions its rows ask for: view, A4 print, correct,
 * cancel, the supplier's bill files, purchase return and Excel export. Each action arrives as a
 * bridge event with a bill id and is moved onto the form's UI thread before any service is used.
 * Correct, cancel, the files and the return end with RaiseReload so the page refreshes its rows.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Reports;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>Purchase bills and their management actions.</summary>
public sealed class PurchaseListBlazorForm : Form
{
    private readonly BlazorHostBridge _bridge = new();
    private readonly InvoiceService _invoices;
    private readonly DocumentService _documents;
    private readonly AppSession _session;
    private readonly IServiceProvider _services;

    public PurchaseListBlazorForm(IServiceProvider services, InvoiceService invoices, DocumentService documents, AppSession session)
    {
        _invoices = invoices; _documents = documents; _session = session; _services = services;
        Text = "Purchase List";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = "wwwroot\\index.html", Services = services };
        web.RootComponents.Add<PurchaseList>("#app", new Dictionary<string, object?> { ["Host"] = _bridge });
        Controls.Add(web);

        _bridge.ViewRequested += OnView;
        _bridge.PrintA4Requested += OnPrintA4;
        _bridge.CorrectRequested += OnCorrect;
        _bridge.CancelRequested += OnCancel;
        _bridge.PurchaseDocumentsRequested += OnDocuments;
        _bridge.PurchaseReturnRequested += OnPurchaseReturn;
        // The page says whether a file was written.
        _bridge.ExportWithResult = req => ExcelReport.Export(this, ReportSheets.PurchaseListFile(req.From, req.To),
            report => ReportSheets.PurchaseList(report, req.From, req.To, req.Text));
    }

    /// <summary>Asks the page to open positioned at the given bill id.</summary>
    public void StartAt(int id) => _bridge.StartAtRecord(id);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.ViewRequested -= OnView;
            _bridge.PrintA4Requested -= OnPrintA4;
            _bridge.CorrectRequested -= OnCorrect;
            _bridge.CancelRequested -= OnCancel;
            _bridge.PurchaseDocumentsRequested -= OnDocuments;
            _bridge.PurchaseReturnRequested -= OnPurchaseReturn;
            _bridge.ExportWithResult = null;
        }
        base.Dispose(disposing);
    }

    private void Ui(Action a) { if (InvokeRequired) BeginInvoke(a); else a(); }

    private void OnView(int id) => Ui(() =>
    {
        var inv = _invoices.GetPurchaseInvoice(id);
        if (inv is null || _session.CurrentCompany is null) return;
        try
        {
            using var dlg = new BillPreviewDialog("Purchase " + inv.InvoiceNumber + " · " + inv.Party?.Name,
                InvoicePdf.RenderPurchasePreview(inv, _session.CurrentCompany), () => OnPrintA4(id));
            dlg.ShowDialog(this);
        }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not show the purchase bill")); }
    });

    private void OnPrintA4(int id) => Ui(() =>
    {
        var inv = _invoices.GetPurchaseInvoice(id);
        if (inv is null || _session.CurrentCompany is null) return;
        try { InvoicePdf.GeneratePurchaseAndOpen(inv, _session.CurrentCompany); }
        catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Purchase bill printing failed")); }
    });

    /// <summary>
    /// The correction opens as a dialog on the purchase bill screen; the list reloads once it
    /// closes, and a bill that is not posted is refused there.
    /// </summary>
    private void OnCorrect(int id) => BeginInvoke(() =>
    {
        if (!_session.Can("PurchaseInvoice", PermissionAction.Edit))
        {
            UiKit.Error("You do not have permission to correct purchase bills.\nखरीद बिल सुधारने की अनुमति नहीं है।");
            return;
        }
        var inv = _invoices.GetPurchaseInvoice(id);
        if (inv is null) return;
        using var f = _services.GetRequiredService<PurchaseInvoiceBlazorForm>();
        f.StartPosition = FormStartPosition.CenterParent;
        f.Size = new Size(1080, 720);
        if (!f.LoadForCorrection(inv)) { UiKit.Error("Only a posted purchase can be corrected.\nरद्द खरीद बिल सुधार नहीं सकते।"); return; }
        f.ShowDialog(this);
        _bridge.RaiseReload();
    });

    private void OnCancel(int id) => Ui(() =>
    {
        if (!_session.Can("PurchaseInvoice", PermissionAction.Delete))
        {
            UiKit.Error("You do not have permission to cancel purchase bills.\nखरीद बिल रद्द करने की अनुमति नहीं है।");
            return;
        }
        var reason = UiKit.AskCancelReason(this, "Cancel this purchase bill? Stock and accounts are corrected automatically.\nयह खरीद बिल रद्द करें? स्टॉक और हिसाब अपने आप ठीक हो जाएगा।");
        if (reason is null) return;
        var r = _invoices.CancelPurchaseInvoice(id, reason);
        if (!r.Success) { UiKit.Error(r.Error!); return; }
        UiKit.Info("Purchase bill cancelled.  खरीद बिल रद्द हो गया।");
        _bridge.RaiseReload();
    });

    /// <summary>The supplier's own bill files for this entry; only a login that may edit purchases adds or removes them.</summary>
    private void OnDocuments(int id) => BeginInvoke(() =>
    {
        var inv = _invoices.GetPurchaseInvoice(id);
        if (inv is null) return;
        using var dlg = new PurchaseDocumentsDialog(_documents, id, inv.InvoiceNumber, _session.Can("PurchaseInvoice", PermissionAction.Edit));
        dlg.ShowDialog(this);
        _bridge.RaiseReload();
    });

    private void OnPurchaseReturn(int id) => BeginInvoke(() =>
    {
        using var f = _services.GetRequiredService<PurchaseReturnBlazorForm>();
        f.StartFor(id);
        f.ShowDialog(this);
        _bridge.RaiseReload();
    });
}
