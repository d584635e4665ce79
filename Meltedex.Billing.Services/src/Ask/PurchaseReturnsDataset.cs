/*
 * Feeds the "purchaseReturns" dataset with debit notes dated within a half-open range, as whole notes
 * or, when a scan involves items, as note lines. Drafts are left out; cancelled notes are kept and
 * flagged.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Purchase returns: debit notes.</summary>
public sealed class PurchaseReturnsDataset : ReturnsDataset
{
    /// <summary>
    /// Debit notes belong to suppliers, so the base gets the supplier key and supplier entity kind.
    /// The sales returns dataset passes the customer pair instead.
    /// </summary>
    public PurchaseReturnsDataset() : base("supplier", AskEntityKind.Supplier)
    {
    }

    /// <summary>
    /// This name, the base arguments and the tables read are the only differences from the sales
    /// returns dataset.
    /// </summary>
    public override string Name => "purchaseReturns";

    /// <summary>
    /// Reads header totals, one row per note. A note dated exactly on from is included and one
    /// dated on end is not. Tax adds the four header tax totals. ItemId stays null, which marks a
    /// whole-note row.
    /// </summary>
    protected override IQueryable<ReturnRow> Notes(BillingDbContext db, DateTime from, DateTime end) =>
        db.DebitNotes
            .Where(n => n.NoteDate >= from && n.NoteDate < end && n.Status != InvoiceStatus.Draft)
            .Select(n => new ReturnRow
            {
                NoteId = n.Id,
                Date = n.NoteDate,
                PartyId = n.PartyId,
                Cancelled = n.Status == InvoiceStatus.Cancelled,
                Taxable = n.TotalTaxable,
                Tax = n.TotalCgst + n.TotalSgst + n.TotalIgst + n.TotalCess,
                Amount = n.GrandTotal,
            });

    /// <summary>
    /// Uses the same date and status filter as Notes, so both views cover the same notes. A note
    /// with three lines gives three rows that share its NoteId, date and party, each with that
    /// line's amounts.
    /// </summary>
    protected override IQueryable<ReturnRow> NoteLines(BillingDbContext db, DateTime from, DateTime end) =>
        db.DebitNoteItems
            .Where(l => l.DebitNote.NoteDate >= from && l.DebitNote.NoteDate < end
                && l.DebitNote.Status != InvoiceStatus.Draft)
            .Select(l => new ReturnRow
            {
                NoteId = l.DebitNote.Id,
                Date = l.DebitNote.NoteDate,
                PartyId = l.DebitNote.PartyId,
                ItemId = l.ItemId,
                Cancelled = l.DebitNote.Status == InvoiceStatus.Cancelled,
                Taxable = l.Taxable,
                Tax = l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount,
                Amount = l.LineTotal,
            });

    /// <summary>
    /// Resolves labels through the purchase-side lookup, the same one the purchase lines dataset
    /// uses.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Refs)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys) => AskLabels.PurchaseDocuments(db, keys);
}
