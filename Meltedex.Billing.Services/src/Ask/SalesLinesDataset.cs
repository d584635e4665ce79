/*
 * Feeds the "salesLines" dataset with one row per sales invoice line and one per credit note line,
 * both within a half-open date range. Drafts and opening documents are left out; cancelled bills
 * and notes are kept and flagged. The estimated gross profit values each line's quantity at the
 * item's current purchase rate.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Sales invoice lines, net of credit note lines.</summary>
public sealed class SalesLinesDataset : DocumentLinesDataset
{
    public SalesLinesDataset() : base("party", AskEntityKind.Customer)
    {
        // Free quantity is not kept on a line, so asking for it answers empty.
        NotRecorded("freeQuantity");
        Sum("estimatedGrossProfit", r => r.Sign * (r.Taxable - r.Quantity * r.CurrentPurchaseRate));
    }

    public override string Name => "salesLines";

    protected override IQueryable<DocumentLineRow> Lines(BillingDbContext db, DateTime from, DateTime end) =>
        db.SalesInvoiceItems
            .Where(l => l.SalesInvoice.InvoiceDate >= from && l.SalesInvoice.InvoiceDate < end
                && l.SalesInvoice.Status != InvoiceStatus.Draft && !l.SalesInvoice.IsOpeningDocument)
            .Select(l => new DocumentLineRow
            {
                LineId = l.Id,
                BillId = l.SalesInvoiceId,
                Date = l.SalesInvoice.InvoiceDate,
                PartyId = l.SalesInvoice.PartyId,
                Cancelled = l.SalesInvoice.Status == InvoiceStatus.Cancelled,
                ItemId = l.ItemId,
                CategoryId = l.Item.CategoryId,
                Hsn = l.HsnCode,
                CgstRate = l.CgstRate,
                SgstRate = l.SgstRate,
                IgstRate = l.IgstRate,
                BatchId = l.BatchId,
                Quantity = l.Quantity,
                Rate = l.Rate,
                Taxable = l.Taxable,
                Tax = l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount,
                LineTotal = l.LineTotal,
                CurrentPurchaseRate = l.Item.PurchaseRate,
            });

    protected override IQueryable<DocumentLineRow> ReturnLines(BillingDbContext db, DateTime from, DateTime end) =>
        db.CreditNoteItems
            .Where(l => l.CreditNote.NoteDate >= from && l.CreditNote.NoteDate < end
                && l.CreditNote.Status != InvoiceStatus.Draft)
            .Select(l => new DocumentLineRow
            {
                IsReturn = true,
                LineId = l.Id,
                OriginalLineId = l.OriginalSalesInvoiceItemId,
                BillId = l.CreditNote.AgainstSalesInvoiceId,
                NoteId = l.CreditNote.Id,
                Date = l.CreditNote.NoteDate,
                PartyId = l.CreditNote.PartyId,
                Cancelled = l.CreditNote.Status == InvoiceStatus.Cancelled,
                ItemId = l.ItemId,
                CategoryId = l.Item.CategoryId,
                Hsn = l.HsnCode,
                CgstRate = l.CgstRate,
                SgstRate = l.SgstRate,
                IgstRate = l.IgstRate,
                BatchId = l.BatchId,
                Quantity = l.Quantity,
                Rate = l.Rate,
                Taxable = l.Taxable,
                Tax = l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount,
                LineTotal = l.LineTotal,
                CurrentPurchaseRate = l.Item.PurchaseRate,
            });

    protected override async Task<long> Count(BillingDbContext db, DateTime from, DateTime end, CancellationToken ct) =>
        await Lines(db, from, end).LongCountAsync(ct) + await ReturnLines(db, from, end).LongCountAsync(ct);

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Tags)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys) => AskLabels.SalesDocuments(db, keys);
}
