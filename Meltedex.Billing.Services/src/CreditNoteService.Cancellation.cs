/*
 * Answers questions about sales returns taken against bills, and cancels a return. Each lookup
 * opens its own short-lived context from `_factory`. `Cancel` works inside one transaction in a
 * fixed order: it locks the party, refuses the cancel if the note is already cancelled or its
 * books or year are closed, reverses serials, then reverses the stored postings, and then queues
 * the cloud cancellation when active. It saves and commits only after every step succeeds.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Credit / sales-return notes.
/// </summary>
public partial class CreditNoteService
{
    /// <summary>The bill a return was taken against, as (InvoiceNumber, InvoiceDate); null when the return
    /// names no bill or the bill is not found.</summary>
    public (string InvoiceNumber, DateTime InvoiceDate)? AgainstBillOf(int creditNoteId)
    {
        using var db = _factory.CreateDbContext();
        // Projecting the nullable bill id means a missing note and a note naming no bill both give
        // null here.
        var billId = db.CreditNotes.Where(n => n.Id == creditNoteId).Select(n => n.AgainstSalesInvoiceId).FirstOrDefault();
        if (!billId.HasValue) return null;
        var bill = db.SalesInvoices.Where(i => i.Id == billId.Value)
            .Select(i => new { i.InvoiceNumber, i.InvoiceDate }).FirstOrDefault();
        // A bill id pointing to no row also ends in null rather than an error.
        return bill == null ? null : (bill.InvoiceNumber, bill.InvoiceDate);
    }

    /// <summary>Grand total of the confirmed returns taken against each of the given bills, keyed by bill id.
    /// Bills without a return are absent from the result.</summary>
    public Dictionary<int, decimal> ReturnedByInvoice(IEnumerable<int> invoiceIds)
    {
        // Materialising once keeps the caller's sequence from being enumerated twice and gives the
        // query a fixed list for its `Contains` filter; an empty list returns an empty dictionary
        // without touching the database.
        var ids = invoiceIds.ToList();
        if (ids.Count == 0) return new();
        using var db = _factory.CreateDbContext();
        // Grouping runs in memory after `ToList`; for example, returns of 40 and 60 against bill 7
        // give {7: 100}.
        return db.CreditNotes.Where(n => n.Status == InvoiceStatus.Active && n.AgainstSalesInvoiceId != null
                                          && ids.Contains(n.AgainstSalesInvoiceId.Value))
            .Select(n => new { InvoiceId = n.AgainstSalesInvoiceId!.Value, n.GrandTotal })
            .ToList()
            .GroupBy(n => n.InvoiceId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.GrandTotal));
    }

    /// <summary>The confirmed returns against one bill: whether they make up a full return, their total, and a
    /// reference text (`against {note#} · {date}[, {note#} · {date}]`); null when the bill has no return.</summary>
    public InvoiceReturnInfo ReturnInfoFor(int invoiceId, decimal invoiceGrandTotal)
    {
        using var db = _factory.CreateDbContext();
        // Ordering by date and then id lists the notes oldest first in the reference text, with a
        // stable order for notes on the same day.
        var returns = db.CreditNotes.Where(n => n.Status == InvoiceStatus.Active && n.AgainstSalesInvoiceId == invoiceId)
            .OrderBy(n => n.NoteDate).ThenBy(n => n.Id)
            .Select(n => new { n.NoteNumber, n.NoteDate, n.GrandTotal })
            .ToList();
        if (returns.Count == 0) return null;
        var total = returns.Sum(n => n.GrandTotal);
        var reference = $"against {string.Join(", ", returns.Select(n => $"{n.NoteNumber} · {n.NoteDate:dd-MM-yyyy}"))}";
        // A zero-total bill counts as fully returned by any return with a value; otherwise the returns must reach the bill's total.
        var isFull = invoiceGrandTotal <= 0.005m ? total > 0.005m : total >= invoiceGrandTotal - 0.01m;
        return new InvoiceReturnInfo(isFull, total, reference);
    }

    /// <summary>Cancel a live credit note: its serial movements and stored postings are reversed and, when cloud
    /// posting is active, the cancellation is queued with the optional `reason`. Refused when the note is already
    /// cancelled, the books are locked up to its date, or its financial year is closed.</summary>
    public Result Cancel(int id, string? reason = null)
    {
        using var db = _factory.CreateDbContext();
        // All reversals and the cloud queue entry share this transaction, so they persist together
        // or not at all.
        using var txn = db.Database.BeginTransaction();
        try
        {
            var note = db.CreditNotes.Include(n => n.Items).FirstOrDefault(n => n.Id == id);
            if (note == null) return Result.Fail("Return not found.");
            // Every early `Fail` return below leaves the transaction uncommitted, so it is rolled
            // back when disposed.
            _settlements.LockPartyForSettlement(db, note.PartyId);
            if (note.Status == InvoiceStatus.Cancelled) return Result.Fail("This return is already cancelled.\nयह वापसी पहले ही रद्द है।");
            var locked = _session.CurrentCompany?.BooksLockedUpto;
            // Only the date parts are compared, so a return dated on the lock day itself is
            // refused.
            if (locked.HasValue && note.NoteDate.Date <= locked.Value.Date)
                return Result.Fail($"Books are locked till {locked:dd-MM-yyyy} — this return cannot be cancelled now.\nबही लॉक है।");
            var fy = db.FinancialYears.Find(note.FinancialYearId);
            // A missing financial year is refused the same way as a locked one.
            if (fy == null || fy.IsLocked) return Result.Fail("This return belongs to a closed year and cannot be cancelled.\nयह वापसी बंद साल की है — रद्द नहीं हो सकती।");
            // Today's date, not the note's date, stamps the serial reversal, the posting reversal
            // and the cloud entry.
            var today = DateOnly.FromDateTime(DateTime.Today);
            // Reverse the return's serial movements before it leaves.
            var rv = _serials.Reverse(db, SerialMovementKind.SalesReturn, note.Items.Select(i => i.Id).ToList(),
                SerialStatus.InStock, SerialStatus.Sold, SerialMovementKind.ReturnReversal,
                today.ToDateTime(TimeOnly.MinValue), note.Id, note.NoteNumber, null);
            if (!rv.Success) return rv;
            // This runs only after the serial reversal succeeded; a failure here returns before
            // `SaveChanges`, so nothing is persisted.
            var done = ReverseStoredCreditNote(db, note, today.ToDateTime(TimeOnly.MinValue), _session.CurrentUser?.Username);
            if (!done.Success) return done;
            if (_cloud.IsActive(db))
            {
                var cloud = _cloud.EnqueueReturnCancellation(db, note, today, reason);
                if (!cloud.Success) return cloud;
            }
            db.SaveChanges(); txn.Commit();
            // The audit entry is written only after a successful commit, with the reason appended
            // when one was given.
            _audit.Log("Cancel", "CreditNote", note.NoteNumber, $"₹{note.GrandTotal:N2}" + (reason == null ? "" : " · " + reason));
            return Result.Ok();
        }
        catch (Exception ex) { txn.Rollback(); return Result.Fail("Cancel failed: " + ex.Message); }
    }

    /// <summary>
    /// `First` throws when no ledger has this name.
    /// </summary>
    private static int LedgerId(BillingDbContext db, string name) => db.Ledgers.Where(l => l.Name == name).Select(l => l.Id).First();

    /// <summary>
    /// When no refusal kind is given, the refusal is reported as disagreeing totals.
    /// </summary>
    internal static CloudSalesReturnReplayOutcome Refuse(string detail, CloudPostingRefusal refusal = CloudPostingRefusal.TotalsDisagree) =>
        CloudSalesReturnReplayOutcome.Refuse(refusal, detail);

    /// <summary>
    /// The time of day is dropped, and null stays null.
    /// </summary>
    internal static DateOnly? DateOnlyOrNull(DateTime? value) => value.HasValue ? DateOnly.FromDateTime(value.Value) : null;

    /// <summary>What one return line has already drawn: quantity and the taxable, tax and discount amounts.</summary>
    private sealed record PriorReturn(decimal Quantity, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess, decimal Composition, decimal Discount)
    {
        /// <summary>
        /// Acts as the all-zero baseline for a line that has not yet drawn anything.
        /// </summary>
        public static readonly PriorReturn Empty = new(0, 0, 0, 0, 0, 0, 0, 0);
    }
}
