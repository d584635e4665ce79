/*
 * Turns pending Entity Framework changes to shop master rows and to the firm profile into outbox
 * messages added to the same context, so they commit with the save that caused them. BeforeSave
 * collects new masters and modified ones whose shipped columns changed, and adds items whose price
 * tiers really changed. It sorts parents before children, raises each row's SyncRevision and
 * builds a typed delta whose operation id is derived from command type, sync id and revision. The
 * device id is read once per save, and failing to read it cancels the save. OutboxCommitted only
 * nudges a registered sync signal.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// The normal ORM pipeline after Cloud is linked. The same EF save commits
/// the master and its cloud intent together before the worker ever sees it.
/// </summary>
public sealed class CloudMasterDeltaWriteHook : IMasterDeltaWriteHook
{
    /// <summary>
    /// Web defaults give camelCase property names; every master and profile payload is serialized
    /// with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IDeviceIdentityProvider _identity;
    private readonly IBusinessClock _clock;
    /// <summary>
    /// Optional; when absent, BeforeSave never treats a save as an inbound replay.
    /// </summary>
    private readonly IInboundReplicationScope? _inbound;
    /// <summary>
    /// Optional; without it, or without a registered ICloudSyncSignal, OutboxCommitted does
    /// nothing.
    /// </summary>
    private readonly IServiceProvider? _services;

    public CloudMasterDeltaWriteHook(
        IDeviceIdentityProvider identity,
        IBusinessClock clock,
        IInboundReplicationScope? inbound = null,
        IServiceProvider? services = null)
    {
        _identity = identity;
        _clock = clock;
        _inbound = inbound;
        _services = services;
    }

    /// <summary>
    /// Resolves the signal at call time rather than in the constructor, so a missing registration
    /// is tolerated and simply skips the nudge.
    /// </summary>
    public void OutboxCommitted()
    {
        (_services?.GetService(typeof(ICloudSyncSignal)) as ICloudSyncSignal)?.QueueChanged();
    }

    public void BeforeSave(BillingDbContext db)
    {
        // Returning here leaves SyncRevision untouched, so replayed rows keep the revisions they
        // arrived with and queue nothing.
        if (_inbound?.IsActive == true) return; // command import replay, not a user edit

        var entries = db.ChangeTracker.Entries<ISyncIdentified>()
            .Where(IsDeltaCandidate).ToList();

        // A price-slab row is a separate tracked row of the Item: when a tier
        // changes, the parent Item joins the delta so it ships with its whole
        // slab set.
        var tierSlabChangedItemIds = ItemsWithChangedTiers(db);

        // The firm record is not an ISyncIdentified row: it is keyed by the
        // cloud firm id and ships as a firm profile command whenever one of
        // the profile fields changes.
        var profileEntry = db.ChangeTracker.Entries<Company>()
            .FirstOrDefault(x => x.State == EntityState.Modified
                && FirmProfileSync.Fields.Any(name => x.Property(name).IsModified));

        // The cheap change checks run before the link check, and both return before the device
        // identity is read, so a save with nothing to ship never touches identity.
        if (entries.Count == 0 && tierSlabChangedItemIds.Count == 0 && profileEntry is null) return;
        if (!CloudFirmMode.IsLive(db)) return;
        // Only items not already in the delta are added, so an item that changed both its header
        // and its tiers yields one message, not two.
        foreach (var itemId in tierSlabChangedItemIds.Where(itemId => !entries.Any(x =>
                     x.Entity is Item changedItem && changedItem.Id == itemId)))
        {
            // Find attaches a loaded item to the tracker as Unchanged, which is why the following
            // Entries lookup finds it; the loop then raises its revision and marks that column
            // modified. An item that cannot be found is skipped.
            var item = db.ChangeTracker.Entries<Item>().Select(x => x.Entity)
                .FirstOrDefault(x => x.Id == itemId) ?? db.Items.Find(itemId);
            if (item is not null)
                entries.Add(db.ChangeTracker.Entries<ISyncIdentified>().First(x => ReferenceEquals(x.Entity, item)));
        }
        // OrderBy is stable, so rows of the same rank keep their tracker order; any other type
        // ranks last.
        entries = entries.OrderBy(x => DependencyRank(x.Entity)).ToList(); // parties before items, etc.
        Guid deviceId;
        try
        {
            // Read once for the whole save, so every message in it carries the same device id.
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            // The master save is cancelled (the ORM pipeline propagates this
            // exception): a change that cannot announce itself must not land
            // locally while the cloud never hears it.
            throw new InvalidOperationException(
                "The master change was not saved because this PC's cloud identity is unavailable.", ex);
        }

        foreach (var entry in entries)
        {
            var property = entry.Property(nameof(ISyncIdentified.SyncRevision));
            // New rows count from zero, so their first revision is 1; a stored row at revision 4
            // ships expected 4 and revision 5.
            var original = entry.State == EntityState.Added ? 0L : (long)property.OriginalValue!;
            // Guards the increment below: long.MaxValue + 1 would wrap to a negative revision.
            if (original < 0 || original == long.MaxValue)
                throw new InvalidOperationException("This master's cloud revision is invalid.");
            var revision = original + 1;
            property.CurrentValue = revision; // same transaction: server sees old and new together
            // An added row is inserted with all its values anyway; a modified or pulled-in row
            // needs the flag so the UPDATE writes the new revision.
            property.IsModified = entry.State != EntityState.Added;

            var (commandType, contract) = Payload(db, entry.Entity, original, revision);
            var payload = JsonSerializer.Serialize(contract, contract.GetType(), Json);
            // Because the operation id depends only on command type, sync id and revision,
            // rebuilding after a failed save yields the same id as before.
            var fingerprint = CloudSyncCommandFingerprint.Create(new CloudSyncCommand(
                OperationIdFor(commandType, entry.Entity.SyncId, revision),
                deviceId,
                commandType,
                entry.Entity.GetType().Name,
                entry.Entity.SyncId.ToString("N"),
                payload));
            if (!fingerprint.Success) throw new InvalidOperationException(fingerprint.Error);
            var command = fingerprint.Value!;
            // Tracked messages are checked before the database so a message added earlier in this
            // context is found even though it is not stored yet; SingleOrDefault throws if the
            // store holds more than one.
            var pending = db.ChangeTracker.Entries<CloudSyncOutboxMessage>().Select(x => x.Entity)
                .FirstOrDefault(x => x.OperationId == command.OperationId)
                ?? db.CloudSyncOutboxMessages.SingleOrDefault(x => x.OperationId == command.OperationId);
            // A match with identical hash and type is a harmless repeat and adds nothing.
            if (pending is not null)
            {
                // The same revision must always carry the same content.
                if (pending.PayloadSha256 != command.PayloadSha256
                    || pending.CommandType != command.CommandType)
                    throw new InvalidOperationException(
                        "A master revision is already attached to different cloud content.");
                continue;
            }
            // New messages start as Ready, timestamped from the business clock rather than the
            // system clock.
            db.CloudSyncOutboxMessages.Add(new CloudSyncOutboxMessage
            {
                OperationId = command.OperationId,
                DeviceId = command.DeviceId,
                CommandType = command.CommandType,
                AggregateType = command.AggregateType,
                AggregateId = command.AggregateId,
                PayloadJson = command.NormalizedPayloadJson,
                PayloadSha256 = command.PayloadSha256,
                Status = CloudSyncOutboxStatus.Pending,
                CreatedAt = _clock.UtcNow,
            });
        }
        // The profile message is added after all master deltas of the same save.
        if (profileEntry is not null) QueueProfile(db, profileEntry);
    }

    /// <summary>
    /// Queues the whole firm profile. The op id rides the new profile
    /// revision, so failed-save retries of the same revision are one message.
    /// </summary>
    private void QueueProfile(BillingDbContext db, EntityEntry<Company> entry)
    {
        // Expects a linked row to exist; First throws when there is none.
        var cloudFirmId = db.CloudFirmLinks.Where(x => x.LinkState == CloudFirmLinkState.Linked)
            .Select(x => x.CloudFirmId).First();
        var company = entry.Entity;

        // The profile carries all GST scheme tenure rows, so they are loaded
        // before the firm is described.
        db.Entry(company).Collection(c => c.GstSchemePeriods).Load();

        // The original value is the stored revision, so repeated BeforeSave calls on the same
        // unsaved entity still compute the same next revision.
        var previousRevision = (long)entry.Property(nameof(Company.ProfileRevision)).OriginalValue!;
        var revision = previousRevision + 1;
        // Set on the entity so the same save writes the new profile revision alongside the changed
        // fields.
        company.ProfileRevision = revision;

        // An over-limit profile ships without its logo so the text profile
        // still syncs.
        var payload = JsonSerializer.Serialize(FirmProfileSync.From(company, cloudFirmId, previousRevision, revision, true), Json);
        // Length counts characters of the JSON string, not encoded bytes; the second call differs
        // only in its final argument.
        if (payload.Length > 245760)
        {
            payload = JsonSerializer.Serialize(
                FirmProfileSync.From(company, cloudFirmId, previousRevision, revision, false), Json);
        }
        Guid deviceId;
        try
        {
            deviceId = _identity.GetOrCreate().DeviceId;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            // Propagates out of this hook and cancels the whole master save
            // (the ORM pipeline), so the settings change is not written
            // locally while its cloud intent failed to persist.
            throw new InvalidOperationException(
                "The firm settings were not saved because this PC's cloud identity is unavailable.", ex);
        }
        // Unlike master messages, the aggregate id uses the hyphenated "D" Guid format, and the
        // firm id stands in for a sync id in the operation id.
        var command = CloudSyncCommandFingerprint.Create(new CloudSyncCommand(
            OperationIdFor("firm-profile.set.v1", cloudFirmId, revision),
            deviceId, "firm-profile.set.v1", "FirmProfile", cloudFirmId.ToString("D"), payload));
        if (!command.Success) throw new InvalidOperationException(command.Error);
        var c = command.Value!;
        // A message for this revision may already be tracked from an earlier attempt in this
        // context, or stored; an identical one is a harmless repeat and adds nothing.
        var pending = db.ChangeTracker.Entries<CloudSyncOutboxMessage>().Select(x => x.Entity)
            .FirstOrDefault(x => x.OperationId == c.OperationId)
            ?? db.CloudSyncOutboxMessages.SingleOrDefault(x => x.OperationId == c.OperationId);
        if (pending is not null)
        {
            if (pending.PayloadSha256 != c.PayloadSha256 || pending.CommandType != c.CommandType)
                throw new InvalidOperationException(
                    "A firm profile revision is already attached to different cloud content.");
            return;
        }

        db.CloudSyncOutboxMessages.Add(new CloudSyncOutboxMessage
        {
            OperationId = c.OperationId,
            DeviceId = c.DeviceId,
            CommandType = c.CommandType,
            AggregateType = c.AggregateType,
            AggregateId = c.AggregateId,
            PayloadJson = c.NormalizedPayloadJson,
            PayloadSha256 = c.PayloadSha256,
            Status = CloudSyncOutboxStatus.Pending,
            CreatedAt = _clock.UtcNow,
        });
    }

    /// <summary>
    /// An added master always ships; a modified one ships only when a column
    /// its delta carries has changed.
    /// </summary>
    private static bool IsDeltaCandidate(EntityEntry<ISyncIdentified> entry) =>
        entry.State switch
        {
            EntityState.Added => true,
            EntityState.Modified => MetadataProperties(entry.Entity).Any(name => entry.Property(name).IsModified),
            _ => false,
        };

    /// <summary>
    /// Names must match mapped EF property names exactly, because entry.Property throws for an
    /// unknown name. A type listed as empty can still ship when added, but never when only
    /// modified.
    /// </summary>
    private static IReadOnlyList<string> MetadataProperties(ISyncIdentified entity) => entity switch
    {
        UnitOfMeasure => ["Name", "Symbol"],
        FinancialYear => ["Label", "StartDate", "EndDate", "IsCurrent", "IsLocked"],
        Party => ["Name", "PartyType", "StateCode", "Gstin", "Phone", "Email", "Address",
            "CreditLimit", "CreditDays", "IsWholesale", "IsActive", "City"],
        Ledger => ["Name", "LedgerGroupId", "IsPartyLedger", "IsBankCash", "IsActive"],
        // Header metadata only; current stock never rides an item delta.
        Item => ["ItemCode", "ItemName", "PrimaryUnitId", "TaxSlabId", "HsnCode", "IsService",
            "PackName", "UnitsPerPack", "PurchaseRate", "SaleRate", "SalePriceTaxMode", "Mrp",
            "WholesaleRate", "ReorderLevel", "TrackBatches", "IsActive",
            "Barcode", "RackLocation", "SearchAlias", "DosageForm",
            "SalePriceMethod", "MrpDiscountPercent", "CategoryId", "VariantGroupId", "VariantAttributes"],
        ItemCategory => ["Name"],
        // The batch delta is limited to these columns; current stock never
        // rides it.
        ItemBatch => ["ItemId", "BatchNumber", "ExpiryDate", "Mrp"],
        _ => [],
    };

    /// <summary>
    /// Parents ship before their children in one save, or a brand-new device
    /// could commit a child while refusing its parent.
    /// </summary>
    private static int DependencyRank(ISyncIdentified entity) => entity switch
    {
        UnitOfMeasure => 0,
        FinancialYear => 1,
        Party => 2,
        Ledger => 3,
        ItemCategory => 4,
        Item => 5,
        ItemBatch => 6,
        _ => 10,
    };

    /// <summary>
    /// Returns the command type with its contract; the caller serializes the contract by its
    /// runtime type so every record property is written. Any other master type throws, cancelling
    /// the save.
    /// </summary>
    private static (string CommandType, object Contract) Payload(
        BillingDbContext db, ISyncIdentified entity, long expected, long revision)
    {
        if (entity is ItemCategory category)
        {
            return ("master.item-category.delta.v1", new ItemCategoryDeltaV1(
                category.SyncId, expected, revision, category.Name));
        }
        if (entity is UnitOfMeasure unit)
        {
            return ("master.unit.delta.v1", new UnitDeltaV1(unit.SyncId, expected, revision, unit.Name, unit.Symbol));
        }
        if (entity is FinancialYear year)
        {
            // DateOnly.FromDateTime drops any time of day from the year's boundaries.
            return ("master.financial-year.delta.v1", new FinancialYearDeltaV1(
                year.SyncId, expected, revision, year.Label,
                DateOnly.FromDateTime(year.StartDate), DateOnly.FromDateTime(year.EndDate),
                year.IsCurrent, year.IsLocked));
        }
        // Party, ledger, item and batch need related rows, so their payloads read the context or
        // the database.
        if (entity is Party partyEntity) return PartyPayload(db, partyEntity, expected, revision);
        if (entity is Ledger ledgerEntity) return LedgerPayload(db, ledgerEntity, expected, revision);
        if (entity is Item itemEntity) return ItemPayload(db, itemEntity, expected, revision);
        if (entity is ItemBatch batchEntity) return BatchPayload(db, batchEntity, expected, revision);
        throw new InvalidOperationException("That master type has no cloud delta contract.");
    }

    private static (string CommandType, object Contract) PartyPayload(
        BillingDbContext db, Party party, long expected, long revision)
    {
        // The party's ledger may be created in this same save, so tracked
        // rows are searched before the database.
        var ledger = db.ChangeTracker.Entries<Ledger>().Select(x => x.Entity)
                .FirstOrDefault(x => x.Id == party.LedgerId)
            ?? db.Ledgers.AsNoTracking().Single(x => x.Id == party.LedgerId);
        // The ledger is referenced by its sync id, never by the local numeric id, which differs
        // between devices.
        return ("master.party.delta.v1", new PartyDeltaV1(
            party.SyncId, ledger.SyncId, expected, revision,
            party.Name, (int)party.PartyType, party.StateCode, party.Gstin, party.Phone, party.Email, party.Address,
            new DecimalText(party.CreditLimit), party.CreditDays, party.IsWholesale,
            party.IsSystem, party.IsActive, party.City));
    }

    private static (string CommandType, object Contract) LedgerPayload(
        BillingDbContext db, Ledger ledger, long expected, long revision)
    {
        // Single throws when the group row is missing; the group ships by name rather than by id.
        var group = db.LedgerGroups.AsNoTracking().Single(x => x.Id == ledger.LedgerGroupId);

        // A party created in this same save owns its ledger before either row
        // exists in the database, so tracked parties are searched first.
        var partyOwnerSyncId = db.ChangeTracker.Entries<Party>()
            .Where(x => x.Entity.LedgerId == ledger.Id)
            .Select(x => (Guid?)x.Entity.SyncId).FirstOrDefault()
            ?? db.Parties.AsNoTracking().Where(x => x.LedgerId == ledger.Id).Select(x => (Guid?)x.SyncId).FirstOrDefault();
        // partyOwnerSyncId stays null for a ledger that no party owns.
        return ("master.ledger.delta.v1", new LedgerDeltaV1(
            ledger.SyncId, partyOwnerSyncId, expected, revision,
            ledger.Name, group.Name,
            ledger.IsPartyLedger, ledger.IsBankCash, ledger.IsSystem, ledger.IsActive));
    }

    /// <summary>
    /// The cast holds because ItemPayload always builds an ItemDeltaV1; it lets other code describe
    /// an item exactly as the delta would.
    /// </summary>
    public static ItemDeltaV1 DescribeItem(BillingDbContext db, Item item, long expected, long revision)
        => (ItemDeltaV1)ItemPayload(db, item, expected, revision).Contract;

    private static (string CommandType, object Contract) ItemPayload(
        BillingDbContext db, Item item, long expected, long revision)
    {
        var unit = db.ChangeTracker.Entries<UnitOfMeasure>().Select(x => x.Entity)
                .FirstOrDefault(x => x.Id == item.PrimaryUnitId)
            ?? db.Units.AsNoTracking().Single(x => x.Id == item.PrimaryUnitId);
        // Rates are copied from the tax slab into the payload, so the receiver gets the rates
        // themselves rather than a slab reference.
        var slab = db.TaxSlabs.AsNoTracking().Single(x => x.Id == item.TaxSlabId);
        return ("master.item.delta.v1", new ItemDeltaV1(
            item.SyncId, expected, revision, item.ItemCode, item.ItemName,
            unit.SyncId,
            new DecimalText(slab.CgstRate), new DecimalText(slab.SgstRate),
            new DecimalText(slab.IgstRate), new DecimalText(slab.CessRate),
            item.HsnCode, item.IsService,
            item.PackName, new DecimalText(item.UnitsPerPack),
            new DecimalText(item.PurchaseRate), new DecimalText(item.SaleRate),
            (int)item.SalePriceTaxMode,
            new DecimalText(item.Mrp),
            new DecimalText(item.WholesaleRate),
            new DecimalText(item.ReorderLevel),
            item.TrackBatches, item.IsActive,
            ItemDetailsSync.From(item, CurrentTiers(db, item), ItemDetailsSync.CategorySyncIdOf(db, item)),
            ItemVariantSync.From(item),
            null));
    }

    /// <summary>
    /// The item's current tier list: a new item's own collection, otherwise
    /// the stored slabs loaded into the context merged with the tracked ones.
    /// </summary>
    private static IEnumerable<WholesalePriceTier> CurrentTiers(BillingDbContext db, Item item)
    {
        // A new item has no stored tiers, so its own collection is taken as is, or an empty list
        // when it is null.
        if (db.Entry(item).State == EntityState.Added) return item.WholesalePriceTiers ?? [];
        // Load pulls every stored tier of the item into the context. Local then holds stored and
        // newly added rows but leaves out rows marked Deleted, so the list reflects the state
        // after this save.
        db.WholesalePriceTiers.Where(x => x.ItemId == item.Id).Load();
        return db.WholesalePriceTiers.Local.Where(x => x.ItemId == item.Id).ToList();
    }

    /// <summary>
    /// Items whose price tier rows changed in the save — a slab add, edit or
    /// delete. The surviving original slabs are compared against the final
    /// slabs: equal multisets of (minimum, mode, value) ship nothing, so a
    /// revert that replaces rows with value-identical ones queues no message.
    /// </summary>
    private static List<int> ItemsWithChangedTiers(BillingDbContext db)
    {
        // Unchanged rows are kept so untouched tiers appear on both sides of the comparison and do
        // not register as differences.
        var tiers = db.ChangeTracker.Entries<WholesalePriceTier>()
            .Where(x => x.State is EntityState.Added or EntityState.Deleted or EntityState.Modified
                or EntityState.Unchanged)
            .ToList();
        if (!tiers.Any(x => x.State is EntityState.Added or EntityState.Deleted or EntityState.Modified))
        {
            return [];
        }

        // A deleted slab names its owner through its original values.
        int ItemOf(EntityEntry<WholesalePriceTier> x)
            => x.State != EntityState.Deleted ? x.Entity.ItemId : (int)x.OriginalValues["ItemId"]!;
        var result = new List<int>();
        // EF gives new int keys negative temporary values, so tiers of an item not yet stored are
        // skipped here; a new item ships through its own Added entry.
        foreach (var group in tiers.GroupBy(ItemOf).Where(g => g.Key > 0))
        {
            if (!group.Any(x => x.State is EntityState.Added or EntityState.Deleted or EntityState.Modified))
            {
                continue;
            }

            // Original values are used even for modified rows, so an edit compares its old values
            // with its new ones.
            var before = group.Where(x => x.State != EntityState.Added)
                .Select(x => TierKey((decimal)x.OriginalValues["MinQuantity"]!,
                    (WholesaleTierMode)x.OriginalValues["Mode"]!,
                    (decimal)x.OriginalValues["Value"]!)).Order();
            var after = group.Where(x => x.State != EntityState.Deleted)
                .Select(x => TierKey(x.Entity.MinQuantity, x.Entity.Mode, x.Entity.Value)).Order();
            // Example: deleting (10, mode 1, 5) and adding (10, mode 1, 5.00) gives "10|1|5" on
            // both sides and queues nothing. Editing the value to 4.5 gives "10|1|4.5" after it,
            // so the item is queued.
            if (!before.SequenceEqual(after)) result.Add(group.Key);
        }
        return result;
    }

    /// <summary>
    /// The 0.###### format drops trailing zeros so 5 and 5.00 give the same key, and it rounds
    /// beyond six decimals.
    /// </summary>
    internal static string TierKey(decimal minimum, WholesaleTierMode mode, decimal value)
        => $"{minimum:0.######}|{(int)mode}|{value:0.######}";

    private static (string CommandType, object Contract) BatchPayload(
        BillingDbContext db, ItemBatch batch, long expected, long revision)
    {
        // The batch's item may be created in the same save, so tracked items are searched before
        // the database, where Single throws when the row is missing.
        var item = db.ChangeTracker.Entries<Item>().Select(x => x.Entity)
                .FirstOrDefault(x => x.Id == batch.ItemId)
            ?? db.Items.AsNoTracking().Single(x => x.Id == batch.ItemId);
        return ("master.item-batch.delta.v1", new ItemBatchDeltaV1(
            batch.SyncId, expected, revision, item.SyncId,
            batch.BatchNumber,
            batch.ExpiryDate.HasValue ? DateOnly.FromDateTime(batch.ExpiryDate.Value) : null,
            new DecimalText(batch.Mrp)));
    }

    /// <summary>
    /// Deterministic: the first 16 bytes of a SHA-256 over a prefixed string of type, sync id and
    /// revision. The same three inputs always give the same Guid, and revision 5 and revision 6 of
    /// one row give different ones.
    /// </summary>
    public static Guid OperationIdFor(string commandType, Guid syncId, long revision)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"meltedex.master.delta.v1|{commandType}|{syncId:N}|{revision}"))[..16];
        hash[6] = (byte)((hash[6] & 0x0F) | 0x40);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash);
    }
}
