/*
 * Builds the item-entry pick lists for one business type and lets an administrator add or remove
 * custom values in them. Each list merges three sources: recommended values for the trade, values
 * on active saved items, and custom values kept as JSON on the single company row. That JSON maps
 * a business type name to a field name to a list of strings. GetLists and IsAllowed read through
 * BuildLists, while Add and RemoveCustom change one field's list for one business type, save it
 * and then write an audit entry. Each public call opens and disposes its own context from the
 * factory, so no tracked state carries over between calls.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>Business-wise custom controlled lists for item entry.</summary>
public sealed class ItemEntrySettingsService
{
    /// <summary>
    /// The last-resort category, used when the company has no default category and the business
    /// profile offers no categories.
    /// </summary>
    public const string FallbackCategory = "General · सामान्य";
    /// <summary>
    /// The same options are used to read and to write the custom-list JSON, so stored values
    /// round-trip.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    readonly IDbContextFactory<BillingDbContext> _factory;
    readonly AuditService _audit;

    public ItemEntrySettingsService(IDbContextFactory<BillingDbContext> factory,
        AuditService audit)
    {
        _factory = factory;
        _audit = audit;
    }

    /// <summary>
    /// Opens a fresh context for each call, so the lists reflect what is saved at that moment.
    /// </summary>
    public ItemEntryChoiceLists GetLists(BusinessType businessType)
    {
        using var db = _factory.CreateDbContext();
        return BuildLists(db, businessType);
    }

    /// <summary>
    /// Returns the category name used by the most active items, with ties broken by name. For
    /// example, 5 items in "Syrups" and 5 in "Tablets" give "Syrups".
    /// </summary>
    public string SuggestedDefaultCategory(BusinessType businessType)
    {
        using var db = _factory.CreateDbContext();

        var mostUsed = db.Items.Where(i => i.IsActive && i.CategoryId != null)
            .GroupBy(i => i.Category!.Name)
            .Select(g => new { g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Key)
            .Select(x => x.Key)
            .FirstOrDefault();

        // With no categorised active items, this falls back to the first profile category, then to
        // FallbackCategory.
        if (!string.IsNullOrWhiteSpace(mostUsed)) return mostUsed;

        var profile = BusinessProfiles.Categories(businessType);
        return profile.Length > 0 ? profile[0] : FallbackCategory;
    }

    public bool IsAllowed(BusinessType businessType, string field, string? value)
    {
        // A blank value is accepted, so an optional field left empty always passes.
        if (string.IsNullOrWhiteSpace(value)) return true;
        // The trimmed value is compared case-insensitively against the whole merged list,
        // including used and custom values. The lists are rebuilt from the database on every
        // check.
        return GetLists(businessType).For(field).Any(x =>
            x.Value.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public Result Add(BusinessType businessType, string field, string value)
    {
        if (!ItemEntryField.All.Contains(field, StringComparer.OrdinalIgnoreCase))
            return Result.Fail("This entry list is not supported.");

        // Spaces are collapsed and the length is limited before any database work, so rejected
        // input never opens a context.
        var cleaned = Clean(field, value);
        if (!cleaned.Success) return Result.Fail(cleaned.Error!);

        var clean = cleaned.Value!;
        using var db = _factory.CreateDbContext();
        var company = db.Companies.FirstOrDefault();
        if (company == null) return Result.Fail("Company not found.");

        // Unit values are upper-cased before both the table check and the custom list, so "kg" is
        // stored as "KG".
        if (field.Equals(ItemEntryField.Unit, StringComparison.OrdinalIgnoreCase))
        {
            clean = clean.ToUpperInvariant();
            // A new unit or category row is only staged here, and the SaveChanges call below saves
            // it together with the JSON change.
            if (!db.Units.Any(u => u.Symbol == clean))
                db.Units.Add(new UnitOfMeasure
                {
                    Symbol = clean,
                    Name = clean,
                    CreatedAt = DateTime.Now
                });
        }
        else if (field.Equals(ItemEntryField.Category, StringComparison.OrdinalIgnoreCase))
        {
            if (!db.ItemCategories.Any(c => c.Name == clean))
                db.ItemCategories.Add(new ItemCategory { Name = clean, CreatedAt = DateTime.Now });
        }

        var all = ReadCustom(company.ItemEntryOptionsJson);
        var values = ForBusiness(all, businessType);
        // A field with no stored list starts a new one. A value already present in any letter case
        // is not added a second time.
        var list = values.GetValueOrDefault(field) ?? [];
        if (!list.Contains(clean, StringComparer.OrdinalIgnoreCase)) list.Add(clean);
        // The list is stored sorted case-insensitively. For example, ["box","Bag"] plus "Carton"
        // becomes ["Bag","box","Carton"].
        values[field] = list.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        // ForBusiness returns a copy, so the updated map must be put back before serialising.
        all[businessType.ToString()] = values;

        company.ItemEntryOptionsJson = JsonSerializer.Serialize(all, JsonOptions);
        company.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        _audit.Log("Add", "ItemEntryOption", field, $"{Labels.BusinessShort(businessType)}: {clean}");
        return Result.Ok();
    }

    /// <summary>
    /// Removes a value only if it was added as custom, appears on no active item and is not a
    /// recommended value. Only the JSON entry is removed; unit or category rows created by Add stay
    /// in their tables.
    /// </summary>
    public Result RemoveCustom(BusinessType businessType, string field, string value)
    {
        if (!ItemEntryField.All.Contains(field, StringComparer.OrdinalIgnoreCase))
            return Result.Fail("This entry list is not supported.");

        using var db = _factory.CreateDbContext();
        var company = db.Companies.FirstOrDefault();
        if (company == null) return Result.Fail("Company not found.");

        var clean = value.Trim();
        // Checking against the merged lists lets one lookup see all three flags for the value at
        // once.
        var choice = BuildLists(db, businessType).For(field)
            .FirstOrDefault(x => x.Value.Equals(clean, StringComparison.OrdinalIgnoreCase));
        if (choice is not { IsCustom: true })
            return Result.Fail("Only a value added in Settings can be removed.");
        if (choice.IsUsed)
            return Result.Fail("This value is already used by saved items, so it cannot be removed.");
        if (choice.IsBuiltIn)
            return Result.Fail("This is a recommended value for this business type.");

        var all = ReadCustom(company.ItemEntryOptionsJson);
        var values = ForBusiness(all, businessType);
        if (values.TryGetValue(field, out var list))
            values[field] = list.Where(x =>
                !x.Equals(clean, StringComparison.OrdinalIgnoreCase)).ToList();
        all[businessType.ToString()] = values;

        company.ItemEntryOptionsJson = JsonSerializer.Serialize(all, JsonOptions);
        company.ModifiedAt = DateTime.Now;
        db.SaveChanges();
        _audit.Log("Remove", "ItemEntryOption", field, $"{Labels.BusinessShort(businessType)}: {clean}");
        return Result.Ok();
    }

    /// <summary>
    /// Takes the caller's context so it can run inside an existing one. With no company row, the
    /// custom lists are empty and the default category is FallbackCategory.
    /// </summary>
    internal static ItemEntryChoiceLists BuildLists(BillingDbContext db,
        BusinessType businessType)
    {
        var company = db.Companies.AsNoTracking().FirstOrDefault();
        var custom = ForBusiness(ReadCustom(company?.ItemEntryOptionsJson), businessType);

        // All active items are loaded once as a small projection, and every list below reuses
        // these rows.
        var rows = db.Items.AsNoTracking()
            .Where(i => i.IsActive)
            .Select(i => new
            {
                i.CategoryId,
                Category = i.Category != null ? i.Category.Name : null,
                Unit = i.PrimaryUnit != null ? i.PrimaryUnit.Symbol : null,
                i.PackName,
                i.RackLocation,
                i.DosageForm
            })
            .ToList();

        var categories = BusinessProfiles.Categories(businessType);
        // For non-General types, catalog categories are appended only when the text before their
        // '·' matches no profile category. For example, with profile "Snacks · A" and catalog
        // "Snacks · B" and "Drinks", only "Drinks" is added.
        if (businessType != BusinessType.Retail)
        {
            // Keep legacy categories visible without exposing inactive all-business categories.
            var profileNames = categories
                .Select(CategoryBase)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            categories = categories.Concat(
                ProductNameCatalog.CategoryNames(businessType)
                    .Where(category => !profileNames.Contains(CategoryBase(category))))
                .ToArray();
        }
        var usedCategories = rows.Select(r => r.Category);
        // The company default is treated as a recommended value, so it is always offered even when
        // no item uses it.
        var defaultCategory = string.IsNullOrWhiteSpace(company?.DefaultItemCategory)
            ? FallbackCategory
            : company.DefaultItemCategory.Trim();

        var categoryChoices = Merge(
            categories.Append(defaultCategory),
            usedCategories,
            Custom(custom, ItemEntryField.Category));

        // Units come from the unit table filtered by business profile on symbol. A filtered-out
        // unit still appears if an active item uses it.
        var units = BusinessProfiles.FilterUnits(
                db.Units.AsNoTracking()
                    .OrderBy(u => u.Symbol)
                    .ToList(),
                businessType, u => u.Symbol)
            .Select(u => u.Symbol);
        var usedUnits = rows.Select(r => r.Unit);
        var unitChoices = Merge(
            units,
            usedUnits,
            Custom(custom, ItemEntryField.Unit));

        var packs = Merge(
            DefaultPacks(businessType),
            rows.Select(r => r.PackName),
            Custom(custom, ItemEntryField.PackName));

        // Rack locations have no recommended values, only used and custom ones.
        var racks = Merge(
            [],
            rows.Select(r => r.RackLocation),
            Custom(custom, ItemEntryField.RackLocation));

        // Fixed business profile first, then anything already stocked, then
        // admin-added values. Empty DosageForm is normalised for all business types.
        var dosageForms = Merge(
            BusinessProfiles.DosageForms(businessType),
            rows.Select(r => r.DosageForm),
            Custom(custom, ItemEntryField.DosageForm));

        return new ItemEntryChoiceLists(categoryChoices, unitChoices, packs, racks, dosageForms);
    }

    /// <summary>
    /// Merges the three sources into one entry per value, ignoring case. The first spelling seen is
    /// kept and the flags are combined. For example, recommended "Box", used "box " and custom
    /// "BOX" give one choice "Box" with all three flags set. The result is sorted ignoring case.
    /// </summary>
    static IReadOnlyList<ItemEntryChoice> Merge(IEnumerable<string> builtIn,
        IEnumerable<string?> used, IEnumerable<string> custom)
    {
        var map = new Dictionary<string, (string Value, bool BuiltIn, bool Used, bool Custom)>(
            StringComparer.OrdinalIgnoreCase);

        // kind 1, 2 or 3 marks the value as recommended, used or custom.
        static void Add(IEnumerable<string?> source, int kind,
            ref Dictionary<string, (string Value, bool BuiltIn, bool Used, bool Custom)> map)
        {
            foreach (var raw in source)
            {
                var value = raw?.Trim();
                // Null and blank values, such as items without a pack name, are skipped.
                if (string.IsNullOrWhiteSpace(value)) continue;
                // For a new key, old is the default tuple with a null Value and all flags false,
                // so the current spelling is kept.
                map.TryGetValue(value, out var old);
                map[value] = (
                    old.Value ?? value,
                    old.BuiltIn || kind == 1,
                    old.Used || kind == 2,
                    old.Custom || kind == 3);
            }
        }

        Add(builtIn, 1, ref map);
        Add(used, 2, ref map);
        Add(custom, 3, ref map);
        return map.Values.OrderBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
            .Select(x => new ItemEntryChoice(x.Value, x.BuiltIn, x.Used, x.Custom)).ToList();
    }

    /// <summary>
    /// Returns the trimmed text before the first '·', or the whole trimmed value when there is no
    /// '·'.
    /// </summary>
    static string CategoryBase(string value)
        => value.Split('·', 2)[0].Trim();

    /// <summary>
    /// Null or blank text, a JSON null and malformed JSON all yield an empty map. The next Add or
    /// RemoveCustom then writes its new map over the stored text.
    /// </summary>
    static Dictionary<string, Dictionary<string, List<string>>> ReadCustom(string? json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? new(StringComparer.OrdinalIgnoreCase)
                : new(JsonSerializer.Deserialize<Dictionary<string,
                    Dictionary<string, List<string>>>>(json, JsonOptions) ?? [],
                    StringComparer.OrdinalIgnoreCase);
        }
        catch { return new(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Looks up the enum name and returns a case-insensitive copy of that type's field map. Changes
    /// to the copy must be assigned back into the outer map.
    /// </summary>
    static Dictionary<string, List<string>> ForBusiness(
        IReadOnlyDictionary<string, Dictionary<string, List<string>>> all,
        BusinessType businessType)
        => all.TryGetValue(businessType.ToString(), out var values)
            ? new(values, StringComparer.OrdinalIgnoreCase)
            : new(StringComparer.OrdinalIgnoreCase);

    static IEnumerable<string> Custom(IReadOnlyDictionary<string, List<string>> values,
        string field)
        => values.TryGetValue(field, out var list) ? list : [];

    /// <summary>
    /// Trims the value and collapses runs of spaces to one, so "  Top   shelf " becomes "Top
    /// shelf". Tabs and other control characters are rejected.
    /// </summary>
    static Result<string> Clean(string field, string? value)
    {
        var clean = string.Join(' ', (value ?? "").Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (clean.Length == 0) return Result<string>.Fail("Enter a value.");
        if (clean.Any(char.IsControl))
            return Result<string>.Fail("Control characters are not allowed.");

        // The length limit applies after spaces are collapsed: 10 for Unit, 30 for PackName and
        // 100 for other fields.
        var max = field switch
        {
            _ when field.Equals(ItemEntryField.Unit, StringComparison.OrdinalIgnoreCase) => 10,
            _ when field.Equals(ItemEntryField.PackName, StringComparison.OrdinalIgnoreCase) => 30,
            _ => 100
        };
        return clean.Length > max
            ? Result<string>.Fail($"Keep this value within {max} characters.")
            : Result<string>.Ok(clean);
    }

    /// <summary>
    /// Recommended pack names per business type; any type not listed gets the general set.
    /// </summary>
    static string[] DefaultPacks(BusinessType businessType) => businessType switch
    {
        BusinessType.Pharmacy => ["Strip", "Bottle", "Box", "Vial", "Tube", "Sachet"],
        BusinessType.Kirana => ["Packet", "Bag", "Box", "Bottle", "Jar", "Carton", "Sack"],
        BusinessType.Stationery => ["Pack", "Box", "Bundle", "Ream", "Dozen", "Carton"],
        BusinessType.Hardware => ["Box", "Packet", "Bundle", "Coil", "Roll", "Bag", "Carton"],
        BusinessType.Garment => ["Pack", "Bundle", "Dozen", "Set", "Box", "Carton"],
        BusinessType.Electronics => ["Box", "Pack", "Set", "Pair", "Carton"],
        _ => ["Pack", "Box", "Carton", "Case", "Bundle", "Dozen", "Bag", "Bottle"]
    };
}
