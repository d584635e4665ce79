/*
 * Gathers a party's counter payments and refunds for an inclusive date range using read-only
 * queries. Bills are loaded first, then cancellation dates for the cancelled ones are fetched in a
 * single batch. Notes are kept only when a transaction on the party's ledger references them.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    /// <summary>
    /// Both bounds are inclusive, so a bill timed later on the day of a midnight to value is left
    /// out.
    /// </summary>
    static (List<CounterBill>, List<CounterRefund>) CounterMoney(Data.BillingDbContext db, int partyId, DateTime from, DateTime to)
    {
        // Counter money for one party: sales and purchase bills with an amount paid at the
        // counter, plus the credit and debit notes that touched the party's own ledger.
        var bills = new List<CounterBill>();
        // PaymentParts are loaded so Modes can read the split modes without further queries; bills
        // with nothing paid now are skipped.
        var sales = db.SalesInvoices.AsNoTracking()
            .Include(i => i.PaymentParts)
            .Where(i => i.PartyId == partyId && i.InvoiceDate >= from && i.InvoiceDate <= to && i.PaidNowAmount > 0)
            .ToList();
        var purch = db.PurchaseInvoices.AsNoTracking()
            .Include(i => i.PaymentParts)
            .Where(i => i.PartyId == partyId && i.InvoiceDate >= from && i.InvoiceDate <= to && i.PaidNowAmount > 0)
            .ToList();

        // Only cancelled bills are looked up, keyed by voucher type and id so a sales and a
        // purchase invoice sharing an id stay apart.
        var cancelAt = CancellationDates(db, sales.Where(s => s.Status == InvoiceStatus.Cancelled).Select(s => (VoucherType.SalesInvoice, s.Id))
            .Concat(purch.Where(p => p.Status == InvoiceStatus.Cancelled).Select(p => (VoucherType.Purchase, p.Id))));
        // A cancelled bill missing from cancelAt falls back to its invoice date, while a live bill
        // gets null.
        foreach (var s in sales)
            bills.Add(new CounterBill(true, s.Id, s.InvoiceNumber, s.InvoiceDate, s.GrandTotal, s.PaidNowAmount, Modes(s.PaymentParts.Select(p => p.PaymentMode), s.PaymentMode), s.Status == InvoiceStatus.Cancelled ? cancelAt.GetValueOrDefault((VoucherType.SalesInvoice, s.Id), s.InvoiceDate) : null));
        foreach (var p in purch)
            bills.Add(new CounterBill(false, p.Id, p.InvoiceNumber, p.InvoiceDate, p.GrandTotal, p.PaidNowAmount, Modes(p.PaymentParts.Select(x => x.PaymentMode), p.PaymentMode), p.Status == InvoiceStatus.Cancelled ? cancelAt.GetValueOrDefault((VoucherType.Purchase, p.Id), p.InvoiceDate) : null));

        // Single throws if the party does not exist.
        var partyLedger = db.Parties.AsNoTracking().Where(p => p.Id == partyId).Select(p => p.LedgerId).Single();
        // Cancelled notes are excluded.
        var refunds = new List<CounterRefund>();
        var notes = db.CreditNotes.AsNoTracking()
            .Where(n => n.PartyId == partyId && n.NoteDate >= from && n.NoteDate <= to && n.Status != InvoiceStatus.Cancelled)
            .Select(n => new { n.Id, n.NoteNumber, n.NoteDate, n.GrandTotal }).ToList();
        var debits = db.DebitNotes.AsNoTracking()
            .Where(n => n.PartyId == partyId && n.NoteDate >= from && n.NoteDate <= to && n.Status != InvoiceStatus.Cancelled)
            .Select(n => new { n.Id, n.NoteNumber, n.NoteDate, n.GrandTotal }).ToList();
        // Credit and debit ids share one list, so the ids of the two kinds may overlap.
        var noteIds = notes.Select(n => n.Id).Concat(debits.Select(n => n.Id)).ToList();
        // The set holds (type, id) pairs, so credit note 7 is kept only if a CreditNote
        // transaction with VoucherId 7 exists on the party ledger.
        var voucherless = db.LedgerTransactions.AsNoTracking()
            .Where(t => t.LedgerId == partyLedger && noteIds.Contains(t.VoucherId)
                     && (t.VoucherType == VoucherType.CreditNote || t.VoucherType == VoucherType.DebitNote))
            .Select(t => new { t.VoucherType, t.VoucherId })
            .ToList().Select(t => (t.VoucherType, t.VoucherId)).ToHashSet();
        refunds.AddRange(notes.Where(n => voucherless.Contains((VoucherType.CreditNote, n.Id))).Select(n => new CounterRefund(true, n.Id, n.NoteNumber, n.NoteDate, n.GrandTotal)));
        refunds.AddRange(debits.Where(n => voucherless.Contains((VoucherType.DebitNote, n.Id))).Select(n => new CounterRefund(false, n.Id, n.NoteNumber, n.NoteDate, n.GrandTotal)));
        // Sales bills come before purchases, and credit notes before debit notes.
        return (bills, refunds);
    }
}
