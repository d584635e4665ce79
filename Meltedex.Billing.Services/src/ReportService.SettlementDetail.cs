/*
 * Builds the detail view for a day-book entry that is a money-in or money-out voucher. It loads
 * the voucher with its payment parts and bank/cash ledger, and turns the parts into rows. It then
 * adds one row per invoice settlement that points back at this voucher, plus any unsettled
 * remainder as an advance. Reference, note and cancellation go into a separate notes list.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;

namespace Meltedex.Billing.Services
{
    public partial class ReportService
    {
        // Settlement detail — the voucher's own face plus every bill it settled.
        private DayBookDetail SettlementDetail(BillingDbContext db, DayBookEntry entry, string subtitle)
        {
            // Any entry type other than Receipt is handled as a payment, which also picks the
            // purchase tables over the sales tables below.
            var receipt = entry.Type == VoucherType.Receipt;

            // AsEnumerable makes the filtered query run first, so the tuple is built in memory.
            // With no match, FirstOrDefault gives a default tuple whose number is null.
            var (number, amount, status, narration, refNo, bank, splits) = receipt
                ? db.ReceiptVouchers.AsNoTracking().Include(v => v.PaymentParts).ThenInclude(p => p.Ledger).Include(v => v.BankCashLedger).Where(v => v.Id == entry.DocumentId)
                    .AsEnumerable().Select(v => (v.VoucherNumber, v.Amount,  v.Status, v.Narration, v.RefNumber, v.BankCashLedger?.Name,
                             v.PaymentParts.Select(p => (p.Ledger?.Name ?? "", p.Amount)).ToList())).FirstOrDefault()
                : db.PaymentVouchers.AsNoTracking().Include(v => v.PaymentParts).ThenInclude(p => p.Ledger).Include(v => v.BankCashLedger).Where(v => v.Id == entry.DocumentId)
                    .AsEnumerable().Select(v => (v.VoucherNumber, v.Amount, v.Status, v.Narration, v.RefNumber, v.BankCashLedger?.Name,
                             v.PaymentParts.Select(p => (p.Ledger?.Name ?? "", p.Amount)).ToList())).FirstOrDefault();
            if (number == null) return Missing(receipt ? "Money In" : "Money Out", entry, subtitle);

            // When the voucher has no parts, one row with the bank/cash ledger name and the full
            // amount is shown instead.
            var splitRows = (splits.Count > 0 ? splits : new System.Collections.Generic.List<(string, decimal)> { (bank ?? "", amount) })
                .Select(s => new DayBookDetailRow(s.Item1, Money(s.Item2))).ToList();

            // The invoices this settlement cleared.
            var id = (int)entry.Type;
            // Settlements are matched on the entry type's integer value plus the document id.
            var settled = db.InvoiceSettlements.AsNoTracking().Where(s => (int)s.SettledByType == id && s.SettledById == entry.DocumentId)
                .Select(s => new { s.InvoiceId, s.Amount }).ToList();
            foreach (var p in settled)
            {
                var invoice = receipt
                    ? db.SalesInvoices.AsNoTracking().Where(i => i.Id == p.InvoiceId).Select(i => new { i.InvoiceNumber, i.InvoiceDate }).FirstOrDefault()
                    : db.PurchaseInvoices.AsNoTracking().Where(i => i.Id == p.InvoiceId).Select(i => new { i.InvoiceNumber, i.InvoiceDate }).FirstOrDefault();
                // A settlement whose invoice is not found adds no row, but its amount still counts
                // toward the sum used for the advance.
                if (invoice != null)
                    splitRows.Add(new DayBookDetailRow("For " + invoice.InvoiceNumber + " \u00b7 " + Short(invoice.InvoiceDate), Money(p.Amount)));
            }
            // For example, an amount of 1000 with settlements of 600 and 300 leaves 100 kept.
            var kept = Meltedex.Billing.Core.Rounding.Money(amount - settled.Sum(a => a.Amount));
            // A remainder of half a cent or less, or a negative remainder, adds no advance row.
            if (kept > 0.005m) splitRows.Add(new DayBookDetailRow("Kept as advance", Money(kept)));

            var notes = new System.Collections.Generic.List<DayBookDetailRow>();
            if (!string.IsNullOrWhiteSpace(refNo)) notes.Add(new DayBookDetailRow("Reference", refNo));
            if (!string.IsNullOrWhiteSpace(narration)) notes.Add(new DayBookDetailRow("Note", narration));
            // Without a LinkDate, the cancellation row reads "the same day".
            if (status == InvoiceStatus.Cancelled) notes.Add(new DayBookDetailRow("Cancelled", entry.LinkDate.HasValue ? Long(entry.LinkDate.Value) : "the same day"));

            return new DayBookDetail(
                (receipt ? "Money In" : "Money Out") + " " + number,
                subtitle,
                status == InvoiceStatus.Cancelled ? "Cancelled" : null,
                status == InvoiceStatus.Cancelled ? "muted" : null,
                System.Array.Empty<DayBookDetailSection>(),
                new[] { new DayBookDetailRow(receipt ? "Amount received" : "Amount paid", Money(amount), Strong: true, Tone: receipt ? "in" : "out") },
                splitRows, null, notes, null);
        }
    }
}
