/*
 * Validates a sheet of new stock item rows and saves them all or none inside one serializable
 * transaction. With import choices allowed, it first adds any unknown but well-formed unit
 * symbols. It then loads lookup sets and checks every row, collecting all errors instead of
 * stopping at the first. Only when no row fails does it create missing categories and assign item
 * codes, then save the items, their opening stock transactions and batches, queue cloud sync and
 * run the caller's hook before committing. The existingCodes set is shared by validation and code
 * generation, so sheet codes and generated codes never collide.
 */
using Meltedex.Billing.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

public partial class MasterDataService
{
    /// <summary>
    /// Returns an outcome that holds either row-keyed errors or the saved count; row 0 marks a
    /// sheet-wide error, and any exception is caught and turned into a single "Save" error.
    /// </summary>
    public BulkItemSaveOutcome CreateItemsBulk(
        IReadOnlyList<BulkItemInput> rows,
        BusinessType businessType,
        DateTime? openingDate = null,
        bool allowImportChoices = false,
        Action<BillingDbContext>? afterSaveInTransaction = null)
    {
        // Takes a snapshot of the rows, because the list is enumerated several times below.
        var list = rows.ToList();
        if (list.Count == 0)
            return BulkError(0, "ItemName", "Enter at least one item. · कम से कम एक माल लिखें।");

        // Every read, write and the transaction use this one context, which is disposed when the
        // method returns.
        using var db = _factory.CreateDbContext();
        // Worked out before the transaction starts and true only when some row carries nonzero
        // opening stock and cloud opening is active; it decides whether opening transactions get a
        // sync id and are enqueued after the save.
        var cloudOpening = list.Any(x => x.OpeningQuantity != 0) && _cloudOpening.IsActive(db);
        // Serializable isolation keeps the name, code and barcode lookups below valid until
        // commit, so a concurrent insert into those ranges cannot slip in between the check and
        // the save.
        using var tx = db.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var errors = new List<BulkItemRowError>();
            // Import choices relax the unit, category and pack checks: unknown units are created
            // here, and categories and packs are later checked only for length and control
            // characters.
            if (allowImportChoices)
            {
                HashSet<string> unitCodes = db.Units.AsNoTracking()
                    .Select(x => x.Symbol)
                    .ToList()
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Each distinct trimmed, upper-cased symbol is checked once, so " kg " and "KG"
                // are treated as the same unit.
                foreach (var newUnit in list.Select(x => x.UnitSymbol.Trim().ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (unitCodes.Contains(newUnit))
                        continue;
                    // A new symbol needs 1 to 10 characters, at least one letter A–Z, and only
                    // letters, digits, space, hyphen or slash; "10ML" passes, while "500" fails
                    // because it has no letter.
                    if (newUnit.Length < 1
                        || newUnit.Length > 10
                        || !newUnit.Any(c => c is >= 'A' and <= 'Z')
                        || newUnit.Any(c => !(c is >= 'A' and <= 'Z' or ' ' or '-' or '/' or >= '0' and <= '9')))
                        errors.Add(new BulkItemRowError(0, "Unit", $"Check the unit '{newUnit}' in this file."));
                    else
                    {
                        db.Units.Add(new UnitOfMeasure { Symbol = newUnit, Name = newUnit, CreatedAt = _clock.Now });
                        // Recording the symbol here keeps a later duplicate in the loop from being
                        // added twice.
                        unitCodes.Add(newUnit);
                    }
                }
                // Returns before anything is saved; disposing the transaction discards the unit
                // additions still pending.
                if (errors.Count > 0)
                    return new BulkItemSaveOutcome { Errors = errors };
                // Units are saved first so that the reload below sees them with their database
                // ids.
                db.SaveChanges();
            }
            // First match wins so a historical duplicate unit symbol cannot break the whole bulk save.
            var unitsByCode = db.Units.AsNoTracking().ToList()
                .GroupBy(u => u.Symbol.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Tax slabs are matched to rows by exact IgstRate later on.
            var taxSlabs = db.TaxSlabs.AsNoTracking().ToList();
            // Names are compared in CanonicalItemName form with an ordinal comparer, so two names
            // that differ only in what that function strips count as duplicates.
            var existingNames = db.Items.AsNoTracking()
                .Select(i => i.ItemName)
                .ToList()
                .Select(CanonicalItemName)
                .ToHashSet(StringComparer.Ordinal);
            var existingBarcodes = db.Items.AsNoTracking()
                .Where(i => i.Barcode != null && i.Barcode != "")
                .Select(i => i.Barcode!)
                .ToList()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // This set is also written to: row codes are reserved in it during validation and
            // generated codes after, so it holds every code that is taken.
            var existingCodes = db.Items.AsNoTracking()
                .Select(i => i.ItemCode)
                .ToList()
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // These track names and barcodes already seen in this sheet, separately from the
            // database sets.
            var batchNames = new HashSet<string>(StringComparer.Ordinal);
            var batchBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Holds only rows whose unit and slab were found; the list is used only when no error
            // was recorded for any row.
            var prepared = new List<(BulkItemInput Row, Item Item, string? Category)>();
            // A null result means the GST position could not be determined, and the whole sheet
            // fails with that message; otherwise the flag feeds the MRP check.
            var isGstAvailable = ChargesOutputGst(db, _clock.Today, out var gstError);
            if (isGstAvailable is null)
                return new BulkItemSaveOutcome { Errors = new List<BulkItemRowError> { new(0, "GST", gstError) } };
            var isCompanyGstRegistered = isGstAvailable.Value;

            // The default category comes from the first company row, with a built-in fallback when
            // it is blank.
            var defaultCat = db.Companies.Select(c => c.DefaultItemCategory).FirstOrDefault();
            defaultCat = string.IsNullOrWhiteSpace(defaultCat) ? "General · सामान्य" : defaultCat.Trim();
            // These enabled lists apply only when import choices are off.
            var choices = ItemEntrySettingsService.BuildLists(db, businessType);
            var catSet = choices.Categories.Select(x => x.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var unitSymSet = choices.Units.Select(x => x.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var packNameSet = choices.PackNames.Select(x => x.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var (row, rowIndex) in list.Select((r, i) => (r, i)))
            {
                // Falls back to the row's one-based position in the sheet when the row carries no
                // number.
                var n = row.RowNumber > 0 ? row.RowNumber : rowIndex + 1;
                var name = row.ItemName.Trim();
                var canonicalName = CanonicalItemName(name);
                var sym = row.UnitSymbol.Trim().ToUpperInvariant();
                var code = row.ItemCode?.Trim().ToUpperInvariant();
                var barcode = string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim();
                var packName = string.IsNullOrWhiteSpace(row.PackName) ? null : row.PackName.Trim();
                var category = string.IsNullOrWhiteSpace(row.CategoryName) ? defaultCat : row.CategoryName.Trim();

                // Only the first failing name check is reported; batchNames.Add runs before the
                // database check, so a name that is already stored still counts as seen in the
                // sheet.
                if (name.Length == 0 || canonicalName.Length == 0)
                    errors.Add(new BulkItemRowError(n, "ItemName", "Item name must contain at least one letter or number. · माल के नाम में अक्षर या अंक जरूरी है।"));
                else if (name.Length > 200)
                    errors.Add(new BulkItemRowError(n, "ItemName", "Item name cannot exceed 200 characters. · माल का नाम 200 अक्षरों से अधिक नहीं हो सकता।"));
                else if (!batchNames.Add(canonicalName))
                    errors.Add(new BulkItemRowError(n, "ItemName", "The same item appears twice (spaces and punctuation are ignored). · यही माल इस शीट में दो बार है।"));
                else if (existingNames.Contains(canonicalName))
                    errors.Add(new BulkItemRowError(n, "ItemName", "This item name already exists. · यह माल पहले से मौजूद है।"));


                if (!string.IsNullOrWhiteSpace(code))
                {
                    // Add both tests and reserves the code, so a code repeated in the sheet fails
                    // on its second use; the OPD fee code is reserved as well.
                    if (code.Length > 50 || code == OpdFeeItemCode || !existingCodes.Add(code))
                        errors.Add(new BulkItemRowError(n, "ItemCode", "This item code is already used or invalid."));
                }

                // A missing unit is recorded here, and it later stops the item from being built.
                if (!unitsByCode.TryGetValue(sym, out var unit))
                    errors.Add(new BulkItemRowError(n, "Unit",
                        $"Unit '{sym}' was not found. Use a code such as PCS, KG or TAB. · सही इकाई कोड लिखें।"));
                // The enabled-unit check runs only when the unit exists and import choices are
                // off.
                if (unit is not null && !allowImportChoices && !unitSymSet.Contains(sym))
                    errors.Add(new BulkItemRowError(n, "Unit",
                        $"Unit '{sym}' is not enabled for this business. Add it in Settings first. · इस इकाई को पहले सेटिंग में जोड़ें।"));
                // With import choices on, any category of up to 200 characters with no control
                // characters is accepted and created later; otherwise it must be in the enabled
                // list.
                if (allowImportChoices
                    ? category.Length > 200 || category.Any(char.IsControl)
                    : !catSet.Contains(category))
                    errors.Add(new BulkItemRowError(n, "Category",
                        $"Category '{category}' is not in the allowed list. Add it in Settings first. · नई श्रेणी पहले सेटिंग में जोड़ें।"));

                if (packName is not null && (allowImportChoices
                    ? packName.Length > 30 || packName.Any(char.IsControl)
                    : !packNameSet.Contains(packName)))
                    errors.Add(new BulkItemRowError(n, "PackName",
                        $"Pack '{packName}' is not in the allowed list. Add it in Settings first. · नया पैक पहले सेटिंग में जोड़ें।"));

                // Matching uses decimal equality, so 18 matches a stored 18.00, while 17.5 finds
                // no slab.
                var slab = taxSlabs.FirstOrDefault(s => s.IgstRate == row.GstPercent);
                if (slab is null)
                    errors.Add(new BulkItemRowError(n, "GstPercent",
                        $"GST {row.GstPercent:0.##}% is unavailable. Use 0, 5, 12, 18 or 28. · सही GST दर लिखें।"));

                if (barcode is not null)
                {
                    // The sheet check comes first, so a second occurrence is reported as a sheet
                    // duplicate even when the barcode is also stored.
                    if (!batchBarcodes.Add(barcode))
                        errors.Add(new BulkItemRowError(n, "Barcode", "The same barcode appears twice in this sheet. · यही बारकोड इस शीट में दो बार है।"));
                    else if (existingBarcodes.Contains(barcode))
                        errors.Add(new BulkItemRowError(n, "Barcode", "This barcode already belongs to another item. · यह बारकोड पहले से दूसरे माल में है।"));
                }

                // A value of 2.5 or 0 fails here, while 10 passes.
                if (row.UnitsPerPack < 1m || row.UnitsPerPack != decimal.Truncate(row.UnitsPerPack))
                    errors.Add(new BulkItemRowError(n, "UnitsPerPack", "Units in one pack must be a whole number of at least one. · पैक की संख्या पूरी और कम से कम 1 रखें।"));
                // A pack name and a pack size above one must go together: 10 with "Strip" passes,
                // 10 without a name fails, and "Strip" with 1 fails.
                if (row.UnitsPerPack > 1m && packName is null)
                    errors.Add(new BulkItemRowError(n, "PackName", "Enter a pack name such as Strip or Box. · पैक का नाम लिखें, जैसे Strip या Box।"));
                if (packName is not null && row.UnitsPerPack <= 1m)
                    errors.Add(new BulkItemRowError(n, "UnitsPerPack", "A named pack must contain more than one sale unit. · पैक में एक से अधिक इकाइयाँ रखें।"));
                // Pharmacy stock and reorder levels are entered in whole packs.
                if (businessType == BusinessType.Pharmacy && row.OpeningQuantity != decimal.Truncate(row.OpeningQuantity))
                    errors.Add(new BulkItemRowError(n, "OpeningQuantity", "Opening stock must be a whole number of packs. · शुरुआती स्टॉक पूरे पैक में लिखें।"));
                if (businessType == BusinessType.Pharmacy && row.ReorderLevel != decimal.Truncate(row.ReorderLevel))
                    errors.Add(new BulkItemRowError(n, "ReorderLevel", "Stock warning must be a whole number of packs. · स्टॉक चेतावनी पूरे पैक में लिखें।"));

                if (row.OpeningQuantity < 0 || row.PurchasePrice < 0 || row.SellingPrice < 0 || row.Mrp < 0 || row.ReorderLevel < 0 ||
                    row.WholesalePrice < 0)
                    errors.Add(new BulkItemRowError(n, "Values", "Quantity and prices cannot be negative. · मात्रा और भाव शून्य से कम नहीं हो सकते।"));

                // Captures the row's raw batch flag, so the purchase-cost rule below is skipped
                // for any row that asks for batches.
                var hadIncomingBatch = row.TrackBatches;
                if (row.SellingPrice <= 0)
                    errors.Add(new BulkItemRowError(n, "SellingPrice", "Selling Price is required (more than zero). · विक्रय भाव भरें (शून्य से अधिक)।"));

                if (NumericRules.HasMoreThan(row.OpeningQuantity, 3) || NumericRules.HasMoreThan(row.ReorderLevel, 3))
                    errors.Add(new BulkItemRowError(n, "Values", "Stock quantities can have at most 3 decimal places."));
                if (NumericRules.HasMoreThan(row.PurchasePrice, 4) || NumericRules.HasMoreThan(row.SellingPrice, 4)
                    || NumericRules.HasMoreThan(row.Mrp, 4) || NumericRules.HasMoreThan(row.WholesalePrice, 4))
                    errors.Add(new BulkItemRowError(n, "Values", "Prices can have at most 4 decimal places."));

                if (row.IsService)
                {
                    if (row.OpeningQuantity != 0 || row.ReorderLevel != 0 || row.TrackBatches)
                        errors.Add(new BulkItemRowError(n, "IsService", "A service cannot have stock value, quantity, reorder level or batch tracking. · सेवा में स्टॉक, कीमत, रीऑर्डर या बैच नहीं होता।"));
                }

                // Needs a positive purchase price before stock is opened, because the opening
                // value is quantity times purchase price.
                if (!row.IsService && !hadIncomingBatch && row.OpeningQuantity > 0m && row.PurchasePrice <= 0m)
                    errors.Add(new BulkItemRowError(n, "PurchasePrice",
                        "Purchase cost is required when opening quantity is more than zero; it keeps stock value and profit correct."));

                // Validation of the other rows still goes on, so all errors come back in one pass.
                if (unit is null || slab is null)
                    continue;

                // Prices and quantities in the row are per pack; this factor is 1 unless a named
                // pack holds more than one unit.
                var unitsPerPack = packName is not null && row.UnitsPerPack > 1m ? row.UnitsPerPack : 1m;
                var trackBatches = !row.IsService && row.TrackBatches;
                // Batch-tracked items must be saved with zero opening stock here.
                if (trackBatches && row.OpeningQuantity > 0m)
                    errors.Add(new BulkItemRowError(n, "OpeningQuantity", "For batch-tracked items, save the item with zero stock, then enter Batch and Expiry in Stock Entry & Count. · बैच वाले माल का शुरुआती स्टॉक बैच और एक्सपायरी के साथ स्टॉक एंट्री में भरें।"));
                // Rates are stored per sale unit, and quantities are converted from packs to
                // units: 3 strips of 10 at purchase price 40 give OpeningStockQty 30,
                // OpeningStockValue 120 and PurchaseRate 4.
                var item = new Item
                {
                    ItemName = name,
                    SearchAlias = string.IsNullOrWhiteSpace(row.SearchAlias) ? null : row.SearchAlias.Trim(),
                    PrimaryUnitId = unit.Id,
                    TaxSlabId = slab.Id,
                    HsnCode = string.IsNullOrWhiteSpace(row.HsnCode) ? null : row.HsnCode.Trim(),
                    PurchaseRate = PackUnitService.RoundRate(row.PurchasePrice / unitsPerPack),
                    SaleRate = PackUnitService.RoundRate(row.SellingPrice / unitsPerPack),
                    Mrp = PackUnitService.RoundRate(row.Mrp / unitsPerPack),
                    WholesaleRate = PackUnitService.RoundRate(row.WholesalePrice / unitsPerPack),
                    SalePriceTaxMode = row.GstIncludedInSellingPrice ? SalePriceTaxMode.Inclusive : SalePriceTaxMode.Exclusive,
                    Barcode = barcode,
                    RackLocation = string.IsNullOrWhiteSpace(row.RackLocation) ? null : row.RackLocation.Trim(),
                    OpeningStockQty = row.IsService ? 0m : row.OpeningQuantity * unitsPerPack,
                    OpeningStockValue = row.IsService ? 0m : Rounding.Money(row.OpeningQuantity * row.PurchasePrice),
                    OpeningStockDate = (openingDate ?? DateTime.Today).Date,
                    ReorderLevel = row.IsService ? 0m : row.ReorderLevel * unitsPerPack,
                    PackName = packName,
                    UnitsPerPack = unitsPerPack,
                    IsService = row.IsService,
                    TrackBatches = trackBatches,
                    IsActive = true,
                    CreatedAt = DateTime.Now
                    // ItemCode assigned after the loop: auto-generated in one pass so imports don't re-scan the table per row.
                };
                // When an MRP is set, the per-unit price the customer pays, with GST applied per
                // the tax mode, must not exceed it; the 0.005 margin absorbs rounding, and the
                // message multiplies back to a pack price.
                if (item.Mrp > 0m)
                {
                    var everyday = WholesalePricingService.CustomerPaysPerUnit(
                        item.SaleRate, item.SalePriceTaxMode, slab, isCompanyGstRegistered);
                    if (everyday > item.Mrp + 0.005m)
                        errors.Add(new BulkItemRowError(
                            n,
                            "SellingPrice",
                            $"Customer price ₹{everyday * unitsPerPack:0.00} is above MRP ₹{row.Mrp:0.00}. · ग्राहक भाव MRP से अधिक है।"));
                }

                prepared.Add((row, item, category));
            }

            // Row errors leave the transaction without a single write after the optional unit
            // save.
            if (errors.Count > 0)
            {
                // Nothing was saved yet: release the Serializable range locks cleanly instead of leaning on the
                // using-dispose implicit rollback.
                tx.Rollback();
                return new BulkItemSaveOutcome { Errors = errors };
            }

            // Categories are loaded tracked and grouped case-insensitively, keeping the first row
            // for each name.
            var catEntities = db.ItemCategories.AsEnumerable().GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var needCat = prepared.Select(p => p.Category).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var name in needCat)
            {
                if (catEntities.ContainsKey(name))
                    continue;
                // A new category is put into the dictionary, so every item naming it shares one
                // entity, which is inserted together with the items.
                var e = new ItemCategory { Name = name, CreatedAt = DateTime.Now };
                db.ItemCategories.Add(e);
                catEntities[name] = e;
            }

            // Finds the highest numeric suffix among ITM codes; a suffix that does not parse
            // counts as 0, and an empty table gives 0, so the first generated code is ITM0001.
            var suffixMax = db.Items.AsNoTracking()
                .Where(i => i.ItemCode.StartsWith("ITM"))
                .Select(i => i.ItemCode)
                .AsEnumerable()
                .Select(code => int.TryParse(code.AsSpan(3), out var n) ? n : 0)
                .DefaultIfEmpty()
                .Max();
            var nextCode = suffixMax + 1;
            foreach (var p in prepared)
            {
                // Sheet-supplied codes were reserved in existingCodes during validation.
                if (!string.IsNullOrWhiteSpace(p.Row.ItemCode))
                {
                    p.Item.ItemCode = p.Row.ItemCode.Trim().ToUpperInvariant();
                }
                else
                {
                    string code;
                    do
                    {
                        // Codes have at least four digits, and the loop skips any code already
                        // taken: with ITM0042 stored and ITM0043 supplied by a row, the next
                        // generated code is ITM0044.
                        code = $"ITM{nextCode++:0000}";
                    } while (!existingCodes.Add(code));
                    p.Item.ItemCode = code;
                }
                if (p.Category is {} cname)
                    p.Item.Category = catEntities[cname];
                // Current stock starts out equal to the opening stock.
                p.Item.CurrentStockQty = p.Item.OpeningStockQty;
                db.Items.Add(p.Item);
            }

            // This first save assigns the item ids that the stock transactions and batches need.
            db.SaveChanges();

            var openingLines = new List<(Item Item, StockTransaction St)>();
            // Only nonzero opening quantities get a transaction, which also keeps the rate
            // division away from zero; 120 over 30 units gives a rate of 4.
            foreach (var p in prepared.Where(p => p.Item.OpeningStockQty != 0m))
            {
                var st = new StockTransaction
                {
                    ItemId = p.Item.Id,
                    TransactionDate = openingDate.HasValue ? openingDate.Value.Date : DateTime.Today,
                    TransactionType = VoucherType.OpeningStock,
                    ReferenceNumber = "OPENING",
                    QtyIn = p.Item.OpeningStockQty,
                    ValueIn = p.Item.OpeningStockValue,
                    Rate = Rounding.Money(p.Item.OpeningStockValue / p.Item.OpeningStockQty),
                    CreatedAt = DateTime.Now,
                    CloudDocumentSyncId = cloudOpening ? Guid.NewGuid() : null
                };
                db.StockTransactions.Add(st);
                openingLines.Add((p.Item, st));
                // A batch-tracked item with positive opening stock also gets an OPENING batch
                // holding that quantity at the item's MRP.
                if (p.Item.TrackBatches && p.Item.OpeningStockQty > 0m)
                    db.ItemBatches.Add(new ItemBatch
                    {
                        ItemId = p.Item.Id,
                        BatchNumber = "OPENING",
                        Mrp = p.Item.Mrp,
                        Quantity = p.Item.OpeningStockQty,
                        CreatedAt = DateTime.Now
                    });
            }

            // This second save gives the transactions ids before they are queued.
            db.SaveChanges();

            // QueueAdd requires a durable database identity, so enqueue after the bulk save has allocated those ids.
            if (cloudOpening)
            {
                foreach (var (p, st) in openingLines)
                {
                    var q = _cloudOpening.EnqueueOpeningStock(
                        db, p, st.TransactionDate, new List<(StockTransaction, ItemBatch?)> { (st, null) });
                    // The first enqueue failure rolls back everything, items included, and reports
                    // it as a sheet-wide error.
                    if (!q.Success)
                    {
                        tx.Rollback();
                        return BulkError(0, "OpeningQuantity", q.Error!);
                    }
                }

                db.SaveChanges();
            }

            // The caller's hook runs on the same context inside the transaction; its changes are
            // saved before commit, and an exception from it rolls back the whole sheet through the
            // catch.
            if (afterSaveInTransaction is not null)
            {
                afterSaveInTransaction(db);
                db.SaveChanges();
            }

            // The audit entry is written only after a successful commit.
            tx.Commit();
            var names = string.Join(", ", prepared.Select(p => p.Item.ItemName).Take(15));
            // The summary lists at most 15 names; with 20 items it ends with "…(+5 more)".
            if (prepared.Count > 15)
                names += $", …(+{prepared.Count - 15} more)";
            _audit.Log("Create", "Item", reference: $"{prepared.Count} items",
                detail: $"Bulk item entry: {prepared.Count} item(s): {names}");
            return new BulkItemSaveOutcome { SavedCount = prepared.Count };
        }
        catch (Exception ex)
        {
            // The rollback is wrapped so that a failure here cannot hide the original exception,
            // whose message goes back to the caller.
            try { tx.Rollback(); } catch { /* best effort */ }
            return BulkError(0, "Save", "Could not save the sheet: " + ex.Message);
        }
    }

}
