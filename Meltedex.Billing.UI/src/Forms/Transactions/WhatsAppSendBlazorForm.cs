/*
 * A modal dialog that prepares a sales-invoice message and hands it to a web page that sends it.
 * LoadSales takes the saved sales-invoice template, or the default one, and fills it with the
 * invoice figures. It may also build a PDF, then creates a new web view with that context and the
 * bridge. ShowSales loads and then shows the dialog. The page ends the dialog through the bridge's
 * CloseRequested, which becomes OK when sent and Cancel otherwise. The PDF path is kept so Dispose
 * can delete the file.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Blazor;
using Meltedex.Billing.UI.Common;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;

namespace Meltedex.Billing.UI.Forms.Transactions;

public sealed class WhatsAppSendBlazorForm : Form
{
    private readonly IServiceProvider _services;
    private readonly WhatsAppMessagingService _messaging;
    private readonly WhatsAppSendBridge _bridge = new();
    private string? _temporaryPdfPath;

    public WhatsAppSendBlazorForm(IServiceProvider services, WhatsAppMessagingService messaging)
    {
        _services = services;
        _messaging = messaging;
        Text = "Send Bill";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(940, 700);
        MinimumSize = new Size(720, 560);
        MinimizeBox = false;
        KeyPreview = true;
        _bridge.CloseRequested += OnCloseRequested;
    }

    public DialogResult ShowSales(IWin32Window owner, SalesInvoice invoice, Company company)
    {
        LoadSales(invoice, company);
        return ShowDialog(owner);
    }

    public void LoadSales(SalesInvoice invoice, Company company, bool preparePdf = true)
    {
        // Clears the previous web view so a second LoadSales replaces it instead of stacking
        // views.
        foreach (var control in Controls.Cast<Control>().ToArray()) control.Dispose();
        Controls.Clear();
        var setting = _messaging.GetSettings().Templates.FirstOrDefault(x => x.DocumentType == WhatsAppDocumentType.SalesInvoice)
                      ?? WhatsAppMessageSettings.DefaultTemplates().First(x => x.DocumentType == WhatsAppDocumentType.SalesInvoice);
        // The amount due is clamped at zero; for example, a total of 1000 with 1200 paid gives 0
        // rather than -200.
        var body = WhatsAppMessagingService.RenderTemplate(setting.Body, new(company.Name, invoice.Party?.Name ?? "Customer", "Sales invoice", invoice.InvoiceNumber, invoice.InvoiceDate,
            invoice.GrandTotal, invoice.PaidNowAmount, Math.Max(0, invoice.GrandTotal - invoice.PaidNowAmount)));
        try { if (!string.IsNullOrWhiteSpace(_temporaryPdfPath)) File.Delete(_temporaryPdfPath); } catch { }
        _temporaryPdfPath = null;
        // A PDF is built only when the template asks for one and preparePdf is true. If building
        // it fails, the path is null and the message has no attachment.
        string? filePath = setting.AttachmentMode == WhatsAppAttachmentMode.Pdf && preparePdf ? TryGeneratePdf(invoice, company) : null;
        _temporaryPdfPath = filePath;
        // The phone comes from the invoice's customer phone, then the party's phone. If the
        // template fails to render, a short fixed invoice line is used as the body.
        var context = new WhatsAppSendContext(WhatsAppDocumentType.SalesInvoice, invoice.Id, invoice.InvoiceNumber, invoice.PartyId,
            invoice.Party?.Name ?? "Customer", invoice.CustomerPhone ?? invoice.Party?.Phone,
            body.Success ? body.Value : $"Invoice {invoice.InvoiceNumber} from {company.Name}.", invoice.GrandTotal, filePath);
        var web = new BlazorWebView { Dock = DockStyle.Fill, HostPage = @"wwwroot\index.html", Services = _services };
        web.RootComponents.Add<WhatsAppSend>("#app", new Dictionary<string, object?> { ["Context"] = context, ["Bridge"] = _bridge });
        Controls.Add(web);
    }

    private static string? TryGeneratePdf(SalesInvoice invoice, Company company)
    {
        try { return InvoicePdf.Generate(invoice, company); }
        catch (Exception exception)
        {
            UiErrorReporter.ReportReadOnly(exception, "Could not prepare the PDF for WhatsApp");
            return null;
        }
    }

    private void OnCloseRequested(bool sent)
    {
        // Re-posts itself to the UI thread when the bridge raises the event from another thread.
        if (InvokeRequired) { BeginInvoke(() => OnCloseRequested(sent)); return; }
        DialogResult = sent ? DialogResult.OK : DialogResult.Cancel;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bridge.CloseRequested -= OnCloseRequested;
            // Errors while deleting the PDF are swallowed, so disposing never fails because of the
            // file.
            try { if (!string.IsNullOrWhiteSpace(_temporaryPdfPath)) File.Delete(_temporaryPdfPath); } catch { }
        }
        base.Dispose(disposing);
    }
}
