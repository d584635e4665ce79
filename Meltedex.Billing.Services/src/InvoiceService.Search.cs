/*
 * Reverses the stock and ledger postings of a cancelled invoice, and builds filtered, newest-first
 * lists and counts of sales and purchase invoices. The reversal helpers work on a context the
 * caller passes in and only add rows or change item quantities; they never call SaveChanges, so
 * the caller must save. The public methods each open their own context from _factory and dispose
 * it before returning. Each Search method and its Count method share one private query builder, so
 * a page and its total always apply the same filters.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class InvoiceService
{
    // ---------- cancellation helpers ----------

    /// <summary>Inverse of SaveStock for (type,refId): IN↔OUT swapped, stock restored.</summary>
    private void ReverseStock(BillingDbContext db, VoucherType type, int refId, bool addBack, DateTime? on = null)
    {
        // Without an explicit date, the reversal is dated with the clock's current date, while
        // CreatedAt always records the clock's current time.
        var today = on ?? _clock.Today;
        // The originals are fully loaded before any reversal rows are added to the same context.
        // Nothing checks for an earlier reversal, so each call adds another set.
        foreach (var t in db.StockTransactions.Where(x => x.TransactionType == type && x.ReferenceId == refId).ToList())
        {
            // The mirror row swaps the in and out sides: an original with QtyOut 5 and ValueOut
            // 500 becomes QtyIn 5 and ValueIn 500. It keeps the ReferenceId but is typed
            // Cancelled.
            db.StockTransactions.Add(new StockTransaction
            {
                ItemId = t.ItemId, TransactionDate = today, TransactionType = VoucherType.Cancelled, ReferenceId = refId,
                ReferenceNumber = $"{t.ReferenceNumber} (Cancelled)",
                QtyIn = t.QtyOut, QtyOut = t.QtyIn, ValueIn = t.ValueOut, ValueOut = t.ValueIn, Rate = t.Rate, CreatedAt = _clock.Now
            });
            // First throws if the item row no longer exists, which stops the reversal partway
            // through.
            var item = db.Items.First(i => i.Id == t.ItemId);
            // Only one side is applied per call. With addBack, a sale that took out 5 puts 5 back.
            // Without it, a receipt that brought in 10 takes 10 off. Service items never change
            // stock.
            if (!item.IsService) item.CurrentStockQty += addBack ? t.QtyOut : -t.QtyIn;
        }
    }

    /// <summary>
    /// Each ledger row is re-posted with debit and credit swapped, so the original and its reversal
    /// net to zero per ledger. Unlike stock, the same VoucherType and VoucherId are kept.
    /// </summary>
    private void ReverseLedger(BillingDbContext db, VoucherType type, int refId, string voucherNumber, int fyId, DateTime? on = null)
    {
        var today = on ?? _clock.Today;
        foreach (var t in db.LedgerTransactions.Where(x => x.VoucherType == type && x.VoucherId == refId).ToList())
            db.LedgerTransactions.Add(new LedgerTransaction
            {
                LedgerId = t.LedgerId, VoucherType = type, VoucherId = refId, VoucherNumber = voucherNumber,
                TransactionDate = today, DebitAmount = t.CreditAmount, CreditAmount = t.DebitAmount,
                Narration = $"Cancellation of {voucherNumber}", FinancialYearId = fyId, CreatedAt = _clock.Now
            });
    }

    // ---------- searchable invoice lists ----------
    // One shared query (date range + optional text + scope) so counting the filtered list and fetching a
    // page of it can never disagree. A text that parses as an amount (current or invariant culture) also
    // turns the amount equality arm on.

    private static IQueryable<SalesInvoice> SalesQuery(BillingDbContext db, DateTime from, DateTime to, string? text,
        SalesListScope scope)
    {
        // Both ends of the date range are inclusive, and Party is loaded with the results.
        var q = db.SalesInvoices.Include(i => i.Party)
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate <= to);
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Invoice number and party name are matched case-insensitively through the upper-cased
            // text, but the phone is matched against the trimmed text exactly as typed.
            var t = text.Trim();
            var folded = t.ToUpperInvariant();
            // The rupee sign is stripped only for amount parsing. For example, "₹1,250.50" gives
            // "1,250.50", which parses to 1250.50 because NumberStyles.Number allows group
            // separators.
            var numText = t.Replace("₹", "", StringComparison.Ordinal).Trim();
            // Current culture is tried first, with invariant culture as the fallback. Text that
            // parses under neither drops the GrandTotal arm.
            if (decimal.TryParse(numText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var amount) ||
                decimal.TryParse(numText, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount))
                q = q.Where(i => i.InvoiceNumber.ToUpper().Contains(folded)
                    || (i.Party != null && i.Party.Name.ToUpper().Contains(folded))
                    || (i.CustomerPhone != null && i.CustomerPhone.Contains(t))
                    || i.GrandTotal == amount);
            else
                q = q.Where(i => i.InvoiceNumber.ToUpper().Contains(folded)
                    || (i.Party != null && i.Party.Name.ToUpper().Contains(folded))
                    || (i.CustomerPhone != null && i.CustomerPhone.Contains(t)));
        }
        // Credit excludes cancelled invoices. Returned keeps invoices that have a credit note
        // against them whose status, cast to int, equals 1. Every other scope value adds no
        // filter.
        q = scope switch
        {
            SalesListScope.Credit => q.Where(i => i.IsCredit && i.Status != InvoiceStatus.Cancelled),
            SalesListScope.Returned => q.Where(i => db.CreditNotes.Any(n =>
                n.AgainstSalesInvoiceId == (int?)i.Id && (int)n.Status == 1)),
            SalesListScope.Cancelled => q.Where(i => i.Status == InvoiceStatus.Cancelled),
            _ => q
        };
        return q;
    }

    /// <summary>The most recent invoices in range, optionally filtered (number, party name, amount or phone)
    /// and scoped; with no scope, cancelled invoices stay listed.</summary>
    public List<SalesInvoice> SearchSales(DateTime from, DateTime to, string? text, int take = 2000,
        SalesListScope scope = SalesListScope.All)
    {
        using var db = _factory.CreateDbContext();
        // Ordering by descending Id puts the highest ids first, and take caps the row count.
        return SalesQuery(db, from, to, text, scope)
            .OrderByDescending(i => i.Id).Take(take).ToList();
    }

    /// <summary>Invoice numbers of the given sales invoice ids.</summary>
    public Dictionary<int, string> SalesNumbersOf(IEnumerable<int> ids)
    {
        // Duplicate ids are removed, and an empty request returns without opening a context. Ids
        // with no matching invoice are simply absent from the result.
        var wanted = ids.Distinct().ToList();
        if (wanted.Count == 0) return new Dictionary<int, string>();
        using var db = _factory.CreateDbContext();
        return db.SalesInvoices.Where(i => wanted.Contains(i.Id))
            .ToDictionary(i => i.Id, i => i.InvoiceNumber);
    }

    /// <summary>The sales invoice that was replaced by the given invoice, if any.</summary>
    public SalesInvoice? CorrectionSourceOf(int invoiceId)
    {
        using var db = _factory.CreateDbContext();
        // Returns null when no invoice points at invoiceId. If several do, any one of them may be
        // returned.
        return db.SalesInvoices.FirstOrDefault(i => i.ReplacedByInvoiceId == invoiceId);
    }

    /// <summary>Size of the filtered sales list.</summary>
    public int CountSales(DateTime from, DateTime to, string? text, SalesListScope scope = SalesListScope.All)
    {
        using var db = _factory.CreateDbContext();
        // The count is not limited by take, so it can exceed the length of a SearchSales page.
        return SalesQuery(db, from, to, text, scope).Count();
    }

    // ---------- searchable purchase invoice lists ----------

    private static IQueryable<PurchaseInvoice> PurchaseQuery(BillingDbContext db, DateTime from, DateTime to, string? text)
    {
        var q = db.PurchaseInvoices.Include(i => i.Party)
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate <= to);
        // Purchase text is not trimmed and is matched case-insensitively through lower-casing.
        // There is no amount or phone arm, but supplier invoice and delivery challan numbers are
        // searched.
        if (!string.IsNullOrWhiteSpace(text))
            q = q.Where(i => i.InvoiceNumber.ToLower().Contains(text!.ToLower())
                || i.Party.Name.ToLower().Contains(text!.ToLower())
                || (i.SupplierInvoiceNumber != null && i.SupplierInvoiceNumber.ToLower().Contains(text!.ToLower()))
                || (i.DeliveryChallanNumber != null && i.DeliveryChallanNumber.ToLower().Contains(text!.ToLower())));
        return q;
    }

    /// <summary>The most recent purchase invoices in range, optionally filtered by text.</summary>
    public List<PurchaseInvoice> SearchPurchases(DateTime from, DateTime to, string? text, int take = 2000)
    {
        using var db = _factory.CreateDbContext();
        // Same ordering and cap as SearchSales.
        return PurchaseQuery(db, from, to, text)
            .OrderByDescending(i => i.Id).Take(take).ToList();
    }

    /// <summary>Invoice numbers of the given purchase invoice ids.</summary>
    public Dictionary<int, string> PurchaseNumbersOf(IEnumerable<int> ids)
    {
        // Same de-duplication and empty short-circuit as SalesNumbersOf.
        var wanted = ids.Distinct().ToList();
        if (wanted.Count == 0) return new Dictionary<int, string>();
        using var db = _factory.CreateDbContext();
        return db.PurchaseInvoices.Where(i => wanted.Contains(i.Id))
            .ToDictionary(i => i.Id, i => i.InvoiceNumber);
    }

    /// <summary>The purchase invoice that was replaced by the given invoice, if any.</summary>
    public PurchaseInvoice? PurchaseCorrectionSourceOf(int invoiceId)
    {
        using var db = _factory.CreateDbContext();
        // Returns null when nothing points at invoiceId.
        return db.PurchaseInvoices.FirstOrDefault(i => i.ReplacedByPurchaseInvoiceId == invoiceId);
    }

    /// <summary>Size of the filtered purchase list.</summary>
    public int CountPurchases(DateTime from, DateTime to, string? text)
    {
        using var db = _factory.CreateDbContext();
        // Uncapped, like CountSales.
        return PurchaseQuery(db, from, to, text).Count();
    }
}
