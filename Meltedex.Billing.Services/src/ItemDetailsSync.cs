/*
 * Turns an item row, its wholesale tiers and its category into a wire detail, and writes such a
 * detail back onto a row. A sender calls From, with CategorySyncIdOf supplying the category. A
 * receiver runs IsValid, then ResolveCategoryAsync, then Matches to skip a detail already in force
 * and BarcodeHolderAsync to find a clash, and finally ApplyAsync, leaving the save to the caller.
 * Both sides trim text and sort tiers by minimum quantity, so copies compare alike whatever their
 * padding or order.
 */
using Microsoft.EntityFrameworkCore;

using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Builds and applies the item-details replays exchanged between paired branches. A row's details
/// travel as a <see cref="ItemDetailsV1"/> whose barcode, location, alias and pricing rule are all
/// plain data, and whose category is named by its sync identifier rather than by a local row id.
/// That is the whole of the merge rule: the details travel together with the row that owns them,
/// under that row's version, so the newer edit wins for the row and everything that hangs off it at once.
///
/// Kept apart from the desktop's own handler so both the encoding on a would-be sender and the
/// decoding on the would-be receiver are one shared piece of code, where they cannot drift apart
/// and accidentally strand an entry no other machine can replay.
/// </summary>
public static class ItemDetailsSync
{
    /// <summary>
    /// Reads a row's existing detail off the object as it stands.
    /// </summary>
    public static ItemDetailsV1 From(Item item, IEnumerable<WholesalePriceTier> tiers, Guid? categorySyncId)
        => new(
            Barcode: item.Barcode?.Trim() ?? "",
            RackLocation: item.RackLocation?.Trim() ?? "",
            SearchAlias: item.SearchAlias?.Trim() ?? "",
            DosageForm: item.DosageForm?.Trim() ?? "",
            SalePriceMethod: (int)item.SalePriceMethod,
            MrpDiscountPercent: new DecimalText(item.MrpDiscountPercent),
            WholesaleTiers: Canonical(tiers.Select(t => new WholesaleTierV1(new DecimalText(t.MinQuantity), (int)t.Mode, new DecimalText(t.Value)))),
            CategorySyncId: categorySyncId);

    /// <summary>
    /// The category a local row belongs to, named by its sync identifier. Two reads because the
    /// row may have only just been edited with a category that has never been saved, in which
    /// case the tracked object carries the answer until the next save persists it.
    /// </summary>
    public static Guid? CategorySyncIdOf(BillingDbContext db, Item item)
    {
        // With no CategoryId, a category attached only as a navigation object still gives its sync
        // id. With neither, the result is null.
        if (item.CategoryId is not { } categoryId)
        {
            // No foreign key to chase, so the object answers for itself.
            return item.Category is not null ? item.Category.SyncId : null;
        }

        // Tracked categories are searched first, in memory, so an edit made in this context wins
        // over what is stored.
        var tracked = db.ChangeTracker.Entries<ItemCategory>()
            .Select(x => x.Entity).FirstOrDefault(x => x.Id == categoryId);
        // The no-tracking fallback reads the saved row without tracking it, and the nullable
        // projection makes a missing row come back as null rather than an empty Guid.
        return tracked is not null
            ? tracked.SyncId
            : db.ItemCategories.AsNoTracking().Where(x => x.Id == categoryId).Select(x => (Guid?)x.SyncId).FirstOrDefault();
    }

    /// <summary>
    /// Resolves a category named on the wire back down to a row here. A detail without a category
    /// always resolves; one naming a category this branch has not heard of yet reports unresolved.
    /// </summary>
    public static async Task<(bool Resolved, int? CategoryId)> ResolveCategoryAsync(BillingDbContext db, ItemDetailsV1 d, CancellationToken cancellationToken)
    {
        if (d.CategorySyncId is not { } syncId) return (true, null);
        // The int? projection yields null when no category has this sync id, which is reported as
        // (false, null).
        var id = await db.ItemCategories.Where(x => x.SyncId == syncId).Select(x => (int?)x.Id).FirstOrDefaultAsync(cancellationToken);
        return (id is not null, id);
    }

#pragma warning disable KMP-LINT-020 // boundary layer: plain-column route decode
    /// <summary>
    /// Rejects the whole detail on any null text, over-long text, unknown enum number, out-of-range
    /// percent or bad tier.
    /// </summary>
    public static bool IsValid(ItemDetailsV1 d)
    {
        // The patterns also fail on null. Limits are 50, 100, 500 and 200 characters, measured
        // before trimming.
        if (d.Barcode is not { Length: <= 50 }
            || d.RackLocation is not { Length: <= 100 }
            || d.SearchAlias is not { Length: <= 500 }
            || d.DosageForm is not { Length: <= 200 }) return false;
        if (!Enum.IsDefined(typeof(SalePriceMethod), d.SalePriceMethod)) return false;
        // The discount may run from 0 to 100 inclusive. A null tier list is refused here so the
        // All call below cannot throw.
        if (d.MrpDiscountPercent.Value is < 0m or > 100m || d.WholesaleTiers is null) return false;
        // Each tier needs a positive minimum quantity, a non-negative value and a defined mode,
        // and a percentage tier may not exceed 100. The second clause rejects repeated minimum
        // quantities: tiers at 10, 10 and 20 give two distinct values against three tiers, so the
        // detail fails.
        return d.WholesaleTiers.All(t => t.MinQuantity.Value > 0m && t.Value.Value >= 0m && Enum.IsDefined(typeof(WholesaleTierMode), t.Mode) && (t.Mode != (int)WholesaleTierMode.Percentage || t.Value.Value <= 100m))
            && d.WholesaleTiers.Select(t => t.MinQuantity.Value).Distinct().Count() == d.WholesaleTiers.Count;
    }
#pragma warning restore KMP-LINT-020

    /// <summary>Whether a detail is already in force on the row, so a detail survives its own replay.</summary>
    public static bool Matches(Item row, IEnumerable<WholesalePriceTier> tiers, Guid? rowCategorySyncId, ItemDetailsV1 d)
    {
        // The row goes through From, so it is already trimmed and sorted and only the incoming
        // side needs normalising. A null incoming string would throw, so this expects a detail
        // that has passed IsValid.
        var mine = From(row, tiers, rowCategorySyncId);
        return mine.CategorySyncId == d.CategorySyncId
            && mine.Barcode == d.Barcode.Trim()
            && mine.RackLocation == d.RackLocation.Trim()
            && mine.SearchAlias == d.SearchAlias.Trim()
            && mine.DosageForm == d.DosageForm.Trim()
            && mine.SalePriceMethod == d.SalePriceMethod
#pragma warning disable KMP-LINT-020 // boundary layer: field-to-field comparison
            && mine.MrpDiscountPercent.Value == d.MrpDiscountPercent.Value
#pragma warning restore KMP-LINT-020
            && mine.WholesaleTiers.SequenceEqual(Canonical(d.WholesaleTiers), TierComparer.Instance);
    }

    /// <summary>
    /// The live row already holding this barcode, when that is not the same row we are about to
    /// apply to. A blank barcode is held by nobody.
    /// </summary>
    public static async Task<Item?> BarcodeHolderAsync(BillingDbContext db, Item row, ItemDetailsV1 d, CancellationToken cancellationToken)
    {
        var barcode = d.Barcode.Trim();
        if (barcode.Length == 0) return null;
        // Rows are compared by SyncId, so the row being applied never counts as holding its own
        // barcode.
        return await db.Items.FirstOrDefaultAsync(x => x.Barcode == barcode && x.SyncId != row.SyncId, cancellationToken);
    }

    /// <summary>
    /// Writes a detail onto the row and into its pricing rule, and stops there - saving and any
    /// queue entry around it are the caller's concern. Clearing is clearing: a blank barcode or
    /// location is stored as no barcode or location, not as a row of empty strings.
    /// </summary>
    public static async Task ApplyAsync(BillingDbContext db, Item row, ItemDetailsV1 d, int? categoryId, CancellationToken cancellationToken)
    {
        row.CategoryId = categoryId;
        row.Barcode = Blank(d.Barcode);
        row.RackLocation = Blank(d.RackLocation);
        row.SearchAlias = Blank(d.SearchAlias);
        row.DosageForm = Blank(d.DosageForm);
        row.SalePriceMethod = (SalePriceMethod)d.SalePriceMethod;
        row.MrpDiscountPercent = d.MrpDiscountPercent.Value;

        var wanted = Canonical(d.WholesaleTiers);
        // A row with Id 0 has never been saved, so it has no stored tiers to load.
        var current = row.Id == 0
            ? []
            : await db.WholesalePriceTiers.Where(x => x.ItemId == row.Id).ToListAsync(cancellationToken);
        // When the stored tiers already equal the wanted ones in sorted order, nothing is removed
        // or added.
        if (Canonical(current.Select(t => new WholesaleTierV1(new DecimalText(t.MinQuantity), (int)t.Mode, new DecimalText(t.Value)))).SequenceEqual(wanted, TierComparer.Instance)) return;

        // Otherwise every stored tier is replaced. Linking new tiers through the Item navigation
        // lets EF Core fill in the key when the row is saved.
        db.WholesalePriceTiers.RemoveRange(current);
        foreach (var tier in wanted)
            db.WholesalePriceTiers.Add(new WholesalePriceTier { Item = row, MinQuantity = tier.MinQuantity.Value, Mode = (WholesaleTierMode)tier.Mode, Value = tier.Value.Value, CreatedAt = DateTime.UtcNow });
    }

    /// <summary>
    /// Empty or whitespace-only text becomes null, and anything else is stored trimmed, so " A1 "
    /// is saved as "A1".
    /// </summary>
    private static string? Blank(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The one ordering every detail travels in, so the same tiers read in different orders
    /// compare and serialize alike.
    /// </summary>
    private static IReadOnlyList<WholesaleTierV1> Canonical(IEnumerable<WholesaleTierV1> tiers)
        => tiers.OrderBy(t => t.MinQuantity.Value).ToList();

    /// <summary>
    /// Compares the decimals inside the DecimalText wrappers and the mode number, rather than
    /// relying on the wrappers' own equality.
    /// </summary>
    private sealed class TierComparer : IEqualityComparer<WholesaleTierV1>
    {
        public static readonly TierComparer Instance = new();
        /// <summary>
        /// A null on either side is never equal, not even null against null.
        /// </summary>
        public bool Equals(WholesaleTierV1? x, WholesaleTierV1? y)
            => x is not null && y is not null
                && x.MinQuantity.Value == y.MinQuantity.Value
                && x.Mode == y.Mode
                && x.Value.Value == y.Value.Value;
        /// <summary>
        /// Hashes the same three values Equals compares, so equal tiers hash alike.
        /// </summary>
        public int GetHashCode(WholesaleTierV1 t) => HashCode.Combine(t.MinQuantity.Value, t.Mode, t.Value.Value);
    }
}
