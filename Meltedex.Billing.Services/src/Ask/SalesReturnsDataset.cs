/*
 * Feeds the "salesReturns" dataset with credit notes dated within a half-open range, as whole notes
 * or, when a scan involves items, as note lines. Drafts are left out; cancelled notes are kept and
 * flagged.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Sales returns: credit notes.</summary>
public sealed class SalesReturnsDataset : ReturnsDataset
{
    /// <summary>
    /// Credit notes belong to customers, so the base gets the "party" key and the customer entity
    /// kind.
    /// </summary>
    public SalesReturnsDataset() : base("party", AskEntityKind.Customer)
    {
    }

    /// <summary>
    /// This name, the base arguments and the tables read are the only differences from the purchase
    /// returns dataset.
    /// </summary>
    public override string Name => "salesReturns";

    /// <summary>
    /// Takes header totals, one row per credit note, with from inclusive and end exclusive. A
    /// cancelled note is kept with Cancelled set. ItemId is left null, so the row carries no item.
    /// </summary>
    protected override IQueryable<ReturnRow> Notes(BillingDbContext db, DateTime from, DateTime end) =>
        db.CreditNotes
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
    /// Matches the filter in Notes, so line rows and note rows come from the same notes. A credit
    /// note with two lines gives two rows, each with its own ItemId and line amounts.
    /// </summary>
    protected override IQueryable<ReturnRow> NoteLines(BillingDbContext db, DateTime from, DateTime end) =>
        db.CreditNoteItems
            .Where(l => l.CreditNote.NoteDate >= from && l.CreditNote.NoteDate < end
                && l.CreditNote.Status != InvoiceStatus.Draft)
            .Select(l => new ReturnRow
            {
                NoteId = l.CreditNote.Id,
                Date = l.CreditNote.NoteDate,
                PartyId = l.CreditNote.PartyId,
                ItemId = l.ItemId,
                Cancelled = l.CreditNote.Status == InvoiceStatus.Cancelled,
                Taxable = l.Taxable,
                Tax = l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount,
                Amount = l.LineTotal,
            });

    /// <summary>
    /// Resolves labels through the sales-side lookup, the same one the sales lines dataset uses.
    /// </summary>
    protected override IReadOnlyDictionary<string, (string Label, IReadOnlyList<string> Refs)> Documents(
        BillingDbContext db, IReadOnlyCollection<string> keys) => AskLabels.SalesDocuments(db, keys);
}
