/*
 * Hosts the Blazor payment voucher component in a maximized window and gives it the things only
 * the desktop side can do, through one shared BlazorHostBridge. The constructor sets bridge
 * delegates for picking a proof file and printing, and subscribes to the message and navigation
 * events. Dispose removes those subscriptions again. The component reaches the form only through
 * the bridge; the owner reaches the component through StartFor and reads the dirty flag the bridge
 * exposes.
 */
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Forms.Transactions;

/// <summary>
/// Money out form — hosts the payment voucher Blazor island.
///
/// PURE HOST. This file holds what only the host can do: native file dialog for the
/// payment proof, printing the voucher and sending a saved voucher as a message.
///
/// `BlazorDialogEscape` is required here, not decorative: without it, pressing Escape
/// while typing in any Blazor field would close this whole window mid-voucher.
/// </summary>
public sealed class PaymentVoucherBlazorForm : Form, IDirtyAware
{
    /// <summary>
    /// Created before the constructor body runs, so the same instance can be handed to the
    /// component as its Host parameter and then wired.
    /// </summary>
    private readonly BlazorHostBridge _bridge = new();
    private readonly TransactionMessageSender _messageSender;
    /// <summary>
    /// Read by the owner through IDirtyAware and taken straight from the bridge, so the form keeps
    /// no dirty state of its own.
    /// </summary>
    public bool HasUnsavedChanges => _bridge.HasUnsavedChanges;

    /// <summary>
    /// Set by the owner to open another form by key. Gated on CanNavigate so the
    /// island shows navigation only when it is wired.
    /// </summary>
    public Action<string>? Navigate;

    public PaymentVoucherBlazorForm(IServiceProvider services, TransactionMessageSender messageSender)
    {
        _messageSender = messageSender;

        Text = "Money Out";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;

        // The caller's provider is passed in, so the component resolves its dependencies from the
        // same container as the host.
        var web = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services,
        };
        // The dictionary key must equal the component's parameter name, and nameof keeps the two
        // in step.
        web.RootComponents.Add<PaymentVoucher>("#app", new Dictionary<string, object?> { [nameof(PaymentVoucher.Host)] = _bridge });
        Controls.Add(web);
        BlazorDialogEscape.Enable(web, this);

        _bridge.PickMoneyProof = () =>
        {
            using var dlg = new OpenFileDialog
            {
                Filter = "Proof (PDF/JPG/PNG)|*.pdf;*.jpg;*.jpeg;*.png",
                Title = "Choose money paid proof",
            };
            // Gives back the chosen path, or null when the user cancels, so the component can tell
            // a cancelled pick from a chosen file.
            return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
        };

        // The money-out receipt. `info` carries everything the voucher must print, as
        // plain values.
        _bridge.PrintPaymentVoucher = (Blazor.PaymentPrintInfo info) =>
        {
            // The company is looked up at print time, not at construction, so a company change
            // made later is used. When none is set, a company named Meltedex Billing stands in so
            // the voucher still has a header.
            var company = services.GetRequiredService<AppSession>().CurrentCompany
                          ?? new Meltedex.Billing.Domain.Company { Name = "Meltedex Billing" };
            try
            {
                // Any exception from building or opening the PDF is caught and reported here, so
                // it never escapes back into the bridge callback.
                InvoicePdf.GenerateVoucherAndOpen(
                    "PAYMENT VOUCHER · भुगतान",
                    company,
                    info.Number,
                    info.Date,
                    info.Party,
                    info.Amount,
                    info.Mode,
                    info.RefNo,
                    info.Narration);
            }
            catch (Exception ex) { UiKit.Error(UiErrorReporter.ReportAfterSave(ex, "Payment printing failed")); }
        };

        _bridge.TransactionMessageRequested += SendMessage;

        // Island navigation → host navigation. Both handlers are unsubscribed in
        // Dispose so the bridge can never raise into a disposed form.
        _bridge.NavigateRequested += OnNavigate;
        // Evaluated each time it is asked, so assigning Navigate after construction still turns
        // navigation on.
        _bridge.CanNavigate = () => Navigate != null;
    }

    private void OnNavigate(string key) => Navigate?.Invoke(key);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.TransactionMessageRequested -= SendMessage;
            _bridge.NavigateRequested -= OnNavigate;
        }
        base.Dispose(disposing);
    }

    /// <summary>WhatsApp out of a saved voucher, with toasts shown on this form.</summary>
    private void SendMessage(Meltedex.Billing.Core.WhatsAppDocumentType type, int id)
    {
        // BeginInvoke queues the send on this form's UI thread and returns at once, so the event
        // raiser does not wait for the send. Both toasts are shown on this form.
        BeginInvoke(new Action(async () =>
        {
            var result = await _messageSender.SendAsync(
                type,
                id,
                onSending: () => UiKit.TransactionSendingToast(this));

            UiKit.TransactionToast(this, result);
        }));
    }

    /// <summary>Move this already-built form onto money-out and open the chosen line
    /// ready for its amount.</summary>
    public void StartFor(Blazor.MoneyEntryPrefill request)
    {
        // Only the ledger, suggested amount and invoice id are passed on; the form itself stores
        // none of them.
        _bridge.StartMoneyEntry(request.LedgerId, request.SuggestedAmount, request.InvoiceId);
    }
}
