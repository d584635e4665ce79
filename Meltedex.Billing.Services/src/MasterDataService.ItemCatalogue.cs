/*
 * Searches, looks up and extends the item catalogue, with each public method opening its own
 * short-lived context from _factory and disposing it before it returns. Search loads lightweight
 * ItemKey projections and ranks them in memory: an exact code or barcode match first, then the
 * suggestion engine's order, then prefix matches. It then reloads only the chosen rows as full
 * items, in that order. Variants take two steps: VariantDraft copies a source item into an unsaved
 * draft with a fresh code, and SaveVariant checks the attributes against the variant group,
 * creates the group on first use and passes the item to SaveItemCore.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class MasterDataService
{
    public List<Item> SearchItems(string? query, int take = 8, bool activeOnly = true)
    {
        var text = query?.Trim() ?? "";
        // A blank or whitespace-only query returns an empty list without touching the database.
        if (text.Length == 0) return new List<Item>();

        using var db = _factory.CreateDbContext();

        // A single character is filtered in the database as a prefix of name, code or barcode,
        // ordered by name, and skips ranking; aliases are not checked in this path.
        if (text.Length == 1)
            return ItemsQuery(db, null, activeOnly: activeOnly)
                .Where(i => i.ItemName.StartsWith(text) || i.ItemCode.StartsWith(text)
                    || (i.Barcode != null && i.Barcode.StartsWith(text)))
                .OrderBy(i => i.ItemName)
                .Take(take)
                .ToList();

        // Loads every item (only active ones when activeOnly) ordered by name, so each later
        // first-match and prefix pass favours alphabetical order.
        var items = ItemsQuery(db, null, activeOnly: activeOnly)
            .OrderBy(i => i.ItemName)
            .AsNoTracking()
            .Select(i => new ItemKey(i.Id, i.ItemName, i.ItemCode, i.Barcode, i.SearchAlias, i.RackLocation))
            .ToList();

        var result = new List<ItemKey>();
        // Adds a key only when it is non-null and its Id is new, so each item appears once and
        // whichever pass adds it first fixes its position.
        void Take(ItemKey? key) { if (key != null && result.All(k => k.Id != key.Id)) result.Add(key); }

        // An exact, case-sensitive code or barcode match goes first; for the query "ITM0042" that
        // item leads even if its name ranks low.
        Take(items.FirstOrDefault(i => i.ItemCode == text || i.Barcode == text));
        foreach (var id in RankItems(items, text, take)) Take(id);

        // The last pass is a case-insensitive prefix match over name, code, barcode and alias, and
        // it fills whatever ranking left out.
        var prefix = text.ToLowerInvariant();
        foreach (var item in items.Where(i =>
                     i.ItemName.ToLowerInvariant().StartsWith(prefix)
                     || i.ItemCode.ToLowerInvariant().StartsWith(prefix)
                     || (i.Barcode != null && i.Barcode.ToLowerInvariant().StartsWith(prefix))
                     || (i.SearchAlias != null && i.SearchAlias.ToLowerInvariant().StartsWith(prefix))))
        {
            Take(item);
        }

        // Only the first take ids survive; with take 8 and 12 candidates, the last four are
        // dropped.
        var ids = result.Take(take).Select(k => k.Id).ToList();
        var full = ItemsQuery(db, null, activeOnly: activeOnly).Where(i => ids.Contains(i.Id)).ToList();
        // The database returns rows in its own order, so mapping over ids restores the ranking,
        // and OfType drops any id that no longer loads.
        return ids.Select(id => full.FirstOrDefault(i => i.Id == id)).OfType<Item>().ToList();
    }

    /// <summary>
    /// Feeds every name and alias to ProductSuggestionEngine.Search and asks for take * 2 results,
    /// since one item can match through both its name and its alias. It then maps each returned
    /// string back to an item.
    /// </summary>
    private static List<ItemKey> RankItems(IReadOnlyList<ItemKey> items, string query, int take)
    {
        var suggestions = new List<ProductSuggestion>(items.Count * 2);
        foreach (var i in items)
        {
            suggestions.Add(new ProductSuggestion(i.ItemName, true));
            if (!string.IsNullOrWhiteSpace(i.SearchAlias))
                suggestions.Add(new ProductSuggestion(i.SearchAlias, true));
        }
        var ranked = ProductSuggestionEngine.Search(suggestions, query, take * 2);
        // For names shared by several items, only the first in name order can be reached through
        // ranking; the others can still come in through the prefix pass.
        var byName = items.GroupBy(i => i.ItemName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var byAlias = items.Where(i => !string.IsNullOrWhiteSpace(i.SearchAlias))
            .GroupBy(i => i.SearchAlias!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var picked = new List<ItemKey>();
        foreach (var r in ranked)
        {
            // Names are looked up before aliases, so a string that is one item's name and
            // another's alias resolves to the named item.
            var it = byName.GetValueOrDefault(r.Name) ?? byAlias.GetValueOrDefault(r.Name);
            if (it != null && picked.All(x => x.Id != it.Id)) picked.Add(it);
        }
        return picked;
    }

    public Item? GetItem(int id)
    {
        using var db = _factory.CreateDbContext();
        return db.Items.Include(i => i.WholesalePriceTiers).FirstOrDefault(i => i.Id == id);
    }

    public List<string> ItemBarcodes()
    {
        using var db = _factory.CreateDbContext();
        // Leaves out the OpdFeeItemCode item, then trims in memory and drops values that are blank
        // after trimming and exact duplicates.
        return db.Items.Where(i => i.Barcode != null && i.Barcode != "" && i.ItemCode != OpdFeeItemCode)
            .Select(i => i.Barcode!).ToList()
            .Select(b => b.Trim()).Where(b => b.Length > 0).Distinct().ToList();
    }

    public Item? FindItemExact(string? name, string? barcode = null)
    {
        var cleanName = name?.Trim();
        var cleanBarcode = barcode?.Trim();
        using var db = _factory.CreateDbContext();
        var item = db.Items.FirstOrDefault(i =>
            (!string.IsNullOrEmpty(cleanName) && i.ItemName == cleanName)
            || (!string.IsNullOrEmpty(cleanBarcode) && i.Barcode == cleanBarcode));
        if (item != null || string.IsNullOrEmpty(cleanBarcode)) return item;
        // The case-insensitive second pass runs only when the exact pass failed and a barcode was
        // given; names are never compared case-insensitively.
        var key = cleanBarcode.ToUpperInvariant();
        return db.Items.FirstOrDefault(i => i.Barcode != null && i.Barcode.ToUpper() == key);
    }

    /// <summary>
    /// Returns null for a missing source. The draft has Id 0, a new code and the base name with the
    /// source's variant attributes stripped. It has new tier objects, so saving it leaves the
    /// source's tiers alone, and no VariantAttributes.
    /// </summary>
    public Item? VariantDraft(int sourceId)
    {
        using var db = _factory.CreateDbContext();
        var source = db.Items.Include(i => i.WholesalePriceTiers).AsNoTracking().FirstOrDefault(i => i.Id == sourceId);
        if (source == null) return null;
        return new Item
        {
            ItemCode = NextItemCode(),
            ItemName = ItemVariants.BaseName(source.ItemName, ItemVariants.Parse(source.VariantAttributes)),
            SearchAlias = source.SearchAlias,
            CategoryId = source.CategoryId,
            DosageForm = source.DosageForm,
            PrimaryUnitId = source.PrimaryUnitId,
            PackName = source.PackName,
            UnitsPerPack = source.UnitsPerPack,
            HsnCode = source.HsnCode,
            IsService = source.IsService,
            TaxSlabId = source.TaxSlabId,
            PurchaseRate = source.PurchaseRate,
            SaleRate = source.SaleRate,
            SalePriceTaxMode = source.SalePriceTaxMode,
            Mrp = source.Mrp,
            SalePriceMethod = source.SalePriceMethod,
            MrpDiscountPercent = source.MrpDiscountPercent,
            WholesaleRate = source.WholesaleRate,
            RackLocation = source.RackLocation,
            ReorderLevel = source.ReorderLevel,
            TrackBatches = source.TrackBatches,
            IsActive = true,
            WholesalePriceTiers = source.WholesalePriceTiers
                .Select(t => new WholesalePriceTier { MinQuantity = t.MinQuantity, Mode = t.Mode, Value = t.Value }).ToList(),
            VariantGroupId = source.VariantGroupId
        };
    }

    public Result<Item> SaveVariant(int sourceId, IReadOnlyList<VariantAttribute> sourceAttributes,
        Item variant, IReadOnlyList<VariantAttribute> attributes)
    {
        // Only an unsaved item (Id 0) can become a variant.
        if (variant.Id != 0) return Result<Item>.Fail("A new variant is a new item.");
        var problem = ItemVariants.Problem(attributes);
        if (problem != null) return Result<Item>.Fail(problem);

        List<string> existing;
        bool createdGroup;
        Guid? group;
        using (var db = _factory.CreateDbContext())
        {
            var source = db.Items.AsNoTracking().FirstOrDefault(i => i.Id == sourceId);
            if (source == null) return Result<Item>.Fail("The item to add a variant to was not found.");
            group = source.VariantGroupId;

            // An ungrouped source must have valid attributes, because its key becomes the group's
            // first entry and the new variant is compared against it.
            if (group == null)
            {
                var anchoring = ItemVariants.Problem(sourceAttributes);
                if (anchoring != null)
                    return Result<Item>.Fail($"First say what sets \"{source.ItemName}\" apart. {anchoring}");
                existing = new List<string> { ItemVariants.Key(sourceAttributes) };
            }
            else
            {
                // Parsing runs after AsEnumerable, in memory; each stored value is turned into a
                // key so it compares the same way as the new attributes.
                existing = (from i in db.Items.AsNoTracking()
                            where i.VariantGroupId == @group
                            select i.VariantAttributes).AsEnumerable()
                    .Select(stored => ItemVariants.Key(ItemVariants.Parse(stored))).ToList();
            }
        }

        if (existing.Contains(ItemVariants.Key(attributes)))
            return Result<Item>.Fail("This product already has a variant with these details.");

        createdGroup = !group.HasValue;
        // A new group Guid is made only when the source had none.
        variant.VariantGroupId = group ?? Guid.NewGuid();
        variant.VariantAttributes = ItemVariants.Serialize(attributes);

        var r = SaveItemCore(variant, sourceId, sourceAttributes);
        if (!r.Success)
        {
            // On failure, a freshly generated group id is reset to null so the caller's object
            // does not carry a group that was never saved; VariantAttributes stays set.
            variant.VariantGroupId = createdGroup ? null : variant.VariantGroupId;
            return Result<Item>.Fail(r.Error!);
        }

        // The audit entry is written only after a successful save.
        _audit.Log("Create", "Item", variant.ItemName, $"variant: {ItemVariants.Describe(attributes)}");
        return Result<Item>.Ok(variant);
    }

    public List<Item> VariantSiblings(int itemId)
    {
        using var db = _factory.CreateDbContext();
        var group = db.Items.AsNoTracking().Where(i => i.Id == itemId)
            .Select(i => i.VariantGroupId).FirstOrDefault();
        // Returns an empty list when the item is missing or belongs to no group; the item itself
        // is always left out of its siblings.
        if (group == null) return new List<Item>();
        return db.Items.AsNoTracking().Where(i => i.VariantGroupId == group && i.Id != itemId)
            .OrderBy(i => i.ItemName).ToList();
    }

    public string NextItemCode()
    {
        using var db = _factory.CreateDbContext();
        // Codes whose remainder after "ITM" is not an integer count as 0. For ITM0009 and ITM0012
        // the next code is ITM0013, with no ITM codes it is ITM0001, and after ITM9999 it is
        // ITM10000, because 0000 only sets a minimum width.
        var number = db.Items.AsNoTracking().Where(i => i.ItemCode.StartsWith("ITM")).Select(i => i.ItemCode).AsEnumerable()
            .Select(code => int.TryParse(code.AsSpan(3), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        return $"ITM{number + 1:0000}";
    }
}
