/*
 * Finds the credit invoices of one side (sales or purchase) that are still unpaid on the scan day.
 * It builds the invoice-id query first and reuses it as a filter in two reads. The first read
 * totals the dated settlements per invoice into a dictionary, and the second read then subtracts
 * those totals from each invoice. The settlement loop must finish before the invoice loop starts,
 * because balances read the dictionary.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services.Ask;

/// <summary>Reads the unpaid invoices — the open bills behind receivables and payables.</summary>
internal static class OpenBills
{
    /// <summary>
    /// Credit invoices of one side dated on or before the scan date, with what is still unsettled.
    /// Receipts and credit notes settle sales bills, payments and debit notes settle purchase
    /// bills, each only when dated on or before the scan date; any other settlement always counts.
    /// </summary>
    /// <param name="receivable">True for sales bills, false for purchase bills.</param>
    /// <param name="parties">null = every party; otherwise the scope's party filter.</param>
    public static async IAsyncEnumerable<OpenBill> Read(BillingDbContext db, AskScan scan,
        bool receivable, List<int>? parties,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Exclusive upper bound at the next midnight, so every time on the scan day counts: an
        // AsOf of the 10th at 15:00 gives midnight starting the 11th.
        var end = scan.AsOf.Date.AddDays(1);
        var billType = receivable ? VoucherType.SalesInvoice : VoucherType.Purchase;

        // Bills first, then their settlements.
        var billIds = receivable
            ? db.SalesInvoices
                .Where(i => (int)i.Status == 1 && i.IsCredit && i.InvoiceDate < end
                    && (parties == null || parties.Contains(i.PartyId)))
                .Select(i => i.Id)
            : db.PurchaseInvoices
                .Where(i => (int)i.Status == 1 && i.IsCredit && i.InvoiceDate < end
                    && (parties == null || parties.Contains(i.PartyId)))
                .Select(i => i.Id);

        var settled = new Dictionary<int, decimal>();
        // The settlement table serves both sides, so the type filter keeps a purchase id from
        // matching a sales id. Because billIds is never materialised, Contains becomes a subquery.
        var settlements = db.InvoiceSettlements.AsNoTracking()
            .Where(s => s.InvoiceType == billType && billIds.Contains(s.InvoiceId));
        // Each Any checks the settling document's own date, so a receipt or note with no matching
        // row is excluded.
        var dated = receivable
            ? settlements.Where(s =>
                (s.SettledByType == VoucherType.Receipt
                    && db.ReceiptVouchers.Any(v => v.Id == s.SettledById && v.VoucherDate < end))
                || (s.SettledByType == VoucherType.CreditNote
                    && db.CreditNotes.Any(n => n.Id == s.SettledById && n.NoteDate < end))
                || (s.SettledByType != VoucherType.Receipt
                    && s.SettledByType != VoucherType.CreditNote))
            : settlements.Where(s =>
                (s.SettledByType == VoucherType.Payment
                    && db.PaymentVouchers.Any(v => v.Id == s.SettledById && v.VoucherDate < end))
                || (s.SettledByType == VoucherType.DebitNote
                    && db.DebitNotes.Any(n => n.Id == s.SettledById && n.NoteDate < end))
                || (s.SettledByType != VoucherType.Payment
                    && s.SettledByType != VoucherType.DebitNote));
        var amounts = dated.Select(s => new { s.InvoiceId, s.Amount });
        await foreach (var s in AskReads.Supporting(amounts, scan, ct))
        {
            // A missing key starts at zero, so settlements of 300 and 200 on one invoice total
            // 500.
            settled[s.InvoiceId] = settled.GetValueOrDefault(s.InvoiceId) + s.Amount;
        }

        // When the invoice has no credit days of its own, Days falls back to the party's credit
        // days.
        var bills = receivable
            ? db.SalesInvoices.AsNoTracking().Where(i => billIds.Contains(i.Id))
                .Select(i => new
                {
                    i.Id, i.PartyId, i.InvoiceDate, i.GrandTotal, i.PaidNowAmount,
                    Days = i.CreditDays ?? i.Party.CreditDays
                })
            : db.PurchaseInvoices.AsNoTracking().Where(i => billIds.Contains(i.Id))
                .Select(i => new
                {
                    i.Id, i.PartyId, i.InvoiceDate, i.GrandTotal, i.PaidNowAmount,
                    Days = i.CreditDays ?? i.Party.CreditDays
                });
        await foreach (var i in AskReads.Supporting(bills, scan, ct))
        {
            // Example: GrandTotal 1000, PaidNowAmount 200 and settled 500 leave a balance of 300.
            var balance = i.GrandTotal - i.PaidNowAmount - settled.GetValueOrDefault(i.Id);
            // Skips invoices that are settled, overpaid or left with a residue of 0.005 or less.
            if (balance <= 0.005m) continue;
            // The prefix keeps sales and purchase ids apart, and the due date is the invoice day
            // plus Days.
            yield return new OpenBill(receivable,
                (receivable ? "sb:" : "pb:") + i.Id,
                i.PartyId, i.InvoiceDate.Date, i.InvoiceDate.Date.AddDays(i.Days),
                balance, scan.AsOf.Date);
        }
    }
}
