/*
 * Records a customer credit note's effect on the books from a cloud sales-return replay.
 * AddReturnAllocations checks each refunded amount against the customer's matching sales invoice
 * and queues an InvoiceSettlement row. It returns a refusal at the first invoice that is missing,
 * belongs to another party or lacks enough open balance, and null when all pass. PostReturnLedger
 * then writes reversing debits for sales, GST and composition levy, and credits cash or the party
 * ledger. Both methods only add to the caller's context, so saving is left to the caller.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

using Meltedex.Billing.Contracts;

namespace Meltedex.Billing.Services;

public partial class CreditNoteService
{
    private CloudSalesReturnReplayOutcome AddReturnAllocations(BillingDbContext db, CreditNote note,
        Party party, IReadOnlyList<SalesReturnAllocationV1> allocations)
    {
        foreach (SalesReturnAllocationV1 allocation in allocations)
        {
            // Invoices are matched by cloud sync id, not by local id.
            SalesInvoice? invoice = db.SalesInvoices.FirstOrDefault(x => x.CloudDocumentSyncId == allocation.InvoiceSyncId);
            if (invoice is null)
                return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.MasterUnknown,
                    "An adjusted bill has not arrived yet.");
            if (invoice.PartyId != party.Id)
                return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.Malformed,
                    "An adjusted bill belongs to another customer.");
            // The settled amounts are fetched first and summed in memory.
            decimal settled = db.InvoiceSettlements
                .Where(x => x.InvoiceType == VoucherType.SalesInvoice && x.InvoiceId == invoice.Id)
                .Select(x => x.Amount).ToList().Sum();
            settled += db.ChangeTracker.Entries<InvoiceSettlement>()
                .Where(e => e.State == EntityState.Added
                            && e.Entity.InvoiceType == VoucherType.SalesInvoice
                            && e.Entity.InvoiceId == invoice.Id)
                .Sum(e => e.Entity.Amount);
            // For example, a 1000 total with 200 paid at sale and 300 already settled leaves 500
            // open.
            decimal open = invoice.GrandTotal - invoice.PaidNowAmount - settled;
            // The 0.005 tolerance absorbs sub-paisa rounding, so 500.004 passes against 500 open
            // but 500.01 is refused.
            if (allocation.Amount.Value > open + 0.005m)
                return CloudSalesReturnReplayOutcome.Refuse(CloudPostingRefusal.BatchInsufficient,
                    "An adjusted bill no longer has that much outstanding.");
            db.InvoiceSettlements.Add(new InvoiceSettlement
            {
                SettledByType = VoucherType.CreditNote, SettledById = note.Id,
                InvoiceType = VoucherType.SalesInvoice, InvoiceId = invoice.Id,
                Amount = allocation.Amount.Value, CreatedAt = DateTime.Now
            });
        }
        // Null means every allocation was accepted and queued.
        return null;
    }

    private static void PostReturnLedger(BillingDbContext db, CreditNote note, Party party,
        RefundMode refundMode)
    {
        // First throws if no ledger has that exact name.
        int Ledger(string name) => db.Ledgers.Where(x => x.Name == name).Select(x => x.Id).First();

        var poster = new LedgerPoster(db, VoucherType.CreditNote, note.Id, note.NoteNumber,
            note.NoteDate, note.FinancialYearId);
        poster.Debit(Ledger("Sales"), note.TotalTaxable, "Sales Return " + note.NoteNumber);
        if (note.TaxType == TaxType.IntraState)
        {
            poster.Debit(Ledger("Output CGST"), note.TotalCgst, "Output CGST reversal");
            poster.Debit(Ledger("Output SGST"), note.TotalSgst, "Output SGST reversal");
        }
        else
        {
            poster.Debit(Ledger("Output IGST"), note.TotalIgst, "Output IGST reversal");
        }
        // Composition levy is a statutory charge, not sales turnover. When stock is
        // returned, the liability is reversed and the levy expense is reversed too.
        decimal compositionLevy = Rounding.Money(note.CompositionCgstAmount
                                                 + note.CompositionSgstAmount);
        // When the levy total is zero, no composition entries are posted.
        if (compositionLevy > 0)
        {
            poster.Debit(Ledger("Composition CGST Payable"), note.CompositionCgstAmount,
                "Composition CGST reversal");
            poster.Debit(Ledger("Composition SGST Payable"), note.CompositionSgstAmount,
                "Composition SGST reversal");
            // The expense credit equals the two payable debits summed and rounded, keeping this
            // part balanced.
            poster.Credit(Ledger("Composition GST Expense"), compositionLevy,
                "Composition levy reversal on " + note.NoteNumber);
        }
        // The round-off is negated because the note reverses the original sale.
        poster.RoundOff(Ledger("Round Off"), -note.RoundOff);
        // The full grand total goes either to cash or to the customer's own ledger.
        if (refundMode == RefundMode.Cash)
            poster.Credit(Ledger("Cash"), note.GrandTotal, "Cash refund " + note.NoteNumber);
        else
            poster.Credit(party.LedgerId, note.GrandTotal, "Credit Note " + note.NoteNumber);
        poster.AssertBalanced();
    }
}
