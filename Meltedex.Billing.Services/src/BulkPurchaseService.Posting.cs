/*
 * Posts one supplier purchase bill from many loosely typed rows, all inside a single serializable
 * transaction. Post indexes active items by name, code and barcode, matches each row to one of
 * them or builds an unsaved item through PrepareNewItem, and collects every validation error
 * before writing anything. Only when the sheet is clean does it create categories and items,
 * revise prices and HSN codes of existing items, and pass the purchase lines to the invoice
 * service on the same context. Audit entries join that context, so the bill, the new items and the
 * audit trail commit or roll back together.
 */
using Meltedex.Billing.Core;
using System.Data;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;

namespace Meltedex.Billing.Services;

/// <summary>
/// Bulk purchase posting. A shopkeeper writes many purchase lines at once — free text, not the
/// exact item-master name. Each line either picks an existing item or is created inline in the
/// same all-or-nothing transaction. Stock, batches and expiry update by reusing the single-bill
/// purchase path.
/// </summary>
public sealed class BulkPurchaseService {
    /// <summary>
    /// Each call to Post creates its own context from this factory, so one post owns one context
    /// and one transaction.
    /// </summary>
    private readonly IDbContextFactory<BillingDbContext> _factory;
    /// <summary>
    /// Receives Post's context when it creates the invoice, so the bill is written inside Post's
    /// transaction.
    /// </summary>
    private readonly InvoiceService _invoices;
    /// <summary>
    /// Supplies the current company and the permission check for creating items.
    /// </summary>
    private readonly IExecutionContext _session;
    /// <summary>
    /// Entries are added to Post's context, so they are saved and rolled back with the bill.
    /// </summary>
    private readonly AuditService _audit;

    public BulkPurchaseService(IDbContextFactory<BillingDbContext> factory, InvoiceService invoices,
        IExecutionContext session, AuditService audit) {
        _factory = factory;
        _invoices = invoices;
        _session = session;
        _audit = audit;
    }

    /// <summary>
    /// Validation problems are gathered across all rows so the user sees every error at once. Later
    /// checks (permission, MRP, invoice creation) stop at the first failure and return a single
    /// error.
    /// </summary>
    public BulkPurchaseOutcome Post(BulkPurchaseRequest request) {
        var errors = new List<BulkPurchaseRowError>();
        var company = _session.CurrentCompany;
        // Returns before any context is opened. Row 0 marks an error for the whole bill.
        if (company is null)
            return Failure(0, "Bill", "No active company. · कंपनी नहीं चुनी गई।");

        using var dbx = _factory.CreateDbContext();
        // Serializable isolation keeps the reads used below for duplicate names, duplicate
        // barcodes and the next item code consistent with the writes made before commit. A
        // conflicting concurrent post ends in an exception that the catch blocks handle.
        using var tx = dbx.Database.BeginTransaction(IsolationLevel.Serializable);
        try {
            // The party must be active and typed as a supplier or both. A bad party is recorded as
            // an error, but the rows are still checked.
            var party = dbx.Parties.AsNoTracking().FirstOrDefault(p => p.Id == request.PartyId && p.IsActive
                && (p.PartyType == PartyType.Supplier || p.PartyType == PartyType.Both));
            if (party is null)
                errors.Add(new BulkPurchaseRowError(0, "Supplier", "Choose an active supplier. · सही सप्लायर चुनें।"));

            // Only active items can be matched. Unit and tax slab are loaded because the MRP check
            // later needs the slab.
            var existingItems = dbx.Items.AsNoTracking().Include(i => i.PrimaryUnit).Include(i => i.TaxSlab)
                .Where(i => i.IsActive).ToList();
            // Maps each trimmed name, code or barcode, ignoring case, to every item that uses it.
            // It holds a list so a reference shared by two items can be reported as ambiguous.
            var itemByReference = new Dictionary<string, List<Item>>(StringComparer.OrdinalIgnoreCase);
            void addReference(string? reference, Item item) {
                if (string.IsNullOrWhiteSpace(reference)) return;
                var key = reference.Trim();
                if (!itemByReference.TryGetValue(key, out var group)) itemByReference[key] = group = [];
                // The same item is stored once per key. For example, an item named "Sugar" with
                // code "SUGAR" gives one key with one entry, not a false ambiguity.
                if (group.All(existing => existing.Id != item.Id)) group.Add(item);
            }
            foreach (var item in existingItems) {
                addReference(item.ItemName, item);
                addReference(item.ItemCode, item);
                addReference(item.Barcode, item);
            }
            var resolved = new List<(BulkPurchaseRowInput Row, int RowNo, Item Item, DateTime? Expiry)>();
            var newItems = new List<Item>();
            // Holds the signatures of accepted rows, so an exact repeat of a row is rejected.
            var sheetItemKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The allowed categories, units and pack names depend on the business type. They
            // restrict what a new item may use.
            var itemCatalogues = ItemEntrySettingsService.BuildLists(dbx, company.BusinessType);
            var allowedCategories = itemCatalogues.Categories.Select(x => x.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var allowedUnits = itemCatalogues.Units.Select(x => x.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var allowedPacks = itemCatalogues.PackNames.Select(x => x.Value)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Units are keyed by trimmed symbol, ignoring case. If two units share a symbol, the
            // first one read wins.
            var unitsBySymbol = dbx.Units.ToList().GroupBy(x => x.Symbol.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var taxSlabs = dbx.TaxSlabs.ToList();
            // Built from all items, inactive ones included. A new item therefore cannot reuse an
            // inactive item's name, even though that item cannot be matched above.
            var existingNames = dbx.Items.AsNoTracking().Select(i => i.ItemName).AsEnumerable()
                .Select(CanonicalItemName).ToHashSet(StringComparer.Ordinal);
            var sheetNames = new HashSet<string>(StringComparer.Ordinal);
            // Also includes inactive items, with each barcode trimmed before comparison.
            var existingBarcodes = dbx.Items.AsNoTracking().Where(i => i.Barcode != null && i.Barcode != "")
                .Select(i => i.Barcode!).AsEnumerable().Select(x => x.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var sheetBarcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            int rowPosition = 0;
            foreach (var row in request.Rows) {
                rowPosition++;
                // Uses the caller's row number when positive. Otherwise it falls back to the
                // row's position in the sheet, so the third row becomes 3.
                int rowNo = row.RowNumber > 0 ? row.RowNumber : rowPosition;
                string reference = row.ItemReference.Trim();
                if (reference.Length == 0) {
                    errors.Add(new BulkPurchaseRowError(rowNo, nameof(row.ItemReference), "Item name is required. · माल का नाम जरूरी है।"));
                    continue;
                }

                Item? item = null;
                // An explicit item id takes priority over the text. The id must belong to an
                // active item; if it does not, item stays null and the row needs new-item details.
                if (row.ItemId > 0) item = existingItems.FirstOrDefault(i => i.Id == row.ItemId);
                else {
                    // Matching is an exact, case-insensitive match on the trimmed text. No match
                    // leaves item null for the new-item path, and two or more matches add an
                    // ambiguity error.
                    var found = itemByReference.GetValueOrDefault(reference) ?? [];
                    if (found.Count == 1) item = found[0];
                    else if (found.Count > 1)
                        errors.Add(new BulkPurchaseRowError(rowNo, nameof(row.ItemReference), "This reference matches more than one item. Use the item code. · माल कोड लिखें।"));
                }
                // Marks the error count after the lookup, so only errors raised from here on can
                // stop this row being accepted. An earlier ambiguity error still blocks posting
                // through the overall count at the end.
                int errorCountBeforeItem = errors.Count;
                // A row with no match and no new-item details is rejected. With details,
                // PrepareNewItem validates them and returns an unsaved item (Id 0) or null.
                if (item is null && row.NewItem is null)
                    errors.Add(new BulkPurchaseRowError(rowNo, nameof(row.ItemReference), "Choose an existing item or complete the new-item details. · मौजूदा माल चुनें या नए माल की जानकारी भरें।"));
                else if (item is null)
                    item = PrepareNewItem(row, rowNo, company, unitsBySymbol, taxSlabs, allowedCategories,
                        allowedUnits, allowedPacks, existingNames, sheetNames, existingBarcodes, sheetBarcodes, errors);

                // These checks run even when no item was found, so every problem in the row is
                // reported together.
                if (row.Quantity <= 0) errors.Add(new(rowNo, nameof(row.Quantity), "Quantity must be more than zero. · मात्रा शून्य से अधिक रखें।"));
                // Medical businesses buy whole packs only: 3 passes, 2.5 is rejected.
                if (company.BusinessType == BusinessType.Pharmacy && row.Quantity != decimal.Truncate(row.Quantity))
                    errors.Add(new(rowNo, nameof(row.Quantity), "Write complete packs only. · केवल पूरे पैक लिखें।"));
                if (row.Rate < 0) errors.Add(new(rowNo, nameof(row.Rate), "Rate cannot be negative. · भाव शून्य से कम नहीं हो सकता।"));
                // Decimal-place limits are 3 for quantity, 4 for rate and MRP, and 2 for discount.
                if (NumericRules.HasMoreThan(row.Quantity, 3))
                    errors.Add(new(rowNo, nameof(row.Quantity), "Quantity can have at most 3 decimal places."));
                if (NumericRules.HasMoreThan(row.Rate, 4))
                    errors.Add(new(rowNo, nameof(row.Rate), "Rate can have at most 4 decimal places."));
                // Both ends are inclusive, so 0% and 100% are allowed.
                if (row.DiscountPercent < 0 || row.DiscountPercent > 100)
                    errors.Add(new(rowNo, nameof(row.DiscountPercent), "Discount must be from 0 to 100%. · छूट 0 से 100% के बीच रखें।"));
                if (NumericRules.HasMoreThan(row.DiscountPercent, 2))
                    errors.Add(new(rowNo, nameof(row.DiscountPercent), "Discount can have at most 2 decimal places."));
                // A blank MRP is null, does not match the pattern, and passes.
                if (row.Mrp is < 0) errors.Add(new(rowNo, nameof(row.Mrp), "MRP cannot be negative. · MRP शून्य से कम नहीं हो सकती।"));
                if (row.Mrp is { } rowMrp && NumericRules.HasMoreThan(rowMrp, 4))
                    errors.Add(new(rowNo, nameof(row.Mrp), "MRP can have at most 4 decimal places."));

                DateTime? expiry = null;
                // Expiry is optional here. Unparseable text adds an error and leaves expiry null.
                if (!string.IsNullOrWhiteSpace(row.ExpiryText)) {
                    if (!TryParseExpiry(row.ExpiryText, out expiry))
                        errors.Add(new(rowNo, "Expiry", "Write expiry as MM/YY, for example 07/28. · एक्सपायरी MM/YY में लिखें।"));
                }
                // Batch and expiry are required only for batch-tracked goods that are not
                // services. Items created from this sheet never track batches, so in practice this
                // applies to existing items.
                if (item?.TrackBatches == true && !item.IsService && string.IsNullOrWhiteSpace(row.BatchNumber))
                    errors.Add(new(rowNo, nameof(row.BatchNumber), "Batch number is required for this item. · इस दवाई का बैच नंबर जरूरी है।"));
                if (item?.TrackBatches == true && !item.IsService && string.IsNullOrWhiteSpace(row.ExpiryText))
                    errors.Add(new(rowNo, "Expiry", "Batch expiry is required for this item. · इस दवाई की एक्सपायरी जरूरी है।"));
                // For medical businesses, batch-tracked goods must carry a positive printed MRP.
                if (company.BusinessType == BusinessType.Pharmacy && item?.TrackBatches == true && !item.IsService
                    && !(row.Mrp is { } mrp && mrp > 0))
                    errors.Add(new(rowNo, nameof(row.Mrp), "Printed MRP is required for this batch. · इस बैच की छपी MRP जरूरी है।"));

                // A row is accepted only if it resolved to an item and added no errors since the
                // lookup.
                if (errors.Count == errorCountBeforeItem && item is not null) {
                    // Existing items are identified by id and new ones by canonical name. The
                    // prefix keeps a new item's key from ever equalling a numeric id.
                    string itemReference = item.Id > 0 ? item.Id.ToString(CultureInfo.InvariantCulture)
                        : "NEW:" + CanonicalItemName(item.ItemName);
                    // Uses invariant formatting so equal values always give the same text. An
                    // example signature is "12|5|40|0|B7|2028-07-31|55". Rows that differ only in
                    // batch, expiry or MRP are both kept.
                    string signature = string.Join("|", itemReference, row.Quantity.ToString(CultureInfo.InvariantCulture),
                        row.Rate.ToString(CultureInfo.InvariantCulture),
                        row.DiscountPercent.ToString(CultureInfo.InvariantCulture),
                        (row.BatchNumber ?? "").Trim().ToUpperInvariant(),
                        expiry?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                        row.Mrp?.ToString(CultureInfo.InvariantCulture) ?? "");
                    if (!sheetItemKeys.Add(signature)) errors.Add(new(rowNo, nameof(row.ItemReference), "This exact purchase row appears twice. Combine its quantity into one row. · यही खरीद पंक्ति दो बार है; मात्रा एक पंक्ति में जोड़ें।"));
                    else {
                        resolved.Add((row, rowNo, item, expiry));
                        // Each new item is added here once, because PrepareNewItem rejects a
                        // second row with the same new name.
                        if (item.Id == 0) newItems.Add(item);
                    }
                }
            }
            // An empty sheet is an error, even when the supplier is valid.
            if (request.Rows.Count == 0) errors.Add(new(0, nameof(BulkPurchaseRowInput.ItemReference), "Add at least one item. · कम से कम एक माल लिखें।"));
            // Returns with nothing written. Disposing the uncommitted transaction rolls it back.
            if (errors.Count > 0)
                return new BulkPurchaseOutcome { Errors = errors };
            // Permission is checked only after validation passes and only when the sheet needs new
            // items.
            if (newItems.Count > 0 && !_session.Can("Items", PermissionAction.Create))
                return Failure(0, nameof(BulkPurchaseRowInput.ItemReference), "You can purchase existing items, but you do not have permission to create new items.");

            if (newItems.Count > 0) {
                // Existing categories are matched ignoring case. If names repeat, the first one
                // read wins.
                var categories = dbx.ItemCategories.ToList().GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                foreach (var item in newItems) {
                    // The placeholder category from PrepareNewItem is replaced by an existing
                    // category or by one newly added category. All new items that share that name,
                    // ignoring case, then share that one row.
                    string categoryName = item.Category.Name;
                    if (!categories.TryGetValue(categoryName, out var category)) {
                        category = new ItemCategory { Name = categoryName, CreatedAt = DateTime.Now };
                        dbx.ItemCategories.Add(category);
                        categories.Add(categoryName, category);
                    }
                    item.Category = category;
                }
                // The next code is the highest numeric suffix among codes starting with ITM, plus
                // one. Inactive items count, a non-numeric suffix counts as 0, and with no such
                // codes numbering starts at 1. For example, ITM0042 and ITM0107 give 108.
                int nextCode = dbx.Items.AsNoTracking().Where(i => i.ItemCode.StartsWith("ITM")).Select(i => i.ItemCode)
                    .AsEnumerable().Select(code => int.TryParse(code.AsSpan(3), out int value) ? value : 0)
                    .DefaultIfEmpty(0).Max() + 1;
                foreach (var item in newItems) {
                    var createdItem = item;
                    // Pads to four digits, so 108 becomes ITM0108. From 10000 up the code just
                    // gets longer.
                    createdItem.ItemCode = $"ITM{nextCode++:0000}";
                    dbx.Items.Add(createdItem);
                }
                // Saving here gives the new items their ids before purchase lines refer to them.
                // The transaction is still open, so a later failure undoes this save.
                dbx.SaveChanges();
            }

            // The GST scheme in force on the invoice date decides whether GST is added to the
            // customer price. With no company or no matching period, pricing is treated as
            // regular.
            var detailedCompany = dbx.Companies.Include(c => c.GstSchemePeriods).FirstOrDefault();
            var postingScheme = detailedCompany is null
                ? null : GstSchemePeriodPolicy.OnDate(detailedCompany, request.InvoiceDate, out _);
            bool postingRegular = postingScheme is not { } posting
                || posting.GstScheme == GstScheme.Regular;
            // Only existing items get price revisions. New items already carry the sheet's prices.
            foreach (var entry in resolved) {
                if (newItems.Contains(entry.Item)) continue;
                // Sheet prices are per pack and the item master stores per-unit prices. For
                // example, a selling price of 120 for a pack of 10 gives 12 per unit.
                decimal divisor = entry.Item.UnitsPerPack > 0 ? entry.Item.UnitsPerPack : 1;
                decimal? saleRateInput = entry.Row.SellingPrice is > 0
                    ? PackUnitService.RoundRate(entry.Row.SellingPrice.Value / divisor) : null;
                // The row's MRP updates the master only for items without batches. Batch items
                // keep their MRP on the batch through the purchase line.
                decimal? mrpInput = !entry.Item.TrackBatches && entry.Row.Mrp is > 0
                    ? PackUnitService.RoundRate(entry.Row.Mrp.Value / divisor) : null;
                if (saleRateInput is null && mrpInput is null) continue;
                // A price not given in the row falls back to the master's current value. The MRP
                // check then tests the combination that would actually result.
                decimal saleRate = saleRateInput ?? entry.Item.SaleRate;
                decimal printedMrp = mrpInput ?? entry.Item.Mrp;
                // Uses the item's tax mode and slab to find what the customer pays per unit.
                // Without a slab, the customer pays the rate itself.
                decimal payable = entry.Item.TaxSlab is { } saleSlab
                    ? WholesalePricingService.CustomerPaysPerUnit(saleRate, entry.Item.SalePriceTaxMode, saleSlab, postingRegular)
                    : saleRate;
                // Allows half a paisa for rounding: a payable of 100.004 against an MRP of 100
                // passes, while 100.01 fails. Returning here abandons the whole post, including
                // items saved above.
                if (printedMrp > 0 && payable > printedMrp + 0.005m)
                    return Failure(entry.RowNo, nameof(BulkPurchaseRowInput.SellingPrice),
                        payable == saleRate
                            ? $"Selling price ₹{saleRate:0.00} would be above MRP ₹{printedMrp:0.00} for {entry.Item.ItemName}. · बिक्री भाव MRP से अधिक है।"
                            : $"Selling price ₹{saleRate:0.00} makes the customer pay ₹{payable:0.00} with GST, above MRP ₹{printedMrp:0.00} for {entry.Item.ItemName}. · GST जोड़कर ग्राहक MRP से अधिक देगा।");
                // Loads a tracked copy, because the list read earlier was not tracked and edits to
                // it would not be saved.
                var live = dbx.Items.FirstOrDefault(i => i.Id == entry.Item.Id);
                if (live is null) continue;
                // Records the old price and MRP for the audit text.
                string before = $"₹{live.SaleRate:0.00}/₹{live.Mrp:0.00}";
                string beforeHsn = live.HsnCode ?? "";
                bool changed = false;
                if (saleRateInput is { } newSale && newSale != live.SaleRate) { live.SaleRate = newSale; changed = true; }
                if (mrpInput is { } newMrp && newMrp != live.Mrp) { live.Mrp = newMrp; changed = true; }
                // A supplier's printed HSN is authoritative on the bill; correct the item master.
                string invoiceHsn = (entry.Row.HsnCode ?? "").Trim();
                // The HSN code changes only when the row gives one that differs ignoring case. A
                // blank row value never clears the master's code.
                bool hsnChanged = invoiceHsn.Length > 0 && !string.Equals(invoiceHsn, beforeHsn, StringComparison.OrdinalIgnoreCase);
                if (hsnChanged) { live.HsnCode = invoiceHsn; changed = true; }
                // Rows that change nothing leave no audit entry and no modified time.
                if (!changed) continue;
                live.ModifiedAt = DateTime.Now;
                // The text reads, for example, "₹10.00/₹12.00 → ₹11.00/₹12.00", with the HSN
                // change appended when the HSN code changed.
                string action = !hsnChanged ? $"Price revised on bulk purchase: {before} → ₹{live.SaleRate:0.00}/₹{live.Mrp:0.00}"
                    : $"Price/HSN revised on bulk purchase: {before} → ₹{live.SaleRate:0.00}/₹{live.Mrp:0.00}, "
                        + $"HSN {(beforeHsn.Length == 0 ? "(none)" : beforeHsn)} → {live.HsnCode}";
                // The entry joins this context, so it is written only if the bill commits.
                _audit.Add(dbx, "Update", nameof(Item), live.ItemName, action);
            }
            // Turns each accepted row into a purchase line from pack quantity and rate. A blank
            // batch becomes null and a non-positive MRP is dropped.
            var purchaseLines = resolved.Select(entry => PackUnitService.ToInput(entry.Item, entry.Row.Quantity, entry.Row.Rate,
                entry.Row.DiscountPercent, false, string.IsNullOrWhiteSpace(entry.Row.BatchNumber) ? null : entry.Row.BatchNumber.Trim(),
                entry.Expiry, entry.Row.Mrp is > 0 ? entry.Row.Mrp : null)).ToList();
            // Passes this context so the invoice and its stock effects join the open transaction.
            var invoiceResult = _invoices.CreatePurchaseInvoice(dbx, new PurchaseInvoiceRequest {
                PartyId = request.PartyId, InvoiceDate = request.InvoiceDate,
                SupplierInvoiceDate = request.SupplierInvoiceDate,
                SupplierInvoiceNumber = string.IsNullOrWhiteSpace(request.SupplierInvoiceNumber) ? null : request.SupplierInvoiceNumber.Trim(),
                IsReverseCharge = request.IsReverseCharge,
                IsCredit = request.IsCredit, PaymentMode = request.PaymentMode,
                PaidNowAmount = request.PaidNowAmount, PaymentParts = request.PaymentParts,
                Narration = request.Narration, Lines = purchaseLines,
            }, false);
            // Nothing is committed. The transaction is rolled back when it is disposed.
            if (!invoiceResult.Success)
                return Failure(0, "Bill", invoiceResult.Error ?? "Could not save purchase.");

            var invoice = invoiceResult.Value!;
            if (newItems.Count > 0) {
                // One entry lists every item created with this bill, under its invoice number.
                _audit.Add(dbx, "Create", nameof(Item), $"{newItems.Count} items", "Created with bulk purchase " + invoice.InvoiceNumber
                    + ": " + string.Join(", ", newItems.Select(i => i.ItemName)));
            }
            // The party was validated before any writes, so its name is present here.
            _audit.Add(dbx, "Post", nameof(PurchaseInvoice), invoice.InvoiceNumber, $"{party?.Name} · ₹{invoice.GrandTotal:N2} · {newItems.Count} new item(s)");
            // Writes the remaining tracked changes, audit entries included, before the commit.
            dbx.SaveChanges();
            tx.Commit();
            // Called only after commit, so it never runs for a bill that was rolled back.
            _invoices.NotifyCloudQueueChanged();
            return new BulkPurchaseOutcome { Invoice = invoice, NewItemsCreated = newItems.Count };
        }
        catch (DbUpdateException) {
            // Any save failure becomes one bill-level message. A failure of the rollback itself is
            // ignored so that message still reaches the user.
            try { tx.Rollback(); } catch { }
            return Failure(0, "Bill", "Could not save — a duplicate item, barcode or bill number may already exist. Review the sheet and try again. · दोहरा माल/बारकोड/बिल नंबर हो सकता है। जाँचकर फिर सेव करें।");
        }
        catch {
            try { tx.Rollback(); } catch { }
            // After attempting rollback, other exceptions are rethrown with their original stack.
            throw;
        }
    }

    /// <summary>
    /// Validates one row's new-item details and appends any errors. It can still return a built
    /// item when some checks failed; Post's error count decides whether the row is accepted. It
    /// returns null when unit or slab is missing, or for medical businesses.
    /// </summary>
    private static Item? PrepareNewItem(BulkPurchaseRowInput row, int rowNo, Company company,
        IReadOnlyDictionary<string, UnitOfMeasure> units, IReadOnlyList<TaxSlab> slabs,
        IReadOnlySet<string> allowedCategories, IReadOnlySet<string> allowedUnits, IReadOnlySet<string> allowedPacks,
        IReadOnlySet<string> existingNames, HashSet<string> sheetNames, IReadOnlySet<string> existingBarcodes,
        HashSet<string> sheetBarcodes, List<BulkPurchaseRowError> errors) {
        // Post calls this method only when NewItem is set.
        var input = row.NewItem!;
        // Medical businesses cannot create items from this sheet.
        if (company.BusinessType == BusinessType.Pharmacy) {
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(row.ItemReference), "Create medicines in the guided Item Master, then select them here."));
            return null;
        }
        string name = row.ItemReference.Trim();
        // The canonical key checks uniqueness against both the master and earlier rows. The name
        // is recorded for the sheet only when the earlier checks pass.
        string key = CanonicalItemName(name);
        // The name checks are chained, so only the first name problem is reported.
        if (name.Length > 200) errors.Add(new(rowNo, nameof(row.ItemReference), "Item name cannot exceed 200 characters."));
        else if (key.Length == 0) errors.Add(new(rowNo, nameof(row.ItemReference), "Item name must contain a letter or number."));
        else if (existingNames.Contains(key)) errors.Add(new(rowNo, nameof(row.ItemReference), "This item already exists. Select it from the suggestions."));
        else if (!sheetNames.Add(key)) errors.Add(new(rowNo, nameof(row.ItemReference), "The same new item appears twice in this sheet."));

        string categoryName = input.CategoryName.Trim();
        // A blank category falls back to the company default, then to a fixed general name. The
        // result must still be in the allowed list.
        if (categoryName.Length == 0)
            categoryName = string.IsNullOrWhiteSpace(company.DefaultItemCategory) ? "General · सामान्य" : company.DefaultItemCategory.Trim();
        if (!allowedCategories.Contains(categoryName))
            errors.Add(new BulkPurchaseRowError(rowNo, "Category", "Choose a category from the configured list."));

        string unitSymbol = input.UnitSymbol.Trim();
        // The unit must exist in the units table and also appear in the allowed list.
        units.TryGetValue(unitSymbol, out var unit);
        if (unit is null || !allowedUnits.Contains(unitSymbol))
            errors.Add(new BulkPurchaseRowError(rowNo, "Unit", "Choose a unit from the configured list."));

        string? packName = string.IsNullOrWhiteSpace(input.PackName) ? null : input.PackName.Trim();
        if (packName is not null && !allowedPacks.Contains(packName))
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(input.PackName), "Choose a pack type from the configured list."));
        // Units per pack must be a whole number of at least 1, and a named pack needs more than
        // one unit. For example, "Box" with 12 is valid; "Box" with 1, or no name with 12, is
        // rejected.
        if (input.UnitsPerPack < 1 || input.UnitsPerPack != decimal.Truncate(input.UnitsPerPack))
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(input.UnitsPerPack), "Units in one pack must be a whole number of at least one."));
        if (input.UnitsPerPack > 1 && packName is null)
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(input.PackName), "Choose the pack type when a pack contains multiple units."));
        if (packName is not null && input.UnitsPerPack <= 1)
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(input.UnitsPerPack), "A named pack must contain more than one unit."));

        // The slab is matched by an IGST rate equal to the given percent. A blank percent is
        // accepted only under the composition scheme, where it maps to the 0% slab; otherwise the
        // slab stays null and an error follows.
        TaxSlab? slab = input.GstPercent is { } percent
            ? slabs.FirstOrDefault(s => s.IgstRate == percent)
            : company.GstScheme == GstScheme.Composition
                ? slabs.FirstOrDefault(s => s.IgstRate == 0) : null;
        if (slab is null)
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(input.GstPercent), company.GstScheme == GstScheme.Composition
                ? "Choose an available GST rate, or leave it blank for 0%." : "Choose an available GST rate."));
        // The selling price is per pack and must be positive.
        if (input.SellingPrice <= 0 || NumericRules.HasMoreThan(input.SellingPrice, 4))
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(input.SellingPrice), "Selling price must be more than zero with at most 4 decimals."));
        if (input.ReorderLevel < 0 || NumericRules.HasMoreThan(input.ReorderLevel, 3))
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(input.ReorderLevel), "Reorder level cannot be negative and may have at most 3 decimals."));
        string? barcode = string.IsNullOrWhiteSpace(input.Barcode) ? null : input.Barcode.Trim();
        // The barcode is added to the sheet set first, so a second row with the same barcode is
        // rejected even if the master does not have it.
        if (barcode is not null && (!sheetBarcodes.Add(barcode) || existingBarcodes.Contains(barcode)))
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(input.Barcode), "This barcode already belongs to another item in the sheet or Item Master."));
        // Other errors still allow an item to be built, so the row's remaining checks run, but
        // Post will not accept that row.
        if (unit is null || slab is null) return null;

        // The divisor is 1 unless a named pack holds several units. For example, a rate of 240 for
        // a box of 12 gives a purchase rate of 20 per unit, and a reorder level of 2 boxes becomes
        // 24 units.
        decimal divisor = packName is null || input.UnitsPerPack <= 1 ? 1 : input.UnitsPerPack;
        // Id stays 0 until Post saves the item. The category is a placeholder that Post replaces
        // with a shared row.
        var item = new Item {
            ItemName = name, Category = new ItemCategory { Name = categoryName }, PrimaryUnitId = unit.Id, PrimaryUnit = unit,
            PackName = divisor > 1 ? packName : null, UnitsPerPack = divisor, HsnCode = string.IsNullOrWhiteSpace(input.HsnCode) ? null : input.HsnCode.Trim(),
            TaxSlabId = slab.Id, TaxSlab = slab,
            PurchaseRate = PackUnitService.RoundRate(row.Rate / divisor),
            SaleRate = PackUnitService.RoundRate(input.SellingPrice / divisor),
            Mrp = PackUnitService.RoundRate((row.Mrp ?? 0m) / divisor),
            SalePriceTaxMode = SalePriceTaxMode.Inclusive,
            SalePriceMethod = SalePriceMethod.Fixed,
            Barcode = barcode, RackLocation = string.IsNullOrWhiteSpace(input.RackLocation) ? null : input.RackLocation.Trim(),
            ReorderLevel = input.ReorderLevel * divisor, OpeningStockQty = 0, OpeningStockValue = 0,
            CurrentStockQty = 0, TrackBatches = false, IsService = false, IsActive = true, CreatedAt = DateTime.Now,
        };
        // Compares per-unit sale rate and MRP with the same half-paisa tolerance. GST is not added
        // because the price is stored as tax-inclusive.
        if (item.Mrp > 0 && item.SaleRate > item.Mrp + 0.005m)
            errors.Add(new BulkPurchaseRowError(rowNo, nameof(input.SellingPrice), "Selling price cannot be above MRP."));
        return item;
    }

    /// <summary>
    /// One key function serves existing names, sheet names and new-item row signatures, so all of
    /// them compare alike.
    /// </summary>
    private static string CanonicalItemName(string value) => NameKeys.Item(value);

    /// <summary>Accepts the normal medical card format MM/YY and also MM/YYYY or YYYY-MM-DD.</summary>
    public static bool TryParseExpiry(string text, out DateTime? expiry) {
        expiry = null;
        string value = text.Trim();
        // Month-only forms come first, with or without a separator. Two-digit years follow the
        // invariant calendar's two-digit-year rule.
        string[] monthFormats = ["MM/yy", "MM-yy", "M/yy", "M-yy", "MMyy", "MM/yyyy", "MM-yyyy", "M/yyyy", "M-yyyy", "MMyyyy"];
        if (DateTime.TryParseExact(value, monthFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedMonth)) {
            // A month-only expiry means the last day of that month: 07/28 becomes 31 July 2028.
            expiry = new DateTime(parsedMonth.Year, parsedMonth.Month, DateTime.DaysInMonth(parsedMonth.Year, parsedMonth.Month));
            return true;
        }

        // Full dates keep the given day and accept ISO or day-first order.
        string[] dateFormats = ["yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy"];
        if (DateTime.TryParseExact(value, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate)) {
            expiry = parsedDate.Date;
            return true;
        }
        // expiry stays null on failure.
        return false;
    }

    /// <summary>
    /// Builds an outcome with exactly one error. Row 0 marks a problem with the whole bill.
    /// </summary>
    private static BulkPurchaseOutcome Failure(int row, string field, string message) =>
        new() { Errors = [new BulkPurchaseRowError(row, field, message)] };
}
