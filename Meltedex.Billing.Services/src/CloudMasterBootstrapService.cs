/*
 * Queues master records into the outbox in fixed stage order, one bounded batch per call, inside a
 * single database transaction. Each stage reads rows with Id above a per-stage cursor and turns
 * them into JSON payloads, and the outbox reports whether each command was newly added or already
 * present. EnqueueNext stops at the first stage that still has rows, so later stages wait for
 * earlier ones. The firm profile is queued only on the call where every stage has finished.
 * EnqueueAll repeats EnqueueNext with one shared cursor dictionary until nothing remains.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public sealed partial class CloudMasterBootstrapService
{
    public const int DefaultBatchSize = 200;

    /// <summary>
    /// Payload text feeds the operation-id hash, so changing these options changes every id and
    /// stops matches with commands already queued.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly CloudSyncOutboxService _outbox;
    private readonly CloudFirmLinkService _links;
    private readonly IDeviceIdentityProvider _identity;

    public CloudMasterBootstrapService(IDbContextFactory<BillingDbContext> factory, CloudSyncOutboxService outbox, CloudFirmLinkService links, IDeviceIdentityProvider identity)
    {
        _factory = factory;
        _outbox = outbox;
        _links = links;
        _identity = identity;
    }

    /// <summary>Queues one bounded batch with fresh stage cursors.</summary>
    public Result<CloudBootstrapProgress> EnqueueNext(int batchSize = DefaultBatchSize)
        => EnqueueNext(batchSize, new Dictionary<string, int>(StringComparer.Ordinal));

    /// <summary>Queues one bounded batch using caller-owned stage cursors.</summary>
    public Result<CloudBootstrapProgress> EnqueueNext(int batchSize, IDictionary<string, int> cursors)
    {
        // Fails before any database work if there is no firm binding, since the cloud firm id is
        // needed for the profile command.
        CloudFirmBinding? binding = _links.Current();
        if (binding is null)
            return Result<CloudBootstrapProgress>.Fail("Link this firm to the cloud first.");

        Guid deviceId;
        // Only these three exception types become a failed result; any other exception propagates
        // to the caller.
        try { deviceId = _identity.GetOrCreate().DeviceId; }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            return Result<CloudBootstrapProgress>.Fail("This installation's device identity could not be read.");
        }

        // For example, 0 becomes 1 and 1000 becomes 500.
        batchSize = Math.Clamp(batchSize, 1, 500);
        using BillingDbContext db = _factory.CreateDbContext();
        using IDbContextTransaction transaction = db.Database.BeginTransaction();

        int enqueued = 0;
        int alreadyQueued = 0;
        string? lastStage = null;
        bool more = false;
        foreach (string commandType in MasterSyncCommandTypes.BootstrapOrder)
        {
            // Both new and already-queued commands use up the batch. With a batch of 200, where
            // units queued 120 and found 30 existing, the next stage gets 50.
            int remaining = batchSize - enqueued - alreadyQueued;
            if (remaining <= 0) { more = true; break; }

            // A stage with no cursor yet gets 0, so reading starts from the lowest Id above zero.
            cursors.TryGetValue(commandType, out int fromId);
            (int queued, int existing, bool stageMore, int cursor) = EnqueueStage(db, commandType, deviceId, remaining, fromId);
            // The cursor is written back even for a finished stage, so the caller's dictionary
            // carries progress into the next call.
            cursors[commandType] = cursor;
            enqueued += queued;
            alreadyQueued += existing;
            if (queued > 0 || existing > 0) lastStage = commandType;
            // Stopping here keeps later stages from running ahead of a stage that still has rows.
            if (stageMore) { more = true; break; }
        }

            // Runs only when every stage is finished. On such a call the profile can push the
            // total one above the batch size.
            if (!more && db.Companies
                .AsNoTracking()
                .Include(x => x.GstSchemePeriods)
                .OrderBy(x => x.Id)
                .FirstOrDefault() is Company company)
            {
                string profilePayload = JsonSerializer.Serialize(
                    FirmProfileSync.From(company, binding.CloudFirmId, company.ProfileRevision, company.ProfileRevision, true), Json);
                // If the payload is longer than 245760 characters, it is rebuilt with the last
                // argument false. The operation id is then hashed from whichever payload is kept.
                if (profilePayload.Length > 245760)
                    profilePayload = JsonSerializer.Serialize(
                        FirmProfileSync.From(company, binding.CloudFirmId, company.ProfileRevision, company.ProfileRevision, false), Json);
                Result<CloudSyncOutboxMessage> profile = _outbox.EnqueueInCurrentTransaction(db, new CloudSyncCommand(
                    OperationIdFor("firm-profile.set.v1", binding.CloudFirmId, profilePayload), deviceId,
                    "firm-profile.set.v1", "FirmProfile", binding.CloudFirmId.ToString("D"), profilePayload));
                if (profile.Success)
                {
                    // An Id of zero marks a message that has been added but not saved yet. A
                    // non-zero Id is an existing row, which is counted as already queued.
                    if (profile.Value!.Id == 0) { enqueued++; lastStage = "firm-profile.set.v1"; }
                    else alreadyQueued++;
                }
            }

        // Saving only happens when something new was added. The commit still ends the transaction
        // either way.
        if (enqueued > 0)
            db.SaveChanges();
        transaction.Commit();
        return Result<CloudBootstrapProgress>.Ok(new CloudBootstrapProgress(enqueued, alreadyQueued, more, lastStage));
    }

    /// <summary>Queues the complete dependency-ordered current snapshot.</summary>
    public Result<CloudBootstrapProgress> EnqueueAll(int batchSize = DefaultBatchSize)
    {
        int enqueued = 0, alreadyQueued = 0;
        var cursors = new Dictionary<string, int>(StringComparer.Ordinal);
        // Stops after 10000 passes and fails instead of looping without end.
        for (int pass = 0; pass < 10000; pass++)
        {
            Result<CloudBootstrapProgress> next = EnqueueNext(batchSize, cursors);
            if (!next.Success) return next;
            enqueued += next.Value!.Enqueued;
            alreadyQueued += next.Value.AlreadyQueued;
            if (!next.Value.More) return Result<CloudBootstrapProgress>.Ok(new CloudBootstrapProgress(enqueued, alreadyQueued, false, null));
        }
        return Result<CloudBootstrapProgress>.Fail("The cloud bootstrap did not finish; try again.");
    }

    /// <summary>
    /// LastId is the local Id of the last row the outbox accepted, or fromId if it accepted none;
    /// it becomes the stage's next cursor.
    /// </summary>
    private (int Enqueued, int AlreadyQueued, bool More, int LastId) EnqueueStage(
        BillingDbContext db, string commandType, Guid deviceId, int take, int fromId)
    {
        // Reading one extra row shows whether more remain without a count query. With take 50, a
        // result of 51 rows sets more and is cut back to 50.
        var records = Payloads(db, commandType, take + 1, fromId);
        bool more = records.Count > take;
        if (more) records = records.Take(take).ToList();
        int enqueued = 0, existing = 0, lastId = fromId;
        foreach (var (localId, syncId, aggregateId, payload) in records)
        {
            string json = JsonSerializer.Serialize(payload, payload.GetType(), Json);
            var command = new CloudSyncCommand(
                OperationIdFor(commandType, syncId, json), deviceId,
                commandType, AggregateTypeFor(commandType), aggregateId, json);
            Result<CloudSyncOutboxMessage> queued = _outbox.EnqueueInCurrentTransaction(db, command);
            // A refused row stops the stage and leaves it unfinished, so the rows from it on are
            // neither skipped nor reported as done.
            if (!queued.Success) { more = true; break; }
            // The cursor moves only past rows the outbox accepted.
            if (queued.Value!.Id != 0) existing++; else enqueued++;
            lastId = localId;
        }
        return (enqueued, existing, more, lastId);
    }

    /// <summary>
    /// Items are projected as complete pack, batch, and wholesale-tier state,
    /// so the cloud record is restorable without its child stage. Category
    /// syncs are resolved in one batched query per page.
    /// </summary>
    private static List<(int Id, Guid SyncId, string AggregateId, object Payload)> ItemPayloads(BillingDbContext db, int take, int fromId)
    {
        // These are inner joins, so an item whose unit or tax slab row isn't found yields no
        // record.
        var records = (from item in db.Items.AsNoTracking().Where(x => x.Id > fromId)
                       join unit in db.Units.AsNoTracking() on item.PrimaryUnitId equals unit.Id
                       join slab in db.TaxSlabs.AsNoTracking() on item.TaxSlabId equals slab.Id
                       orderby item.Id
                       select new { item, unit, slab })
            .Take(take)
            .ToList();
        var ids = records.Select(x => x.item.Id).ToList();
        // Looking up an item with no tiers in an ILookup returns an empty sequence, not an error.
        var tiers = db.WholesalePriceTiers.AsNoTracking().Where(x => ids.Contains(x.ItemId)).ToList().ToLookup(x => x.ItemId);
        var categoryIds = records.Where(x => x.item.CategoryId.HasValue).Select(x => x.item.CategoryId!.Value).Distinct().ToList();
        // A category Id missing from this dictionary leads to a null category sync id on the
        // payload.
        var categories = db.ItemCategories.AsNoTracking().Where(x => categoryIds.Contains(x.Id)).ToDictionary(x => x.Id, x => x.SyncId);
        return records.Select(x => (x.item.Id, x.item.SyncId, x.item.SyncId.ToString("N"), (object)new ItemSyncPayload(
            x.item.SyncId, x.item.ItemCode, x.item.ItemName,
            x.unit.SyncId, new DecimalText(x.slab.CgstRate), new DecimalText(x.slab.SgstRate),
            new DecimalText(x.slab.IgstRate), new DecimalText(x.slab.CessRate),
            x.item.HsnCode, x.item.IsService, x.item.PackName,
            new DecimalText(x.item.UnitsPerPack), new DecimalText(x.item.PurchaseRate), new DecimalText(x.item.SaleRate),
            (int)x.item.SalePriceTaxMode, new DecimalText(x.item.Mrp), new DecimalText(x.item.WholesaleRate), new DecimalText(x.item.ReorderLevel),
            x.item.TrackBatches, x.item.IsActive,
            ItemDetailsSync.From(x.item, tiers[x.item.Id], x.item.CategoryId is int categoryId && categories.TryGetValue(categoryId, out var categorySync) ? categorySync : null),
            ItemVariantSync.From(x.item))))
                       .ToList();
    }

    /// <summary>
    /// Any command type not listed maps to "Master".
    /// </summary>
    private static string AggregateTypeFor(string commandType) => commandType switch
    {
        "master.unit.upsert" => "UnitOfMeasure",
        "master.financial-year.upsert" => "FinancialYear",
        "master.party.upsert" => "Party",
        "master.ledger.upsert" => "Ledger",
        "master.item-category.upsert" => "ItemCategory",
        "master.item.upsert" => "Item",
        "master.item-batch.upsert" => "ItemBatch",
        _ => "Master"
    };

    /// <summary>Stable operation id for one version of one logical seed.</summary>
    public static Guid OperationIdFor(string commandType, Guid syncId, string payloadJson)
    {
        // Takes the first 16 bytes of SHA-256 over a fixed prefix, the command type, the sync id
        // and the payload. The same record with the same content always gets the same id, and any
        // content change gives a new one.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"meltedex.master.v1|{commandType}|{syncId:N}|{payloadJson}"))[..16];
        // These masks only reshape bits of the hash, so the Guid still depends on nothing but the
        // three inputs.
        hash[6] = (byte)(hash[6] & 0x0F | 0x40);
        hash[8] = (byte)(hash[8] & 0x3F | 0x80);
        return new Guid(hash);
    }
}
