/*
 * Builds per-voucher notes for receipts or payments. One query loads settlement rows, a second
 * maps their bill ids to invoice numbers, and a loop joins both with the caller's voucher totals.
 * Only vouchers with something to report get an entry in the result.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    // ---- settlement notes -------------------------------------------------------
    // For each settling voucher (receipt / payment) in `ids`: which bills it was applied to and,
    // if more than half a paisa is left over after the applied amounts, how much stayed an advance.

    private static Dictionary<int, string> SettlementNotes(BillingDbContext db, VoucherType settledBy,
        VoucherType invoiceType, List<int> ids, Dictionary<int, decimal> amounts)
    {
        // Reads only settlements by the given voucher type against the given invoice type,
        // materialised once and reused below.
        var settlements = db.InvoiceSettlements.AsNoTracking()
            .Where(s => s.SettledByType == settledBy && ids.Contains(s.SettledById) && s.InvoiceType == invoiceType)
            .Select(s => new { s.SettledById, s.InvoiceId, s.Amount })
            .ToList();

        var billIds = settlements.Select(a => a.InvoiceId).Distinct().ToList();

        Dictionary<int, string> numbers;
        if (invoiceType == VoucherType.SalesInvoice)
        {
            numbers = db.SalesInvoices.AsNoTracking()
                .Where(x => billIds.Contains(x.Id))
                .Select(x => new { x.Id, x.InvoiceNumber })
                .ToList()
                .ToDictionary(x => x.Id, x => x.InvoiceNumber);
        }
        else
        {
            numbers = db.PurchaseInvoices.AsNoTracking()
                .Where(x => billIds.Contains(x.Id))
                .Select(x => new { x.Id, x.InvoiceNumber })
                .ToList()
                .ToDictionary(x => x.Id, x => x.InvoiceNumber);
        }

        var bySettlement = settlements.ToLookup(a => a.SettledById);
        var notes = new Dictionary<int, string>();
        foreach (var id in ids)
        {
            var applied = bySettlement[id].ToList();
            // A voucher missing from amounts counts as zero, so no advance is shown for it.
            // Example: 1000 received with 600 and 300 applied leaves 100.
            var left = Rounding.Money(amounts.GetValueOrDefault(id) - applied.Sum(a => a.Amount));
            // A bill whose number was not found is left out of the note.
            var billNumbers = applied
                .Select(a => numbers.GetValueOrDefault(a.InvoiceId))
                .Where(n => n != null)
                .ToList();

            string? note = billNumbers.Count switch
            {
                0 => null,
                1 => "for " + billNumbers[0],
                _ => $"for {billNumbers[0]} +{billNumbers.Count - 1} more"
            };

            // With no bill numbers found, the note is just kept as advance, without the amount.
            if (left > 0.005m)
                note = note == null ? "kept as advance" : note + " · " + Money(left) + " advance";

            if (note != null)
                notes[id] = note;
        }
        return notes;
    }
}
