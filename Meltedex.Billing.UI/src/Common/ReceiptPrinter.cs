/*
 * Prints a sales bill's thermal receipt on this PC's thermal printer and tells the operator when
 * it did not print. The receipt is laid out by InvoicePdf.GenerateThermal and sent through
 * DesktopPrintJob on thermal paper; the printer's name comes back so the bill screen can show
 * where the bill went. A walk-in sale leaves the customer line off the receipt.
 */
using System.IO;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.UI.Common;

public static class ReceiptPrinter
{
    /// <summary>
    /// Only a named customer is printed; the shop's own walk-in party is not.
    /// </summary>
    public static bool ShouldPrintCustomerName(Party? party)
        => party is { IsSystem: false } && !string.IsNullOrWhiteSpace(party.Name);

    /// <summary>
    /// Returns the printer the receipt went to, or null when it did not print. chooseOnce asks for
    /// a printer for this receipt only. A closed printer choice prints nothing and says nothing;
    /// any other failure is shown.
    /// </summary>
    public static string? PrintThermalWithFeedback(SalesInvoice inv, Company company, IWin32Window? owner, bool chooseOnce = false)
    {
        try
        {
            var path = Path.Combine(Path.GetTempPath(), $"Receipt_{inv.InvoiceNumber.Replace('/', '-')}.pdf");
            return DesktopPrintJob.PrintPdf(() => InvoicePdf.GenerateThermal(inv, company, path), "Receipt " + inv.InvoiceNumber,
                out var printer, owner, chooseOnce, paper: PrinterPaper.Thermal) ? printer : null;
        }
        catch (Exception ex)
        {
            UiKit.Error(UiErrorReporter.ReportReadOnly(ex, "The receipt did not print"), "Thermal printer");
            return null;
        }
    }
}
