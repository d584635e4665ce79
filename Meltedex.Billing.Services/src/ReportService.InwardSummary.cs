/*
 * Reads matching purchase invoice lines and debit-note lines into two in-memory lists, each line
 * reduced to a code plus five amounts. It then joins the lists, groups them by code, sums each
 * amount per group and rounds each sum once, returning one row per code sorted by code. Both date
 * bounds are inclusive.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    /// <summary>
    /// Inward GST summary by HSN.
    ///
    /// Sums active, non-opening, input-tax-credit eligible purchase invoice
    /// lines plus input-tax-credit eligible debit-note lines, the latter with
    /// negated taxable and tax amounts. Grouped by HSN; lines without an HSN
    /// fall back to the "-" placeholder row.
    /// </summary>
    public List<GstSummaryRow> GstInwardSummary(DateTime from, DateTime to)
    {
        // The context is disposed when the method returns, but both queries call ToList before
        // then, so the returned rows hold no link to it.
        using var db = _factory.CreateDbContext();

        // Opening documents are excluded here, but the debit-note query below has no such filter.
        var invoiceLines = db.PurchaseInvoiceItems.Include(l => l.PurchaseInvoice)
            .Where(l => l.PurchaseInvoice.InvoiceDate >= from && l.PurchaseInvoice.InvoiceDate <= to
                        && l.PurchaseInvoice.Status == InvoiceStatus.Active
                        && !l.PurchaseInvoice.IsOpeningDocument
                        && l.PurchaseInvoice.IsInputTaxCreditEligible)
            .Select(l => new
            {
                Hsn = l.HsnCode ?? "-",
                T = l.Taxable, C = l.CgstAmount, S = l.SgstAmount, I = l.IgstAmount, X = l.CessAmount
            }).ToList();

        // Debit-note lines reduce the inward totals: their amounts are negated
        // before they are netted against the invoice lines of the same HSN.
        var debitLines = db.DebitNoteItems.Include(l => l.DebitNote)
            .Where(l => l.DebitNote.NoteDate >= from && l.DebitNote.NoteDate <= to
                        && l.DebitNote.Status == InvoiceStatus.Active
                        && l.DebitNote.IsInputTaxCreditEligible)
            .Select(l => new
            {
                Hsn = l.HsnCode ?? "-",
                T = -l.Taxable, C = -l.CgstAmount, S = -l.SgstAmount, I = -l.IgstAmount, X = -l.CessAmount
            }).ToList();

        // Rounding is applied after summing, so fractions from individual lines add up before
        // rounding. A code whose debit notes outweigh its invoices gives a negative row: for
        // example, taxable 100 against 130 yields -30.
        return invoiceLines.Concat(debitLines)
            .GroupBy(l => l.Hsn)
            .Select(g => new GstSummaryRow(g.Key, Rounding.Money(g.Sum(x => x.T)), Rounding.Money(g.Sum(x => x.C)),
                Rounding.Money(g.Sum(x => x.S)), Rounding.Money(g.Sum(x => x.I)), Rounding.Money(g.Sum(x => x.X))))
            .OrderBy(r => r.Hsn).ToList();
    }
}
