/*
 * Turns a reviewed inbox invoice into purchase bill lines, and runs the quick item popup used to
 * create or edit stock items while reviewing. UseAiDraft checks the whole draft and builds every
 * Line in a local list before touching the entry. It then sets the header, marks the inbox entry
 * as importing and queues its source file, and only after that replaces _lines. The TryReview
 * helpers read amounts, dates and expiries leniently for both the review grid and the import. The
 * quick item methods share _quickItem and _entryLists. Values from catalogue suggestions are
 * marked in _quickPendingCatalogueFields until the user accepts or edits them, and renaming the
 * item clears those marks.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Meltedex.Billing.Core;
using Meltedex.Billing.Data;
using Meltedex.Billing.Domain;
using Meltedex.Billing.Services;
using Meltedex.Billing.Services.LocalAi;
using Meltedex.Billing.UI.Common;

namespace Meltedex.Billing.UI.Blazor;

public partial class PurchaseEntry : ComponentBase, IDisposable
{
    /// <summary>
    /// The import is all-or-nothing: every check runs, and every Line is built in the local
    /// prepared list before any entry field changes. Any failure only sets _aiReview.Error and
    /// leaves the bill as it was.
    /// </summary>
    private async Task UseAiDraft()
    {
        if (_aiReview is null) return;
        _aiReview.Error = null;
        var result = ValidateAiReview(_aiReview);
        // ValidateAiReview and AiReviewReady decide readiness. When the draft is not ready, the
        // message depends on whether more than one invoice was suspected.
        if (!AiReviewReady(_aiReview, result))
        {
            _aiReview.Error = _aiReview.MultipleInvoicesSuspected
                ? "More than one invoice may be present. Import each invoice separately."
                : "Fix the red values, choose every item, and tick ✓ each line before using this draft.";
            return;
        }
        // Any existing line, chosen supplier or supplier bill number counts as a non-empty entry,
        // so a draft never merges into or overwrites work in progress.
        if (_lines.Count > 0 || _partyId > 0 || !string.IsNullOrWhiteSpace(_supplierBillNo))
        {
            _aiReview.Error = "Start from an empty Purchase Bill before using an inbox draft. Your current entry was not changed.";
            return;
        }
        var supplier = _suppliers.SingleOrDefault(x => x.Id == _aiReview.SupplierId);
        if (supplier is null) { _aiReview.Error = "Choose the supplier."; return; }
        // The date must parse in one of TryReviewDate's formats and fall within the active
        // financial year, compared by date only. A missing financial year also rejects the draft.
        if (!TryReviewDate(_aiReview.InvoiceDate, out var billDate)) { _aiReview.Error = "Enter a valid bill date (dd-MM-yyyy)."; return; }
        var fy = Session.CurrentFinancialYear;
        if (fy is null || billDate < fy.StartDate.Date || billDate > fy.EndDate.Date) { _aiReview.Error = "Bill date must be inside the active financial year."; return; }
        // Only lines flagged Counts become bill lines, and each of them needs a chosen item
        // (ItemId not 0).
        var counted = _aiReview.Lines.Where(x => x.Counts).ToList();
        if (counted.Count == 0 || counted.Any(x => x.ItemId == 0)) { _aiReview.Error = "Choose your item for every bill line."; return; }
        var prepared = new List<Line>();
        foreach (var source in counted)
        {
            // The chosen item may not be among the line's candidates; look it up again by its description.
            var item = source.Candidates.SingleOrDefault(x => x.Id == source.ItemId)
                ?? Data.SearchItems(source.Description, 50, activeOnly: false).SingleOrDefault(x => x.Id == source.ItemId);
            if (item is null) { _aiReview.Error = "Item match is no longer available: " + source.Description; return; }
            // Lines are checked in order, and the first failing line stops the import with its
            // description in the message. Quantity must be positive and rate may be 0. A blank
            // discount counts as 0 and any discount must be 0 to 100. TryReviewDecimal reads
            // "₹1,250.50" as 1250.50.
            if (!TryReviewDecimal(source.Quantity, out var qty) || qty <= 0m) { _aiReview.Error = "Enter a valid quantity for " + source.Description + "."; return; }
            if (!TryReviewDecimal(source.Rate, out var rate) || rate < 0m) { _aiReview.Error = "Enter a valid rate for " + source.Description + "."; return; }
            if (!TryReviewDecimal(source.Discount, out var disc, blankAsZero: true) || disc < 0m || disc > 100m)
            { _aiReview.Error = "Discount must be 0 to 100 for " + source.Description + "."; return; }
            DateTime? expiry = null;
            // Expiry is read only for batch-tracked items. A blank expiry is allowed and stays
            // null, but text that parses neither as month-year nor as a full date stops the
            // import.
            if (item.TrackBatches && !string.IsNullOrWhiteSpace(source.Expiry))
            {
                if (!TryReviewExpiry(source.Expiry, out var parsedExpiry))
                { _aiReview.Error = "Check expiry for " + source.Description + "."; return; }
                expiry = parsedExpiry;
            }
            // extended is the master MRP, converted with PackUnitService.ToDisplayRate for pack
            // items so that it is in the same unit as the bill line.
            var extended = IsPackItem(item) ? PackUnitService.ToDisplayRate(item, item.Mrp, false) : item.Mrp;
            var itemMrp = 0m;
            // The bill's MRP becomes the batch MRP only when the item is batch-tracked, the value
            // parses as positive and does not look like a line amount. A failed parse can still
            // overwrite itemMrp through the out parameter, so the next line resets it to the
            // master value in every other case.
            var batchMrpFromMaster = item.TrackBatches && !LooksLikeExtendedAmount(source)
                && TryReviewDecimal(source.Mrp, out itemMrp) && itemMrp > 0m;
            if (!batchMrpFromMaster) itemMrp = extended;
            // A batch number is required for batch-tracked items even when the expiry is blank.
            if (item.TrackBatches && string.IsNullOrWhiteSpace(source.Batch))
            { _aiReview.Error = "Enter the batch number for " + source.Description + "."; return; }
            // The bill's GST rate is kept only when it is a valid percentage
            // that differs from the rate of the item's tax slab.
            decimal? billGstRate = null;
            if (TryReviewDecimal(source.GstRate, out var gstParsed) && gstParsed >= 0 && gstParsed <= 100)
            {
                // When the item's slab is missing from _slabs, masterGst takes the bill's own
                // value, so no override is kept. For a bill rate of 12 against an 18 slab,
                // PurchaseGstRate is 12. For a bill rate of 18, it stays null.
                var masterGst = _slabs.TryGetValue(item.TaxSlabId, out var masterSlab) ? masterSlab.IgstRate : gstParsed;
                if (Math.Abs(gstParsed - masterGst) > 0.0005m) billGstRate = gstParsed;
            }
            // The sale rate comes from the master and is converted for pack items like the MRP.
            // SellText is left blank when the rate is 0. BatchMrpFromMaster is set only for
            // batch-tracked items whose batch MRP came from the master and is positive.
            var sell = IsPackItem(item) ? PackUnitService.ToDisplayRate(item, item.SaleRate, false) : item.SaleRate;
            prepared.Add(new Line
            {
                Item = item,
                Qty = qty,
                QtyText = Num(qty),
                Rate = rate,
                RateText = Num(rate),
                DiscPct = disc,
                DiscText = Num(disc),
                BatchNumber = item.TrackBatches && !string.IsNullOrWhiteSpace(source.Batch) ? source.Batch.Trim() : null,
                BatchExpiry = expiry,
                BatchMrp = itemMrp,
                BatchMrpFromMaster = item.TrackBatches && !batchMrpFromMaster && itemMrp > 0m,
                PurchaseGstRate = billGstRate,
                SellRate = sell,
                SellText = sell > 0m ? Num(sell) : ""
            });
        }
        // Header fields are set from the chosen supplier and draft. The supplier name also fills
        // the supplier search box.
        _partyId = supplier.Id;
        _supplierQuery = supplier.Name;
        _supplierBillNo = _aiReview.InvoiceNumber.Trim();
        _date = billDate;
        _reverseCharge = _aiReview.ReverseCharge;
        // The place of supply is the state code that BuildReviewedBill derives for this draft.
        _purchasePlaceOfSupply = BuildReviewedBill(_aiReview).PlaceOfSupplyStateCode;
        // The draft's source file is only queued as a pending attachment here.
        try
        {
            // Mark the inbox entry as being imported before its source file is attached.
            await BillInbox.SetStatusAsync(_aiReview.InboxId, PurchaseBillInboxStatus.Ready);
            // _draftAiInboxId records the source inbox entry only after its status update
            // succeeded.
            _draftAiInboxId = _aiReview.InboxId;
            var sourcePath = _aiReview.SourcePath;
            // Fall back to the inbox's stored copy when the draft's own file is missing.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                sourcePath = await BillInbox.StoredSourcePathAsync(_aiReview.InboxId);
            // A path is queued only if the file exists after the fallback. Paths are compared
            // case-insensitively, so the same file is not queued twice.
            if (File.Exists(sourcePath) && !_pendingDocs.Contains(sourcePath, StringComparer.OrdinalIgnoreCase))
                _pendingDocs.Add(sourcePath);
        }
        catch (Exception ex)
        {
            // A failure in the status update or the path lookup is reported on the review, and the
            // bill lines stay unchanged.
            _aiReview.Error = UiErrorReporter.Report(ex, "Could not accept this draft");
            return;
        }
        // The prepared lines replace the old ones and the cursor returns to the first line. Then
        // discount display, totals and dirty state are refreshed, with Recalc running only after
        // the new lines are in place.
        _lines.Clear();
        _lines.AddRange(prepared);
        _cur = 0;
        SyncAllItemsDiscountDisplay();
        Recalc();
        SyncDirty();
        CloseAiReview();
        // After the review closes, the success message shows and focus goes to the first line's
        // quantity field on the next render.
        _okMsg = "AI draft filled. Check every field, then save when correct.";
        _focusAfterRender = "purchaseQty-0";
    }
    /// <summary>
    /// Clears the review and duplicate state and leaves immersive mode when a Host is present. The
    /// two JS calls are started without awaiting, and their tasks are discarded.
    /// </summary>
    private void CloseAiReview()
    {
        _aiReview = null;
        _aiDuplicate = null;
        Host?.RequestImmersive(false);
        _ = JS.InvokeVoidAsync("dalrovioReleaseTrap");
        _ = JS.InvokeVoidAsync("dalrovioFocus", "supplierSel");
    }
    /// <summary>
    /// Strips the rupee sign and commas, then parses with the invariant culture and
    /// NumberStyles.Number, so "1,250.00" gives 1250.00. Blank text fails unless blankAsZero is
    /// set.
    /// </summary>
    private static bool TryReviewDecimal(string? value, out decimal result, bool blankAsZero = false)
    {
        var t = (value ?? "").Replace("₹", "").Replace(",", "").Trim();
        if (t.Length == 0 && blankAsZero) { result = 0m; return true; }
        return decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out result);
    }
    /// <summary>
    /// A bill with pack quantity "2" and quantity "20" shows "2". A null quantity gives "".
    /// </summary>
    private static string PreferredReviewQuantity(ExtractedPurchaseLine line)
    {
        // Prefer the pack quantity when a positive one was read from the bill.
        return TryReviewDecimal(line.PackQuantity, out var packs) && packs > 0m
            ? line.PackQuantity.Trim()
            : line.Quantity?.Trim() ?? "";
    }
    /// <summary>
    /// Placeholder readings "", "0", "-" and "N/A" (any case) become null; anything else is
    /// returned trimmed.
    /// </summary>
    private static string? CleanAiOptional(string? value)
    {
        var t = value?.Trim();
        return t is null || t is "" or "0" or "-" || t.Equals("N/A", StringComparison.OrdinalIgnoreCase) ? null : t;
    }
    /// <summary>
    /// A line needs attention when no item is chosen, when quantity, rate or discount fall outside
    /// the same ranges UseAiDraft enforces, or when the amount check fails.
    /// </summary>
    private static bool AiLineNeedsAttention(AiReviewLine line)
    {
        var quantityValid = TryReviewDecimal(line.Quantity, out var quantity) && quantity > 0m;
        var rateValid = TryReviewDecimal(line.Rate, out var rate) && rate >= 0m;
        var discountValid = TryReviewDecimal(line.Discount, out var discount, blankAsZero: true)
            && discount >= 0m && discount <= 100m;
        var invalid = line.ItemId == 0 || !quantityValid || !rateValid || !discountValid;
        return invalid || !AiLineAmountMatches(line);
    }

    /// <summary>
    /// With no taxable amount read from the bill there is nothing to compare, so the line passes.
    /// Otherwise the calculated total must be within 1.00. For 10 × 125 less 10%, 1125.00 matches a
    /// bill value of 1125.80 but not 1127.00.
    /// </summary>
    private static bool AiLineAmountMatches(AiReviewLine line)
    {
        if (string.IsNullOrWhiteSpace(line.ExpectedTaxable)) return true;
        return TryAiCalculatedTotal(line, out var calculated)
            && TryReviewDecimal(line.ExpectedTaxable, out var expected)
            && Math.Abs(calculated - expected) <= 1.00m;
    }

    /// <summary>
    /// Computes qty × rate × (1 − discount/100) and rounds it with Rounding.Money. The total stays
    /// 0 when any input is invalid.
    /// </summary>
    private static bool TryAiCalculatedTotal(AiReviewLine line, out decimal total)
    {
        total = 0m;
        if (!TryReviewDecimal(line.Quantity, out var qty) || qty <= 0m || !TryReviewDecimal(line.Rate, out var rate)
            || rate < 0m || !TryReviewDecimal(line.Discount, out var discount, blankAsZero: true)
            || discount < 0m || discount > 100m) return false;
        total = Meltedex.Billing.Core.Rounding.Money(qty * rate * (1m - discount / 100m));
        return true;
    }

    /// <summary>
    /// Prefers the bill's taxable amount, then the calculated total, then the raw line total, then
    /// a dash. AiDisplayedTotalTitle follows the same order so its tooltip explains whichever
    /// figure is shown, and the two must change together.
    /// </summary>
    private static string AiDisplayedTotal(AiReviewLine line)
    {
        if (!string.IsNullOrWhiteSpace(line.ExpectedTaxable)) return line.ExpectedTaxable.Trim();
        if (TryAiCalculatedTotal(line, out var calculated)) return calculated.ToString("0.00", CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(line.OriginalLine.LineTotal)) return line.OriginalLine.LineTotal.Trim();
        return "—";
    }

    private static string AiDisplayedTotalTitle(AiReviewLine line)
    {
        if (!string.IsNullOrWhiteSpace(line.ExpectedTaxable)) return "Taxable amount read from the bill";
        if (TryAiCalculatedTotal(line, out _)) return "Calculated from quantity × rate less discount because the bill taxable amount was not extracted";
        if (!string.IsNullOrWhiteSpace(line.OriginalLine.LineTotal)) return "Line total read from the bill; taxable amount was not extracted";
        return "No usable quantity, rate or line total was extracted";
    }
    /// <summary>
    /// Only exact formats are accepted, and every non-ISO numeric form is day first. Two-digit
    /// years follow the invariant calendar's century rule, and MMM expects English month
    /// abbreviations.
    /// </summary>
    private static bool TryReviewDate(string? value, out DateTime result)
    {
        string[] formats = ["yyyy-MM-dd", "yyyy/MM/dd", "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "d.M.yyyy",
            "dd-MM-yy", "d-M-yy", "dd/MM/yy", "d/M/yy", "dd.MM.yy", "d.M.yy",
            "dd-MMM-yyyy", "d-MMM-yyyy", "dd MMM yyyy", "d MMM yyyy",
            "dd-MMM-yy", "d-MMM-yy", "dd MMM yy", "d MMM yy"];
        return DateTime.TryParseExact(value?.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result);
    }

    /// <summary>
    /// A month-year expiry is moved to the last day of its month, so a February in a leap year
    /// gives day 29. Other text falls back to full-date parsing. Blank text fails.
    /// </summary>
    private static bool TryReviewExpiry(string? value, out DateTime result)
    {
        result = default;
        var text = value?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return false;
        string[] monthYearFormats = ["MM/yyyy", "M/yyyy", "MM-yyyy", "M-yyyy", "MM.yyyy", "M.yyyy",
            "MM/yy", "M/yy", "MM-yy", "M-yy", "MM.yy", "M.yy",
            "MMM-yyyy", "MMM yyyy", "MMM/yyyy", "MMM-yy", "MMM yy", "MMM/yy"];
        if (DateTime.TryParseExact(text, monthYearFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var monthYear))
        {
            result = new DateTime(monthYear.Year, monthYear.Month, DateTime.DaysInMonth(monthYear.Year, monthYear.Month));
            return true;
        }
        return TryReviewDate(text, out result);
    }

    /// <summary>
    /// Uses the trimmed search text as the new item's name and does nothing when it is blank. Entry
    /// lists and product suggestions are reloaded on each open. _showAddItem is set only when every
    /// step succeeds, which is what OpenAiAddItem checks afterwards.
    /// </summary>
    private void OpenAddNewItem()
    {
        var name = _search.Trim();
        if (name.Length == 0) return;
        try
        {
            _entryLists = EntrySettings.GetLists(Biz);
            _quickProductSource = Data.ProductSuggestions(Biz);
            _quickProductIndex = ProductSuggestionEngine.BuildIndex(_quickProductSource);
            _quickItem = QuickDefaults(name);
            _quickCatalogue = null;
            _quickCatalogueAppliedAlias = null;
            _quickPendingCatalogueFields.Clear();
            _quickItemError = null;
            _quickFieldHelp = null;
            _quickChoiceError = false;
            _showAddItem = true;
            _searchFocused = false;
            _matches = [];
            RefreshQuickNameSuggestions();
            _popupFocusId = "quickItemName";
        }
        catch (Exception ex)
        {
            _notify = UiErrorReporter.Report(ex, "Could not open item setup");
        }
    }
    /// <summary>
    /// Seeds the search with the line description so the popup opens with that name. If it fails to
    /// open, the target link is dropped.
    /// </summary>
    private void OpenAiAddItem(AiReviewLine line)
    {
        _aiQuickTarget = line;
        _search = line.Description;
        OpenAddNewItem();
        if (!_showAddItem)
        {
            _aiQuickTarget = null;
            return;
        }
        // Purchase price and HSN are copied as raw text. MRP is copied only for pharmacies when it
        // does not look like a line amount. GST is copied only when it equals an existing slab
        // rate exactly.
        _quickItem.PurchasePrice = line.Rate;
        _quickItem.HsnCode = line.HsnSac;
        ApplyAiPackHints(line.OriginalLine);
        if (Biz == BusinessType.Pharmacy && !LooksLikeExtendedAmount(line)) _quickItem.Mrp = CleanAiOptional(line.Mrp) ?? "";
        var gst = AiLineGstRate(line.OriginalLine, _aiReview?.OriginalBill);
        if (gst.HasValue && Data.TaxSlabs().FirstOrDefault(x => x.IgstRate == gst.Value) is { } slab)
            _quickItem.GstPercent = slab.IgstRate.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reuses OpenEditItem by wrapping the matched item in a throwaway Line. Focus goes to the GST
    /// field when the popup opens, and the target is cleared when it does not.
    /// </summary>
    private void OpenAiEditItem(AiReviewLine line)
    {
        var item = AiMatchedItem(line);
        if (item is null) { _notify = "Choose an existing item before editing Item Master."; return; }
        _aiQuickTarget = line;
        OpenEditItem(new Line { Item = item });
        if (_showAddItem) _popupFocusId = "quickGst";
        if (!_showAddItem) _aiQuickTarget = null;
    }

    /// <summary>
    /// Hints apply only when they match a configured list value, ignoring case, and the list's
    /// spelling is kept. A pack needs a whole count above 1: "10" qualifies, while "1" or "2.5" do
    /// not.
    /// </summary>
    private void ApplyAiPackHints(ExtractedPurchaseLine source)
    {
        var looseUnit = CleanAiOptional(source.LooseUnit);
        if (looseUnit is not null && QuickValues("Unit").FirstOrDefault(x => x.Equals(looseUnit, StringComparison.OrdinalIgnoreCase)) is { } unit)
            _quickItem.Unit = unit;
        var packUnit = CleanAiOptional(source.PackUnit);
        var units = Parse(source.UnitsPerPack);
        if (packUnit is not null && units > 1m && units == decimal.Truncate(units) && QuickValues("PackName").FirstOrDefault(x => x.Equals(packUnit, StringComparison.OrdinalIgnoreCase)) is { } pack)
        {
            _quickItem.UsePack = true; _quickItem.PackName = pack; _quickItem.UnitsPerPack = units.ToString("0", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Reads the raw strings with the invariant culture and, unlike TryReviewDecimal, does not
    /// strip ₹ or commas. A quantity of 1 or less never counts, because then MRP and amount can
    /// legitimately be equal.
    /// </summary>
    private static bool LooksLikeExtendedAmount(AiReviewLine line)
    {
        // Some invoices use the MRP column for the taxable line amount
        // (MRP × quantity), so 1250 for 10 is not an MRP per strip.
        if (!decimal.TryParse(line.Mrp, NumberStyles.Number, CultureInfo.InvariantCulture, out var mrp)
            || !decimal.TryParse(line.Quantity, NumberStyles.Number, CultureInfo.InvariantCulture, out var qty)
            || qty <= 1m) return false;
        // MRP 1250 with quantity 10 and a taxable amount of 1250 is within 0.01, so the MRP is
        // treated as a line amount.
        return new[] { line.ExpectedTaxable, line.OriginalLine.LineTotal }.Any(value =>
            decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var total)
            && Math.Abs(total - mrp) <= 0.01m);
    }

    /// <summary>
    /// Defaults start from the first configured unit and pack name, or "PCS" when no units exist.
    /// For pharmacies, keywords are tested in order, so capsules win over syrups, and tablets and
    /// capsules default to a strip of 10. PickQuickValue keeps the fallback when the wanted value
    /// is not configured. Non-pharmacy items get no pack, no batch tracking and a blank category.
    /// </summary>
    private QuickItem QuickDefaults(string name)
    {
        var lower = name.ToLowerInvariant();
        var unit = QuickValues("Unit").FirstOrDefault() ?? "PCS";
        var pack = QuickValues("PackName").FirstOrDefault() ?? "";
        var usePack = false;
        var units = "1";
        if (Biz == BusinessType.Pharmacy)
        {
            if (lower.Contains("capsul")) { unit = PickQuickValue(nameof(QuickItem.Unit), "CAP", unit); pack = PickQuickValue(nameof(QuickItem.PackName), "Strip", pack); usePack = true; units = "10"; }
            else if (lower.Contains("syrup") || lower.Contains("suspension") || lower.Contains("drop")) unit = PickQuickValue(nameof(QuickItem.Unit), "BTL", unit);
            else if (lower.Contains("cream") || lower.Contains("ointment") || lower.Contains("gel")
                || lower.Contains("injection") || lower.Contains("vial")) unit = PickQuickValue(nameof(QuickItem.Unit), "PCS", unit);
            else if (lower.Contains("tablet") || lower.Contains(" tab") || lower.EndsWith("tab") || lower.Contains("tabs")) { unit = PickQuickValue(nameof(QuickItem.Unit), "TAB", unit); pack = PickQuickValue(nameof(QuickItem.PackName), "Strip", pack); usePack = true; units = "10"; }
            else unit = PickQuickValue(nameof(QuickItem.Unit), "PCS", unit);
        }
        return new QuickItem
        {
            Name = name,
            Unit = unit,
            Category = SuggestQuickCategory(lower),
            PackName = usePack ? pack : "",
            UnitsPerPack = units,
            UsePack = usePack,
            TrackBatches = Biz == BusinessType.Pharmacy,
            GstPercent = "",   // blank until set
        };
    }

    /// <summary>
    /// Fills only an empty category, and only with the company default when that value exists in
    /// the category list. Otherwise the category ends blank.
    /// </summary>
    private void ApplyDefaultCategoryIfBlank()
    {
        if (!string.IsNullOrWhiteSpace(_quickItem.Category)) return;
        var configured = Session.CurrentCompany?.DefaultItemCategory?.Trim();
        if (string.IsNullOrWhiteSpace(configured)) return;
        _quickItem.Category = QuickValues("Category")
            .FirstOrDefault(x => x.Equals(configured, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>
    /// Keyword order differs from QuickDefaults: syrup and injection are tested before capsule. The
    /// matched word is used as a prefix, so a list entry "Tablets" matches "Tablet", and the first
    /// such entry wins.
    /// </summary>
    private string SuggestQuickCategory(string lowerName)
    {
        var values = QuickValues("Category");
        if (Biz != Meltedex.Billing.Core.BusinessType.Pharmacy) return "";
        var match = lowerName.Contains("syrup") ? "Syrup"
            : lowerName.Contains("inject") || lowerName.Contains("vial") ? "Injection"
            : lowerName.Contains("surgical") ? "Surgical"
            : lowerName.Contains("capsul") ? "Capsule"
            : lowerName.Contains("tablet") || lowerName.Contains(" tab") || lowerName.EndsWith("tab") || lowerName.Contains("tabs") ? "Tablet"
            : lowerName.Contains("cream") || lowerName.Contains("ointment") || lowerName.Contains("gel") ? "Cream"
            : null;
        return match is null
            ? ""
            : values.FirstOrDefault(x => x.StartsWith(match, StringComparison.OrdinalIgnoreCase)) ?? "";
    }
    /// <summary>
    /// Every field this changes is added to _quickPendingCatalogueFields so the popup marks it for
    /// review. Category and unit keep their current value when the suggestion is not configured,
    /// yet are still marked when non-blank. The applied alias is remembered so a rename can clear
    /// it. A pharmacy suggestion without a pack resets the item to single units.
    /// </summary>
    private void ApplyQuickCatalogueIdentity(CatalogueSuggestion suggestion)
    {
        _quickItem.SearchAlias = CatalogueService.SuggestedSearchAlias(suggestion);
        _quickCatalogueAppliedAlias = _quickItem.SearchAlias;
        var category = CatalogueService.SuggestedCategory(suggestion, Biz);
        _quickItem.Category = QuickValues("Category").FirstOrDefault(x => x.Equals(category, StringComparison.OrdinalIgnoreCase)) ?? _quickItem.Category;
        if (!string.IsNullOrWhiteSpace(_quickItem.Category)) _quickPendingCatalogueFields.Add("Category");
        var unit = CatalogueService.SuggestedUnitSymbol(suggestion, Biz);
        _quickItem.Unit = QuickValues("Unit").FirstOrDefault(x => x.Equals(unit, StringComparison.OrdinalIgnoreCase)) ?? _quickItem.Unit;
        if (!string.IsNullOrWhiteSpace(_quickItem.Unit)) _quickPendingCatalogueFields.Add("Unit");
        if (suggestion.SuggestedPackName is not null && suggestion.SuggestedUnitsPerPack is > 1)
        {
            if (QuickValues("PackName").FirstOrDefault(x => x.Equals(suggestion.SuggestedPackName, StringComparison.OrdinalIgnoreCase)) is { } pack)
            {
                _quickItem.UsePack = true; _quickItem.PackName = pack;
                _quickItem.UnitsPerPack = suggestion.SuggestedUnitsPerPack.Value.ToString("0", CultureInfo.InvariantCulture);
                _quickPendingCatalogueFields.Add("PackName");
                _quickPendingCatalogueFields.Add("UnitsPerPack");
            }
        }
        else if (Biz == BusinessType.Pharmacy) { _quickItem.UsePack = false; _quickItem.PackName = ""; _quickItem.UnitsPerPack = "1"; }
        if (!string.IsNullOrWhiteSpace(suggestion.HsnCodeSuggested)) { _quickItem.HsnCode = suggestion.HsnCodeSuggested; _quickPendingCatalogueFields.Add("Hsn"); }
        if (suggestion.GstRateSuggested is { } gst
            && Data.TaxSlabs().FirstOrDefault(x => x.IgstRate == gst) is { } slab) { _quickItem.GstPercent = slab.IgstRate.ToString(CultureInfo.InvariantCulture); _quickPendingCatalogueFields.Add("Gst"); }
        if (suggestion.ReferenceMrp is { } mrp) { _quickItem.Mrp = mrp.ToString("0.##", CultureInfo.InvariantCulture); _quickPendingCatalogueFields.Add("Mrp"); }
    }
    /// <summary>
    /// Shows the brand, or "catalogue" when it is blank, followed by the pack description.
    /// </summary>
    private static string CatalogueSummary(CatalogueSuggestion item) =>
        (string.IsNullOrWhiteSpace(item.Brand) ? "catalogue" : item.Brand) + " · " + item.PackDescription;
    private string PickQuickValue(string field, string wanted, string fallback)
        => QuickValues(field).FirstOrDefault(x => x.Equals(wanted, StringComparison.OrdinalIgnoreCase)) ?? fallback;
    private IReadOnlyList<string> QuickValues(string field) =>
        _entryLists?.Values(field) ?? [];
    /// <summary>
    /// The label for the unit a price is entered per: the pack name, "pack", the unit, or "unit".
    /// </summary>
    private string QuickPriceUnit =>
        _quickItem.UsePack ? (_quickItem.PackName.Length > 0 ? _quickItem.PackName : "pack")
        : _quickItem.Unit.Length > 0 ? _quickItem.Unit : "unit";
    /// <summary>
    /// Lists at most 12 allowed values, so 15 values show 12 and "(+3 more)".
    /// </summary>
    private void QuickHelp(string field)
    {
        var values = QuickValues(field);
        _quickFieldHelp = values.Count == 0
            ? "No value is available. Add one in Settings → Item Entry Lists."
            : "Allowed: " + string.Join(", ", values.Take(12)) + (values.Count > 12 ? $"  (+{values.Count - 12} more)" : "");
    }
    /// <summary>
    /// A rename invalidates the catalogue match. The alias is cleared only while it still equals
    /// the applied suggestion, so an alias the user typed survives. All pending marks are dropped.
    /// </summary>
    private void QuickNameChanged(ChangeEventArgs e)
    {
        if (_quickCatalogueAppliedAlias is not null
            && string.Equals(_quickItem.SearchAlias, _quickCatalogueAppliedAlias, StringComparison.Ordinal))
            _quickItem.SearchAlias = "";
        _quickCatalogueAppliedAlias = null;
        _quickCatalogue = null;
        _quickPendingCatalogueFields.Clear();
        _quickItem.Name = e.Value?.ToString() ?? string.Empty;
        _quickItemError = null;
        _quickChoiceError = false;
        RefreshQuickNameSuggestions();
    }
    /// <summary>
    /// Any edit clears the item error and the choice error flag.
    /// </summary>
    private void QuickValueChanged(Action<string> apply, ChangeEventArgs e)
    {
        apply(e.Value?.ToString() ?? string.Empty);
        _quickItemError = null;
        _quickChoiceError = false;
    }
    private bool IsQuickSuggestionPending(string field) => _quickPendingCatalogueFields.Contains(field);
    private string QuickSuggestionClass(string field) => IsQuickSuggestionPending(field) ? "suggestreview pending" : "suggestreview";
    /// <summary>
    /// Accepting keeps the value and drops its pending mark. SetQuickSuggestionField does the same
    /// implicitly when the user edits that field.
    /// </summary>
    private void AcceptQuickSuggestion(string field)
    {
        _quickPendingCatalogueFields.Remove(field);
        _quickItemError = null;
    }
    private void SetQuickSuggestionField(string field, Action<string> apply, ChangeEventArgs e)
    {
        _quickPendingCatalogueFields.Remove(field);
        QuickValueChanged(apply, e);
    }
}
