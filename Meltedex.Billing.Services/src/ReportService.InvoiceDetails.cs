/*
 * Loads one sale or purchase invoice without change tracking, together with its lines, their items
 * and primary units, and its payment parts, then turns it into a day-book detail view. Both detail
 * methods follow the same order: load the invoice, fall back to Missing if it is absent, build the
 * item rows, collect the counter payments, pass them to BillMoney, and feed the due amount it
 * returns into BillStanding. The same counter list also goes to CorrectionHistory. Sales add a
 * bill-discount line to the totals and mark tax-inclusive rates, while purchases put the
 * supplier's bill number at the head of the history.
 */
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    // Where a bill stands: the day-book status decides first (cancelled /
    // corrected the same day, or counted and then cancelled / corrected later);
    // only a bill that still stands is judged by what is left to pay.
    private static (string text, string tone) BillStanding(DayBookEntry entry, bool live, decimal dueNow, string dueWord)
        => entry.Status switch
        {
            DayBookStatus.Cancelled => ("Cancelled the same day · not counted", "muted"),
            DayBookStatus.ReplacedBy => ("Corrected the same day · not counted", "muted"),
            DayBookStatus.CancelledLater => ("Counted on " + Short(entry.Date) + " · cancelled " + Short(entry.LinkDate ?? entry.Date), "muted"),
            DayBookStatus.ReplacedLater => ("Counted on " + Short(entry.Date) + " · corrected " + Short(entry.LinkDate ?? entry.Date), "muted"),
            _ when !live => ("No longer stands", "muted"),
            _ => dueNow > 0.0005m
                ? (Money(dueNow) + " " + dueWord.ToLowerInvariant() + " now", "due")
                : ("Paid", "ok"),
        };

    private DayBookDetail SaleDetail(BillingDbContext db, DayBookEntry entry, string subtitle)
    {
        // The invoice is found by the entry's DocumentId, and FirstOrDefault gives null when no
        // invoice has that id.
        var inv = db.SalesInvoices.AsNoTracking()
            .Include(i => i.Items).ThenInclude(l => l.Item).ThenInclude(i => i.PrimaryUnit)
            .Include(i => i.PaymentParts)
            .FirstOrDefault(i => i.Id == entry.DocumentId);
        // When the entry points at no invoice, the method returns Missing's result and builds
        // nothing else.
        if (inv == null) return Missing("Sale", entry, subtitle);
        // Lines are taken in Id order, and the stock text below uses the same order, so the two
        // lists match. Display quantity and rate are used only when they are positive. For
        // example, DisplayQuantity 0 with Quantity 2.5 shows 2.5. TrimEnd removes the trailing
        // space when there is no unit symbol. A line at 9% CGST plus 9% SGST that is tax-inclusive
        // shows Rate(18) followed by " incl.", and a line with zero tax gets no suffix.
        var items = inv.Items.OrderBy(l => l.Id).Select(l => new DayBookDetailItem(l.Item?.ItemName ?? "",
            (Qty(l.DisplayQuantity > 0 ? l.DisplayQuantity : l.Quantity) + " " + (l.DisplayUnit ?? l.Item?.PrimaryUnit?.Symbol)).TrimEnd(),
            Money(l.DisplayRate > 0 ? l.DisplayRate : l.Rate),
            Rate(l.CgstRate + l.SgstRate + l.IgstRate) + (l.SalePriceTaxMode == SalePriceTaxMode.Inclusive && l.CgstRate + l.SgstRate + l.IgstRate > 0 ? " incl." : ""),
            Money(l.LineTotal)) { Discount = DiscountText(l.DiscountPercent, l.DiscountAmount, l.AllocatedBillDiscount) }).ToList();
        var counter = CounterParts(inv.PaymentParts.Select(p => (p.PaymentMode, p.Amount)), inv.PaymentMode, inv.PaidNowAmount);
        var settlement = AllocatedTo(db, VoucherType.SalesInvoice, inv.Id);
        // Only an Active invoice counts as live; every other status is treated as no longer
        // standing.
        var live = inv.Status == InvoiceStatus.Active;
        // The dueNow returned here is the same value BillStanding receives, so the money rows and
        // the status text agree on what is owed.
        var (rows, dueNow) = BillMoney(entry, "Paid when billed", counter, settlement, inv.GrandTotal, inv.PaidNowAmount, live, "Due",
            MovedToReplacements(db, VoucherType.SalesInvoice, inv.ReplacedByInvoiceId));
        var (standingText, standingTone) = BillStanding(entry, live, dueNow, "Due");
        // Totals show the bill discount as its own line — without it the bill
        // reads as over-charged (the lines fall short of the total silently).
        var totals = BillTotals(inv.TotalTaxable, inv.TotalCgst, inv.TotalSgst, inv.TotalIgst, inv.TotalCess, inv.RoundOff, inv.GrandTotal);
        // Uses the same 0.0005 threshold as elsewhere. Insert(0) places the discount above the tax
        // totals.
        if (inv.BillDiscount > 0.0005m)
            totals.Insert(0, new DayBookDetailRow("Bill discount (shared across the lines)", "−" + Money(inv.BillDiscount)));
        return new DayBookDetail("Sale " + inv.InvoiceNumber, subtitle,
            standingText, standingTone,
            new[] { new DayBookDetailSection(null, items) },
            totals, rows,
            StockLine: "Stock out · " + string.Join(" · ",
                inv.Items.OrderBy(l => l.Id).Select(l => l.Item?.ItemName + " −" + Qty(l.DisplayQuantity > 0 ? l.DisplayQuantity : l.Quantity))),
            History: CorrectionHistory(db, entry, inv.Status, inv.ReplacedByInvoiceId, inv.Id, counter, true));
    }

    /// <summary>
    /// Mirrors SaleDetail, using purchase invoices and the "To pay" wording.
    /// </summary>
    private DayBookDetail PurchaseDetail(BillingDbContext db, DayBookEntry entry, string subtitle)
    {
        var inv = db.PurchaseInvoices.AsNoTracking()
            .Include(i => i.Items).ThenInclude(l => l.Item).ThenInclude(i => i.PrimaryUnit)
            .Include(i => i.PaymentParts)
            .FirstOrDefault(i => i.Id == entry.DocumentId);
        if (inv == null) return Missing("Purchase", entry, subtitle);
        // Purchase lines pass 0 as the allocated bill discount and never add the " incl." marker.
        var items = inv.Items.OrderBy(l => l.Id).Select(l => new DayBookDetailItem(l.Item?.ItemName ?? "",
            (Qty(l.DisplayQuantity > 0 ? l.DisplayQuantity : l.Quantity) + " " + (l.DisplayUnit ?? l.Item?.PrimaryUnit?.Symbol)).TrimEnd(),
            Money(l.DisplayRate > 0 ? l.DisplayRate : l.Rate),
            Rate(l.CgstRate + l.SgstRate + l.IgstRate),
            Money(l.LineTotal)) { Discount = DiscountText(l.DiscountPercent, l.DiscountAmount, 0) }).ToList();
        var counter = CounterParts(inv.PaymentParts.Select(p => (p.PaymentMode, p.Amount)), inv.PaymentMode, inv.PaidNowAmount);
        var settlement = AllocatedTo(db, VoucherType.Purchase, inv.Id);
        var live = inv.Status == InvoiceStatus.Active;
        var (rows, dueNow) = BillMoney(entry, "Paid when bought", counter, settlement, inv.GrandTotal, inv.PaidNowAmount, live, "To pay",
            MovedToReplacements(db, VoucherType.Purchase, inv.ReplacedByPurchaseInvoiceId));
        var (standingText, standingTone) = BillStanding(entry, live, dueNow, "To pay");
        // The supplier's own bill number (and date) heads the history, linking
        // the books to the paper bill.
        var history = CorrectionHistory(db, entry, inv.Status, inv.ReplacedByPurchaseInvoiceId, inv.Id, counter, false);
        // A blank or whitespace-only supplier number adds no row. The date is appended only when
        // it is present.
        if (!string.IsNullOrWhiteSpace(inv.SupplierInvoiceNumber))
            history.Insert(0, new DayBookDetailRow("Supplier's bill", inv.SupplierInvoiceNumber + (inv.SupplierInvoiceDate != null ? " · " + Short(inv.SupplierInvoiceDate.Value) : "")));
        return new DayBookDetail("Purchase " + inv.InvoiceNumber, subtitle,
            standingText, standingTone,
            new[] { new DayBookDetailSection(null, items) },
            BillTotals(inv.TotalTaxable, inv.TotalCgst, inv.TotalSgst, inv.TotalIgst, inv.TotalCess, inv.RoundOff, inv.GrandTotal), rows,
            StockLine: "Stock in · " + string.Join(" · ",
                inv.Items.OrderBy(l => l.Id).Select(l => l.Item?.ItemName + " +" + Qty(l.DisplayQuantity > 0 ? l.DisplayQuantity : l.Quantity))),
            History: history);
    }

    // What went across the counter, by method. Parts with no real amount are
    // dropped; when none remain, the amount paid at billing counts under the
    // bill's own payment mode.
    private static List<(PaymentMode, decimal)> CounterParts(IEnumerable<(PaymentMode mode, decimal amt)> parts, PaymentMode mode, decimal paidNow)
    {
        // Amounts of 0.0005 or less count as nothing, so zero or rounding-sized parts never show
        // up as a payment method.
        var list = parts.Where(p => p.amt > 0.0005m).ToList();
        // The fallback applies only when every part was dropped. For example, parts (Cash, 0) and
        // (Card, 0.0001) with paidNow 500 give one entry of 500 under the bill's mode. If paidNow
        // is also near zero, the list stays empty.
        if (list.Count == 0 && paidNow > 0.0005m) list.Add((mode, paidNow));
        return list;
    }
}
