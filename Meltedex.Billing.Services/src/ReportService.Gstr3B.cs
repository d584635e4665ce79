/*
 * Builds the figures for a summary tax return over a date range. Outward taxable value and four
 * tax heads come from issued sales less issued credit notes. Eligible input tax comes from
 * eligible purchases, less debit notes, plus claimed expenses. Each source is scoped by
 * GstFilingIdentity.Filter to the given identity or the session's company, then passed through
 * SumColumns. Approved or filed reversals for the covered return periods are deducted from the
 * input heads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    public Gstr3BResult Gstr3B(DateTime from, DateTime to, GstFilingIdentity? identity = null)
    {
        using var db = _factory.CreateDbContext();
        // Opening documents are left out here and for purchases. Every source row is projected as
        // taxable, CGST, SGST, IGST and cess, in that order.
        var sales = SumColumns(GstFilingIdentity.Filter(db.SalesInvoices.Where(i => !i.IsOpeningDocument), identity, _session.CurrentCompany).Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= from && i.InvoiceDate <= to).Select(i => new[] { i.TotalTaxable, i.TotalCgst, i.TotalSgst, i.TotalIgst, i.TotalCess }).ToList());
        var creditNotes = SumColumns(GstFilingIdentity.Filter(db.CreditNotes, identity, _session.CurrentCompany).Where(n => n.Status == InvoiceStatus.Active && n.NoteDate >= from && n.NoteDate <= to).Select(n => new[] { n.TotalTaxable, n.TotalCgst, n.TotalSgst, n.TotalIgst, n.TotalCess }).ToList());
        var purchases = SumColumns(GstFilingIdentity.Filter(db.PurchaseInvoices.Where(i => !i.IsOpeningDocument), identity, _session.CurrentCompany).Where(i => i.Status == InvoiceStatus.Active && i.IsInputTaxCreditEligible && i.InvoiceDate >= from && i.InvoiceDate <= to).Select(i => new[] { i.TotalTaxable, i.TotalCgst, i.TotalSgst, i.TotalIgst, i.TotalCess }).ToList());
        var debitNotes = SumColumns(GstFilingIdentity.Filter(db.DebitNotes, identity, _session.CurrentCompany).Where(n => n.Status == InvoiceStatus.Active && n.IsInputTaxCreditEligible && n.NoteDate >= from && n.NoteDate <= to).Select(n => new[] { n.TotalTaxable, n.TotalCgst, n.TotalSgst, n.TotalIgst, n.TotalCess }).ToList());
        // Expenses carry no cess, so a zero fills the fifth slot, and eligible cess below leaves
        // expenses out without changing the total.
        var expenses = SumColumns(GstFilingIdentity.Filter(db.ExpenseEntries, identity, _session.CurrentCompany).Where(e => e.Status == InvoiceStatus.Active && e.ClaimInputTax && e.ExpenseDate >= from && e.ExpenseDate <= to).Select(e => new[] { e.TaxableAmount, e.CgstAmount, e.SgstAmount, e.IgstAmount, 0m }).ToList());
        var firstPeriod = from.ToString("yyyy-MM");
        var lastPeriod = to.ToString("yyyy-MM");
        // The status and null checks run in the database, and the period range runs in memory. The
        // ordinal compare orders "yyyy-MM" strings by time because year and month are fixed-width
        // and zero-padded. Whole months count, so a range ending mid-month still takes that
        // month's reversals. With no identity, no registration filter applies.
        var reversals = db.ItcReversals.Where(r => (r.Status == ItcReversalStatus.Posted || r.Status == ItcReversalStatus.Reversed) && r.ReturnPeriod != null && (identity == null || r.GstRegistration == identity.Gstin)).AsEnumerable().Where(r => string.CompareOrdinal(r.ReturnPeriod, firstPeriod) >= 0 && string.CompareOrdinal(r.ReturnPeriod, lastPeriod) <= 0).ToList();
        var outwardTaxable = sales.taxable - creditNotes.taxable;
        var cgst = sales.cgst - creditNotes.cgst;
        var sgst = sales.sgst - creditNotes.sgst;
        var igst = sales.igst - creditNotes.igst;
        var cess = sales.cess - creditNotes.cess;
        // For example, purchase CGST 500, debit-note CGST 50 and expense CGST 30 give 480, and a
        // reversal of 20 leaves 460. Reversals never reduce the eligible taxable value.
        var eligitaxable = purchases.taxable - debitNotes.taxable + expenses.taxable;
        var eligCgst = purchases.cgst - debitNotes.cgst + expenses.cgst;
        var eligSgst = purchases.sgst - debitNotes.sgst + expenses.sgst;
        var eligIgst = purchases.igst - debitNotes.igst + expenses.igst;
        var eligCess = purchases.cess - debitNotes.cess;
        eligCgst -= reversals.Sum(r => r.CgstAmount);
        eligSgst -= reversals.Sum(r => r.SgstAmount);
        eligIgst -= reversals.Sum(r => r.IgstAmount);
        eligCess -= reversals.Sum(r => r.CessAmount);
        // Each figure is rounded once, after all netting, and the heads are always emitted as
        // CGST, SGST, IGST, Cess.
        return new Gstr3BResult(Rounding.Money(outwardTaxable), Rounding.Money(eligitaxable), new List<Gstr3BHead> { new Gstr3BHead("CGST", Rounding.Money(cgst), Rounding.Money(eligCgst)), new Gstr3BHead("SGST", Rounding.Money(sgst), Rounding.Money(eligSgst)), new Gstr3BHead("IGST", Rounding.Money(igst), Rounding.Money(eligIgst)), new Gstr3BHead("Cess", Rounding.Money(cess), Rounding.Money(eligCess)) });
    }
}
