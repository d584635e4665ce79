/*
 * Item master operations on a context opened per call from _factory: a bulk tax-mode switch that
 * writes one audit entry, save overloads that all route to SaveItemCore with at most one extra
 * payload, and a read-only check that runs three refusal queries in turn. No state is kept between
 * calls.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Contracts;
using Meltedex.Billing.Core;
using Item = Meltedex.Billing.Domain.Item;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class MasterDataService
{
    /// <summary>Canonical key used to compare item names.</summary>
    private static string CanonicalItemName(string value)
        => Meltedex.Billing.Core.NameKeys.Item(value);

    /// <summary>
    /// Wraps one row error as a complete outcome, so a caller can return on the first bad field.
    /// </summary>
    private static BulkItemSaveOutcome BulkError(int row, string field,
        string message) => new()
    {
        Errors = new[] { new BulkItemRowError(row, field, message) }
    };

    /// <summary>Records a GST review on several items in one go. Each changed
    /// item gets a fresh ModifiedAt, and one audit entry lists the changed
    /// items.</summary>
    public Result<int> BulkSetSalePriceTaxMode(
        IEnumerable<int> itemIds, SalePriceTaxMode mode)
    {
        using var db = _factory.CreateDbContext();
        // The id list becomes a database-side filter; ids with no item are skipped silently, and
        // repeated ids still load each item once.
        var items = db.Items.Where(i => itemIds.Contains(i.Id)).ToList();
        var changed = new List<string>();
        foreach (var i in items)
        {
            // Items already in the target mode are left untouched, so their ModifiedAt stays the
            // same and they are left out of the count and the audit.
            if (i.SalePriceTaxMode == mode) continue;
            i.SalePriceTaxMode = mode;
            i.ModifiedAt = DateTime.Now;
            changed.Add(i.ItemName);
        }
        // Runs even when nothing changed; with no modified entities it has nothing to write.
        db.SaveChanges();
        if (changed.Count > 0)
        {
            // Caps the audit text: with 20 changed items, 15 names are listed and then ", …(+5
            // more)".
            var names = string.Join(", ", changed.Take(15))
                + (changed.Count > 15 ? $", …(+{changed.Count - 15} more)" : "");
            _audit.Log("Update", "Item", $"{changed.Count} items",
                $"Bulk GST review: {changed.Count} item(s) → " +
                $"{Labels.TaxModeLabel(mode)}: {names}");
        }
        // Returns the number actually changed, not the number requested, so this is 0 when every
        // item already had the mode.
        return Result<int>.Ok(changed.Count);
    }

    /// <summary>
    /// Every overload passes null for the first two core arguments, and each one passes at most one
    /// extra payload.
    /// </summary>
    public Result SaveItem(Item item) => SaveItemCore(item, null, null, null, null, null);

    /// <summary>Save a NEW item together with its opening numbered pieces.</summary>
    public Result SaveItem(Item item, IReadOnlyList<SerialPieceInput> openingSerials) =>
        SaveItemCore(item, null, null, openingSerials, null, null);

    /// <summary>Save an EXISTING item while converting its stock records —
    /// see <see cref="ItemTrackingConversionRequest"/>.</summary>
    public Result SaveItem(Item item, ItemTrackingConversionRequest conversion) =>
        SaveItemCore(item, null, null, null, conversion, null);

    /// <summary>Save an item together with a written pieces-found declaration.</summary>
    public Result SaveItem(Item item, ItemPiecesFound found) =>
        SaveItemCore(item, null, null, null, null, found);

    /// <summary>Tracking-correction eligibility — decides whether the item
    /// card may offer the "Change tracking" control. Refused when the item
    /// does not exist, when it holds stock on a shop linked to the cloud,
    /// when anything other than an opening entry has been posted to it, or
    /// when it has numbered-piece movements other than opening or
    /// association.</summary>
    public Result CanCorrectOpeningTracking(int itemId)
    {
        using var db = _factory.CreateDbContext();
        // Read-only lookup, so the entity is not tracked.
        var item = db.Items.AsNoTracking()
            .SingleOrDefault(x => x.Id == itemId);
        if (item == null)
            return Result.Fail("Item not found. Refresh the list and try again.");
        // Nonzero stock refuses only when some cloud link row has LinkState 1; with no such row,
        // stock alone does not block the change.
        if (item.CurrentStockQty != 0
            && db.CloudFirmLinks.Any(x => (int)x.LinkState == 1))
            return Result.Fail("This item already has stock. On a shop linked to Meltedex Cloud, its tracking cannot be changed.");
        if (db.StockTransactions.Any(x => x.ItemId == itemId
            && x.TransactionType != VoucherType.OpeningStock))
            return Result.Fail("This item has already been used in a bill or stock entry. Its tracking cannot be changed.");
        // Opening and association movements are allowed; any other kind refuses.
        if (db.ItemSerialMovements.Any(x => x.ItemSerial.ItemId == itemId
            && x.Kind != SerialMovementKind.Opening
            && x.Kind != SerialMovementKind.Association))
            return Result.Fail("This item has numbered-piece history. Its tracking cannot be changed here.");
        return Result.Ok();
    }
}
