/*
 * The party rung of DocumentLocator's ladder. A party name, an amount or a period on its own
 * narrows each searchable kind: the name matches the party by containment in the query, the
 * period is already the query's window, and the amount is compared in memory with the slack of
 * DocumentFilterRules.AmountMatches. A period that comes with a number is left to the number
 * rungs, so this rung does not list the whole period in their place.
 */
namespace Meltedex.Billing.Services;

using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;

public sealed partial class DocumentLocator
{
    private IEnumerable<DocumentHit> ByPartyAmountDate(BillingDbContext db, DocumentFilter filter, DocumentKind[] kinds)
    {
        var periodAlone = filter.Period != RelativePeriod.None && filter.DocumentNumber is null
            && filter.ChallanNumber is null && filter.SupplierBillNumber is null;
        if (filter.PartyText is null && filter.Amount is null && !periodAlone)
            return Array.Empty<DocumentHit>();

        var like = filter.PartyText is { } party ? "%" + party + "%" : null;
        var take = filter.Take * 4;
        var hits = new List<DocumentHit>();
        foreach (var kind in kinds)
        {
            switch (kind)
            {
                case DocumentKind.SalesInvoice:
                    var s = Sales(db, filter);
                    if (like is not null) s = s.Where(i => i.Party != null && EF.Functions.Like(i.Party.Name, like));
                    hits.AddRange(SalesHits(s, take, DocumentMatchQuality.PartyAmountDate));
                    break;

                case DocumentKind.PurchaseInvoice:
                    var p = Purchases(db, filter);
                    if (like is not null) p = p.Where(i => i.Party != null && EF.Functions.Like(i.Party.Name, like));
                    hits.AddRange(PurchaseHits(p, take, DocumentMatchQuality.PartyAmountDate));
                    break;

                case DocumentKind.PurchaseOrder:
                    var o = Orders(db, filter);
                    if (like is not null) o = o.Where(i => i.Party != null && EF.Functions.Like(i.Party.Name, like));
                    hits.AddRange(OrderHits(o, take, DocumentMatchQuality.PartyAmountDate));
                    break;
            }
        }

        var wanted = filter.Amount ?? 0m;
        return Order(hits.Where(h => DocumentFilterRules.AmountMatches(h.Amount, wanted)), filter);
    }
}
