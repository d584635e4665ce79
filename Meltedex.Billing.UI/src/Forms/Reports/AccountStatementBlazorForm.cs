/*
 * Hosts the ledger statement Blazor component and handles what it raises through a shared host
 * bridge: spreadsheet export of a ledger, a close request, and opening a record. Public methods
 * start the component on a ledger statement, the cash book, or ledger editing. When the form is
 * shown modally, Escape in the page and a close request both cancel and close it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Web.WebView2.Core;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Reports;

public sealed class AccountStatementBlazorForm : Form
{
    private Action<string, DocumentTarget>? _openRecord;
    public Action<string, DocumentTarget>? OpenRecord
    {
        get => _openRecord;
        // Also tells the bridge whether a handler exists, so setting null marks record opening as
        // unavailable.
        set { _openRecord = value; _bridge.OpenRecordsWired = value is not null; }
    }

    private readonly ReportService _reports;
    private readonly MasterDataService _data;
    private readonly BlazorHostBridge _bridge = new();

    public AccountStatementBlazorForm(IServiceProvider services, ReportService reports, MasterDataService data)
    {
        _reports = reports;
        _data = data;
        Text = "Ledgers";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        BlazorWebView view = new()
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        view.RootComponents.Add<Accounts>("#app", new Dictionary<string, object?>
        {
            ["Host"] = _bridge
        });
        view.WebView.CoreWebView2InitializationCompleted += (_, e) =>
        {
            if (!e.IsSuccess) return;
            CoreWebView2 webView = view.WebView.CoreWebView2;
            // The document-created script covers every later page load, and ExecuteScriptAsync
            // covers the page already loaded. The window flag stops the two from adding a second
            // Escape listener to the same page.
            _ = webView.AddScriptToExecuteOnDocumentCreatedAsync("""
(() => {
  if (window.__dalrovioAccountEscape) return;
  window.__dalrovioAccountEscape = true;
  window.addEventListener('keydown', e => {
    if (e.key === 'Escape') window.chrome.webview.postMessage('account-statement-escape');
  }, true);
})();
""");
            _ = webView.ExecuteScriptAsync("""
(() => {
  if (window.__dalrovioAccountEscape) return;
  window.__dalrovioAccountEscape = true;
  window.addEventListener('keydown', e => {
    if (e.key === 'Escape') window.chrome.webview.postMessage('account-statement-escape');
  }, true);
})();
""");
            webView.WebMessageReceived += (_, message) =>
            {
                // Escape closes the form only when it was shown modally; a modeless window ignores
                // it.
                if (!Modal || message.TryGetWebMessageAsString() != "account-statement-escape") return;
                // Closing is queued on the message loop rather than done inside the WebView2 event
                // handler.
                BeginInvoke(new Action(() =>
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }));
            };
        };
        Controls.Add(view);
        BlazorDialogEscape.Enable(view, this);
        _bridge.ExportRequested += OnExport;
        _bridge.NavigateRequested += OnNavigate;
        _bridge.OpenRecordRequested += OnOpenRecord;
    }

    public void SelectLedger(int ledgerId) => _bridge.StartLedgerStatement(ledgerId);

    public void UseCashBookMode() => _bridge.StartCashBook();

    public void OpenLedger(Guid ledgerSyncId) => _bridge.StartLedgerEdit(ledgerSyncId);

    private void OnOpenRecord(string key, DocumentTarget target)
        => BeginInvoke(new Action(() => OpenRecord?.Invoke(key, target)));

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing drops the bridge's references to this form's handlers.
            _bridge.ExportRequested -= OnExport;
            _bridge.NavigateRequested -= OnNavigate;
            _bridge.OpenRecordRequested -= OnOpenRecord;
        }
        base.Dispose(disposing);
    }

    private void OnExport(SalesExportRequest request) => Ui(() =>
    {
        // The ledger id arrives as text, and a non-numeric value makes the export a no-op. The
        // filter value accounts-cancelled sets the final flag passed to the export.
        if (!int.TryParse(request.Text, out int ledgerId)) return;
        OperationalReportExcel.AccountStatement(this, _reports, _data, ledgerId,
            request.From, request.To, request.Filter == "accounts-cancelled");
    });

    private void OnNavigate(string key)
    {
        if (key != "close" || !Modal) return;
        Ui(() =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        });
    }

    /// <summary>
    /// Off the UI thread the action is queued with BeginInvoke and the caller does not wait; on the
    /// UI thread it runs at once.
    /// </summary>
    private void Ui(Action action)
    {
        if (InvokeRequired) BeginInvoke(action);
        else action();
    }
}
