/*
 * Reads one page of a bootstrap stage: the master rows of that command type with Id above the
 * stage cursor, in Id order, each with its local Id, sync id, aggregate key and seed payload.
 * Related rows (a party's ledger, a ledger's group and owning party, a batch's item) are looked up
 * per page and referenced by their sync ids, never by local ids.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed partial class CloudMasterBootstrapService
{
    /// <summary>
    /// Serves one page per call: the caller passes the last Id it received as fromId, which is
    /// exclusive, and take caps the rows. Each row's AggregateId is its sync id in the "N" format,
    /// with 32 hex digits and no hyphens. ToList runs the query before the payload is built, so the
    /// payload is built in memory. A command type with no branch here throws
    /// InvalidOperationException.
    /// </summary>
    private static List<(int Id, Guid SyncId, string AggregateId, object Payload)> Payloads(
        BillingDbContext db, string commandType, int take, int fromId) => commandType switch
    {
        MasterSyncCommandTypes.Unit => db.Units.AsNoTracking().Where(x => x.Id > fromId).OrderBy(x => x.Id).Take(take)
            .ToList()
            .Select(x => (x.Id, x.SyncId, x.SyncId.ToString("N"), (object)new UnitSyncPayload(x.SyncId, x.Name, x.Symbol)))
            .ToList(),
        MasterSyncCommandTypes.FinancialYear => db.FinancialYears.AsNoTracking().Where(x => x.Id > fromId).OrderBy(x => x.Id).Take(take)
            .ToList()
            .Select(x => (x.Id, x.SyncId, x.SyncId.ToString("N"), (object)new FinancialYearSyncPayload(
                x.SyncId, x.Label, DateOnly.FromDateTime(x.StartDate), DateOnly.FromDateTime(x.EndDate),
                x.IsCurrent, x.IsLocked)))
            .ToList(),
        MasterSyncCommandTypes.Party => PartyPayloads(db, take, fromId),
        MasterSyncCommandTypes.Ledger => LedgerPayloads(db, take, fromId),
        MasterSyncCommandTypes.ItemCategory => db.ItemCategories.AsNoTracking().Where(x => x.Id > fromId).OrderBy(x => x.Id).Take(take)
            .ToList()
            .Select(x => (x.Id, x.SyncId, x.SyncId.ToString("N"), (object)new ItemCategorySyncPayload(x.SyncId, x.Name)))
            .ToList(),
        MasterSyncCommandTypes.Item => ItemPayloads(db, take, fromId),
        MasterSyncCommandTypes.ItemBatch => BatchPayloads(db, take, fromId),
        _ => throw new InvalidOperationException("That master type has no cloud seed contract.")
    };

    /// <summary>
    /// Because rows without a ledger are dropped, a page can hold fewer than take records even when
    /// more parties follow.
    /// </summary>
    private static List<(int Id, Guid SyncId, string AggregateId, object Payload)> PartyPayloads(BillingDbContext db, int take, int fromId)
    {
        // Take limits the parties in the database, so the ledger lookup below only covers this
        // page.
        var parties = db.Parties.AsNoTracking().Where(x => x.Id > fromId).OrderBy(x => x.Id).Take(take).ToList();
        // Distinct keeps parties that share a ledger from repeating the same Id in the Contains
        // filter.
        var ledgerIds = parties.Select(x => x.LedgerId).Distinct().ToList();
        // Maps each ledger's local Id to its sync id, so the payload can reference the ledger
        // without a local id.
        var ledgers = db.Ledgers.AsNoTracking().Where(x => ledgerIds.Contains(x.Id)).ToDictionary(x => x.Id, x => x.SyncId);
        // A party whose ledger row isn't found yields no record, as an inner join would.
        return parties.Where(x => ledgers.ContainsKey(x.LedgerId))
            .Select(x => (x.Id, x.SyncId, x.SyncId.ToString("N"), (object)new PartySyncPayload(
                x.SyncId, ledgers[x.LedgerId], x.Name, (int)x.PartyType, x.StateCode, x.Gstin, x.Phone, x.Email,
                x.Address, new DecimalText(x.CreditLimit), x.CreditDays, x.IsWholesale,
                new DecimalText(x.OpeningBalance), (int)x.OpeningBalanceType, x.IsSystem, x.IsActive)))
            .ToList();
    }

    private static List<(int Id, Guid SyncId, string AggregateId, object Payload)> LedgerPayloads(BillingDbContext db, int take, int fromId)
    {
        // Take runs inside the join's source, so only this page of ledgers is joined. A ledger
        // whose group row is missing is dropped by the inner join.
        var records = (from ledger in db.Ledgers.AsNoTracking().Where(x => x.Id > fromId).OrderBy(x => x.Id).Take(take)
                       join grp in db.LedgerGroups.AsNoTracking() on ledger.LedgerGroupId equals grp.Id
                       select new { ledger, GroupName = grp.Name })
            .ToList();
        // When several parties name the same ledger, the first one returned by the grouping
        // supplies the owner sync id.
        var ids = records.Select(x => x.ledger.Id).ToList();
        // A ledger that no party owns ships with a null party sync id.
        var owners = db.Parties.AsNoTracking().Where(x => ids.Contains(x.LedgerId))
            .Select(x => new { x.LedgerId, x.SyncId }).ToList()
            .GroupBy(x => x.LedgerId).ToDictionary(g => g.Key, g => g.First().SyncId);
        // A join does not promise to keep the order of its source, so the page is sorted by Id
        // again in memory.
        return records.OrderBy(x => x.ledger.Id)
            .Select(x => (x.ledger.Id, x.ledger.SyncId, x.ledger.SyncId.ToString("N"), (object)new LedgerSyncPayload(
                x.ledger.SyncId, owners.TryGetValue(x.ledger.Id, out var owner) ? owner : null,
                x.ledger.Name, x.GroupName, x.ledger.IsPartyLedger, x.ledger.IsBankCash,
                x.ledger.IsSystem, x.ledger.IsActive)))
            .ToList();
    }

    private static List<(int Id, Guid SyncId, string AggregateId, object Payload)> BatchPayloads(BillingDbContext db, int take, int fromId)
    {
        // The inner join drops a batch whose item row is missing, so the page can come back short.
        var records = (from batch in db.ItemBatches.AsNoTracking().Where(x => x.Id > fromId).OrderBy(x => x.Id).Take(take)
                       join item in db.Items.AsNoTracking() on batch.ItemId equals item.Id
                       select new { batch, ItemSyncId = item.SyncId })
            .ToList();
        // Sorting again restores Id order after the join. A null expiry date stays null, and MRP
        // and quantity are carried as DecimalText.
        return records.OrderBy(x => x.batch.Id)
            .Select(x => (x.batch.Id, x.batch.SyncId, x.batch.SyncId.ToString("N"), (object)new ItemBatchSyncPayload(
                x.batch.SyncId, x.ItemSyncId, x.batch.BatchNumber,
                x.batch.ExpiryDate.HasValue ? DateOnly.FromDateTime(x.batch.ExpiryDate.Value) : null,
                new DecimalText(x.batch.Mrp), new DecimalText(x.batch.Quantity))))
            .ToList();
    }
}
