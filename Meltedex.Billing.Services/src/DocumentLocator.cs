/*
 * Turns a search description into at most Take matching documents, plus the key of the list screen
 * to open them under. Find validates the filter through DocumentFilterRules, narrows the document
 * kinds to those the session may view, and walks Ladder on one short-lived context. Ladder is a
 * lazy sequence of searches: the first one that yields any hit decides the answer, and later ones
 * never run. Each search queries the kinds it applies to, fetches four times Take of the newest
 * rows per kind, projects them to DocumentHit in memory and ranks them with Order. A refusal, a
 * lack of permission or a database failure comes back as an empty DocumentLookup carrying a reason
 * key.
 */
namespace Meltedex.Billing.Services;

using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

/// <summary>
/// Resolves a description to a document, or to nothing — and never to a guess.
///
/// <para>
/// The search is a ladder. The description's number is tried exactly, then the challan and the
/// supplier's bill number, then the party with its amount and period, and only last the number
/// as a containment. The first rung that finds anything answers.
/// </para>
///
/// <para>
/// Only the kinds of document the current user may view are searched. Nothing is opened here:
/// the caller navigates with the key that comes back.
/// </para>
/// </summary>
public sealed partial class DocumentLocator
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly IExecutionContext _session;

    public DocumentLocator(IDbContextFactory<BillingDbContext> factory, IExecutionContext session)
    {
        _factory = factory;
        _session = session;
    }

    // The key the list for each kind of document is opened under; sales is the fallback.
    private static string NavigationKeyOf(DocumentKind kind) => kind switch
    {
        DocumentKind.PurchaseInvoice => "purchases",
        DocumentKind.PurchaseOrder => "purchaseorderlist",
        _ => "sales",
    };

    /// <summary>Only the documents of a kind this person may read are searched at all.</summary>
    private bool MayView(DocumentKind kind) => kind == DocumentKind.SalesInvoice
        ? _session.Can("SalesInvoice", PermissionAction.View)
        : _session.Can("PurchaseInvoice", PermissionAction.View);

    public DocumentLookup Find(DocumentFilter proposed)
    {
        // The open year and today's date are read on each call, so the period resolves against the
        // session's year at the moment of the search.
        var (filter, reason) = DocumentFilterRules.Validate(proposed, _session.CurrentFinancialYear, DateTime.Today);
        if (filter is null)
            return DocumentLookup.Rejected(proposed, reason);

        // A named kind is searched only if it passes MayView; with no kind named, every
        // DocumentKind value is tried. Every kind but SalesInvoice, purchase orders included, is
        // gated by the PurchaseInvoice view right.
        var kinds = (filter.Kind is { } only ? new[] { only } : Enum.GetValues<DocumentKind>())
            .Where(MayView).ToArray();
        if (kinds.Length == 0)
            return new DocumentLookup(Array.Empty<DocumentHit>(), filter, null, "DocumentSearch_NotPermitted");

        // With no kind named, GetValueOrDefault yields the enum's default value and the key
        // follows from that; when hits come back, the key follows the kind of the best-ranked hit.
        var navigationKey = NavigationKeyOf(filter.Kind.GetValueOrDefault());

        try
        {
            // One context serves the whole search and is disposed on return, so every rung's
            // queries run against it while Find enumerates.
            using var db = _factory.CreateDbContext();

            // Ladder is an iterator, so a rung's queries run only when that rung is reached. Once
            // one rung returns hits, the rest are never built.
            foreach (var rung in Ladder(db, filter, kinds))
            {
                // A rung may bring up to four times Take hits per kind, and the ranked list is cut
                // to Take here. With Take 8 and three kinds, up to 96 candidates shrink to 8.
                var hits = rung.Take(filter.Take).ToList();
                if (hits.Count > 0)
                    return new DocumentLookup(hits, filter, filter.Kind is null ? NavigationKeyOf(hits[0].Kind) : navigationKey, null);
            }

            // No hits with a null reason means the search ran and found nothing, as opposed to the
            // failure case below.
            return new DocumentLookup(Array.Empty<DocumentHit>(), filter, navigationKey, null);
        }
        catch (Exception)
        {
            // Any exception from the queries ends in an empty list with the failure key rather
            // than an error thrown to the caller; the navigation key is still returned.
            return new DocumentLookup(Array.Empty<DocumentHit>(), filter, navigationKey, "DocumentSearch_Failed");
        }
    }

    /// <summary>
    /// Narrowest first. A number, then the numbers written on what the party sent, then the party
    /// itself, and last a number as a containment.
    /// </summary>
    private IEnumerable<IEnumerable<DocumentHit>> Ladder(BillingDbContext db, DocumentFilter filter, DocumentKind[] kinds)
    {
        // The exact number comes first, so a full number such as 12 answers with its own document
        // before the containment rung could also find 120 or 312.
        yield return ByNumber(db, filter, kinds, exact: true);
        yield return ByChallan(db, filter, kinds);
        yield return BySupplierBill(db, filter, kinds);
        yield return ByPartyAmountDate(db, filter, kinds);
        yield return ByNumber(db, filter, kinds, exact: false);
    }

    /// <summary>
    /// The document's own number, matched exactly or as a containment, across every kind that
    /// may be searched.
    /// </summary>
    private IEnumerable<DocumentHit> ByNumber(BillingDbContext db, DocumentFilter filter, DocumentKind[] kinds, bool exact)
    {
        // With no number in the filter, both number rungs yield nothing and the ladder moves on.
        if (filter.DocumentNumber is not { } number)
            return Array.Empty<DocumentHit>();

        var quality = exact ? DocumentMatchQuality.Exact : DocumentMatchQuality.NumberPartial;
        // Four times Take is fetched per kind, newest first, so the ranking by amount and date has
        // more to choose from than the final cut keeps.
        var take = filter.Take * 4;
        var hits = new List<DocumentHit>();

        foreach (var kind in kinds)
        {
            switch (kind)
            {
                case DocumentKind.SalesInvoice:
                    var s = Sales(db, filter);
                    s = exact
                        ? s.Where(i => i.InvoiceNumber == number)
                        : s.Where(i => i.InvoiceNumber.Contains(number));
                    hits.AddRange(SalesHits(s, take, quality));
                    break;

                case DocumentKind.PurchaseInvoice:
                    var p = Purchases(db, filter);
                    p = exact
                        ? p.Where(i => i.InvoiceNumber == number)
                        : p.Where(i => i.InvoiceNumber.Contains(number));
                    hits.AddRange(PurchaseHits(p, take, quality));
                    break;

                // Purchase orders are the third kind searched; other kinds have no numbered list here.
                case DocumentKind.PurchaseOrder:
                    var o = Orders(db, filter);
                    o = exact
                        ? o.Where(i => i.OrderNumber == number)
                        : o.Where(i => i.OrderNumber.Contains(number));
                    hits.AddRange(OrderHits(o, take, quality));
                    break;
            }
        }

        // Hits of all kinds are ranked together, so an order can outrank an invoice of the same
        // quality if its amount is nearer.
        return Order(hits, filter);
    }

    /// <summary>
    /// The delivery challan number, which only purchase invoices carry.
    /// </summary>
    private IEnumerable<DocumentHit> ByChallan(BillingDbContext db, DocumentFilter filter, DocumentKind[] kinds)
    {
        // Challan and supplier bill numbers are fields of purchase invoices only. These rungs are
        // therefore empty unless that kind is searchable, and both match by containment, not
        // exactly.
        if (filter.ChallanNumber is not { } challan || !kinds.Contains(DocumentKind.PurchaseInvoice))
            return Array.Empty<DocumentHit>();

        var q = Purchases(db, filter).Where(i => i.DeliveryChallanNumber != null && i.DeliveryChallanNumber.Contains(challan));
        return Order(PurchaseHits(q, filter.Take * 4, DocumentMatchQuality.Challan), filter);
    }

    private IEnumerable<DocumentHit> BySupplierBill(BillingDbContext db, DocumentFilter filter, DocumentKind[] kinds)
    {
        if (filter.SupplierBillNumber is not { } supplierBill || !kinds.Contains(DocumentKind.PurchaseInvoice))
            return Array.Empty<DocumentHit>();

        var q = Purchases(db, filter).Where(i => i.SupplierInvoiceNumber != null && i.SupplierInvoiceNumber.Contains(supplierBill));
        return Order(PurchaseHits(q, filter.Take * 4, DocumentMatchQuality.SupplierBill), filter);
    }

    /// <summary>
    /// Best match first; among equals the amount nearest to the one asked for, then the most
    /// recent, then the newest row.
    /// </summary>
    private static IEnumerable<DocumentHit> Order(IEnumerable<DocumentHit> hits, DocumentFilter filter) => hits
        .OrderBy(h => h.Quality)
        .ThenBy(h => filter.Amount is { } amount ? Math.Abs(h.Amount - amount) : 0m)
        .ThenByDescending(h => h.Date)
        .ThenByDescending(h => h.Id);

    // ---------- the three queries ----------

    private static IQueryable<SalesInvoice> Sales(BillingDbContext db, DocumentFilter filter)
    {
        // Only posted sales invoices are searched, and the party is loaded so its name can go on
        // the hit.
        var q = db.SalesInvoices.AsNoTracking().Include(i => i.Party)
            .Where(i => i.Status == InvoiceStatus.Active);
        // ResolvePeriod sets From and To together, so testing From alone decides whether the date
        // range applies; both bounds are inclusive.
        return filter.From is null ? q : q.Where(i => i.InvoiceDate >= filter.From && i.InvoiceDate <= filter.To);
    }

    private static IQueryable<PurchaseInvoice> Purchases(BillingDbContext db, DocumentFilter filter)
    {
        var q = db.PurchaseInvoices.AsNoTracking().Include(i => i.Party)
            .Where(i => i.Status == InvoiceStatus.Active);
        return filter.From is null ? q : q.Where(i => i.InvoiceDate >= filter.From && i.InvoiceDate <= filter.To);
    }

    private static IQueryable<PurchaseOrder> Orders(BillingDbContext db, DocumentFilter filter)
    {
        // Orders have no status filter, so every order in the window is a candidate. Items are
        // loaded because an order's amount is summed from them.
        var q = db.PurchaseOrders.AsNoTracking().Include(o => o.Party).Include(o => o.Items);
        return filter.From is null ? q : q.Where(o => o.OrderDate >= filter.From && o.OrderDate <= filter.To);
    }

    // ---------- projection ----------
    // The amount is not filtered in the query; the tolerance of `AmountMatches` is applied to the
    // rows once they are in memory.

    private static List<DocumentHit> SalesHits(IQueryable<SalesInvoice> q, int take, DocumentMatchQuality quality) => q
        .OrderByDescending(i => i.Id).Take(take).AsEnumerable()
        .Select(i => new DocumentHit(DocumentKind.SalesInvoice, i.Id, i.InvoiceNumber, i.InvoiceDate,
            i.Party?.Name ?? "", i.GrandTotal, null, null, quality))
        .ToList();

    /// <summary>
    /// Rows are ordered by Id descending and cut in the database. AsEnumerable moves the Select
    /// into memory, where a missing party becomes an empty name.
    /// </summary>
    private static List<DocumentHit> PurchaseHits(IQueryable<PurchaseInvoice> q, int take, DocumentMatchQuality quality) => q
        .OrderByDescending(i => i.Id).Take(take).AsEnumerable()
        .Select(i => new DocumentHit(DocumentKind.PurchaseInvoice, i.Id, i.InvoiceNumber, i.InvoiceDate,
            i.Party?.Name ?? "", i.GrandTotal, i.DeliveryChallanNumber, i.SupplierInvoiceNumber, quality))
        .ToList();

    /// <summary>
    /// An order's amount is the sum of Quantity times Rate over its items, worked out in memory; an
    /// order with no items shows 0.
    /// </summary>
    private static List<DocumentHit> OrderHits(IQueryable<PurchaseOrder> q, int take, DocumentMatchQuality quality) => q
        .OrderByDescending(o => o.Id).Take(take).AsEnumerable()
        .Select(o => new DocumentHit(DocumentKind.PurchaseOrder, o.Id, o.OrderNumber, o.OrderDate,
            o.Party?.Name ?? "", o.Items.Sum(i => i.Quantity * i.Rate), null, null, quality))
        .ToList();
}
