/*
 * Hosts the Outstanding Blazor component in a maximized Windows Forms window and answers its
 * requests through one shared BlazorHostBridge. The constructor passes the bridge to the component
 * as its Host parameter and subscribes four handlers, and Dispose removes the same four. Export
 * requests go through Ui. Navigation, money entry and record opening are queued with BeginInvoke,
 * so each dialog opens after the bridge call returns. Navigation keys are parsed by prefix into an
 * account statement or a sales or purchase bill preview, and after a payment window closes the
 * bridge is told to reload.
 */
using Meltedex.Billing.Services;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Meltedex.Billing.UI.Forms.Transactions;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;

namespace Meltedex.Billing.UI.Forms.Reports;

/// <summary>Outstanding receivable &amp; payable (Blazor). Rows open the bill preview; the
/// Reports tab exports the outstanding bills or expenses to Excel.</summary>
public sealed class OutstandingBlazorForm : Form
{
    /// <summary>The account statement window this screen drills into.</summary>
    public static Type StatementTargetType => typeof(AccountStatementBlazorForm);

    /// <summary>Asks the host to open the record for a given (type|id).</summary>
    public Action<string, DocumentTarget>? OpenRecord { get; set; }

    private readonly SettlementService _settlements;
    private readonly ExpenseService _expenses;
    /// <summary>
    /// One bridge per window, created with the form; this same instance goes to the component and
    /// raises every event the handlers below receive.
    /// </summary>
    private readonly BlazorHostBridge _bridge = new();

    public OutstandingBlazorForm(IServiceProvider services, SettlementService settlements,
        ExpenseService expenses)
    {
        _settlements  = settlements;
        _expenses     = expenses;
        Text          = "Outstanding";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState   = FormWindowState.Maximized;

        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = services };
        // The dictionary key must match the component's Host parameter name for the bridge to
        // reach the component.
        web.RootComponents.Add<Outstanding>("#app", new Dictionary<string, object?> { { "Host", _bridge } });
        Controls.Add(web);

        _bridge.ExportRequested    += OnExport;
        _bridge.NavigateRequested  += OnNavigate;
        _bridge.MoneyEntryRequested += OnMoneyEntry;
        _bridge.OpenRecordRequested += OnOpenRecord;
    }

    /// <summary>
    /// Posted with BeginInvoke so the host's handler runs on the UI thread after the bridge call
    /// returns; OpenRecord is read at that later moment, not when the request arrives.
    /// </summary>
    private void OnOpenRecord(string key, DocumentTarget target) =>
        BeginInvoke(new Action(() => OpenRecord?.Invoke(key, target)));

    protected override void Dispose(bool disposing)
    {
        // Unsubscribing the handlers stops the bridge from holding references to this form after
        // it is disposed.
        if (disposing)
        {
            _bridge.ExportRequested    -= OnExport;
            _bridge.NavigateRequested  -= OnNavigate;
            _bridge.MoneyEntryRequested -= OnMoneyEntry;
            _bridge.OpenRecordRequested -= OnOpenRecord;
        }
        base.Dispose(disposing);
    }

    private void OnExport(SalesExportRequest request) => Ui(() =>
    {
        // From the Expenses tab → the outstanding vendor expenses; else the outstanding
        // bills (receivable / payable per the active tab).
        if (request.Filter == "outstanding-expenses") OperationalReportExcel.ExpenseOutstanding(this, _expenses);
        else OperationalReportExcel.Outstanding(this, _settlements, receivable: request.Filter == "outstanding-receivable");
    });

    /// <summary>A bill or a ledger/account was picked on the screen — open the bill
    /// preview or that account's statement window.</summary>
    private void OnNavigate(string key)
    {
        // Example: "account-statement:42" opens the statement for ledger 42, while
        // "account-statement:x" fails the parse and does nothing.
        if (key.StartsWith("account-statement:", StringComparison.Ordinal))
        {
            var raw = key["account-statement:".Length..];
            if (!int.TryParse(raw, out var ledgerId)) return;
            BeginInvoke(new Action(() =>
            {
                using var f = Program.Services.GetRequiredService<AccountStatementBlazorForm>();
                f.SelectLedger(ledgerId);
                f.ShowDialog(this);
            }));
            return;
        }
        // Each prefix carries the sales flag, so "view-sale:17" previews sales bill 17 and
        // "view-purchase:17" previews purchase bill 17; a key matching neither prefix does
        // nothing.
        foreach (var (prefix, sales) in new[] { ("view-sale:", true), ("view-purchase:", false) })
        {
            if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var raw = key[prefix.Length..];
            // A matching prefix with a bad number returns at once rather than going on to try the
            // next prefix.
            if (!int.TryParse(raw, out var billId)) return;
            BeginInvoke(new Action(() => ShowBill(billId, sales)));
            return;
        }
    }

    private void ShowBill(int billId, bool sales)
    {
        var session = Program.Services.GetRequiredService<AppSession>();
        var invoices = Program.Services.GetRequiredService<InvoiceService>();
        var company = session.CurrentCompany;
        // With no current company nothing opens, because both previews are built with the company.
        if (company is null) return;

        try
        {
            if (sales)
            {
                var inv = invoices.GetSalesInvoice(billId);
                if (inv is null) return;
                using var p = BillPreviewDialog.ForSales(
                    "Bill " + inv.InvoiceNumber + " · " + inv.Party?.Name, inv, company);
                p.ShowDialog(this);
                return;
            }

            var pInv = invoices.GetPurchaseInvoice(billId);
            if (pInv is null) return;
            // Purchase pages are rendered here for the preview, and printing is passed in as a
            // delegate, so the document is generated and opened only if the dialog invokes it.
            var pages = InvoicePdf.RenderPurchasePreview(pInv, company);
            using var pp = new BillPreviewDialog(
                "Purchase " + pInv.InvoiceNumber + " · " + pInv.Party?.Name,
                pages,
                printA4: () => InvoicePdf.GeneratePurchaseAndOpen(pInv, company));
            pp.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // A failure while loading or rendering becomes an error message instead of escaping
            // the posted callback.
            UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "Could not open the bill"), "Problem");
        }
    }

    /// <summary>Opens the matching payment/voucher window pre‑filled for this bill,
    /// then refreshes the screen when the user comes back.</summary>
    private void OnMoneyEntry(bool moneyIn, MoneyEntryPrefill request)
    {
        BeginInvoke(new Action(() =>
        {
            // moneyIn selects the money-in window, otherwise the payment voucher window opens;
            // both receive the same prefill through StartFor before they are shown modally.
            if (moneyIn)
            {
                using var f = Program.Services.GetRequiredService<MoneyInBlazorForm>();
                f.StartFor(request);
                f.ShowDialog(this);
            }
            else
            {
                using var f = Program.Services.GetRequiredService<PaymentVoucherBlazorForm>();
                f.StartFor(request);
                f.ShowDialog(this);
            }
            // Tell the Blazor screen money was saved so it can reload its rows
            // without a full reopen.
            _bridge.RaiseReload();
        }));
    }

    /// <summary>
    /// Runs the action directly when already on the UI thread and otherwise posts it, so export
    /// dialogs owned by this form always open on the UI thread.
    /// </summary>
    private void Ui(Action action)
    {
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }
}
