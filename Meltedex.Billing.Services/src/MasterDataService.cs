/*
 * Serves master data to forms and pickers. Each public method opens its own short-lived context
 * from the factory and disposes it before returning, so no tracked entities carry over between
 * calls. Item listing and counting share one query builder, so a capped list and its total use the
 * same filters, and both hide the consultation-fee item. Duplicate checks load whole tables and
 * rank names in memory through the suggestion engine. Only EnsureCategory and OpdFeeItemId write.
 */
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class MasterDataService
{
    private readonly IDbContextFactory<BillingDbContext> _factory;
    private readonly AuditService _audit;
    private readonly IExecutionContext _session;
    private readonly IBusinessClock _clock;
    private readonly ICloudOpeningPosting _cloudOpening;
    private readonly SerialService _serials;

    /// <summary>
    /// Items with this code are filtered out of every ItemsQuery result and are maintained only by
    /// OpdFeeItemId.
    /// </summary>
    public const string OpdFeeItemCode = "OPDFEE";

    /// <summary>
    /// The serial service is built here from the factory and clock rather than injected, and a null
    /// cloudOpening is replaced so the field is never null.
    /// </summary>
    public MasterDataService(IDbContextFactory<BillingDbContext> factory, AuditService audit, IExecutionContext session, IBusinessClock clock, ICloudOpeningPosting? cloudOpening = null)
    { _factory = factory; _audit = audit; _session = session; _clock = clock; _cloudOpening = cloudOpening ?? new StandaloneOpeningPosting(); _serials = new SerialService(factory, clock); }

    /// <summary>Whether the company's output-GST scheme applies on `on`. False when there is no company
    /// or the scheme in force on that date is not the regular one. Null when no scheme could be
    /// resolved for the date; `refusal` then carries the reason.</summary>
    private bool? ChargesOutputGst(BillingDbContext db, DateTime on, out string? refusal)
    {
        refusal = null;
        var company = db.Companies.Include(c => c.GstSchemePeriods).FirstOrDefault();
        // With no company row the answer is false, not null, and refusal stays null.
        if (company == null) return false;
        var t = GstSchemePeriodPolicy.OnDate(company, on, out refusal);
        // A null period leaves refusal as the policy set it; otherwise only the Regular scheme
        // counts as charging output GST.
        return t == null ? null : t.Value.GstScheme == GstScheme.Regular;
    }

    // ---- Reference data for pickers ----
    public List<UnitOfMeasure> Units() { using var db = _factory.CreateDbContext(); return db.Units.OrderBy(u => u.Symbol).ToList(); }
    /// <summary>
    /// The sort by IGST rate runs in memory, after the rows are materialised.
    /// </summary>
    public List<TaxSlab> TaxSlabs() { using var db = _factory.CreateDbContext(); return db.TaxSlabs.AsNoTracking().ToList().OrderBy(t => t.IgstRate).ToList(); }
    public bool AnyBatchTrackedItems()
    { using var db = _factory.CreateDbContext(); return db.Items.Any(i => i.TrackBatches); }
    public List<ItemCategory> Categories() { using var db = _factory.CreateDbContext(); return db.ItemCategories.OrderBy(c => c.Name).ToList(); }

    /// <summary>Every distinct, non-empty rack location already used by an item.</summary>
    public List<string> RackLocations()
    {
        using var db = _factory.CreateDbContext();
        // Null and empty locations are dropped before Distinct, so the picker never lists a blank
        // entry, though whitespace-only values pass.
        return db.Items.Where(i => i.RackLocation != null && i.RackLocation != "")
                       .Select(i => i.RackLocation!).Distinct().OrderBy(r => r).ToList();
    }

    /// <summary>Pack names already saved on items plus the common ones for the business type, de-duplicated
    /// case-insensitively and sorted.</summary>
    public List<string> PackNames(BusinessType businessType)
    {
        using var db = _factory.CreateDbContext();
        // This Distinct is still case-sensitive, so "box" and "Box" can both come back from the
        // database.
        var saved = db.Items.Where(i => i.PackName != null && i.PackName != "").Select(i => i.PackName!).Distinct().ToList();
        // Pharmacy gets its own common list; every other business type shares the general one.
        string[] common = businessType == BusinessType.Pharmacy
            ? new[] { "Strip", "Bottle", "Box", "Vial", "Tube", "Sachet" }
            : new[] { "Box", "Pack", "Carton", "Case", "Bundle", "Dozen", "Bag", "Bottle" };
        // The case-insensitive Distinct keeps the first spelling it meets, and saved names come
        // first. For example, saved "box" plus common "Box" leaves only "box".
        return saved.Concat(common).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name).ToList();
    }

    /// <summary>The display/filter picker's full list — every item, hydrated.</summary>
    public List<Item> AllItemsForPicker(bool activeOnly = true) => Items(activeOnly: activeOnly, take: Math.Max(2000, CountItems(null, activeOnly)));

    // ---- Items ----
    private static IQueryable<Item> ItemsQuery(BillingDbContext db, string? search, bool activeOnly)
    {
        // The includes load unit, slab, category and tier rows so callers can still read them
        // after the context is disposed.
        var q = db.Items.Include(i => i.PrimaryUnit).Include(i => i.TaxSlab).Include(i => i.Category).Include(i => i.WholesalePriceTiers)
                        .Where(i => i.ItemCode != OpdFeeItemCode);
        if (activeOnly) q = q.Where(i => i.IsActive);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both sides are lowercased, so matching ignores case. For example, "ab" matches code
            // "AB-12" or rack "Lab 3".
            var s = search.ToLower();
            q = q.Where(i => i.ItemName.ToLower().Contains(s) || i.ItemCode.ToLower().Contains(s)
                           || (i.SearchAlias != null && i.SearchAlias.ToLower().Contains(s))
                           || (i.RackLocation != null && i.RackLocation.ToLower().Contains(s)));
        }
        return q;
    }
    /// <summary>
    /// Ordering by name before Take means the cap keeps the alphabetically first matches.
    /// AllItemsForPicker raises take to at least the match count so nothing is cut.
    /// </summary>
    public List<Item> Items(string? search = null, bool activeOnly = true, int take = 2000)
    { using var db = _factory.CreateDbContext(); return ItemsQuery(db, search, activeOnly).OrderBy(i => i.ItemName).Take(take).ToList(); }

    /// <summary>Total matching rows — for the picker's "showing N of M" wording, since the grid is capped.</summary>
    public int CountItems(string? search = null, bool activeOnly = true)
    { using var db = _factory.CreateDbContext(); return ItemsQuery(db, search, activeOnly).Count(); }

    /// <summary>Every saved product name, newest first, passed through the product-name catalog's
    /// suggestions for the business type.</summary>
    public List<string> ItemNameSuggestions(BusinessType businessType)
    {
        using var db = _factory.CreateDbContext();
        // Newest first by descending id; how these merge with its own names is up to the catalog.
        var saved = db.Items.OrderByDescending(i => i.Id).Select(i => i.ItemName).ToList();
        return ProductNameCatalog.Suggestions(businessType, saved);
    }

    /// <summary>Saved names (`Saved = true`) derived from the item master plus the always-allowed
    /// starter pack (`Saved = false`) — the "type a name, then add it" UI needs both. Does NOT
    /// create an item row just because someone typed: nothing is written here.
    /// Callers splitting this into "Added" and "Suggestions" sections can filter on `Saved`.</summary>
    public List<ProductSuggestion> ProductSuggestions(BusinessType businessType)
    {
        using var db = _factory.CreateDbContext();
        var savedNames = db.Items.OrderByDescending(i => i.Id).Select(i => i.ItemName).ToList();
        // A case-insensitive set, so a starter name already saved under different casing is not
        // offered again.
        var savedSet = savedNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Saved first (marked IsSaved=true), then any starter name this company hasn't saved yet
        // (marked IsSaved=false).
        var all = savedNames
            .Select(n => new ProductSuggestion(n, IsSaved: true))
            .Concat(ProductNameCatalog.StarterNames(businessType).Where(n => !savedSet.Contains(n)).Select(n => new ProductSuggestion(n, IsSaved: false)))
            .ToList();
        // Duplicates within the saved names are kept; only starter names are filtered against
        // them.
        return all;
    }

    /// <summary>The existing products that resemble `name` — for the "Possible duplicate items" prompt
    /// on save. Only matches scoring in the "similar enough" band are returned.</summary>
    public List<Item> SimilarItems(string name, int take = 5)
    {
        using var db = _factory.CreateDbContext();
        // Loads every item untracked, inactive ones and the consultation-fee item included, and
        // scores them in memory.
        var candidates = db.Items.AsNoTracking().ToList();
        // The engine returns at most take matches. Only those scoring 540 or more survive, and
        // their names are collected case-insensitively.
        var ids = ProductSuggestionEngine.Search(
                candidates.Select(i => new ProductSuggestion(i.ItemName, true)), name, take)
            .Where(x => x.Score >= 540) // "similar enough" band for duplicate prompts
            .Select(x => x.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Several items can share a matched name, so Take caps the rows again. The result follows
        // load order, not score.
        return candidates.Where(i => ids.Contains(i.ItemName)).Take(take).ToList();
    }

    /// <summary>The active customers/suppliers whose names best match `name`, in ranked order.</summary>
    public List<Party> SimilarParties(string name, int take = 5)
    {
        using var db = _factory.CreateDbContext();
        var candidates = db.Parties.AsNoTracking().Where(p => p.IsActive).ToList();
        var ranked = ProductSuggestionEngine.Search(
                candidates.Select(p => new ProductSuggestion(p.Name, true)), name, take)
            .Select(x => x.Name)
            .ToList();
        // Grouping case-insensitively keeps the first party per name, so "A1 Traders" and "a1
        // traders" collapse to one entry.
        var byName = candidates.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Mapping the ranked names keeps the engine's order. A name with no party is dropped, and
        // duplicate-named parties yield a single row.
        return ranked.Select(n => byName.GetValueOrDefault(n)).Where(p => p != null).Cast<Party>().ToList();
    }

    /// <summary>Find (by exact name) or create an item category, returning its id — the cheap path the
    /// product form uses when adding or inline-adding a category. Null for a blank name.</summary>
    public int? EnsureCategory(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        using var db = _factory.CreateDbContext();
        // Trimmed before both lookup and insert, so " Tablets " finds or creates "Tablets".
        var clean = name.Trim();
        var existing = db.ItemCategories.FirstOrDefault(c => c.Name == clean);
        if (existing != null) return existing.Id;
        var category = new ItemCategory { Name = clean, CreatedAt = DateTime.Now };
        db.ItemCategories.Add(category);
        // SaveChanges populates the generated id returned on the next line.
        db.SaveChanges();
        return category.Id;
    }

    public List<LedgerGroup> LedgerGroups() { using var db = _factory.CreateDbContext(); return db.LedgerGroups.OrderBy(g => g.Name).ToList(); }

    /// <summary>
    /// Ensure the single service item used to bill OPD doctor consults exists, and return its id.
    /// Uses the first UnitOfMeasure and the first TaxSlab with all-zero rates. An existing row that
    /// has drifted from the expected exempt, zero-priced service setup is reset.
    /// </summary>
    public int OpdFeeItemId()
    {
        using var db = _factory.CreateDbContext();
        var item = db.Items.FirstOrDefault(i => i.ItemCode == OpdFeeItemCode);
        // First throws if there are no units, and the next line throws if no slab has all four
        // rates at zero. Both lookups run even when the item already exists.
        var defaultUnit = db.Units.OrderBy(u => u.Id).First().Id;
        var exemptSlab = db.TaxSlabs.First(t => t.CgstRate == 0 && t.SgstRate == 0 && t.IgstRate == 0 && t.CessRate == 0).Id;
        if (item != null)
        {
            // Any one differing field triggers the full reset below. MrpDiscountPercent and
            // WholesaleRate are not checked, but both are zeroed whenever a reset runs.
            if (item.ItemName != "OPD / Consultation Fee" || item.TaxSlabId != exemptSlab
                || !item.IsService || !item.IsActive || item.TrackBatches
                || item.SalePriceMethod != SalePriceMethod.Fixed
                || item.PurchaseRate != 0 || item.SaleRate != 0 || item.Mrp != 0)
            {
                item.ItemName = "OPD / Consultation Fee";
                item.TaxSlabId = exemptSlab;
                item.IsService = true;
                item.IsActive = true;
                item.TrackBatches = false;
                item.SalePriceMethod = SalePriceMethod.Fixed;
                item.MrpDiscountPercent = 0;
                item.PurchaseRate = item.SaleRate = item.Mrp = item.WholesaleRate = 0;
                item.ModifiedAt = DateTime.Now;
                // Saved only when something differed, so repeat calls on a correct row write
                // nothing.
                db.SaveChanges();
            }
            return item.Id;
        }
        // A new row takes the lowest-id unit and the exempt slab; fields not set here keep the
        // Item defaults.
        var opdFee = new Item
        {
            ItemCode = OpdFeeItemCode,
            ItemName = "OPD / Consultation Fee",
            PrimaryUnitId = defaultUnit,
            TaxSlabId = exemptSlab,
            IsService = true,
            IsActive = true,
            SaleRate = 0,
            Mrp = 0
        };
        db.Items.Add(opdFee);
        // After this save the generated id is available to return.
        db.SaveChanges();
        return opdFee.Id;
    }
}
