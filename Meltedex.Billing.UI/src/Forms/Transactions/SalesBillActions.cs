/*
 * Static helpers that the sales list calls for a chosen bill: sending it as a message, correcting
 * it and starting a return. Each resolves its dialog from the application's service container and
 * disposes it once the modal call returns. Correct tells the caller whether a correction dialog
 * was actually shown, and the caller uses that to decide whether to reload.
 */
namespace Meltedex.Billing.UI.Forms.Transactions;

using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.UI.Common;

/// <summary>Actions shared behind the Sales List's data grid actions.</summary>
internal static class SalesBillActions
{
    public static void WhatsApp(Form owner, InvoiceService invoices, AppSession session, int id)
    {
        var inv = invoices.GetSalesInvoice(id);
        if (inv is null || session.CurrentCompany is null) return;
        using var dlg = Program.Services.GetRequiredService<WhatsAppSendBlazorForm>();
        dlg.ShowSales(owner, inv, session.CurrentCompany);
    }

    /// <summary>
    /// Correction needs edit permission and an active bill dated in the current calendar month and
    /// year. For example, a bill from the 31st of last month is refused on the 1st and must be
    /// corrected with a sales return. Every refusal returns false.
    /// </summary>
    public static bool Correct(Form owner, InvoiceService invoices, AppSession session, int id)
    {
        if (!session.Can("SalesInvoice", PermissionAction.Edit))
        {
            UiKit.Error("You do not have permission to correct bills.\nबिल सुधारने की अनुमति नहीं है।");
            return false;
        }
        var src = invoices.GetSalesInvoice(id);
        if (src is null) return false;
        if (src.Status != InvoiceStatus.Active)
        { UiKit.Error("Only a posted bill can be corrected.\nरद्द बिल सुधार नहीं सकते।"); return false; }
        var now = DateTime.Today;
        if (src.InvoiceDate.Year != now.Year || src.InvoiceDate.Month != now.Month)
        { UiKit.Error("This bill is from an earlier month — its GST may already be filed.\nCorrect it with a Sales Return (credit note) instead.\nपुराने महीने का बिल — GST भर चुकी होगी, वापसी से सुधारें।"); return false; }
        // The form type comes from SalesListBlazorForm.CorrectionTargetType and is cast to
        // DetailedSaleBlazorForm. If LoadForCorrection returns false, nothing is shown and false
        // goes back to the caller.
        using var f = (DetailedSaleBlazorForm)Program.Services.GetRequiredService(
            SalesListBlazorForm.CorrectionTargetType);
        f.StartPosition = FormStartPosition.CenterParent;
        f.Size = new Size(1080, 720);
        if (!f.LoadForCorrection(src)) return false;
        f.ShowDialog(owner);
        return true;
    }

    /// <summary>
    /// The return form is pre-filled with the bill before it opens modally. The caller reloads
    /// afterwards, whatever the user did in it.
    /// </summary>
    public static void Return(Form owner, int invoiceId)
    {
        using var f = Program.Services.GetRequiredService<SalesReturnBlazorForm>();
        f.StartFor(invoiceId);
        f.ShowDialog(owner);
    }
}
