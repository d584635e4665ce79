/*
 * Validates and saves one item master record, then either inserts it with its opening stock or
 * updates the stored row in place. SaveItemCore first normalises and checks the incoming item
 * without touching the database: names, codes, prices, pack size and wholesale tiers. It then
 * opens one context and checks tracking changes, cloud links, variants, uniqueness and the MRP
 * ceiling after GST. A new item is saved before its opening stock transaction, serial pieces,
 * batch and cloud queue entry, because those rows need the generated item Id. An existing item is
 * copied field by field onto the tracked row, guarded by expected revision, stock and RowVersion
 * checks. A transaction is opened only for the paths that write several dependent rows, and it is
 * committed only at the very end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using ExcelDataReader;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Meltedex.Billing.Services;

public partial class MasterDataService
{
    /// <summary>
    /// The optional arguments select extra work on top of a plain save: adding a variant of a
    /// source item, opening serial pieces for a new item, a tracking conversion, or recording
    /// pieces found on an existing item. A failure returns before the final commit, and disposing
    /// an uncommitted transaction rolls it back.
    /// </summary>
    private Result SaveItemCore(
        Item item,
        int? variantSourceId = null,
        IReadOnlyList<VariantAttribute>? sourceAttributes = null,
        IReadOnlyList<SerialPieceInput>? openingSerials = null,
        ItemTrackingConversionRequest? trackingConversion = null,
        ItemPiecesFound? piecesFound = null)
    {
        // A null warranty does not match this pattern, so it passes unchanged; only values below 0
        // or above 120 fail.
        if (item.WarrantyMonths is < 0 or > 120)
            return Result.Fail("Warranty can be up to 120 months.");
        // Zero is stored as null, and items without serial tracking never keep a warranty.
        if (item.WarrantyMonths == 0)
            item.WarrantyMonths = null;
        if (item.SerialTracking == SerialTracking.None)
            item.WarrantyMonths = null;
        // AskSecondImei is forced to true for every mode except Imei, so only IMEI items can carry
        // a false value.
        if (item.SerialTracking != SerialTracking.Imei)
            item.AskSecondImei = true;

        if (string.IsNullOrWhiteSpace(item.ItemName))
            return Result.Fail("Item name is required.");
        item.ItemName = item.ItemName.Trim();
        if (item.ItemName.Length > 200)
            return Result.Fail("Item name cannot exceed 200 characters.\nमाल का नाम 200 अक्षरों से अधिक नहीं हो सकता।");
        // The canonical form is also the duplicate-name key used later, so a name that reduces to
        // nothing could never be compared.
        if (CanonicalItemName(item.ItemName).Length == 0)
            return Result.Fail("Item name must contain at least one letter or number.\nमाल के नाम में अक्षर या अंक जरूरी है।");

        // The code is upper-cased before the protected-code check and the exact-match uniqueness
        // query, so "opdfee" is refused as well.
        item.ItemCode = item.ItemCode.Trim().ToUpperInvariant();
        if (item.ItemCode == OpdFeeItemCode)
            return Result.Fail("OPDFEE is a protected system item and cannot be edited in Item Master.");
        item.Barcode = string.IsNullOrWhiteSpace(item.Barcode) ? null : item.Barcode.Trim();
        if (item.ItemCode.Length == 0)
            return Result.Fail("Item code is required.");

        // OpeningStockValue and ReorderLevel are included, so even derived values from the caller
        // must be non-negative.
        var amounts = new[] { item.PurchaseRate, item.SaleRate, item.WholesaleRate, item.Mrp, item.OpeningStockQty, item.OpeningStockValue, item.ReorderLevel };
        if (amounts.Any(v => v < 0))
            return Result.Fail("Prices and stock values cannot be negative.\nभाव और स्टॉक शून्य से कम नहीं हो सकते।");

        // Under "% off MRP" pricing the selling rate is recomputed from MRP and discount rather
        // than taken from the caller.
        if (item.SalePriceMethod == SalePriceMethod.MrpDiscount)
        {
            var discountOutOfRange = item.MrpDiscountPercent < 0 || item.MrpDiscountPercent > 100;
            // For example, 12.345 percent is refused for having three decimals, while 12.34
            // passes.
            if (discountOutOfRange || NumericRules.HasMoreThan(item.MrpDiscountPercent, 2))
                return Result.Fail("Discount off MRP must be 0 to 100, with at most 2 decimals.\nMRP पर छूट 0 से 100 के बीच रखें।");
            // Batch-tracked items may be saved with no item MRP. In that case the sale rate keeps
            // its incoming value.
            if (item.Mrp <= 0 && !item.TrackBatches)
                return Result.Fail("This item is priced as \"% off MRP\", which needs an MRP to work from.\nEither enter the MRP, or switch pricing to a fixed Selling Price.\nयह माल \"MRP पर छूट\" से लगता है, इसलिए MRP चाहिए।\nया तो MRP भरें, या भाव को तय विक्रय भाव पर बदलें।");
            if (item.Mrp > 0)
                item.SaleRate = WholesalePricingService.RetailBaseRate(item, null);
        }
        else if (item.SaleRate <= 0)
        {
            return Result.Fail("Enter the Selling Price (more than zero).\nविक्रय भाव भरें (शून्य से अधिक)।");
        }

        // The four-decimal check runs after SaleRate may have been recomputed, so a derived rate
        // is checked too.
        var prices = new[] { item.PurchaseRate, item.SaleRate, item.WholesaleRate, item.Mrp };
        if (prices.Any(v => NumericRules.HasMoreThan(v, 4)))
            return Result.Fail("Prices can have at most 4 decimal places.\nभाव में अधिकतम 4 दशमलव रखें।");
        var quantities = new[] { item.OpeningStockQty, item.ReorderLevel };
        if (quantities.Any(v => NumericRules.HasMoreThan(v, 3)))
            return Result.Fail("Stock quantity can have at most 3 decimal places.\nस्टॉक मात्रा में अधिकतम 3 दशमलव रखें।");

        if (item.UnitsPerPack < 1)
            return Result.Fail("Units in one pack cannot be less than one.");
        // For example, 2.5 units per pack fails because its truncation is 2.
        if (item.UnitsPerPack != decimal.Truncate(item.UnitsPerPack))
            return Result.Fail("Units in one pack must be a whole number, for example 10 tablets in one strip.\nएक पैक में माल की संख्या पूरी रखें, जैसे एक स्ट्रिप में 10 गोली।");
        if (item.UnitsPerPack > 1 && string.IsNullOrWhiteSpace(item.PackName))
            return Result.Fail("Enter the pack name, for example Strip or Box.\nपैक का नाम लिखें, जैसे Strip या Box।");

        // New batch-tracked items must start at zero stock, so the later branch that creates an
        // OPENING batch needs a positive quantity that this check refuses.
        if (item.Id == 0 && item.TrackBatches && item.OpeningStockQty > 0)
            return Result.Fail("Save this item with zero opening stock, then enter each Batch and Expiry in Stock Entry & Count.\nमाल को शून्य स्टॉक से सेव करें, फिर स्टॉक एंट्री में हर बैच और एक्सपायरी भरें।");

        // Opening cost is completed from whichever side was given. For example, 10 units at rate
        // 12.5 give a value of 125.00. With only a value of 125, the rate becomes 125 / 10 = 12.5
        // after rounding.
        if (item.Id == 0 && !item.IsService && !item.TrackBatches && item.OpeningStockQty > 0)
        {
            if (item.PurchaseRate <= 0 && item.OpeningStockValue <= 0)
                return Result.Fail("Enter the purchase cost when starting stock is more than zero; it is needed for correct stock value and profit.");
            if (item.PurchaseRate > 0)
                item.OpeningStockValue = Rounding.Money(item.OpeningStockQty * item.PurchaseRate);
            else
                item.PurchaseRate = PackUnitService.RoundRate(item.OpeningStockValue / item.OpeningStockQty);
        }
        // The null-forgiving operator holds because a pack name is required whenever UnitsPerPack
        // is above 1; single units always drop the name.
        item.PackName = item.UnitsPerPack > 1 ? item.PackName!.Trim() : null;

        // A tier value of exactly zero passes this check; only a non-positive quantity or a
        // negative value fails.
        if (item.WholesalePriceTiers.Any(t => t.MinQuantity <= 0 || t.Value < 0))
            return Result.Fail("Wholesale quantity and value must be greater than zero.\nथोक मात्रा और भाव सही भरें।");
        // Tiers are keyed by minimum quantity, so two tiers starting at the same quantity are
        // refused even if their modes differ.
        if (item.WholesalePriceTiers.GroupBy(t => t.MinQuantity).Any(g => g.Count() > 1))
            return Result.Fail("The same wholesale quantity is entered twice.\nएक ही थोक मात्रा दो बार भरी है।");
        if (item.WholesalePriceTiers.Any(t => t.Mode == WholesaleTierMode.Percentage && t.Value > 100))
            return Result.Fail("Wholesale discount cannot be more than 100%.\nथोक छूट 100% से अधिक नहीं हो सकती।");

        // One context serves every remaining check and write, so the transaction opened below
        // covers all of them.
        using var db = _factory.CreateDbContext();

        if (trackingConversion != null)
        {
            // The target is derived from the requested flags, and batch tracking wins over any
            // serial setting. The caller's conversion request must name exactly this target for
            // this saved item.
            var currentTarget = item.TrackBatches ? ItemTrackingTarget.Batch
                : item.SerialTracking == SerialTracking.Imei ? ItemTrackingTarget.Imei
                : item.SerialTracking == SerialTracking.Serial ? ItemTrackingTarget.Serial
                : ItemTrackingTarget.None;
            if (item.Id == 0 || trackingConversion.ItemId != item.Id || trackingConversion.Target != currentTarget)
                return Result.Fail("Tracking choice changed. Reload the item and try again.");
            // Conversion is blocked only by a link row in the Linked state.
            if (db.CloudFirmLinks.AsNoTracking().Any(x => x.LinkState == CloudFirmLinkState.Linked))
                return Result.Fail("This item already has stock. On a shop linked to Meltedex Cloud, its tracking cannot be changed.");
        }

        if (piecesFound != null)
        {
            if (item.Id == 0 || trackingConversion != null)
                return Result.Fail("Pieces found are added to an item that is already saved.");
            if (piecesFound.Pieces.Count == 0)
                return Result.Fail("Scan the pieces found.");
            if (item.SerialTracking == SerialTracking.None)
                return Result.Fail(item.ItemName + " is not counted by serial number.");
            // Pieces found are blocked by any link row at all, whatever its state.
            if (db.CloudFirmLinks.AsNoTracking().Any())
                return Result.Fail("Serial numbers are not available yet for a shop linked to Meltedex Cloud.");
            if (item.PurchaseRate <= 0)
                return Result.Fail("Enter the purchase cost to add the scanned pieces; it is needed for correct stock value and profit.");
        }

        if (trackingConversion == null)
        {
            // Without an explicit conversion request, SerialService decides whether the requested
            // tracking differs from what the stored item allows.
            var trackingProblem = SerialService.TrackingChangeProblem(db, item, item.SerialTracking, item.TrackBatches);
            if (trackingProblem != null)
                return Result.Fail(trackingProblem);
        }

        // On a shop with any link row, serial tracking may be kept only by items already saved
        // with it. New items, and items switching from None, are refused.
        if (item.SerialTracking != SerialTracking.None && db.CloudFirmLinks.Any())
        {
            if (item.Id == 0 || db.Items.AsNoTracking().Any(i => i.Id == item.Id && i.SerialTracking == SerialTracking.None))
                return Result.Fail("Serial numbers are not available yet for a shop linked to Meltedex Cloud.");
        }

        List<ItemSerial>? openingPieces = null;
        // Opening serials are validated against the opening quantity before anything is written.
        // The returned pieces are held until the item has an Id.
        if (item.Id == 0 && !item.IsService
            && (item.SerialTracking != SerialTracking.None || openingSerials is { Count: > 0 }))
        {
            var prepared = SerialService.PrepareInward(db, item, openingSerials ?? Array.Empty<SerialPieceInput>(), item.OpeningStockQty, new HashSet<string>());
            if (!prepared.Success)
                return Result.Fail(prepared.Error);
            openingPieces = prepared.Value;
        }

        // Cloud queuing applies only to a new item with opening stock while the cloud opening
        // service is active.
        var queueCloudOpening = item.Id == 0 && item.OpeningStockQty != 0 && _cloudOpening.IsActive(db);
        using IDbContextTransaction? transaction =
            queueCloudOpening || (item.Id == 0 && item.OpeningStockQty != 0) || variantSourceId.HasValue || trackingConversion != null || piecesFound != null
                ? db.Database.BeginTransaction(trackingConversion == null && piecesFound == null
                    ? IsolationLevel.ReadCommitted
                    : IsolationLevel.Serializable)
                : null;

        // The source item is loaded tracked, so any group change made to it is saved with the new
        // variant.
        if (variantSourceId is int sourceId)
        {
            var source = db.Items.SingleOrDefault(x => x.Id == sourceId);
            if (source is null)
                return Result.Fail("Original item no longer exists. Reload and try again.");
            // If the source already belongs to a group, the new item must carry the same group Id.
            if (source.VariantGroupId is Guid sourceGroup && item.VariantGroupId != sourceGroup)
                return Result.Fail("The original item changed. Reload and try again.");

            // Variant keys are built by C# code, so sibling attributes are pulled into memory
            // before comparing. For a new item no sibling has its Id, so every stored sibling
            // counts.
            var variantKey = ItemVariants.Key(ItemVariants.Parse(item.VariantAttributes));
            var siblingKeys = db.Items
                .Where(x => x.VariantGroupId == item.VariantGroupId)
                .Select(x => x.VariantAttributes)
                .AsEnumerable();
            if (siblingKeys.Any(x => ItemVariants.Key(ItemVariants.Parse(x)) == variantKey))
                return Result.Fail("This product already has a variant with these details.");

            // The first variant makes the source join the new group. The source's own attributes
            // are validated here because it had none before.
            if (source.VariantGroupId is null)
            {
                var variantProblem = ItemVariants.Problem(sourceAttributes);
                if (variantProblem != null)
                    return Result.Fail(variantProblem);
                source.VariantGroupId = item.VariantGroupId;
                source.VariantAttributes = ItemVariants.Serialize(sourceAttributes);
                source.ModifiedAt = _clock.Now;
            }
        }

        var itemNameKey = CanonicalItemName(item.ItemName);
        // Names are canonicalised in memory for every other item, so two names with the same
        // canonical form count as the same item. The Id filter lets an edit keep its own name.
        var otherNames = db.Items.AsNoTracking().Where(i => i.Id != item.Id).Select(i => i.ItemName).AsEnumerable();
        if (otherNames.Any(name => CanonicalItemName(name) == itemNameKey))
            return Result.Fail("This item name already exists. Open the existing item instead of creating it again.\nयह माल पहले से मौजूद है। नया बनाने के बजाय पुराना माल खोलें।");

        // Barcodes are compared upper-cased on both sides, so a barcode that differs only in
        // letter case is refused.
        var barcodeKey = item.Barcode?.ToUpperInvariant();
        if (barcodeKey != null
            && db.Items.Any(i => i.Id != item.Id && i.Barcode != null && i.Barcode.ToUpper() == barcodeKey))
            return Result.Fail("This barcode already belongs to another item.\nयह बारकोड पहले से दूसरे माल में है।");

        var slab = db.TaxSlabs.Find(item.TaxSlabId);
        // A null result means the GST setting for today could not be read, and its message is
        // returned as the failure.
        var chargesGst = ChargesOutputGst(db, _clock.Today, out var gstError);
        if (chargesGst is null)
            return Result.Fail(gstError);

        // The MRP ceiling is checked only when an MRP and a tax slab both exist; an unknown slab
        // skips it.
        if (item.Mrp > 0 && slab != null)
        {
            // Half a paisa of tolerance absorbs rounding. With MRP 100.00, a price of 100.004
            // passes and 100.006 fails.
            var mrpLimit = item.Mrp + 0.005m;
            var customerPays = WholesalePricingService.CustomerPaysPerUnit(
                WholesalePricingService.RetailBaseRate(item, null), item.SalePriceTaxMode, slab, chargesGst.Value);
            if (customerPays > mrpLimit)
            {
                var english = $"Selling price: the customer pays ₹{customerPays:0.00}, above MRP ₹{item.Mrp:0.00}. "
                    + "Raise the MRP, lower the Selling Price/discount, or set ‘GST already included’.\n";
                var hindi = $"ग्राहक ₹{customerPays:0.00} देगा, जो MRP ₹{item.Mrp:0.00} से अधिक है। MRP बढ़ाएँ, भाव/छूट घटाएँ, या ‘GST पहले से शामिल’ चुनें।";
                return Result.Fail(english + hindi);
            }

            // Tiers are checked in ascending quantity, so the smallest quantity that goes over MRP
            // is the one reported.
            foreach (var tier in item.WholesalePriceTiers.OrderBy(t => t.MinQuantity))
            {
                var tierPays = WholesalePricingService.CustomerPaysPerUnit(
                    WholesalePricingService.SuggestedRate(item, tier.MinQuantity, true, null), item.SalePriceTaxMode, slab, chargesGst.Value);
                if (tierPays > mrpLimit)
                    return Result.Fail($"At quantity {tier.MinQuantity:0.###}, customer pays ₹{tierPays:0.00}, above MRP ₹{item.Mrp:0.00}.\n{tier.MinQuantity:0.###} मात्रा पर ग्राहक ₹{tierPays:0.00} देगा, जो MRP ₹{item.Mrp:0.00} से अधिक है।");
            }
        }

        if (item.Id == 0)
        {
            // The code was upper-cased earlier, so this exact match is enough to find a code
            // already in use.
            if (db.Items.Any(i => i.ItemCode == item.ItemCode))
                return Result.Fail("Item code already exists.");

            // Stock on hand starts equal to the opening quantity.
            item.CurrentStockQty = item.OpeningStockQty;
            item.CreatedAt = DateTime.Now;
            db.Items.Add(item);
            // Saving here generates item.Id, which the opening transaction, serial pieces and
            // batch below all need.
            db.SaveChanges();

            if (item.OpeningStockQty != 0)
            {
                // Negative quantities were refused earlier, so the opening quantity is positive
                // here. Rate is value over quantity, for example 125 / 10 = 12.50.
                var opening = new StockTransaction
                {
                    ItemId = item.Id,
                    TransactionDate = item.OpeningStockDate ?? DateTime.Today,
                    TransactionType = VoucherType.OpeningStock,
                    ReferenceNumber = "OPENING",
                    QtyIn = item.OpeningStockQty,
                    ValueIn = item.OpeningStockValue,
                    Rate = item.OpeningStockQty != 0 ? Rounding.Money(item.OpeningStockValue / item.OpeningStockQty) : 0,
                    CreatedAt = DateTime.Now,
                    CloudDocumentSyncId = queueCloudOpening ? Guid.NewGuid() : null
                };
                db.StockTransactions.Add(opening);

                // The pieces get the new item Id. The save before RecordInward generates
                // opening.Id, which the serial movements reference.
                if (openingPieces is { Count: > 0 })
                {
                    foreach (var piece in openingPieces)
                        piece.ItemId = item.Id;
                    db.SaveChanges();
                    _serials.RecordInward(db, openingPieces, SerialMovementKind.Opening, opening.TransactionDate, null, opening.Id, "OPENING", null);
                }

                if (item.TrackBatches && item.OpeningStockQty > 0)
                {
                    db.ItemBatches.Add(new ItemBatch
                    {
                        ItemId = item.Id,
                        BatchNumber = "OPENING",
                        ExpiryDate = null,
                        Mrp = item.Mrp,
                        Quantity = item.OpeningStockQty,
                        CreatedAt = DateTime.Now
                    });
                }
                db.SaveChanges();

                // Queuing runs after the stock rows exist. A failure returns without commit, so
                // the inserted item and stock are rolled back with it.
                if (queueCloudOpening)
                {
                    var queued = _cloudOpening.EnqueueOpeningStock(db, item, opening.TransactionDate, [(opening, null)]);
                    if (!queued.Success)
                        return queued;
                    db.SaveChanges();
                }
            }
        }
        else
        {
            // The tiers are loaded with the row so the old tier rows can be removed when the new
            // set replaces them.
            var existing = db.Items.Include(i => i.WholesalePriceTiers).FirstOrDefault(i => i.Id == item.Id);
            if (existing is null)
                return Result.Fail("Item not found.");

            // The conversion proceeds only if the stored revision and stock still match what the
            // caller saw when building the request.
            if (trackingConversion != null
                && (existing.SyncRevision != trackingConversion.ExpectedItemRevision || existing.CurrentStockQty != trackingConversion.ExpectedStockQty))
                return Result.Fail("Stock or item details changed. Refresh this item and try again.");
            // Pieces found are accepted only while stored stock is exactly zero.
            if (piecesFound != null
                && (existing.SyncRevision != piecesFound.ExpectedItemRevision || existing.CurrentStockQty != 0))
                return Result.Fail("Stock or item details changed. Refresh this item and try again.");

            // Setting the original RowVersion makes the save compare against the caller's version.
            // A mismatch raises the concurrency exception caught below.
            if (item.RowVersion is { Length: > 0 })
                db.Entry(existing).Property(e => e.RowVersion).OriginalValue = item.RowVersion;

            // Pack names are compared trimmed and case-insensitively, so "strip" and "Strip "
            // count as unchanged.
            var packingChanged = existing.PrimaryUnitId != item.PrimaryUnitId
                || existing.UnitsPerPack != item.UnitsPerPack
                || !string.Equals(existing.PackName?.Trim(), item.PackName?.Trim(), StringComparison.OrdinalIgnoreCase);
            // Any sale line, credit note line or batch locks the packing, since existing
            // quantities were recorded under it.
            var hasHistory = db.SalesInvoiceItems.Any(l => l.ItemId == existing.Id)
                || db.CreditNoteItems.Any(l => l.ItemId == existing.Id)
                || db.ItemBatches.Any(b => b.ItemId == existing.Id);
            if (packingChanged && hasHistory)
                return Result.Fail("Pack name, pack size or loose unit cannot be changed once the item has been sold or has batches. Create a new item for the new packing.\nबिक्री या बैच बनने के बाद पैक/इकाई नहीं बदल सकते। नई पैकिंग के लिए नया माल बनाएँ।");

            if (trackingConversion != null)
            {
                // The conversion runs on this same context, inside the serializable transaction
                // opened above.
                var converted = new ItemTrackingConversionService(_factory, _audit, _session, _clock).Apply(db, trackingConversion);
                if (!converted.Success)
                    return converted;
            }

            // The old tax mode is captured before it is overwritten, for the audit entry at the
            // end.
            var previousTaxMode = existing.SalePriceTaxMode;
            existing.ItemName = item.ItemName;
            existing.SearchAlias = item.SearchAlias;
            existing.CategoryId = item.CategoryId;
            existing.DosageForm = item.DosageForm;
            existing.PrimaryUnitId = item.PrimaryUnitId;
            existing.PackName = string.IsNullOrWhiteSpace(item.PackName) ? null : item.PackName.Trim();
            // UnitsPerPack was already validated as at least 1, so Math.Max leaves it unchanged
            // here.
            existing.UnitsPerPack = Math.Max(1, item.UnitsPerPack);
            existing.HsnCode = item.HsnCode;
            existing.IsService = item.IsService;
            existing.TaxSlabId = item.TaxSlabId;
            existing.PurchaseRate = item.PurchaseRate;
            existing.SaleRate = item.SaleRate;
            existing.SalePriceTaxMode = item.SalePriceTaxMode;
            existing.SalePriceMethod = item.SalePriceMethod;
            existing.MrpDiscountPercent = item.MrpDiscountPercent;
            existing.Mrp = item.Mrp;
            existing.WholesaleRate = item.WholesaleRate;
            // Tiers are replaced, not merged: old rows are deleted and new rows copy only
            // quantity, mode and value, with a fresh CreatedAt.
            db.WholesalePriceTiers.RemoveRange(existing.WholesalePriceTiers);
            existing.WholesalePriceTiers = item.WholesalePriceTiers
                .Select(t => new WholesalePriceTier { MinQuantity = t.MinQuantity, Mode = t.Mode, Value = t.Value, CreatedAt = DateTime.Now })
                .ToList();
            existing.Barcode = string.IsNullOrWhiteSpace(item.Barcode) ? null : item.Barcode.Trim();
            existing.RackLocation = string.IsNullOrWhiteSpace(item.RackLocation) ? null : item.RackLocation.Trim();
            existing.CategoryId = item.CategoryId;
            existing.ReorderLevel = item.ReorderLevel;

            // These batch switch rules apply only outside a conversion. Turning batches on needs
            // zero stock, and turning them off needs no batch holding stock.
            if (trackingConversion == null && item.TrackBatches && !existing.TrackBatches)
            {
                if (existing.CurrentStockQty > 0)
                    return Result.Fail("Batch tracking cannot be switched on while this item has stock. First bring its stock to zero, switch batch tracking on, then use Stock Entry & Count with the real batch and expiry.\nस्टॉक रहते बैच ट्रैकिंग चालू नहीं कर सकते। पहले स्टॉक शून्य करें, फिर बैच चालू करके स्टॉक एंट्री में असली बैच और एक्सपायरी भरें।");
            }
            else if (trackingConversion == null && !item.TrackBatches && existing.TrackBatches)
            {
                if (db.ItemBatches.Any(b => b.ItemId == existing.Id && b.Quantity > 0))
                    return Result.Fail("Batch tracking cannot be switched off while batches hold stock.\nबैच में माल है — बैच ट्रैकिंग बंद नहीं हो सकती।");
            }

            existing.TrackBatches = item.TrackBatches;
            existing.SerialTracking = item.SerialTracking;
            existing.WarrantyMonths = item.WarrantyMonths;
            existing.AskSecondImei = item.AskSecondImei;
            // The refusal comes after fields were copied, but nothing is saved, because the
            // context is disposed without SaveChanges.
            if (existing.IsActive != item.IsActive)
                return Result.Fail("Use the Retire/Restore action to change whether this item is available for billing.");
            existing.ModifiedAt = DateTime.Now;

            try
            {
                // This single save writes the field changes, the tier replacement, any conversion,
                // and the source check done through RowVersion.
                db.SaveChanges();
            }
            catch (DbUpdateConcurrencyException)
            {
                return Result.Fail("This item was changed by another user. Please reload and try again.");
            }

            if (piecesFound != null)
            {
                // Pieces are recorded only after the item fields are saved, using the purchase
                // rate already checked as positive.
                var recorded = StockService.RecordPiecesFound(db, existing, piecesFound.Pieces, "Pieces found (Item Master)", _serials, _clock.Today);
                if (!recorded.Success)
                    return Result.Fail(recorded.Error);
                var countedBy = existing.SerialTracking == SerialTracking.Imei ? "IMEI" : "serial number";
                _audit.Add(db, "Update", "Item", existing.ItemCode,
                    $"Counted by {countedBy}; {piecesFound.Pieces.Count} piece(s) found in the shop added at ₹{existing.PurchaseRate:N2} each");
                db.SaveChanges();
            }

            // The audit entry is written only when the GST treatment of the selling price actually
            // changed.
            if (previousTaxMode != existing.SalePriceTaxMode)
            {
                _audit.Log("Update", "Item", existing.ItemCode,
                    "GST in Selling Price: " + Labels.TaxModeLabel(previousTaxMode) + " → " + Labels.TaxModeLabel(existing.SalePriceTaxMode));
            }
        }

        // When no transaction was opened, every SaveChanges above has already committed on its
        // own.
        transaction?.Commit();
        return Result.Ok();
    }
}
