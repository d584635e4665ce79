/*
 * Provides read-only lookups over sales and purchase invoices and the receipts that settle a sale.
 * Each method opens its own context from _factory and disposes it before returning, so callers get
 * only the related data each query explicitly includes. The browse and suggest queries keep only
 * active documents and match text case-insensitively by lowercasing both sides. They return the
 * newest first by Id, capped by take. LinkedReceipts reads the settlement rows for one sales
 * invoice, loads each receipt, and attaches at most one caveat to it.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

// ── Invoice browse / search ────────────────────────────────────────────────
public partial class InvoiceService
{
    public List<SalesInvoice> BrowseSales(DateTime from, DateTime to, string? text, int take = 1000)
    {
        // Null becomes empty, and empty text skips the text filter, leaving only the inclusive
        // date range.
        text = (text ?? "").Trim();
        using var db = _factory.CreateDbContext();
        var q = db.SalesInvoices.Include(i => i.Party)
            .Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= from && i.InvoiceDate <= to);
        if (text.Length > 0)
            q = q.Where(i =>
                i.InvoiceNumber.ToLower().Contains(text.ToLower()) ||
                i.Party.Name.ToLower().Contains(text.ToLower()));
        // Highest Id first stands in for most recently entered; take caps the rows, 1000 by
        // default.
        return q.OrderByDescending(i => i.Id).Take(take).ToList();
    }

    /// <summary>Find an invoice by its invoice number: exact match first, then the
    /// most recently entered number containing the text.</summary>
    public SalesInvoice? FindSalesByNumber(string number)
    {
        number = number.Trim();
        // Blank input returns null without touching the database.
        if (number.Length == 0) return null;
        using var db = _factory.CreateDbContext();
        var q = db.SalesInvoices.Include(i => i.Party).Include(i => i.Items).ThenInclude(l => l.Item)
            .Where(i => i.Status == InvoiceStatus.Active);
        // Runs up to two queries: an exact match wins, and only if none exists is a substring
        // match tried, keeping the highest Id. For example, "42" with no exact hit picks whichever
        // of INV-142 or INV-420 has the larger Id. This step does no lowercasing, so its case
        // handling is left to the database.
        return q.FirstOrDefault(i => i.InvoiceNumber == number)
            ?? q.Where(i => i.InvoiceNumber.Contains(number))
                .OrderByDescending(i => i.Id).FirstOrDefault();
    }

    /// <summary>Purchase invoice suggestions for the search box.</summary>
    public List<PurchaseInvoice> SuggestPurchases(string? text, int take = 10)
    {
        text = (text ?? "").Trim();
        using var db = _factory.CreateDbContext();
        var q = db.PurchaseInvoices.Include(i => i.Party)
            .Where(i => i.Status == InvoiceStatus.Active);
        // Also searches the supplier's own number and the delivery challan number, skipping rows
        // where those optional fields are unset.
        if (text.Length > 0)
            q = q.Where(i =>
                i.InvoiceNumber.ToLower().Contains(text.ToLower()) ||
                i.Party.Name.ToLower().Contains(text.ToLower()) ||
                (i.SupplierInvoiceNumber != null &&
                 i.SupplierInvoiceNumber.ToLower().Contains(text.ToLower())) ||
                (i.DeliveryChallanNumber != null &&
                 i.DeliveryChallanNumber.ToLower().Contains(text.ToLower())));
        return q.OrderByDescending(i => i.Id).Take(take).ToList();
    }

    public List<PurchaseInvoice> BrowsePurchases(DateTime from, DateTime to, string? text, int take = 1000)
    {
        text = (text ?? "").Trim();
        using var db = _factory.CreateDbContext();
        var q = db.PurchaseInvoices.Include(i => i.Party)
            .Where(i => i.Status == InvoiceStatus.Active && i.InvoiceDate >= from && i.InvoiceDate <= to);
        // Unlike SuggestPurchases, this does not search the delivery challan number.
        if (text.Length > 0)
            q = q.Where(i =>
                i.InvoiceNumber.ToLower().Contains(text.ToLower()) ||
                i.Party.Name.ToLower().Contains(text.ToLower()) ||
                (i.SupplierInvoiceNumber != null &&
                 i.SupplierInvoiceNumber.ToLower().Contains(text.ToLower())));
        return q.OrderByDescending(i => i.Id).Take(take).ToList();
    }

    /// <summary>The most recent purchase invoices (recent strip).</summary>
    public List<PurchaseInvoice> RecentPurchases(int take = 100)
    {
        using var db = _factory.CreateDbContext();
        // There is no status filter here, so documents of every status appear.
        return db.PurchaseInvoices.Include(i => i.Party)
            .OrderByDescending(i => i.Id).Take(take).ToList();
    }

    /// <summary>Full purchase invoice for printing.</summary>
    public PurchaseInvoice? GetPurchaseInvoice(int id)
    {
        using var db = _factory.CreateDbContext();
        // Loads lines with their item and primary unit, plus payment parts, so printing needs
        // nothing more once the context is gone.
        return db.PurchaseInvoices
            .Include(i => i.Party)
            .Include(i => i.Items).ThenInclude(l => l.Item).ThenInclude(i => i.PrimaryUnit)
            .Include(i => i.PaymentParts)
            .FirstOrDefault(i => i.Id == id);
    }

    /// <summary>The receipts settling a sales invoice, with any caveat.</summary>
    public List<LinkedReceipt> LinkedReceipts(int invoiceId)
    {
        using var db = _factory.CreateDbContext();
        // Read once and used only for the sync caveat.
        var cloudActive = _cloud.IsActive(db);
        var settlements = db.InvoiceSettlements.AsNoTracking()
            .Where(s => s.InvoiceType == VoucherType.SalesInvoice && s.InvoiceId == invoiceId
                     && s.SettledByType == VoucherType.Receipt)
            .Select(s => new { s.SettledById, s.Amount }).ToList();
        var rows = new List<LinkedReceipt>();
        foreach (var row in settlements)
        {
            // One query per settlement row; a receipt that no longer exists is skipped silently,
            // and a receipt with two rows here appears twice.
            var r = db.ReceiptVouchers.AsNoTracking().Include(v => v.Party)
                .FirstOrDefault(v => v.Id == row.SettledById);
            if (r == null) continue;

            // Counts settlements by this receipt against any document other than this invoice.
            var settledAgainst = db.InvoiceSettlements.AsNoTracking()
                .Count(s => s.SettledByType == VoucherType.Receipt && s.SettledById == r.Id
                         && !(s.InvoiceType == VoucherType.SalesInvoice && s.InvoiceId == invoiceId));
            string? caveat = null;
            // Only the first matching caveat applies. For example, a receipt of 10,000 with 7,500
            // settled here and nothing elsewhere reads "₹2,500.00 of it is advance"; the 0.005
            // margin ignores sub-paisa differences.
            if (settledAgainst > 0) caveat = "Also pays another bill";
            else if (r.Amount > row.Amount + 0.005m) caveat = $"₹{(r.Amount - row.Amount):N2} of it is advance";
            else if (cloudActive && r.CloudDocumentSyncId == null) caveat = "Recorded before cloud sync";
            // A row counts as clean exactly when it has no caveat.
            rows.Add(new LinkedReceipt(r.Id, r.VoucherNumber, r.VoucherDate, r.Amount,
                row.Amount, r.Party?.Name ?? "the customer", caveat == null, caveat));
        }
        // Sorting by Id after date keeps receipts from the same day in a stable order.
        return rows.OrderBy(r => r.Date).ThenBy(r => r.ReceiptId).ToList();
    }
}
