/*
 * Turns a day-book entry into a detail card for an expense bill or for a later payment against
 * one, reading the document by entry.DocumentId without change tracking. Both methods fall back to
 * Missing when no row matches. Otherwise they fill a DayBookDetail with a title, the caller's
 * subtitle, a badge and tone, and groups of label/value rows. For a bill, the balance is the total
 * less what was paid at posting and less posted later payments, and it drives both the rows and
 * the badge.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    /// <summary>The Daybook's read for an expense - the bill, what it was on, what it paid then, and what came after.</summary>
    private DayBookDetail ExpenseDetail(BillingDbContext db, DayBookEntry entry, string subtitle)
    {
        // The ledger, payment split and later payments are loaded in the same query because each
        // feeds rows below.
        var e = db.ExpenseEntries.AsNoTracking()
            .Include(x => x.ExpenseLedger).Include(x => x.PaymentParts).Include(x => x.Payments)
            .FirstOrDefault(x => x.Id == entry.DocumentId);
        if (e is null) return Missing("Expense", entry, subtitle);

        var totals = new List<DayBookDetailRow> { new("Expense", e.ExpenseLedger?.Name ?? "") };
        // The tax rows appear only when the three tax parts sum past 0.005, so a tiny rounding
        // remainder never shows as a tax line.
        decimal gst = e.CgstAmount + e.SgstAmount + e.IgstAmount;
        if (gst > 0.005m)
        {
            totals.Add(new("Before GST", Money(e.TaxableAmount)));
            totals.Add(new("GST", Money(gst)));
        }
        totals.Add(new("Total", Money(e.TotalAmount), Strong: true));

        // An empty result from CounterParts is read as the bill having been bought on credit.
        var parts = CounterParts(
            e.PaymentParts.Select(p => (p.PaymentMode, p.Amount)),
            e.PaymentMode, e.PaidNowAmount);
        var paid = new List<DayBookDetailRow>
        {
            new("Paid then", parts.Count == 0 ? "Nothing (on credit)" : Parts(parts)),
        };
        // Only posted later payments are listed and counted in the balance, oldest first.
        var later = e.Payments.Where(p => p.Status == InvoiceStatus.Active).OrderBy(p => p.PaymentDate).ToList();
        paid.AddRange(later.Select(p => new DayBookDetailRow(
            "Paid later · " + p.PaymentNumber + " · " + Short(p.PaymentDate), Money(p.Amount))));

        // Example: a total of 1180, 500 paid then and one posted later payment of 400 give 280
        // still to pay. A balance of 0.005 or less, overpayment included, reads as paid.
        var balance = Rounding.Money(e.TotalAmount - e.PaidNowAmount - later.Sum(p => p.Amount));
        // Only posted bills get a balance row, and a cancelled bill's badge says Cancelled
        // whatever its balance.
        if (e.Status == InvoiceStatus.Active)
            paid.Add(balance > 0.005m
                ? new DayBookDetailRow("Still to pay", Money(balance), Strong: true, Tone: "due")
                : new DayBookDetailRow("Fully paid", "", Strong: true));

        var extras = new List<DayBookDetailRow>();
        if (!string.IsNullOrWhiteSpace(e.SupplierBillNumber))
            extras.Add(new("Supplier's bill", e.SupplierBillNumber!));
        if (!string.IsNullOrWhiteSpace(e.Narration))
            extras.Add(new("Note", e.Narration!));
        if (e.Status == InvoiceStatus.Cancelled)
            extras.Add(new("Cancelled", entry.LinkDate is { } d ? Long(d) : "the same day"));

        return new DayBookDetail(
            "Expense " + e.ExpenseNumber,
            subtitle,
            e.Status == InvoiceStatus.Cancelled ? "Cancelled" : balance > 0.005m ? Money(balance) + " to pay" : "Paid",
            e.Status == InvoiceStatus.Cancelled ? "muted" : balance > 0.005m ? "due" : "ok",
            [],
            totals,
            paid,
            null,
            extras);
    }

    /// <summary>A payment against an expense - which bill it was for, the money leaving, and where it was paid from.</summary>
    private DayBookDetail ExpensePaymentDetail(BillingDbContext db, DayBookEntry entry, string subtitle)
    {
        var p = db.ExpensePayments.AsNoTracking()
            .Include(x => x.ExpenseEntry!).ThenInclude(x => x.ExpenseLedger)
            .Include(x => x.PaidFromLedger)
            .FirstOrDefault(x => x.Id == entry.DocumentId);
        if (p is null) return Missing("Expense payment", entry, subtitle);

        var parts = new List<DayBookDetailRow>
        {
            new("For expense", p.ExpenseEntry?.ExpenseNumber + " · " + p.ExpenseEntry?.ExpenseLedger?.Name),
        };
        if (p.Status == InvoiceStatus.Cancelled)
            parts.Add(new("Cancelled", entry.LinkDate is { } d ? Long(d) : "the same day"));

        return new DayBookDetail(
            "Expense payment " + p.PaymentNumber,
            subtitle,
            p.Status == InvoiceStatus.Cancelled ? "Cancelled" : null,
            p.Status == InvoiceStatus.Cancelled ? "muted" : null,
            [],
            [new("Amount paid", Money(p.Amount), Strong: true, Tone: "out")],
            [new("Paid from " + p.PaidFromLedger?.Name, Money(p.Amount))],
            null,
            parts);
    }
}
