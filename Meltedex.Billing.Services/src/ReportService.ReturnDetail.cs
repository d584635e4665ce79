/*
 * Loads the credit note (sales return) or debit note (purchase return) behind a day-book entry and
 * turns it into a detail view. The view holds the note's lines, its bill totals, the invoice
 * settlements it made, any leftover credit, and facts about the original invoice and cancellation.
 * Each note kind is read from its own tables by parallel code, then both share the settlement and
 * assembly steps. Every query is untracked, so nothing here changes the database.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    private DayBookDetail ReturnDetail(BillingDbContext db, DayBookEntry entry, string subtitle)
    {
        // Any entry type other than CreditNote is treated as a purchase return and read from
        // DebitNotes.
        bool sales = entry.Type == VoucherType.CreditNote;

        string? invoice;
        string number;
        InvoiceStatus status;
        List<DayBookDetailItem> itemsSection;
        List<DayBookDetailRow> total;
        if (sales)
        {
            var cn = db.CreditNotes.AsNoTracking()
                .Include(n => n.Items).ThenInclude(l => l.Item).ThenInclude(i => i.PrimaryUnit)
                .FirstOrDefault(n => n.Id == entry.DocumentId);
            // A note that can't be found returns the Missing view, so the code below never sees a
            // null note.
            if (cn is null) return Missing("Sales return", entry, subtitle);
            number = cn.NoteNumber;
            status = cn.Status;
            int? bill = cn.AgainstSalesInvoiceId;
            // The original invoice number stays null when the note isn't against an invoice or
            // that invoice isn't found, and then the "Return of" fact is left out.
            invoice = bill is null ? null : db.SalesInvoices.AsNoTracking()
                .Where(i => i.Id == bill).Select(i => i.InvoiceNumber).FirstOrDefault();
            // Lines keep Id order. Display quantity and rate are used only when positive,
            // otherwise the base values. The unit falls back to the item's primary unit symbol,
            // and TrimEnd drops the trailing space when neither unit exists. The tax rate is CGST
            // plus SGST plus IGST.
            itemsSection = cn.Items.OrderBy(l => l.Id).Select(l => new DayBookDetailItem(
                l.Item?.ItemName ?? "",
                (Qty(l.DisplayQuantity > 0 ? l.DisplayQuantity : l.Quantity) + " " + (l.DisplayUnit ?? l.Item?.PrimaryUnit?.Symbol)).TrimEnd(),
                Money(l.DisplayRate > 0 ? l.DisplayRate : l.Rate),
                Rate(l.CgstRate + l.SgstRate + l.IgstRate),
                Money(l.LineTotal))).ToList();
            total = BillTotals(cn.TotalTaxable, cn.TotalCgst, cn.TotalSgst, cn.TotalIgst,
                cn.TotalCess, cn.RoundOff, cn.GrandTotal);
        }
        else
        {
            var dn = db.DebitNotes.AsNoTracking()
                .Include(n => n.Items).ThenInclude(l => l.Item).ThenInclude(i => i.PrimaryUnit)
                .FirstOrDefault(n => n.Id == entry.DocumentId);
            if (dn is null) return Missing("Purchase return", entry, subtitle);
            number = dn.NoteNumber;
            status = dn.Status;
            int? bill = dn.AgainstPurchaseInvoiceId;
            invoice = bill is null ? null : db.PurchaseInvoices.AsNoTracking()
                .Where(i => i.Id == bill).Select(i => i.InvoiceNumber).FirstOrDefault();
            // Same line mapping as the sales branch; keep the two in step.
            itemsSection = dn.Items.OrderBy(l => l.Id).Select(l => new DayBookDetailItem(
                l.Item?.ItemName ?? "",
                (Qty(l.DisplayQuantity > 0 ? l.DisplayQuantity : l.Quantity) + " " + (l.DisplayUnit ?? l.Item?.PrimaryUnit?.Symbol)).TrimEnd(),
                Money(l.DisplayRate > 0 ? l.DisplayRate : l.Rate),
                Rate(l.CgstRate + l.SgstRate + l.IgstRate),
                Money(l.LineTotal))).ToList();
            total = BillTotals(dn.TotalTaxable, dn.TotalCgst, dn.TotalSgst, dn.TotalIgst,
                dn.TotalCess, dn.RoundOff, dn.GrandTotal);
        }

        // "Taken off" — the invoice allocations made by this note; whatever
        // part of the entry's amount they don't cover is left on the party's
        // account as credit.
        var off = db.InvoiceSettlements.AsNoTracking()
            .Where(s => (int)s.SettledByType == (int)entry.Type && s.SettledById == entry.DocumentId)
            .Select(s => new { s.InvoiceId, s.Amount })
            .ToList();
        var rows = new List<DayBookDetailRow>();
        foreach (var a in off)
        {
            // One query per settlement. A settlement whose invoice isn't found gets no row but its
            // amount still counts toward the sum below.
            string? inv = sales
                ? db.SalesInvoices.AsNoTracking().Where(i => i.Id == a.InvoiceId)
                    .Select(i => i.InvoiceNumber).FirstOrDefault()
                : db.PurchaseInvoices.AsNoTracking().Where(i => i.Id == a.InvoiceId)
                    .Select(i => i.InvoiceNumber).FirstOrDefault();
            if (inv is not null)
                rows.Add(new DayBookDetailRow("Taken off " + inv, Money(a.Amount)));
        }
        // Example: entry amount 1000 with settlements of 600 and 300 leaves 100, shown as credit.
        // The 0.005 threshold hides rounding residue, and a negative result shows nothing.
        decimal stranded = Rounding.Money(entry.Amount - off.Sum(a => a.Amount));
        if (stranded > 0.005m)
            rows.Add(new DayBookDetailRow(
                sales ? "Left as the customer's credit" : "Left as the supplier's credit",
                Money(stranded)));

        var facts = new List<DayBookDetailRow>();
        if (invoice is not null) facts.Add(new DayBookDetailRow("Return of", invoice));
        if (status == InvoiceStatus.Cancelled)
            facts.Add(new DayBookDetailRow("Cancelled", entry.LinkDate is { } linked ? Long(linked) : "the same day"));

        // The badge and muted style appear only for cancelled notes. The items go in one unnamed
        // section, and the summary line lists item names.
        return new DayBookDetail(
            (sales ? "Sales return" : "Purchase return") + " " + number, subtitle,
            status == InvoiceStatus.Cancelled ? "Cancelled" : null,
            status == InvoiceStatus.Cancelled ? "muted" : null,
            new[] { new DayBookDetailSection(null, itemsSection) },
            total, rows,
            (sales ? "Stock back in · " : "Stock out · ")
            + string.Join(" · ", itemsSection.Select(i => i.Name)),
            facts);
    }
}
