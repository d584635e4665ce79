/*
 * Looks up, for the sales and purchase invoices on one page, whether each was replaced by another
 * invoice or itself replaces one, and returns a link kind with the other invoice's number for each
 * document. Ids are split by voucher type, and each type runs its own short chain of no-tracking
 * queries. Every fetched row is then handed to BillLink together with the lookups built here.
 * Other voucher types get no entry.
 */
using Microsoft.EntityFrameworkCore;

using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class ReportService
{
    /// <summary>
    /// Resolves the replace/revert link for each of a page's printed documents in batched queries,
    /// three per voucher type, rather than one query per document.
    /// </summary>
    private static Dictionary<(VoucherType, int), (BillLinkKind Kind, string? Number)> BillLinks(
        BillingDbContext db, IEnumerable<(VoucherType Kind, int Id)> documents)
    {
        // Materialised once so the caller's sequence is enumerated a single time, although it is
        // filtered once per voucher type.
        var list = documents.Select(d => (d.Kind, d.Id)).ToList();
        var links = new Dictionary<(VoucherType, int), (BillLinkKind, string?)>();

        // Duplicates are dropped before the Contains query; with no sales ids the whole sales
        // block, and its queries, is skipped.
        var saleIds = list.Where(t => t.Kind == VoucherType.SalesInvoice).Select(t => t.Id).Distinct().ToList();
        if (saleIds.Count > 0)
        {
            var sales = db.SalesInvoices.AsNoTracking().Where(i => saleIds.Contains(i.Id))
                .Select(i => new { i.Id, i.Status, i.ReplacedByInvoiceId }).ToList();
            var replacementIds = sales.Where(s => s.ReplacedByInvoiceId != null)
                .Select(s => s.ReplacedByInvoiceId!.Value).Distinct().ToList();
            // Maps each replacement invoice's id to its number, so a replaced document can name
            // the invoice that took its place.
            var byNumber = db.SalesInvoices.AsNoTracking().Where(i => replacementIds.Contains(i.Id))
                .Select(i => new { i.Id, i.InvoiceNumber }).ToList()
                .ToDictionary(i => i.Id, i => (string?)i.InvoiceNumber);
            // Reverse direction, keyed by the replacement's id: for a page document that replaces
            // an older invoice, this gives the older invoice's number.
            var replacedBy = db.SalesInvoices.AsNoTracking()
                .Where(i => i.ReplacedByInvoiceId != null && saleIds.Contains(i.ReplacedByInvoiceId.Value))
                .Select(i => new { Replacement = i.ReplacedByInvoiceId!.Value, i.InvoiceNumber }).ToList()
                .ToDictionary(i => i.Replacement, i => (string?)i.InvoiceNumber);
            // Ids that are absent from the database get no link; GetValueOrDefault gives null when
            // the document replaces nothing.
            foreach (var s in sales)
                links[(VoucherType.SalesInvoice, s.Id)] = BillLink(s.Status, s.ReplacedByInvoiceId, byNumber,
                    replacedBy.GetValueOrDefault(s.Id));
        }

        var purchaseIds = list.Where(t => t.Kind == VoucherType.Purchase).Select(t => t.Id).Distinct().ToList();
        if (purchaseIds.Count > 0)
        {
            var purchases = db.PurchaseInvoices.AsNoTracking().Where(i => purchaseIds.Contains(i.Id))
                .Select(i => new { i.Id, i.Status, i.ReplacedByPurchaseInvoiceId }).ToList();
            var replacementIds = purchases.Where(p => p.ReplacedByPurchaseInvoiceId != null)
                .Select(p => p.ReplacedByPurchaseInvoiceId!.Value).Distinct().ToList();
            var byNumber = db.PurchaseInvoices.AsNoTracking().Where(i => replacementIds.Contains(i.Id))
                .Select(i => new { i.Id, i.InvoiceNumber }).ToList()
                .ToDictionary(i => i.Id, i => (string?)i.InvoiceNumber);
            var replacedBy = db.PurchaseInvoices.AsNoTracking()
                .Where(i => i.ReplacedByPurchaseInvoiceId != null && purchaseIds.Contains(i.ReplacedByPurchaseInvoiceId.Value))
                .Select(i => new { Replacement = i.ReplacedByPurchaseInvoiceId!.Value, i.InvoiceNumber }).ToList()
                .ToDictionary(i => i.Replacement, i => (string?)i.InvoiceNumber);
            foreach (var p in purchases)
                links[(VoucherType.Purchase, p.Id)] = BillLink(p.Status, p.ReplacedByPurchaseInvoiceId, byNumber,
                    replacedBy.GetValueOrDefault(p.Id));
        }

        return links;
    }
}
