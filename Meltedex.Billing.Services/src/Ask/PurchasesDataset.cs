/*
 * Builds a reporting dataset over supplier purchase invoices and approved debit notes dated in a
 * half-open range, with from included and end excluded. Bills supplies the invoice rows and
 * Returns supplies the return rows, both shaped as DocumentRow with tax taken as CGST plus SGST
 * plus IGST plus cess. BillIds repeats the invoice filter but selects only the ids. The
 * constructor registers sums, a derived net value and a dimension that read those rows. Debit note
 * rows take their credit flag and payment modes from the invoice they are raised against.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>
/// Ulazni računi dobavljača i odobrena terećenja (DN) uz njih, s iznosom pretporeza
/// i dimenzijom prava na odbitak.
/// </summary>
public sealed class PurchasesDataset : DocumentFlowDataset
{
    /// <summary>
    /// Passes "supplier", the supplier entity kind and "paidAtBill" to the base constructor; the
    /// registrations below read the DocumentRow fields set by Bills and Returns.
    /// </summary>
    public PurchasesDataset() : base(
        "supplier", AskEntityKind.Supplier, "paidAtBill")
    {
        // Only invoice rows marked eligible for input tax credit add their tax here; ineligible
        // invoices and all return rows add 0.
        Sum("itcAmount", r => !r.IsReturn && r.ItcEligible ? r.Tax : 0);
        // Works like itcAmount but for debit note rows, whose eligibility comes from the note
        // itself rather than from its invoice.
        Sum("returnsItcAmount", r => r.IsReturn && r.ItcEligible ? r.Tax : 0);
        // Yields null unless both sums have values; for example, an itcAmount of 1800 and a
        // returnsItcAmount of 300 give 1500.
        Derived("netItcAmount", v =>
            v("itcAmount") is { } gross && v("returnsItcAmount") is { } back ? gross - back : null);
        // Exposes eligibility as a grouping dimension through DocumentRules.Flag.
        Dimension("itcEligible", r => DocumentRules.Flag(r.ItcEligible));
    }

    public override string Name => "purchases";

    protected override VoucherType Settles => VoucherType.DebitNote;

    /// <summary>
    /// Applies the same filter as Bills, so these ids match the invoice rows; drafts and opening
    /// documents are left out, while cancelled invoices stay in.
    /// </summary>
    protected override IQueryable<int> BillIds(BillingDbContext db, DateTime from, DateTime end) =>
        db.PurchaseInvoices
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < end
                        && i.Status != InvoiceStatus.Draft && !i.IsOpeningDocument)
            .Select(i => i.Id);

    /// <summary>
    /// PartMode is filled only when an invoice has exactly one payment part, while PartModes counts
    /// the distinct modes; two parts with the same mode give PartMode null and PartModes 1. PaidNow
    /// is set only on these rows, not on returns.
    /// </summary>
    protected override IQueryable<DocumentRow> Bills(BillingDbContext db, DateTime from, DateTime end) =>
        db.PurchaseInvoices
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < end
                        && i.Status != InvoiceStatus.Draft && !i.IsOpeningDocument)
            .Select(i => new DocumentRow
            {
                DocumentId = i.Id, Date = i.InvoiceDate, PartyId = i.PartyId,
                PartyCity = i.Party.City, Cancelled = i.Status == InvoiceStatus.Cancelled,
                IsCredit = i.IsCredit, Mode = i.PaymentMode,
                PartMode = i.PaymentParts.Count == 1
                    ? i.PaymentParts.Select(p => p.PaymentMode).FirstOrDefault() : null,
                PartModes = i.PaymentParts.Select(p => p.PaymentMode).Distinct().Count(),
                CreatedBy = i.CreatedBy,
                TaxType = i.TaxType, ItcEligible = i.IsInputTaxCreditEligible,
                Taxable = i.TotalTaxable,
                Tax = i.TotalCgst + i.TotalSgst + i.TotalIgst + i.TotalCess,
                Total = i.GrandTotal, PaidNow = i.PaidNowAmount,
            });

    /// <summary>
    /// Odobrena terećenja (DN) uz ulazne račune; ulaze u razdoblje prema datumu terećenja.
    /// Način plaćanja i kreditnost preuzimaju se s računa na koji se terećenje odnosi.
    /// </summary>
    protected override IQueryable<DocumentRow> Returns(BillingDbContext db, DateTime from, DateTime end) =>
        db.DebitNotes
            .Where(n => n.NoteDate >= from && n.NoteDate < end
                        && n.Status == InvoiceStatus.Active)
            .Select(n => new DocumentRow
            {
                IsReturn = true, DocumentId = n.Id,
                BillId = n.AgainstPurchaseInvoiceId,
                Date = n.NoteDate,
                PartyId = n.PartyId, PartyCity = n.Party.City,
                CreatedBy = n.CreatedBy,
                ItcEligible = n.IsInputTaxCreditEligible,
                IsCredit = db.PurchaseInvoices
                    .Where(i => i.Id == n.AgainstPurchaseInvoiceId)
                    .Select(i => (bool?)i.IsCredit).FirstOrDefault(),
                Mode = db.PurchaseInvoices
                    .Where(i => i.Id == n.AgainstPurchaseInvoiceId)
                    .Select(i => (PaymentMode?)i.PaymentMode).FirstOrDefault(),
                PartModes = db.InvoicePaymentParts
                    .Where(p => p.PurchaseInvoiceId == n.AgainstPurchaseInvoiceId)
                    .Select(p => p.PaymentMode).Distinct().Count(),
                PartMode = db.InvoicePaymentParts
                    .Where(p => p.PurchaseInvoiceId == n.AgainstPurchaseInvoiceId)
                    .Select(p => (PaymentMode?)p.PaymentMode).FirstOrDefault(),
                TaxType = n.TaxType,
                Taxable = n.TotalTaxable,
                Tax = n.TotalCgst + n.TotalSgst + n.TotalIgst + n.TotalCess,
                Total = n.GrandTotal,
            });

    /// <summary>
    /// Counts every debit note dated in the range, whatever its status.
    /// </summary>
    protected override Task<long> CountNotes(BillingDbContext db, DateTime from, DateTime end, CancellationToken ct) =>
        db.DebitNotes.LongCountAsync(n => n.NoteDate >= from && n.NoteDate < end, ct);

    /// <summary>
    /// Hands the label lookup for the requested keys to AskLabels.PurchaseDocuments.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Heading, IReadOnlyList<string> Labels)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys) =>
        AskLabels.PurchaseDocuments(db, keys);
}
