/*
 * Builds the detail rows that explain a corrected or cancelled bill, for either sales or purchase
 * invoices. It first links back to any bill this one replaced. If a newer bill replaced it, that
 * bill's payments are loaded and compared, mode by mode, with the money taken on this bill.
 * Otherwise a cancelled bill gets a cancellation row and lists any counter money. Rows are
 * returned in display order.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using static Meltedex.Billing.Core.Rounding;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
  static List<DayBookDetailRow> CorrectionHistory(BillingDbContext db, DayBookEntry entry,
    InvoiceStatus status, int? replacedBy, int id, List<(PaymentMode mode, decimal amount)> counter, bool isSale)
  {
    var rows = new List<DayBookDetailRow>();
    var type = isSale ? VoucherType.SalesInvoice : VoucherType.Purchase;

    // The older bill is the one whose replacement link points at this id; only its id, number and
    // date are read.
    var old = isSale
      ? db.SalesInvoices.AsNoTracking().Where(i => i.ReplacedByInvoiceId == id)
        .Select(i => new { i.Id, i.InvoiceNumber, i.InvoiceDate }).FirstOrDefault()
      : db.PurchaseInvoices.AsNoTracking().Where(i => i.ReplacedByPurchaseInvoiceId == id)
        .Select(i => new { i.Id, i.InvoiceNumber, i.InvoiceDate }).FirstOrDefault();
    if (old is not null)
      rows.Add(new("Replaces", $"{old.InvoiceNumber} · {Short(old.InvoiceDate)}", false)
      { GoTo = new DayBookGoTo(type, old.Id, old.InvoiceDate.Date) });

    if (replacedBy is int newId)
    {
      // AsEnumerable moves the projection into memory, because CounterParts is a C# method that
      // Entity Framework cannot translate to SQL.
      var next = isSale
        ? db.SalesInvoices.AsNoTracking().Include(i => i.PaymentParts).Where(i => i.Id == newId).AsEnumerable()
          .Select(i => (i.InvoiceNumber, i.InvoiceDate,
            Parts: CounterParts(i.PaymentParts.Select(p => (p.PaymentMode, p.Amount)), i.PaymentMode, i.PaidNowAmount)))
          .FirstOrDefault()
        : db.PurchaseInvoices.AsNoTracking().Include(i => i.PaymentParts).Where(i => i.Id == newId).AsEnumerable()
          .Select(i => (i.InvoiceNumber, i.InvoiceDate,
            Parts: CounterParts(i.PaymentParts.Select(p => (p.PaymentMode, p.Amount)), i.PaymentMode, i.PaidNowAmount)))
          .FirstOrDefault();
      // FirstOrDefault on a value tuple yields a default tuple with a null number when no bill has
      // that id, so only the earlier rows are returned.
      if (next.InvoiceNumber is null) return rows;

      rows.Add(new("Replaced by", next.InvoiceNumber + (entry.LinkDate is DateTime l ? $" · {Short(l)}" : " · same day"), false)
      { GoTo = new DayBookGoTo(type, newId, next.InvoiceDate.Date) });
      rows.Add(new($"{(isSale ? "Paid" : "Paid out")} on {entry.Number}", counter.Count == 0 ? "Nothing" : Parts(counter), false));
      rows.Add(new($"Kept on {next.InvoiceNumber}",
        next.Parts.Count == 0 ? "Nothing" : Parts(next.Parts), false));

      foreach (var mode in counter.Select(c => c.mode).Union(next.Parts.Select(p => p.Item1)).Distinct())
      {
        // Positive means more was taken here than was kept on the new bill; for example Cash 500
        // here and Cash 300 there gives a refund of 200, while Card 0 here and Card 100 there
        // gives 100 collected extra.
        var moved = Rounding.Money(counter.Where(c => c.mode == mode).Sum(c => c.amount)
          - next.Parts.Where(p => p.Item1 == mode).Sum(p => p.Item2));
        // The half-paisa margin keeps rounding leftovers from showing up as a refund or extra.
        if (moved > 0.005m)
          rows.Add(new(isSale ? "Refunded" : "Got back", $"{ModeName(mode)} {Money(moved)}", true, "refund"));
        else if (moved < -0.005m)
          rows.Add(new(isSale ? "Collected extra" : "Paid extra", $"{ModeName(mode)} {Money(-moved)}", true));
      }
    }
    else if (status == InvoiceStatus.Cancelled)
    {
      rows.Add(new("Cancelled", entry.LinkDate is DateTime d ? Long(d) : "the same day", false));
      if (counter.Count > 0)
        rows.Add(new(isSale ? "Counter money given back" : "Payment taken back", Parts(counter), false));
    }
    return rows;
  }
}
