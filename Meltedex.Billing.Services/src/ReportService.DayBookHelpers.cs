/*
 * Supplies the Day Book's ledger-side helpers: reversal detection, cancellation and first-posting
 * date lookups, the results filter, the text and amount row search, and the per-row detail panel.
 * DayBookDetails opens its own context and sends each row to a per-type builder, passing that
 * context and a ready-made "name · date" subtitle. Cancellations reuse their source's panel with a
 * new title and badge. ReversalDates, FirstPostingDate and IsReversal all treat a row as a
 * reversal when its narration is CancellationNarration followed by the voucher number. The small
 * formatters below shape the text the builders show.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// The Day Book's ledger side: row helpers, the results filter
/// (All / Sales / Purchases / Money in / Money out / Expenses / Returns /
/// Journals), the row search and the per-row detail panel.
public partial class ReportService
{
    /// The system's rupee format — `₹1,23,456.50`.
    private static string Money(decimal value) =>
        "₹" + value.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

    /// A reversing row: its narration names what it cancels, so the
    /// narration is the whole marker.
    private static bool IsReversal(Row r) => r.Narration == CancellationNarration + r.Number;

    /// `(type, id)` → when that document was cancelled, from its own reversal
    /// rows' dates. One query per document type. TryAdd, not ToDictionary:
    /// a document may carry more than one reversal row.
    private static Dictionary<(VoucherType Type, int Id), DateTime> ReversalDates(
        BillingDbContext db, IReadOnlyCollection<(VoucherType Type, int Id)> documents)
    {
        var dates = new Dictionary<(VoucherType Type, int Id), DateTime>();
        // Documents are grouped by type, so the number of queries equals the number of distinct
        // types: three sales and two returns make two queries.
        foreach (var type in documents.Select(d => d.Type).Distinct())
        {
            var ids = documents.Where(d => d.Type == type).Select(d => d.Id).ToList();
            // The database only filters by the prefix. The exact "prefix plus own voucher number"
            // test runs in memory after ToList, which drops a narration that starts with the
            // prefix but names a different number.
            var hits = db.LedgerTransactions.AsNoTracking()
                .Where(t => t.VoucherType == type && ids.Contains(t.VoucherId)
                            && t.Narration != null && t.Narration.StartsWith(CancellationNarration))
                .Select(t => new { t.VoucherId, t.VoucherNumber, t.Narration, t.TransactionDate })
                .ToList()
                .Where(r => r.Narration == CancellationNarration + r.VoucherNumber);
            // TryAdd keeps the first matching row enumerated, and later reversal rows for the same
            // document never overwrite it. Only the date part is stored.
            foreach (var h in hits)
                dates.TryAdd((type, h.VoucherId), h.TransactionDate.Date);
        }
        // A document with no reversal row is absent from the map rather than mapped to a default
        // date, so callers should look it up with TryGetValue.
        return dates;
    }

    /// The date of a document's first non-reversal posting: taken from the
    /// rows in range when they hold one, otherwise from the ledger.
    private static DateTime? FirstPostingDate(BillingDbContext db, VoucherType type, int id,
        IEnumerable<Row> inRange)
    {
        // The cast to DateTime? makes Min return null instead of throwing when no in-range row
        // matches, and that null triggers the database fallback.
        var fromRows = inRange.Where(r => r.Type == type && r.DocumentId == id && !IsReversal(r)).Min(r => (DateTime?)r.Date.Date);
        if (fromRows is not null) return fromRows;
        // The fallback excludes any narration that merely starts with the prefix, which is a
        // looser test than IsReversal. Rows with a null narration count as ordinary postings. The
        // lowest Id is taken as the first posting.
        var first = db.LedgerTransactions.AsNoTracking()
            .Where(t => t.VoucherType == type && t.VoucherId == id
                        && (t.Narration == null || !t.Narration.StartsWith(CancellationNarration)))
            .OrderBy(t => t.Id).Select(t => (DateTime?)t.TransactionDate).FirstOrDefault();
        // Returns null when the document has no non-reversal ledger row; otherwise it returns the
        // date without the time.
        return first?.Date;
    }

    // ---- Transactions filter ----

    /// Filters one event in or out. Stock-only events show only under the
    /// stock filter; "Money out" covers supplier and expense payments, and
    /// "Returns" covers sales and purchase returns.
    private static bool Matches(Event e, DayBookFilter filter) => filter switch
    {
        DayBookFilter.All => true,
        DayBookFilter.StockOnly => e.StockOnly,
        _ when e.StockOnly => false,
        DayBookFilter.Sales => e.Type == VoucherType.SalesInvoice,
        DayBookFilter.Purchases => e.Type == VoucherType.Purchase,
        DayBookFilter.MoneyIn => e.Type == VoucherType.Receipt,
        DayBookFilter.MoneyOut => e.Type is VoucherType.Payment or VoucherType.ExpensePayment,
        DayBookFilter.Expenses => e.Type == VoucherType.Expense,
        DayBookFilter.Returns => e.Type is VoucherType.CreditNote or VoucherType.DebitNote,
        DayBookFilter.Journals => e.Type == VoucherType.Journal,
        _ => true,
    };

    /// The row search, widened to what a row *carries* — its lines as well
    /// as its header and note. A typed amount ("123456.50", with or without
    /// commas or ₹) also matches the raw decimal.
    private static bool Searched(DayBookEntry e, string? search)
    {
        // A null, empty or whitespace search matches every row.
        if (string.IsNullOrWhiteSpace(search)) return true;
        var q = search.Trim();
        // Commas and ₹ are stripped and the invariant culture is used, so "₹1,23,456.50" and
        // "123456.50" both parse to 123456.50. NumberStyles.Number also accepts a sign and
        // surrounding whitespace.
        if (decimal.TryParse(q.Replace(",", "").Replace("₹", ""), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var amount))
        {
            // An amount hit returns at once. A number that matches no amount still goes on to the
            // text search, so "12" can match a voucher number that contains 12.
            if (e.Amount == amount || e.MoneyIn == amount || e.MoneyOut == amount) return true;
        }
        // Every test is a case-insensitive substring match, first on the header fields, then on
        // each line's account and its narration. A narration is skipped when it is empty.
        return e.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
            || e.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || e.LinkNumber?.Contains(q, StringComparison.OrdinalIgnoreCase) == true
            || e.Note?.Contains(q, StringComparison.OrdinalIgnoreCase) == true
            || e.Lines.Any(l =>
                l.Account.Contains(q, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(l.Narration) && l.Narration.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    // ---- Row detail (the right panel on the Day Book) ----

    /// Builds the detail panel for one Day Book row, by its voucher type.
    public DayBookDetail DayBookDetails(DayBookEntry entry)
    {
        // The context is disposed when this method returns, so every builder must finish its
        // queries inside its own call.
        using var db = _factory.CreateDbContext();
        // With no name the subtitle is only the long date. Otherwise it is the name, a middle dot,
        // then the long date.
        var when = string.IsNullOrWhiteSpace(entry.Name)
            ? Long(entry.Date) : entry.Name + " · " + Long(entry.Date);
        // Any type without its own case, Journal included, gets a bare journal panel with empty
        // sections and rows and only the journal history filled in.
        var detail = entry.Type switch
        {
            VoucherType.SalesInvoice => SaleDetail(db, entry, when),
            VoucherType.Purchase => PurchaseDetail(db, entry, when),
            VoucherType.Receipt or VoucherType.Payment => SettlementDetail(db, entry, when),
            VoucherType.Expense => ExpenseDetail(db, entry, when),
            VoucherType.ExpensePayment => ExpensePaymentDetail(db, entry, when),
            VoucherType.CreditNote or VoucherType.DebitNote => ReturnDetail(db, entry, when),
            VoucherType.OpeningStock => StockDetail(db, entry, when),
            VoucherType.StockAdjustment => StockDetail(db, entry, when),
            VoucherType.Production => ProductionDetail(db, entry, when),
            _ => new DayBookDetail("Journal " + entry.Number, when, null, null,
                Array.Empty<DayBookDetailSection>(), Array.Empty<DayBookDetailRow>(),
                Array.Empty<DayBookDetailRow>(), null, JournalHistory(entry), null, true),
        };
        // A cancellation keeps its source's detail, retitled and badged with
        // the link to what it cancels.
        if (entry.Status == DayBookStatus.Cancellation)
            detail = detail with
            {
                Title = "Cancellation · " + detail.Title,
                Badge = entry.Link,
                BadgeTone = "muted",
            };
        return detail;
    }

    /// <summary>
    /// The invariant culture keeps day and month names in English whatever the machine's culture
    /// is.
    /// </summary>
    private static string Long(DateTime date) => date.ToString("dddd, dd MMM yyyy", CultureInfo.InvariantCulture);
    private static string Short(DateTime date) => date.ToString("dd MMM", CultureInfo.InvariantCulture);

    /// Quantities up to three decimals (halves, fractional weights).
    private static string Qty(decimal quantity) => quantity.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// A zero rate shows as a dash rather than "0%". A rate of 18.5 shows as "18.5%", and 5 shows
    /// as "5%".
    /// </summary>
    private static string Rate(decimal rate) => rate == 0 ? "—" : rate.ToString("0.##") + "%";
    /// A payment mode's display name.
    private static string ModeName(PaymentMode mode) => mode switch
    {
        PaymentMode.Upi => "UPI",
        PaymentMode.Card => "Card",
        PaymentMode.Cheque => "Cheque",
        PaymentMode.Bank => "Bank transfer",
        PaymentMode.Other => "Other",
        _ => "Cash",
    };
    /// How a (possibly multi-tender) set of methods reads as one label.
    private static string Parts(IEnumerable<(PaymentMode Mode, decimal Amount)> parts) =>
        string.Join(" + ", parts.Where(p => p.Amount > 0.005m).Select(p => ModeName(p.Mode) + " " + Money(p.Amount)));

    /// The "Bill total" footer — taxable → IGST → CGST + SGST → cess →
    /// round-off → the header's `Total`. Zero components hide, so the
    /// math rail reads like the invoice.
    private static List<DayBookDetailRow> BillTotals(decimal taxable, decimal cgst, decimal sgst,
        decimal igst, decimal cess, decimal roundOff, decimal total)
    {
        // The Taxable row always appears first, whatever its value.
        var rows = new List<DayBookDetailRow> { new("Taxable", Money(taxable)) };
        // This half-paisa threshold hides components that would round to zero at two decimals.
        const decimal tolerance = 0.005m;
        if (igst > tolerance)
            rows.Add(new DayBookDetailRow("IGST", Money(igst)));
        // CGST and SGST are shown as one summed row, so 45 plus 45 reads "CGST + SGST ₹90.00".
        if (cgst + sgst > tolerance)
            rows.Add(new DayBookDetailRow("CGST + SGST", Money(cgst + sgst)));
        if (cess > tolerance)
            rows.Add(new DayBookDetailRow("Cess", Money(cess)));
        // The absolute value lets a negative round-off show. Money receives the magnitude and the
        // sign is added in front, so −0.40 reads "−₹0.40".
        if (Math.Abs(roundOff) > tolerance)
            rows.Add(new DayBookDetailRow("Round off", (roundOff < 0 ? "−" : "+") + Money(Math.Abs(roundOff))));
        // The total is shown exactly as passed in, not recomputed from the rows above it, and it
        // is always the last row.
        rows.Add(new DayBookDetailRow("Bill total", Money(total), Strong: true));
        return rows;
    }
}
