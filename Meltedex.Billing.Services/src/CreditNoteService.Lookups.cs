/*
 * Works out how much of a sales bill's discount a customer return reverses, and how much of each
 * bill line is still returnable. It also loads, lists and searches credit notes. Every public
 * method opens its own short-lived context from _factory, so no tracked state is kept between
 * calls. Only notes with Posted status count toward what has already been returned or reversed.
 * Search and CountSearch build their filter from the same SearchQuery, so the reported count
 * always matches the rows that are returned.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Voucher = Meltedex.Billing.Domain.CreditNote;

namespace Meltedex.Billing.Services;

/// <summary>
/// "Credit the customer has earned" accrues at return time — the trigger is the return,
/// not the final invoice's due date — so adjusted receivables are correct the moment goods
/// are received back.
/// Save → Post → (optionally) Settle against an Original Bill Ref → Cancel (reverses posting and
/// removes the allocation — never edits the finalized bill). Stock impact only on Invoice Mode.
/// </summary>
public partial class CreditNoteService
{
    /// <summary>
    /// Our share of the bill's end-discount for a return covering returnValue (pre-bill-discount).
    /// Returning EVERYTHING left on the bill reverses ALL of the remaining discount exactly
    /// (no float, no pennies stranded); otherwise our share is proportional to the value returned.
    /// </summary>
    private static decimal ShareOfDiscount(
        Domain.SalesInvoice bill, decimal alreadyReversed, decimal returnValue, bool finalReturn)
    {
        // A zero or negative bill discount has nothing to reverse.
        if (bill.BillDiscount <= 0) return 0;
        var remaining = bill.BillDiscount - alreadyReversed;
        // Adding each line's allocated discount back onto its LineTotal rebuilds the bill's value
        // before discount, which is the base for the proportion. For example, a BillDiscount of 10
        // on a gross of 200 with a returnValue of 50 gives 10*50/200 = 2.5, rounded by
        // Rounding.Money and then capped at what remains.
        var billGross = bill.Items.Sum(l => l.LineTotal + l.AllocatedBillDiscount);
        // A zero or negative gross would make the division fail or mislead, so that case falls
        // back to the whole remainder, as a final return does.
        var share = finalReturn || billGross <= 0
            ? remaining
            : Math.Min(remaining, Rounding.Money(bill.BillDiscount * returnValue / billGross));
        // If earlier posted notes reversed more than BillDiscount, the remainder is negative; this
        // clamps the share to zero.
        return Math.Max(0, share);
    }

    /// <summary>Preview only — what a return of returnValue will reverse (view "what if").</summary>
    public decimal PreviewDiscountShare(int invoiceId, decimal returnValue, bool returnsEverything)
    {
        using var db = _factory.CreateDbContext();
        var bill = db.SalesInvoices.Include(i => i.Items).FirstOrDefault(i => i.Id == invoiceId);
        if (bill == null || bill.BillDiscount <= 0) return 0;
        // Only Posted notes count as already reversed, so drafts and cancelled notes leave the
        // remainder untouched. The sum runs in memory after ToList.
        var already = db.CreditNotes.AsNoTracking()
            .Where(n => n.AgainstSalesInvoiceId == invoiceId && n.Status == InvoiceStatus.Active)
            .Select(n => n.BillDiscount).ToList().Sum();
        var share = ShareOfDiscount(bill, already, returnValue, returnsEverything);
        // The reversed discount never exceeds the value being returned. For example, with 10 still
        // remaining and a returnValue of 4, the result is 4.
        return Math.Min(share, returnValue);
    }

    /// <summary>
    /// Per-bill-line remaining returnable quantity (Tally POS "pending"): the invoice
    /// line minus everything already returned against it. Keyed by the BILL's line id,
    /// so splits on the credit lines don't fragment the carry-forward.
    /// </summary>
    public Dictionary<int, decimal> RemainingByLine(int invoiceId)
    {
        using var db = _factory.CreateDbContext();
        // Each bill line keeps its own Id here, so two lines of the same item stay separate.
        var lines = db.SalesInvoiceItems.Where(l => l.SalesInvoiceId == invoiceId)
            .Select(l => new { l.Id, l.ItemId, l.Quantity }).ToList();
        // Each posted credit line carries the bill line it came from plus its item, and
        // ReturnLineRules.RemainingByLine matches the two sets.
        var credits = db.CreditNoteItems
            .Where(ci => ci.CreditNote.AgainstSalesInvoiceId == invoiceId
                      && ci.CreditNote.Status == InvoiceStatus.Active)
            .Select(ci => new { ci.OriginalSalesInvoiceItemId, ci.ItemId, ci.Quantity }).ToList();
        return ReturnLineRules.RemainingByLine(
            lines.Select(l => (l.Id, l.ItemId, l.Quantity)),
            credits.Select(ci => (ci.OriginalSalesInvoiceItemId, ci.ItemId, ci.Quantity)));
    }

    /// <summary>Remaining returnable qty per sale-invoice line — invoiced minus posted credit notes.</summary>
    public Dictionary<int, decimal> RemainingToReturn(int invoiceId)
    {
        using var db = _factory.CreateDbContext();
        // Quantities are summed per item, so an item billed on two lines becomes one entry. For
        // example, lines of 3 and 2 for item 7 give 5; with 1 returned, the result is 4.
        var invoiced = db.SalesInvoiceItems.Where(l => l.SalesInvoiceId == invoiceId)
            .Select(l => new { l.ItemId, l.Quantity }).ToList()
            .GroupBy(l => l.ItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        var returned = db.CreditNoteItems
            .Where(ci => ci.CreditNote.AgainstSalesInvoiceId == invoiceId && ci.CreditNote.Status == InvoiceStatus.Active)
            .Select(ci => new { ci.ItemId, ci.Quantity }).ToList()
            .GroupBy(ci => ci.ItemId).ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity));
        // Keys come only from the invoiced items, so a returned item that is not on the bill is
        // dropped. An item with no return subtracts 0.
        return invoiced.ToDictionary(kv => kv.Key, kv => kv.Value - returned.GetValueOrDefault(kv.Key));
    }

    public Voucher? Get(int id)
    {
        using var db = _factory.CreateDbContext();
        // Loads the party, the lines and each line's item, then attaches the printed serial
        // details to the lines on the same context before it is disposed.
        var n = db.CreditNotes.Include(n => n.Party).Include(n => n.Items).ThenInclude(l => l.Item)
                  .FirstOrDefault(n => n.Id == id);
        // Serial-tracked return lines sell specific serials, so their
        // remarks/warranty show on the saved bill the way a tax bill's do.
        if (n != null)
            SerialService.AttachPrinted(db, n.Items, SerialMovementKind.SalesReturn,
                l => l.Id, l => l.Item, (l, pieces) => l.PendingSerials = pieces);
        return n;
    }

    // ---------------- search / date-range (engine only — UI wording deferred to the client) ----------------
    /// <summary>
    /// Most recent (capped), newest first.
    /// </summary>
    public List<Voucher> Recent(int take = 100)
    {
        using var db = _factory.CreateDbContext();
        // A descending Id stands for newest first, and take caps the number of rows.
        return db.CreditNotes.Include(n => n.Party)
            .OrderByDescending(n => n.Id).Take(take).ToList();
    }

    // One filter set for the count AND the rows — they drifted when each rebuilt
    // its own query, so the grid could read "100 of 350" with 150 rows in hand.
    // ToLower.Contains rather than EF's string.Contains: SQLite's LIKE is
    // ASCII-only, so a bill named with an "É" or accent silently missed —
    // which is how the client's CN_000001 was searchable and a Sleep Balm one
    // wasn't.
    private static IQueryable<Voucher> SearchQuery(BillingDbContext db,
        DateTime from, DateTime to, string? text)
    {
        // Null becomes empty after trimming, so blank or whitespace-only text applies no text
        // filter.
        text = (text ?? "").Trim();
        // Both date bounds are inclusive.
        var q = db.CreditNotes.Include(n => n.Party)
            .Where(n => n.NoteDate >= from && n.NoteDate <= to);
        // The text can match either the note number or the party name, and lowering both sides
        // makes the match case-insensitive.
        if (text.Length > 0)
            q = q.Where(n => n.NoteNumber.ToLower().Contains(text.ToLower())
                          || n.Party.Name.ToLower().Contains(text.ToLower()));
        return q;
    }

    /// <summary>How many notes the filter matches, ignoring the take cap —
    /// so the grid can say "showing 100 of 350" instead of letting a capped
    /// result read as the whole answer.</summary>
    public int CountSearch(DateTime from, DateTime to, string? text)
    {
        using var db = _factory.CreateDbContext();
        // Counts on the same uncapped query the rows use.
        return SearchQuery(db, from, to, text).Count();
    }

    /// <summary>Debit/credit note search by date range + free text — engine only, UI wording is a client question.</summary>
    public List<CreditNoteRow> Search(DateTime from, DateTime to, string? text, int take = 2000)
    {
        using var db = _factory.CreateDbContext();
        // Ordering and the take cap are applied here rather than in SearchQuery, which is what
        // lets CountSearch see the full total.
        var notes = SearchQuery(db, from, to, text).OrderByDescending(n => n.Id).Take(take).ToList();
        // The grid shows the bill each note was raised against. Resolve the
        // numbers once here rather than lazy-loading a navigation per row on
        // every repaint.
        var billIds = notes.Where(n => n.AgainstSalesInvoiceId != null)
            .Select(n => n.AgainstSalesInvoiceId!.Value).Distinct().ToList();
        // One query fetches the numbers of every referenced bill. If no note has a bill, the list
        // is empty and no numbers are loaded.
        var bills = db.SalesInvoices.Where(i => billIds.Contains(i.Id))
            .ToDictionary(i => i.Id, i => i.InvoiceNumber);
        // A note with no linked bill, or whose bill is not found, shows an empty bill number, and
        // a missing party shows an empty name.
        return notes.Select(n => new CreditNoteRow(n.Id, n.NoteNumber, n.NoteDate, n.Party?.Name ?? "",
            n.AgainstSalesInvoiceId is int bill ? bills.GetValueOrDefault(bill, "") : "",
            n.GrandTotal, n.Status.ToString(), n.Narration)).ToList();
    }
}
