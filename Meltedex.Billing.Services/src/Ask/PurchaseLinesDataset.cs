/*
 * Feeds the "purchaseLines" dataset with one row per purchase invoice line and one per debit note
 * line, both within a half-open date range. Drafts and opening documents are left out; cancelled
 * bills and notes are kept and flagged. The last purchase is the newest bill line, with its rate,
 * supplier and bill.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Purchase invoice lines, net of debit note lines.</summary>
public sealed class PurchaseLinesDataset : DocumentLinesDataset
{
    public PurchaseLinesDataset() : base("supplier", AskEntityKind.Supplier)
    {
        // A return line is never a purchase, so only bill lines carry the fact.
        Latest("lastPurchase", r => r.IsReturn ? null : new AskLatestFact(r.Date.Date, r.LineId, r.Rate,
            new Dictionary<string, string> { ["party"] = Id(r.PartyId), ["bill"] = "pb:" + r.BillId }));
    }

    public override string Name => "purchaseLines";

    protected override IQueryable<DocumentLineRow> Lines(BillingDbContext db, DateTime from, DateTime end) =>
        db.PurchaseInvoiceItems
            .Where(l => l.PurchaseInvoice.InvoiceDate >= from && l.PurchaseInvoice.InvoiceDate < end
                && l.PurchaseInvoice.Status != InvoiceStatus.Draft && !l.PurchaseInvoice.IsOpeningDocument)
            .Select(l => new DocumentLineRow
            {
                LineId = l.Id,
                BillId = l.PurchaseInvoiceId,
                Date = l.PurchaseInvoice.InvoiceDate,
                PartyId = l.PurchaseInvoice.PartyId,
                Cancelled = l.PurchaseInvoice.Status == InvoiceStatus.Cancelled,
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
            });

    protected override IQueryable<DocumentLineRow> ReturnLines(BillingDbContext db, DateTime from, DateTime end) =>
        db.DebitNoteItems
            .Where(l => l.DebitNote.NoteDate >= from && l.DebitNote.NoteDate < end
                && l.DebitNote.Status != InvoiceStatus.Draft)
            .Select(l => new DocumentLineRow
            {
                IsReturn = true,
                LineId = l.Id,
                OriginalLineId = l.OriginalPurchaseInvoiceItemId,
                BillId = l.DebitNote.AgainstPurchaseInvoiceId,
                NoteId = l.DebitNote.Id,
                Date = l.DebitNote.NoteDate,
                PartyId = l.DebitNote.PartyId,
                Cancelled = l.DebitNote.Status == InvoiceStatus.Cancelled,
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
            });

    protected override async Task<long> Count(BillingDbContext db, DateTime from, DateTime end, CancellationToken ct) =>
        await Lines(db, from, end).LongCountAsync(ct) + await ReturnLines(db, from, end).LongCountAsync(ct);

    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Tags)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys) => AskLabels.PurchaseDocuments(db, keys);
}
