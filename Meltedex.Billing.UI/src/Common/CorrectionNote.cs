/*
 * Looks up, through the application's service container, the earlier bill a sales invoice corrects
 * and the number of the bill that replaced a cancelled one. Each lookup catches every exception
 * and returns null, so a missing container, service or record gives no note instead of an error.
 */
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.UI.Common;

/// <summary>
/// Builds the correction notice for a sales invoice shown on screen, from the
/// original bill it corrects, and names the bill that replaced a cancelled one.
/// </summary>
internal static class CorrectionNote
{
    public static CorrectionNotice? For(SalesInvoice bill)
    {
        // Unsaved bills, with an Id of zero or below, have no stored source, so no lookup is made.
        if (bill.Id <= 0) return null;
        try
        {
            var invoices = Program.Services?.GetService<InvoiceService>();
            var original = invoices?.CorrectionSourceOf(bill.Id);
            if (original is null) return null;
            // The copy fetched by GetSalesInvoice is used first; the object CorrectionSourceOf
            // returned is the fallback when that fetch gives null.
            return CorrectionNotice.Between(invoices!.GetSalesInvoice(original.Id) ?? original, bill);
        }
        catch { return null; }   // the note is printed on the bill — never fail one over it
    }

    /// <summary>
    /// "Corrected by ..." for a bill that was cancelled and re-issued, so the
    /// bill in a customer's hand says where the live one is. Null when it was
    /// never replaced, or when the replacement's number can't be read.
    /// </summary>
    public static string? ReplacedBy(SalesInvoice bill)
    {
        if (bill.ReplacedByInvoiceId is not { } id) return null;
        try
        {
            // Asks for the numbers of a one-element list and picks id back out; a missing entry
            // gives null through GetValueOrDefault.
            return Program.Services?.GetService<InvoiceService>()?.SalesNumbersOf(new[] { id }).GetValueOrDefault(id);
        }
        catch { return null; }
    }
}
