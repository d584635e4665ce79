/*
 * Feeds the "sales" dataset of the ask reports with one row per sales invoice and one per active
 * credit note, both filtered to a half-open date range where from is included and end is not. The
 * base dataset calls Bills and Returns for rows, BillIds for the matching invoice ids, CountNotes
 * for a note count and Documents for labels, passing the same context and range to each. Return
 * rows borrow their credit and payment-mode fields from the invoice they are against, so both
 * kinds of row can be sliced alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Sales invoices, net of credit notes.</summary>
public sealed class SalesDataset : DocumentFlowDataset
{
    /// <summary>
    /// In the createdBy dimension, a null creator maps to an empty string, so documents with no
    /// recorded user fall into one shared slice.
    /// </summary>
    public SalesDataset() : base("party", AskEntityKind.Customer, "receivedAtBill")
    {
        // The average bill value, derived off the row's own gross and count.
        Derived("avgBillValue", v => AskDataset<DocumentRow>.Divide(v("grossAmount"), v("billCount")));

        // Split a slice between wholesale and other parties.
        Dimension("partyIsWholesale", r => DocumentRules.Flag(r.PartyWholesale));
        // The user who entered the document.
        Dimension("createdBy", r => r.CreatedBy ?? "", AskEntityKind.User, keyIsName: true);
    }

    public override string Name => "sales";

    protected override VoucherType Settles => VoucherType.SalesInvoice;

    /// <summary>
    /// Repeats the filter of Bills, so these ids match the rows Bills yields; changing one filter
    /// without the other makes them cover different invoices. Cancelled invoices stay in both.
    /// </summary>
    protected override IQueryable<int> BillIds(BillingDbContext db, DateTime from, DateTime end) =>
        db.SalesInvoices
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < end
                && i.Status != InvoiceStatus.Draft && !i.IsOpeningDocument)
            .Select(i => i.Id);

    /// <summary>
    /// Cancelled invoices are kept and only flagged. PartModes counts the distinct modes across
    /// payment parts, and PartMode takes the first part's mode, or null when there are no parts;
    /// parts Cash, Cash and Card give PartModes 2. Tax sums CGST, SGST, IGST and cess.
    /// </summary>
    protected override IQueryable<DocumentRow> Bills(BillingDbContext db, DateTime from, DateTime end) =>
        db.SalesInvoices
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < end
                && i.Status != InvoiceStatus.Draft && !i.IsOpeningDocument)
            .Select(i => new DocumentRow
            {
                DocumentId = i.Id,
                Date = i.InvoiceDate,
                PartyId = i.PartyId,
                PartyCity = i.Party.City,
                PartyWholesale = i.Party.IsWholesale,
                Cancelled = i.Status == InvoiceStatus.Cancelled,
                IsCredit = i.IsCredit,
                Mode = i.PaymentMode,
                PartModes = i.PaymentParts.Select(p => p.PaymentMode).Distinct().Count(),
                PartMode = i.PaymentParts.Select(p => (PaymentMode?)p.PaymentMode).FirstOrDefault(),
                TaxType = i.TaxType,
                CreatedBy = i.CreatedBy,
                // The taxable value and the tax on it, kept apart from the total.
                Taxable = i.TotalTaxable,
                Tax = i.TotalCgst + i.TotalSgst + i.TotalIgst + i.TotalCess,
                Total = i.GrandTotal,
                PaidNow = i.PaidNowAmount
            });

    /// <summary>
    /// Only active notes are returned. Credit and mode fields come from subqueries on the invoice
    /// named by AgainstSalesInvoiceId; when no such invoice exists, IsCredit and Mode are null and
    /// PartModes is 0. Cancelled and PaidNow keep their defaults.
    /// </summary>
    protected override IQueryable<DocumentRow> Returns(BillingDbContext db, DateTime from, DateTime end) =>
        db.CreditNotes
            .Where(n => n.NoteDate >= from && n.NoteDate < end && n.Status == InvoiceStatus.Active)
            .Select(n => new DocumentRow
            {
                IsReturn = true,
                DocumentId = n.Id,
                BillId = n.AgainstSalesInvoiceId,
                Date = n.NoteDate,
                PartyId = n.PartyId,
                PartyCity = n.Party.City,
                PartyWholesale = n.Party.IsWholesale,
                CreatedBy = n.CreatedBy,
                // A credit note carries the same tax type as the sale it returns.
                TaxType = n.TaxType,
                IsCredit = db.SalesInvoices.Where(i => i.Id == n.AgainstSalesInvoiceId).Select(i => (bool?)i.IsCredit).FirstOrDefault(),
                Mode = db.SalesInvoices.Where(i => i.Id == n.AgainstSalesInvoiceId).Select(i => (PaymentMode?)i.PaymentMode).FirstOrDefault(),
                PartModes = db.InvoicePaymentParts.Where(p => p.SalesInvoiceId == n.AgainstSalesInvoiceId)
                               .Select(p => p.PaymentMode).Distinct().Count(),
                PartMode = db.InvoicePaymentParts.Where(p => p.SalesInvoiceId == n.AgainstSalesInvoiceId)
                               .Select(p => (PaymentMode?)p.PaymentMode).FirstOrDefault(),
                // The return's own tax split, kept apart from its total exactly as the bill's is.
                Taxable = n.TotalTaxable,
                Tax = n.TotalCgst + n.TotalSgst + n.TotalIgst + n.TotalCess,
                Total = n.GrandTotal
            });

    /// <summary>
    /// Counts every credit note dated in the range whatever its status, not only the active ones
    /// that Returns yields.
    /// </summary>
    protected override Task<long> CountNotes(BillingDbContext db, DateTime from, DateTime end, CancellationToken ct) =>
        db.CreditNotes.LongCountAsync(n => n.NoteDate >= from && n.NoteDate < end, ct);

    protected override IReadOnlyDictionary<string, (string Heading, IReadOnlyList<string> Labels)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys) => AskLabels.SalesDocuments(db, keys);
}
