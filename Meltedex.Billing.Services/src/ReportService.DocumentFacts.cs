/*
 * Builds a one-line billing summary for each requested document in a batch, keyed by voucher type
 * and id, for display beside cross-reference rows. One read-only query or small group of queries
 * runs per document type, and only for types that have ids. Invoices and expense entries get a
 * paid-or-due note from their total, the amount paid on the document, and the settled amount.
 * Receipts and payments take their note from the invoice they settled. Credit and debit notes name
 * the invoice they were raised against, and expense payments name their entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

// =======================================================================
//  The Referenced-By billing column
//  ----------------------------------------------------------------------
//  Every row of a cross-reference panel deep-links a document, so the
//  Referenced-By sections name each row's party, amount and billing state.
//
//  All read-only and batched (a few queries regardless of row counts).
// =======================================================================

public partial class ReportService
{
    /// <summary>
    /// Documents that no query returns get no entry, so callers must handle missing keys. Each
    /// section writes only its own type into the shared dictionary, so sections never overwrite one
    /// another.
    /// </summary>
    private static Dictionary<(VoucherType, int), DocumentFact> DocumentFacts(
        BillingDbContext db, IReadOnlyCollection<(VoucherType Type, int Id)> documents,
        CancellationToken cancel = default)
    {
        // With total 1000, paidNow 300 and settled 200, quitNow is 500 and remaining is 500,
        // giving "500 received · 500 due" with both amounts formatted by Money. With nothing paid
        // it gives just "1000 due". The 0.005 margin absorbs rounding, and an overpayment leaves
        // remaining below zero, which also reads "Paid".
        string BillNote(decimal total, decimal paidNow, decimal settled, string partWord)
        {
            var quitNow = Rounding.Money(paidNow + settled);
            var remaining = Rounding.Money(total - quitNow);
            if (remaining <= 0.005m) return "Paid";
            return quitNow <= 0.005m
                ? $"{Money(remaining)} due"
                : $"{Money(quitNow)} {partWord} · {Money(remaining)} due";
        }

        var verdicts = new Dictionary<(VoucherType, int), DocumentFact>();

        var ids = DocumentIdsOf(documents, VoucherType.SalesInvoice, cancel);
        if (ids.Count > 0)
        {
            // Ids with no entry here read as zero settled through GetValueOrDefault.
            var open = SettledAmounts(db, VoucherType.SalesInvoice, ids);
            // Reading Party.Name inside Select lets EF Core fetch the party name in the same query
            // instead of loading whole entities. AsNoTracking suits this read-only use.
            var held = db.SalesInvoices.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, Name = x.Party.Name, x.GrandTotal, x.PaidNowAmount })
                .ToList();
            foreach (var i in held)
                verdicts[(VoucherType.SalesInvoice, i.Id)] = new DocumentFact(i.Name, i.GrandTotal, null,
                    BillNote(i.GrandTotal, i.PaidNowAmount, open.GetValueOrDefault(i.Id), "received"));
        }

        ids = DocumentIdsOf(documents, VoucherType.Purchase, cancel);
        if (ids.Count > 0)
        {
            var open = SettledAmounts(db, VoucherType.Purchase, ids);
            var held = db.PurchaseInvoices.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, Name = x.Party.Name, x.GrandTotal, x.PaidNowAmount })
                .ToList();
            // Purchase bills use the word "paid" where sales bills use "received"; the note is
            // otherwise built the same way.
            foreach (var i in held)
                verdicts[(VoucherType.Purchase, i.Id)] = new DocumentFact(i.Name, i.GrandTotal, null,
                    BillNote(i.GrandTotal, i.PaidNowAmount, open.GetValueOrDefault(i.Id), "paid"));
        }

        // Vouchers hold no balance position; read the bill they settled.
        ids = DocumentIdsOf(documents, VoucherType.Receipt, cancel);
        if (ids.Count > 0)
        {
            // A voucher without a party keeps a null name rather than failing on the missing
            // navigation.
            var settled = db.ReceiptVouchers.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, Name = x.Party != null ? x.Party.Name : null, x.Amount })
                .ToList();
            // Voucher amounts go in keyed by voucher id. A voucher that gets no note back is shown
            // with a null note.
            var bills = SettlementNotes(db, VoucherType.Receipt, VoucherType.SalesInvoice, ids,
                settled.ToDictionary(x => x.Id, x => x.Amount));
            foreach (var i in settled)
                verdicts[(VoucherType.Receipt, i.Id)] = new DocumentFact(i.Name, i.Amount, null,
                    bills.GetValueOrDefault(i.Id));
        }
        ids = DocumentIdsOf(documents, VoucherType.Payment, cancel);
        if (ids.Count > 0)
        {
            var settled = db.PaymentVouchers.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, Name = x.Party != null ? x.Party.Name : null, x.Amount })
                .ToList();
            var bills = SettlementNotes(db, VoucherType.Payment, VoucherType.Purchase, ids,
                settled.ToDictionary(x => x.Id, x => x.Amount));
            foreach (var i in settled)
                verdicts[(VoucherType.Payment, i.Id)] = new DocumentFact(i.Name, i.Amount, null,
                    bills.GetValueOrDefault(i.Id));
        }

        ids = DocumentIdsOf(documents, VoucherType.CreditNote, cancel);
        if (ids.Count > 0)
        {
            var notes = db.CreditNotes.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, Name = x.Party.Name, x.GrandTotal, Bill = x.AgainstSalesInvoiceId })
                .ToList();
            // The distinct invoice ids are gathered first so all invoice numbers load in one
            // query, not one per note. A note whose invoice is not found gets a null note.
            var billIds = notes.Where(x => x.Bill != null).Select(x => x.Bill!.Value).Distinct().ToList();
            var numbers = db.SalesInvoices.AsNoTracking().Where(i => billIds.Contains(i.Id))
                .Select(i => new { i.Id, i.InvoiceNumber }).ToDictionary(i => i.Id, i => i.InvoiceNumber);
            foreach (var i in notes)
                verdicts[(VoucherType.CreditNote, i.Id)] = new DocumentFact(i.Name, i.GrandTotal, null,
                    i.Bill != null && numbers.TryGetValue(i.Bill.Value, out var n) ? $"against {n}" : null);
        }
        ids = DocumentIdsOf(documents, VoucherType.DebitNote, cancel);
        if (ids.Count > 0)
        {
            var notes = db.DebitNotes.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, Name = x.Party.Name, x.GrandTotal, Bill = x.AgainstPurchaseInvoiceId })
                .ToList();
            var billIds = notes.Where(x => x.Bill != null).Select(x => x.Bill!.Value).Distinct().ToList();
            var numbers = db.PurchaseInvoices.AsNoTracking().Where(i => billIds.Contains(i.Id))
                .Select(i => new { i.Id, i.InvoiceNumber }).ToDictionary(i => i.Id, i => i.InvoiceNumber);
            foreach (var i in notes)
                verdicts[(VoucherType.DebitNote, i.Id)] = new DocumentFact(i.Name, i.GrandTotal, null,
                    i.Bill != null && numbers.TryGetValue(i.Bill.Value, out var n) ? $"against {n}" : null);
        }

        ids = DocumentIdsOf(documents, VoucherType.Expense, cancel);
        if (ids.Count > 0)
        {
            // Only active payments count toward the settled amount. The grouping and summing run
            // in memory after ToList. For example, active payments of 100 and 50 on one entry give
            // 150.
            var open = db.ExpensePayments.AsNoTracking()
                .Where(p => ids.Contains(p.ExpenseEntryId) && p.Status == InvoiceStatus.Active)
                .Select(p => new { p.ExpenseEntryId, p.Amount })
                .ToList()
                .GroupBy(p => p.ExpenseEntryId)
                .ToDictionary(g => g.Key, g => g.Sum(p => p.Amount));
            var held = db.ExpenseEntries.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, Party = x.Party != null ? x.Party.Name : null,
                    Ledger = x.ExpenseLedger.Name, x.TotalAmount, x.PaidNowAmount })
                .ToList();
            // Without a party, the ledger name is the label and the note is just the paid-or-due
            // text. With a party, the ledger name moves to the front of the note, for example
            // "Rent · 200 paid · 300 due", so it stays visible.
            foreach (var i in held)
                verdicts[(VoucherType.Expense, i.Id)] = new DocumentFact(i.Party ?? i.Ledger, i.TotalAmount, null,
                    i.Party == null ? BillNote(i.TotalAmount, i.PaidNowAmount, open.GetValueOrDefault(i.Id), "paid") : $"{i.Ledger} · {BillNote(i.TotalAmount, i.PaidNowAmount, open.GetValueOrDefault(i.Id), "paid")}");
        }
        ids = DocumentIdsOf(documents, VoucherType.ExpensePayment, cancel);
        if (ids.Count > 0)
        {
            // Entry number, party and ledger names are all read through the ExpenseEntry
            // navigation in this one query.
            var settled = db.ExpensePayments.AsNoTracking().Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.ExpenseEntryId, Number = x.ExpenseEntry.ExpenseNumber,
                    Party = x.ExpenseEntry.Party != null ? x.ExpenseEntry.Party.Name : null,
                    Ledger = x.ExpenseEntry.ExpenseLedger.Name, x.Amount })
                .ToList();
            // Only this type fills the third DocumentFact field, the linked expense entry id. The
            // label falls back to the ledger name when the entry has no party.
            foreach (var i in settled)
                verdicts[(VoucherType.ExpensePayment, i.Id)] = new DocumentFact(i.Party ?? i.Ledger, i.Amount,
                    i.ExpenseEntryId, $"for {i.Number}");
        }

        return verdicts;
    }
}
