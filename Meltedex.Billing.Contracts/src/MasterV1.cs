/*
 * Names the message type strings for master-data upserts and fixes their sequence for the first
 * sync, with delta records that carry revisions for unit and item-category changes.
 */
using Meltedex.Billing.Contracts;

#nullable enable

namespace Meltedex.Billing.Contracts;

public static class MasterSyncCommandTypes
{
    public const string Unit = "master.unit.upsert";
    public const string FinancialYear = "master.financial-year.upsert";
    public const string Party = "master.party.upsert";
    public const string Ledger = "master.ledger.upsert";
    public const string Item = "master.item.upsert";
    public const string ItemBatch = "master.item-batch.upsert";
    public const string ItemCategory = "master.item-category.upsert";

    /// <summary>
    /// The list order differs from the declaration order: ItemCategory sits before Item, and Item
    /// before ItemBatch, so code that walks the list handles categories first.
    /// </summary>
    public static readonly IReadOnlyList<string> BootstrapOrder =
    [
        Unit,
        FinancialYear,
        Party,
        Ledger,
        ItemCategory,
        Item,
        ItemBatch
    ];
}

public sealed record ItemCategoryDeltaV1(
    Guid SyncId,
    long ExpectedRevision,
    long Revision,
    string Name);

public sealed record UnitDeltaV1(
    Guid SyncId,
    long ExpectedRevision,
    long Revision,
    string Name,
    string Symbol);
