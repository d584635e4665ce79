/*
 * Converts an item's variant group and its stored attribute text to and from the sync contract
 * ItemVariantV1, and checks incoming variant payloads. Attribute lists are compared through
 * ItemVariants.Key or Serialize, so two variants are equal when those forms are equal.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public static class ItemVariantSync
{
    /// <summary>
    /// Loads the attribute text of every other item in the same group, excluding the one whose
    /// SyncId is itemId, and reports whether any of them gives the same key as the incoming
    /// variant.
    /// </summary>
    public static async Task<bool> HasDuplicateAsync(BillingDbContext db, Guid itemId, ItemVariantV1 variant,
        CancellationToken cancellationToken)
    {
        var key = ItemVariants.Key(Attributes(variant));
        var values = await db.Items.AsNoTracking().Where(x => x.SyncId != itemId && x.VariantGroupId == variant.GroupId)
            .Select(x => x.VariantAttributes).ToListAsync(cancellationToken);
        return values.Any(x => ItemVariants.Key(ItemVariants.Parse(x)) == key);
    }

    public static bool ValidSource(ItemDeltaV1 payload)
    {
        var source = payload.VariantSource;
        if (source == null) return true;
        // The payload must create a new item (expected revision 0) from a different, non-empty
        // source with a positive confirmed revision. Both variants must be present, the source
        // variant must be valid, and the two must share a group while differing in attribute key.
        return payload.ExpectedRevision == 0 && source.SyncId != Guid.Empty && source.SyncId != payload.SyncId
            && source.ExpectedRevision > 0 && payload.Variant != null && source.Variant != null
            && IsValid(source.Variant) && source.Variant.GroupId == payload.Variant.GroupId
            && ItemVariants.Key(Attributes(source.Variant)) != ItemVariants.Key(Attributes(payload.Variant));
    }

    /// <summary>
    /// A grouped source item must still be in the requested group. An ungrouped
    /// source is grouped only while its revision is at least the one the client
    /// confirmed.
    /// </summary>
    public static bool CanGroupSource(Item source, VariantSourceV1 requested)
    {
        // requested.Variant is dereferenced with !, so callers must already have checked it, for
        // example with ValidSource.
        if (source.VariantGroupId != null) return Matches(source, requested.Variant!);
        return source.SyncRevision >= requested.ExpectedRevision && source.SyncRevision < long.MaxValue;
    }

    /// <summary>
    /// Returns null for an ungrouped item.
    /// </summary>
    public static ItemVariantV1? From(Item item) => item.VariantGroupId is { } group ? new(group,
        ItemVariants.Parse(item.VariantAttributes).Select(a => new VariantAttributeV1(a.Name, a.Value)).ToList()) : null;

    public static bool IsValid(ItemVariantV1 v) => v.GroupId != Guid.Empty && v.Attributes != null
        && v.Attributes.All(x => x != null) && ItemVariants.Problem(Attributes(v)) == null;

    /// <summary>
    /// Compares the stored text exactly, so a match depends on Serialize producing the same text
    /// that was stored.
    /// </summary>
    public static bool Matches(Item row, ItemVariantV1 v) => row.VariantGroupId == v.GroupId
        && row.VariantAttributes == ItemVariants.Serialize(Attributes(v));

    public static void Apply(Item row, ItemVariantV1 v)
    {
        row.VariantGroupId = v.GroupId;
        row.VariantAttributes = ItemVariants.Serialize(Attributes(v));
    }

    private static IEnumerable<VariantAttribute> Attributes(ItemVariantV1 v) =>
        v.Attributes.Select(a => new VariantAttribute(a.Name, a.Value));
}
