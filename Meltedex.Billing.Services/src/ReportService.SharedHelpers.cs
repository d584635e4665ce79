/*
 * Builds the pieces that reports share: cancellation dates looked up from ledger postings, labels
 * for payment modes, bill links and settlement, rupee and quantity strings, column and tax-rate
 * totals, and stock-only day-book rows. The two helpers that take a BillingDbContext read with
 * AsNoTracking and materialise their rows before matching or summing in memory. The GSTR-3B
 * records derive payable and carry-forward amounts from each head's output and input tax.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    /// <summary>The date each given <paramref name="documents"/> (Sales / Purchase only) was
    /// cancelled, matched on <see cref="LedgerTransaction.VoucherId"/>. The earliest cancellation
    /// posting wins.</summary>
    private static Dictionary<(VoucherType, int), DateTime> CancellationDates(BillingDbContext db,
        IEnumerable<(VoucherType, int)> documents)
    {
        // The input is listed once because it is read again when rows are matched.
        var wanted = documents.ToList();
        if (wanted.Count == 0) return new Dictionary<(VoucherType, int), DateTime>();
        // The query filters on id alone, so a posting of another voucher type with the same id can
        // come back here.
        var ids = wanted.Select(d => d.Item2).Distinct().ToList();
        var rows = db.LedgerTransactions.AsNoTracking()
            .Where(t => ids.Contains(t.VoucherId) && t.Narration != null
                && t.Narration.StartsWith(CancellationNarration)
                && (t.VoucherType == VoucherType.SalesInvoice || t.VoucherType == VoucherType.Purchase))
            .Select(t => new { t.VoucherType, t.VoucherId, t.TransactionDate })
            .ToList();
        // Exact (type, id) pairs are matched here, which drops postings that shared only the id.
        // Documents with no cancellation posting are left out of the dictionary.
        return rows
            .Where(t => wanted.Contains((t.VoucherType, t.VoucherId)))
            .GroupBy(t => (t.VoucherType, t.VoucherId))
            .ToDictionary(g => g.Key,
                g => g.OrderBy(t => t.TransactionDate).First().TransactionDate);
    }

    private static string Modes(IEnumerable<PaymentMode> parts, PaymentMode fallback)
    {
        // Distinct keeps first-seen order, so [Upi, Cash, Upi] gives "UPI + Cash". Any value not
        // listed below prints as "Cash".
        var modes = parts.Distinct().ToList();
        // An empty list falls back to the single given mode, so the label is never empty.
        if (modes.Count == 0) modes.Add(fallback);
        return string.Join(" + ", modes.Select(m => m switch
        {
            PaymentMode.Upi => "UPI",
            PaymentMode.Card => "Card",
            PaymentMode.Cheque => "Cheque",
            PaymentMode.Bank => "Bank transfer",
            PaymentMode.Other => "Other",
            _ => "Cash"
        }));
    }

    private static string ShortRupees(decimal amount)
    {
        // Whole amounts drop the paise: 150000 gives "₹1,50,000" under en-IN grouping, while
        // 1234.5 gives "₹1,234.50".
        return "₹" + amount.ToString(amount == decimal.Truncate(amount) ? "#,##0" : "#,##0.00",
            CultureInfo.GetCultureInfo("en-IN"));
    }

    private static readonly VoucherType[] StockOnlyTypes =
        { VoucherType.StockAdjustment, VoucherType.Production, VoucherType.OpeningStock };

    internal static (BillLinkKind, string?) BillLink(InvoiceStatus status, int? replacedBy,
        Dictionary<int, string> numbers, string? replacesNumber)
    {
        // A replacement is reported first, but only when its number is known. Otherwise control
        // falls through to the cancelled check.
        if (replacedBy is int id && numbers.TryGetValue(id, out var number))
            return (BillLinkKind.ReplacedBy, number);
        if (status == InvoiceStatus.Cancelled)
            return (BillLinkKind.Cancelled, null);
        if (replacesNumber != null)
            return (BillLinkKind.Replaces, replacesNumber);
        return (BillLinkKind.None, null);
    }

    internal static (decimal taxable, decimal cgst, decimal sgst, decimal igst, decimal cess) SumColumns(List<decimal[]> rows)
    {
        // Each row needs at least five elements. An empty list gives five zeros.
        return (rows.Sum(x => x[0]), rows.Sum(x => x[1]), rows.Sum(x => x[2]), rows.Sum(x => x[3]), rows.Sum(x => x[4]));
    }

    internal static decimal TotalRate(SalesInvoiceItem l) => l.CgstRate + l.SgstRate + l.IgstRate;

    internal static decimal TotalRate(CreditNoteItem l) => l.CgstRate + l.SgstRate + l.IgstRate;

    internal static bool IsUnregistered(string? gstin) => string.IsNullOrWhiteSpace(gstin);

    internal static decimal B2clThreshold(DateTime invoiceDate)
    {
        // Only the calendar date is compared. Invoices on or after the cutoff use the lower
        // threshold.
        return invoiceDate.Date >= new DateTime(2024, 8, 1) ? 100000m : 250000m;
    }

    internal static string CleanName(string? name)
    {
        var clean = new string((name ?? "").Select(ch => char.IsLetterOrDigit(ch) || ch == ' ' ? ch : ' ').ToArray());
        clean = string.Join(' ', clean.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The result is cut to 30 characters, and trailing space left by the cut is trimmed.
        return clean.Length > 30 ? clean.Substring(0, 30).TrimEnd() : clean;
    }

    private static DayBookEntry StockOnlyEntry(Event e, EntryFacts known)
    {
        // The row with the largest inward quantity names the entry. If no row has In > 0, the
        // first row is used, so Stock must not be empty.
        var row = e.Stock.Where(r => r.In > 0m).OrderByDescending(r => r.In).FirstOrDefault() ?? e.Stock[0];
        known.Items.TryGetValue(row.ItemId, out var item);
        // Production shows only what came in. Other types show the net: In 2, Out 5 prints "−3".
        var qty = e.Type == VoucherType.Production ? row.In : row.In - row.Out;
        return new DayBookEntry(e.Type, e.DocumentId, e.Number, e.Date, item?.Name ?? "", 0m, 0m, 0m,
            DayBookStatus.Posted, null, null, Array.Empty<DayBookLine>())
        {
            OpenId = e.DocumentId,
            StockOnly = true,
            Quantity = $"{(qty < 0m ? "−" : "+")}{Math.Abs(qty).ToString("0.###", CultureInfo.InvariantCulture)} {item?.Unit}".TrimEnd(),
            Note = e.Type switch
            {
                VoucherType.OpeningStock => "Opening stock",
                VoucherType.Production => "Production",
                _ => string.IsNullOrWhiteSpace(row.Reference) ? "Stock adjustment" : row.Reference
            }
        };
    }

    private static decimal DocumentTotal(VoucherType type, out int bills, IEnumerable<Event> matched, BillingDbContext db)
    {
        // Cancellation events are kept so they can subtract below, but they are not counted as
        // bills.
        var docs = matched.Where(e => e.Type == type && (e.Counts || e.Status == DayBookStatus.Cancellation)).ToList();
        bills = docs.Count(e => e.Status != DayBookStatus.Cancellation);
        var ids = docs.Select(e => e.DocumentId).Distinct().ToList();
        // bills is already set, so the out value stays correct when this returns zero.
        if (ids.Count == 0) return 0m;
        Dictionary<int, decimal> totals;
        if (type == VoucherType.SalesInvoice)
        {
            totals = db.SalesInvoices.AsNoTracking()
                .Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.GrandTotal })
                .ToList()
                .ToDictionary(x => x.Id, x => x.GrandTotal);
        }
        else
        {
            totals = db.PurchaseInvoices.AsNoTracking()
                .Where(x => ids.Contains(x.Id))
                .Select(x => new { x.Id, x.GrandTotal })
                .ToList()
                .ToDictionary(x => x.Id, x => x.GrandTotal);
        }
        // Bills of 1000 and 500 plus a cancellation of the 500 total 1000. An id with no stored
        // invoice adds zero.
        return Rounding.Money(docs.Sum(e => (e.Status == DayBookStatus.Cancellation ? -1 : 1) * totals.GetValueOrDefault(e.DocumentId)));
    }

    internal static string SettlementLabel(decimal total, decimal paidNow, decimal settled, string partWord)
    {
        var paid = Rounding.Money(paidNow + settled);
        var due = Rounding.Money(total - paid);
        // A half-paisa tolerance means rounding leftovers still read "Paid".
        if (due <= 0.005m) return "Paid";
        // Nothing paid yet gives only the due amount, without partWord.
        if (paid <= 0.005m) return Money(due) + " due";
        return $"{Money(paid)} {partWord} · {Money(due)} due";
    }

    public record Gstr3BHead(string Name, decimal Output, decimal Input)
    {
        /// <summary>
        /// At most one of Payable and CarryForward is non-zero for a head.
        /// </summary>
        public decimal Payable => Math.Max(0m, Output - Input);
        public decimal CarryForward => Math.Max(0m, Input - Output);
    }

    public partial record Gstr3BResult(decimal OutwardTaxable, decimal InwardTaxable, List<Gstr3BHead> Heads)
    {
        public decimal TotalPayable => Heads.Sum(h => h.Payable);
        public decimal TotalCarryForward => Heads.Sum(h => h.CarryForward);
    }
}
