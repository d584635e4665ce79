/*
 * Builds a JSON return of outward supplies for the active firm over an inclusive date range and
 * returns it as indented text. The firm's filing treatment is resolved first, and only a
 * regular-scheme result lets the method continue. Posted invoices and credit notes are then loaded
 * once and kept in memory, together with the invoices that the notes point to. From these lists
 * the method builds registered-buyer, large interstate, consumer summary, credit-note and HSN
 * summary sections. Only non-empty sections are added to the payload before it is serialised.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    /// <summary>
    /// The identity argument is passed to both Resolve and Filter, so the firm treatment and the
    /// document sets come from the same source.
    /// </summary>
    public string Gstr1Json(DateTime from, DateTime to, GstFilingIdentity? identity = null)
    {
        var company = _session.CurrentCompany ?? throw new InvalidOperationException("No active firm.");
        // When Resolve returns null, its refusal text becomes the exception message.
        var treatment = GstFilingIdentity.Resolve(company, from, to, identity, out var refusal)
            ?? throw new InvalidOperationException(refusal);
        // Any scheme other than Regular stops the method, and an unregistered scheme gets its own
        // message.
        if (treatment.GstScheme != GstScheme.Regular) throw new InvalidOperationException(treatment.GstScheme == GstScheme.Unregistered ? "This firm was not GST-registered in the selected period; a GSTR-1 portal file must not be created." : "Composition firms do not file GSTR-1 through this workflow.");

        // The context is disposed when the method returns, so every query below is materialised
        // with ToList before use.
        using var ctx = _factory.CreateDbContext();

        // Invoices must be posted and must not be opening documents, and the date test includes
        // both ends of the range. Sorting by Id keeps the output order stable from run to run.
        var invs = GstFilingIdentity.Filter(ctx.SalesInvoices.Where(i => !i.IsOpeningDocument), identity, company).Include(i => i.Party).Include(i => i.Items).Where(i => i.Status == InvoiceStatus.Active && !i.IsOpeningDocument && i.InvoiceDate >= from && i.InvoiceDate <= to).OrderBy(i => i.Id).ToList();
        var crns = GstFilingIdentity.Filter(ctx.CreditNotes, identity, company).Include(n => n.Party).Include(n => n.Items).Where(n => n.Status == InvoiceStatus.Active && n.NoteDate >= from && n.NoteDate <= to).OrderBy(n => n.Id).ToList();
        // A credit note can point to an invoice from outside the period, so these ids are gathered
        // from the notes themselves.
        var linkedInvoiceIds = crns.Where(n => n.AgainstSalesInvoiceId.HasValue).Select(n => n.AgainstSalesInvoiceId!.Value).Distinct().ToList();
        // These invoices are fetched without the status, date or identity filters, and only Party
        // is included, because againstB2cl reads just the party, place of supply and grand total.
        var linkedInvoices = ctx.SalesInvoices.Include(i => i.Party).Where(i => linkedInvoiceIds.Contains(i.Id)).ToList();
        // An invoice can appear in both lists, so duplicate ids are collapsed; Concat puts the
        // in-period copy first, and that copy is the one kept.
        var invoiceById = invs.Concat(linkedInvoices).GroupBy(i => i.Id).Select(g => g.First()).ToDictionary(i => i.Id);

        bool intraState(SalesInvoice i) => company.StateCode == i.PlaceOfSupplyStateCode;
        // This applies the same test as the b2cl selection: no party GSTIN, interstate, and a
        // grand total strictly above the threshold of the invoice's date (B2clThreshold). For
        // example, an original invoice of 100000.00 dated in 2025 fails the test and its notes go
        // to b2cs, while 100000.01 passes and its notes go to cdnur. A
        // note whose invoice is not in the dictionary fails the test.
        bool againstB2cl(CreditNote n) => n.AgainstSalesInvoiceId.HasValue && invoiceById.TryGetValue(n.AgainstSalesInvoiceId.Value, out var oi) && string.IsNullOrWhiteSpace(oi.Party?.Gstin) && !intraState(oi) && oi.GrandTotal > B2clThreshold(oi.InvoiceDate);

        // b2b — invoices to a GSTIN-holding party (every invoice in the period)
        var b2b = invs.Where(i => !string.IsNullOrWhiteSpace(i.Party?.Gstin)).GroupBy(i => i.Party!.Gstin!).Select(g => new { ctin = g.Key, inv = g.Select(i => new { inum = i.InvoiceNumber, idt = i.InvoiceDate.ToString("dd-MM-yyyy"), val = i.GrandTotal, pos = i.PlaceOfSupplyStateCode, rchrg = "N", inv_typ = "R", itms = i.Items.GroupBy(TotalRate).Select((rg, ix) => new { num = ix + 1, itm_det = new { rt = rg.Key, txval = Rounding.Money(rg.Sum(l => l.Taxable)), iamt = Rounding.Money(rg.Sum(l => l.IgstAmount)), camt = Rounding.Money(rg.Sum(l => l.CgstAmount)), samt = Rounding.Money(rg.Sum(l => l.SgstAmount)), csamt = Rounding.Money(rg.Sum(l => l.CessAmount)) } }).ToList() }).ToList() }).ToList();
        // b2cl — interstate invoices to parties without a GSTIN above the legal threshold
        var b2c = invs.Where(a => string.IsNullOrWhiteSpace(a.Party?.Gstin) && !intraState(a) && a.GrandTotal > B2clThreshold(a.InvoiceDate)).GroupBy(i => i.PlaceOfSupplyStateCode).Select(g => new { pos = g.Key, inv = g.Select(i => new { inum = i.InvoiceNumber, idt = i.InvoiceDate.ToString("dd-MM-yyyy"), val = i.GrandTotal, itms = i.Items.GroupBy(TotalRate).Select((rg, ix) => new { num = ix + 1, itm_det = new { rt = rg.Key, txval = Rounding.Money(rg.Sum(l => l.Taxable)), iamt = Rounding.Money(rg.Sum(l => l.IgstAmount)), csamt = Rounding.Money(rg.Sum(l => l.CessAmount)) } }).ToList() }).ToList() }).ToList();
        // b2cs — per state and rate: remaining sales lines to unregistered parties less their credit-note lines
        var ops = invs.Where(a => string.IsNullOrWhiteSpace(a.Party?.Gstin) && (intraState(a) || a.GrandTotal <= B2clThreshold(a.InvoiceDate))).SelectMany(i => i.Items.Select(l => new { Pos = i.PlaceOfSupplyStateCode, Rt = TotalRate(l), Tx = l.Taxable, Ia = l.IgstAmount, Ca = l.CgstAmount, Sa = l.SgstAmount, Cs = l.CessAmount })).Concat(crns.Where(a => IsUnregistered(a.Party?.Gstin) && !againstB2cl(a)).SelectMany(n => n.Items.Select(l => new { Pos = n.PlaceOfSupplyStateCode, Rt = TotalRate(l), Tx = -l.Taxable, Ia = -l.IgstAmount, Ca = -l.CgstAmount, Sa = -l.SgstAmount, Cs = -l.CessAmount }))).GroupBy(x => new { x.Pos, x.Rt }).Select(a => new { sply_ty = company.StateCode == a.Key.Pos ? "INTRA" : "INTER", pos = a.Key.Pos, typ = "OE", rt = a.Key.Rt, txval = Rounding.Money(a.Sum(z => z.Tx)), iamt = Rounding.Money(a.Sum(z => z.Ia)), camt = Rounding.Money(a.Sum(z => z.Ca)), samt = Rounding.Money(a.Sum(z => z.Sa)), csamt = Rounding.Money(a.Sum(z => z.Cs)) }).ToList();
        // cdnr
        var cdnr = crns.Where(n => !IsUnregistered(n.Party?.Gstin)).GroupBy(n => n.Party!.Gstin!).Select(g => new { ctin = g.Key, nt = g.Select(n => new { ntty = "C", nt_num = n.NoteNumber, nt_dt = n.NoteDate.ToString("dd-MM-yyyy"), pos = n.PlaceOfSupplyStateCode, rchrg = "N", val = n.GrandTotal, itms = n.Items.GroupBy(TotalRate).Select((rg, ix) => new { num = ix + 1, itm_det = new { rt = rg.Key, txval = Rounding.Money(rg.Sum(l => l.Taxable)), iamt = Rounding.Money(rg.Sum(l => l.IgstAmount)), camt = Rounding.Money(rg.Sum(l => l.CgstAmount)), samt = Rounding.Money(rg.Sum(l => l.SgstAmount)), csamt = Rounding.Money(rg.Sum(l => l.CessAmount)) } }).ToList() }).ToList() }).ToList();
        // cdnur — credit notes to an unregistered person against a B2CL invoice
        var cdnur = crns.Where(n => IsUnregistered(n.Party?.Gstin) && againstB2cl(n)).Select(n => new { ntty = "C", nt_num = n.NoteNumber, nt_dt = n.NoteDate.ToString("dd-MM-yyyy"), pos = n.PlaceOfSupplyStateCode, typ = "B2CL", ntval = n.GrandTotal, itms = n.Items.GroupBy(TotalRate).Select((rg, ix) => new { num = ix + 1, itm_det = new { rt = rg.Key, txval = Rounding.Money(rg.Sum(l => l.Taxable)), iamt = Rounding.Money(rg.Sum(l => l.IgstAmount)), csamt = Rounding.Money(rg.Sum(l => l.CessAmount)) } }).ToList() }).ToList();

        // The list is materialised before ToDictionary, so the dictionary is built in memory and
        // covers every unit.
        var unitSymbols = ctx.Units.Select(u => new { u.Id, u.Symbol }).ToList().ToDictionary(u => u.Id, u => u.Symbol);
        var lineItemIds = invs.SelectMany(i => i.Items.Select(l => l.ItemId)).Concat(crns.SelectMany(n => n.Items.Select(l => l.ItemId))).Distinct().ToList();
        // Names are loaded only for items that appear on the collected lines.
        var itemNames = ctx.Items.Where(it => lineItemIds.Contains(it.Id)).Select(it => new { it.Id, it.ItemName }).ToList().ToDictionary(it => it.Id, it => it.ItemName);
        // Credit-note lines come in negated, so each HSN row holds net values. Each side's table
        // is added only when it has rows, so an empty sub-list is never written out.
        var hsnLines = invs.SelectMany(i => HsnLinesOf(i, unitSymbols)).Concat(crns.SelectMany(n => HsnLinesOf(n, unitSymbols))).ToList();
        var hsn = new Dictionary<string, object>();
        AddSection(hsn, "hsn_b2b", HsnSummary(hsnLines, itemNames, true));
        AddSection(hsn, "hsn_b2c", HsnSummary(hsnLines, itemNames, false));

        // The fp field is the month and year of the end date in MMyyyy form. If the treatment has
        // no GSTIN, the field is written as an empty string.
        var payload = new Dictionary<string, object> { ["gstin"] = treatment.Gstin ?? "", ["fp"] = to.ToString("MMyyyy"), ["version"] = "GST3.2.4", ["hash"] = "hash" };
        // Null values and empty collections are skipped. Any other non-null value is always added.
        void put(string k, object? v) { if (v != null && (v is not System.Collections.ICollection c || c.Count > 0)) payload[k] = v; }
        put("b2b", b2b); put("b2cl", b2c); put("b2cs", ops); put("cdnr", cdnr); put("cdnur", cdnur);
        // The hsn key is omitted entirely when neither sub-list had rows.
        if (hsn.Count > 0) payload["hsn"] = hsn;
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
    }
}
