/*
 * Builds two tax report tables from posted documents dated within a range, each call opening and
 * disposing its own database context from _factory. The outward summary gathers invoice lines and
 * credit note lines, negates the credit amounts, and adds them up per HSN code so that returns
 * reduce each total. The composition summary filters invoices and notes by filing identity and by
 * the scheme recorded on each document, groups them by the recorded category, and gets net
 * turnover, levies and rate from CompositionTaxPolicy.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    public List<GstSummaryRow> GstOutwardSummary(DateTime from, DateTime to)
    {
        using var db = _factory.CreateDbContext();
        // Lines with no HSN code are grouped together under "-". Only invoices leave out opening
        // documents; the credit note query has no such test.
        var invItems = db.SalesInvoiceItems.Include(l => l.SalesInvoice)
            .Where(l => l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate <= to
                && l.SalesInvoice.Status == InvoiceStatus.Active && !l.SalesInvoice.IsOpeningDocument)
            .Select(l => new { hsn = l.HsnCode ?? "-", l.Taxable, l.CgstAmount, l.SgstAmount, l.IgstAmount, l.CessAmount });
        // Every amount is negated so that summing nets credits against sales: invoice taxable 1000
        // and credit 200 under one HSN give 800.
        var cnItems = db.CreditNoteItems.Include(l => l.CreditNote)
            .Where(l => l.CreditNote.NoteDate >= from && l.CreditNote.NoteDate <= to
                && l.CreditNote.Status == InvoiceStatus.Active)
            .Select(l => new { hsn = l.HsnCode ?? "-", Taxable = -l.Taxable, CgstAmount = -l.CgstAmount, SgstAmount = -l.SgstAmount, IgstAmount = -l.IgstAmount, CessAmount = -l.CessAmount });
        // Both queries are loaded before they are joined, so grouping runs in memory, and rounding
        // applies to each group total rather than to each line.
        return invItems.ToList().Concat(cnItems.ToList())
            .GroupBy(l => l.hsn)
            .Select(g => new GstSummaryRow(g.Key, Rounding.Money(g.Sum(x => x.Taxable)), Rounding.Money(g.Sum(x => x.CgstAmount)),
                Rounding.Money(g.Sum(x => x.SgstAmount)), Rounding.Money(g.Sum(x => x.IgstAmount)), Rounding.Money(g.Sum(x => x.CessAmount))))
            .OrderBy(r => r.Hsn).ToList();
    }

    // Composition sales less credit-note returns, grouped by the snapshot category.
    public List<CompositionSummaryRow> CompositionSummary(DateTime from, DateTime to, GstFilingIdentity? identity = null)
    {
        using var db = _factory.CreateDbContext();
        var ids = _session.CurrentCompany;
        var invoices = GstFilingIdentity.Filter(db.SalesInvoices.AsNoTracking().Where(i => !i.IsOpeningDocument), identity, ids)
            .Where(i => i.Status == InvoiceStatus.Active && !i.IsOpeningDocument
                && i.GstSchemeSnapshot == GstScheme.Composition && i.InvoiceDate >= from.Date && i.InvoiceDate <= to.Date)
            .Select(i => new { Category = i.CompositionCategorySnapshot, Sales = i.CompositionTurnover, Returns = 0m,
                Cgst = i.CompositionCgstAmount, Sgst = i.CompositionSgstAmount })
            .ToList();
        // Returns stay positive and are subtracted later as net = sales − returns, while the
        // credit note taxes are negated here and subtracted by summing.
        var notes = GstFilingIdentity.Filter(db.CreditNotes.AsNoTracking(), identity, ids)
            .Where(n => n.Status == InvoiceStatus.Active && n.GstSchemeSnapshot == GstScheme.Composition
                && n.NoteDate >= from.Date && n.NoteDate <= to.Date)
            .Select(n => new { Category = n.CompositionCategorySnapshot, Sales = 0m, Returns = n.CompositionTurnover,
                Cgst = -n.CompositionCgstAmount, Sgst = -n.CompositionSgstAmount })
            .ToList();
        return invoices.Concat(notes)
            .GroupBy(x => x.Category)
            .Select(g =>
            {
                decimal sales = Rounding.Money(g.Sum(x => x.Sales));
                decimal returns = Rounding.Money(g.Sum(x => x.Returns));
                decimal net = Rounding.Money(sales - returns);
                // Levy receives the rounded net, for example sales 1000 minus returns 250 gives
                // 750, and its first value is discarded.
                var (_, cess, mspcb) = CompositionTaxPolicy.Levy(net, g.Key);
                return new CompositionSummaryRow(g.Key, CompositionTaxPolicy.CombinedRate(g.Key),
                    sales, returns, net, cess, mspcb, Rounding.Money(g.Sum(x => x.Cgst)), Rounding.Money(g.Sum(x => x.Sgst)));
            })
            .OrderBy(x => x.Category).ToList();
    }
}
